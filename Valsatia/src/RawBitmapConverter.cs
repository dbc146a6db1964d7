/*
 * Converts between native RawBitmap images and ObjoPictureFrame pictures in both directions.
 * ToPicture copies pixels from native memory into managed arrays. It copies g and RGB rows
 * directly, fetches premultiplied bytes from the native library for RGBA, and converts any other
 * format to RGBA or RGB first. FromPicture builds a new RawBitmap from the picture's descriptor,
 * copies the snapshot bytes in, undoes premultiplication where needed and attaches any ICC profile
 * through the native library.
 */
using System;
using System.Runtime.InteropServices;
using Objo.Runtime.Abstractions;

namespace Valsatia {
    [ObjoExport]
    public abstract class RawBitmapConverter {
        /// <summary>
        /// Receives the profile name as a null-terminated UTF-8 pointer, plus the ICC bytes and
        /// their length.
        /// </summary>
        [DllImport("libRawBitmap", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void RawBitmap_SetICCColorProfile(IntPtr instance, IntPtr profileName, IntPtr iccData, int iccDataLength);

        [DllImport("libRawBitmap", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void RawBitmap_FreeBuffer(IntPtr buffer);

        /// <summary>
        /// Returns a pointer to premultiplied pixel bytes; this code frees that buffer with
        /// RawBitmap_FreeBuffer only when the native side sets the flag non-zero.
        /// </summary>
        [DllImport("libRawBitmap", CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr RawBitmap_GetPremultipliedBytes(IntPtr instance, ref byte needsDispose);
        
        /// <summary>
        /// Null and CMYK images are rejected with error code -1. The format checks run in order, so
        /// g, RGB and RGBA take their direct paths before the alpha test chooses which conversion
        /// applies to every other format.
        /// </summary>
        public static ObjoPictureFrame ToPicture(RawBitmap image) {
            if (image == null) {
                throw new RawBitmapException("Parameter may not be nil", -1);
            }

            if (image.ColorSpace == ColorSpaces.CMYK) {
                throw new RawBitmapException("CMYK format is not supported", -1);
            }

            if (image.BitmapFormat == BitmapFormats.g) {
                // One byte per grey pixel; each row is copied from RowBytes * y, skipping row padding.
                byte[] grey = new byte[image.Width * image.Height];
                for (long y = 0; y < image.Height; y++) {
                    Marshal.Copy(image.ImageBytes + (nint)(y * image.RowBytes), grey, (int)(y * image.Width), (int)image.Width);
                }

                return ObjoPictureFrame.FromGrey((int)image.Width, (int)image.Height, grey);
            }

            if (image.BitmapFormat == BitmapFormats.RGB) {
                // Three bytes per pixel: for width 10, each row copies 30 bytes from offset
                // RowBytes * y, so any row padding beyond those 30 bytes is dropped.
                byte[] rgb = new byte[image.Width * image.Height * 3];
                for (long y = 0; y < image.Height; y++) {
                    Marshal.Copy(image.ImageBytes + (nint)(y * image.RowBytes), rgb, (int)(y * image.Width * 3), (int)image.Width * 3);
                }

                return ObjoPictureFrame.FromRgb((int)image.Width, (int)image.Height, rgb);
            }

            if (image.BitmapFormat == BitmapFormats.RGBA) {
                byte[] rgba = new byte[image.Width * image.Height * 4];
                byte needsDispose = 0;
                IntPtr premultipliedPtr = RawBitmap_GetPremultipliedBytes(image.DataPtr, ref needsDispose);

                // The whole Width * Height * 4 bytes are copied in one block, so the premultiplied
                // buffer must be tightly packed with no row padding.
                Marshal.Copy(premultipliedPtr, rgba, 0, rgba.Length);
                if (needsDispose != 0) {
                    RawBitmap_FreeBuffer(premultipliedPtr);
                }

                return ObjoPictureFrame.FromRgba((int)image.Width, (int)image.Height, rgba);
            }

            if (image.HasAlphaChannel) {
                // Other formats with alpha become a temporary RGBA bitmap that the using block
                // disposes once the frame is built; its bytes are taken premultiplied, as on the
                // direct RGBA path.
                using (RawBitmap rgbaElements = image.Convert(BitmapFormats.RGBA)) {
                    byte[] rgba = new byte[rgbaElements.Width * rgbaElements.Height * 4];
                    byte needsDispose = 0;
                    IntPtr premultipliedPtr = RawBitmap_GetPremultipliedBytes(rgbaElements.DataPtr, ref needsDispose);

                    Marshal.Copy(premultipliedPtr, rgba, 0, rgba.Length);
                    if (needsDispose != 0) {
                        RawBitmap_FreeBuffer(premultipliedPtr);
                    }

                    return ObjoPictureFrame.FromRgba((int)rgbaElements.Width, (int)rgbaElements.Height, rgba);
                }
            }
            else {
                using (RawBitmap rgbElements = image.Convert(BitmapFormats.RGB)) {
                    byte[] rgb = new byte[rgbElements.Width * rgbElements.Height * 3];
                    // Formats without alpha are converted to RGB and copied as one block of Width
                    // * Height * 3 bytes, so the converted rows must be tightly packed.
                    Marshal.Copy(rgbElements.ImageBytes, rgb, 0, rgb.Length);

                    return ObjoPictureFrame.FromRgb((int)rgbElements.Width, (int)rgbElements.Height, rgb);
                }
            }
        }

        /// <summary>
        /// Null is rejected with code -1. The descriptor's channels choose the format: Gray maps to
        /// g, Rgb to RGB, and any other layout to RGBA. The picture's stride becomes the bitmap's
        /// row stride.
        /// </summary>
        public static RawBitmap FromPicture(ObjoPictureFrame? image) {
            if (image == null) {
                throw new RawBitmapException("Parameter may not be nil", -1);
            }

            image.Image.Snapshot();
            int length = image.Image.Descriptor.ByteLength;
            int stride = image.Image.Descriptor.Stride;
            ObjoPixelChannels channels = image.Image.Descriptor.Channels;
            RawBitmap? rawBitmap = null;

            if (channels == ObjoPixelChannels.Gray) {
                rawBitmap = new RawBitmap(image.Image.Descriptor.Width, image.Image.Descriptor.Height, stride, BitmapFormats.g);
            }
            else if (channels == ObjoPixelChannels.Rgb) {
                rawBitmap = new RawBitmap(image.Image.Descriptor.Width, image.Image.Descriptor.Height, stride, BitmapFormats.RGB);
            }
            else {
                rawBitmap = new RawBitmap(image.Image.Descriptor.Width, image.Image.Descriptor.Height, stride, BitmapFormats.RGBA);
            }

            byte[] pixels = image.Image.Snapshot();
            // The snapshot is copied byte for byte into the new bitmap, so its length must fit the
            // buffer sized from width, height and stride.
            Marshal.Copy(pixels, 0, rawBitmap.ImageBytes, pixels.Length);

            // Only RGBA bitmaps built from premultiplied pictures are unpremultiplied. This is the
            // counterpart of ToPicture, which hands out premultiplied RGBA.
            if (rawBitmap.BitmapFormat == BitmapFormats.RGBA && image.Image.Descriptor.AlphaMode == ObjoAlphaMode.Premultiplied) {
                rawBitmap.Unpremultiply();
            }

            byte[]? iccprofile = image.Image.Descriptor.IccProfile;

            if (iccprofile != null && iccprofile.Length > 0) {
                string profileName = IccProfileParser.GetProfileName(iccprofile);

                // adding iccprofile
                var iccDataPinned = GCHandle.Alloc(iccprofile, GCHandleType.Pinned);
                // The ICC array is pinned so its address stays fixed while native code reads it,
                // and the finally block unpins it even if the call throws.
                try {
                    IntPtr iccDataPointer = iccDataPinned.AddrOfPinnedObject();
                    // The UTF-8 profile name exists in unmanaged memory only during this callback,
                    // so the native call must run inside it.
                    RawBitmapUtilities.StringToUtf8IntPtr(profileName, profileNamePtr => {
                        RawBitmap_SetICCColorProfile(rawBitmap.DataPtr, profileNamePtr, iccDataPointer, iccprofile.Length);
                    });
                }
                finally {
                    iccDataPinned.Free();
                }
            }

            return rawBitmap;
        }
    }
}
