/*
 * Holds read-only size and format facts about a bitmap: width, height, depth, and flags for an
 * alpha channel and lossy encoding. The constructor stores the values as given without checks, so
 * zero or negative sizes pass through unchanged.
 */
using System.Runtime.CompilerServices;
using Objo.Runtime.Abstractions;

namespace Valsatia {
    [ObjoExport]
    public class RawBitmapDescription {
        private bool hasAlphaChannel;
        private long width;
        private long height;
        private long depth;
        private bool lossyFormat;

        public RawBitmapDescription(long width,
                                    long height,
                                    long depth,
                                    bool hasAlphaChannel,
                                    bool lossyFormat) {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.hasAlphaChannel = hasAlphaChannel;
            this.lossyFormat = lossyFormat;
        }

        public long Width => width;
        public long Height => height;
        public long Depth => depth;
        public bool HasAlphaChannel => hasAlphaChannel;
        public bool LossyFormat => lossyFormat;
    }
}
