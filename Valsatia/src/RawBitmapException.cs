/*
 * Pairs an error message with a long error code; the converter passes -1.
 */
using System;

namespace Valsatia {
    internal class RawBitmapException : Exception {
        public RawBitmapException(string message, long errorCode) : base(message) {
            ErrorCode = errorCode;
        }
        public long ErrorCode { get; }
    }
}
