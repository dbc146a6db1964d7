/*
 * Moves strings between managed code and the native library as UTF-8.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Valsatia {
    public class RawBitmapUtilities {
        [DllImport("libRawBitmap", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RawBitmap_UnRefObject(IntPtr instance);

        [DllImport("libRawBitmap", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RawBitmap_FreeBuffer(IntPtr buffer);

        /// <summary>
        /// Reads a null-terminated UTF-8 string and then frees the native buffer, so the caller
        /// gives up ownership of it; a zero pointer or a null read yields an empty string.
        /// </summary>
        public static string IntPtrToStringUTF8(IntPtr nativeString) {
            if (nativeString == IntPtr.Zero) {
               return string.Empty;
            }

            var utf8 = Marshal.PtrToStringUTF8(nativeString);
            RawBitmap_FreeBuffer(nativeString);
            if (utf8 == null) {
                utf8 = string.Empty;
            }

            return utf8;
        }

        /// <summary>
        /// Appends a null terminator and copies the UTF-8 bytes to unmanaged memory for setter. The
        /// memory is freed afterwards, even on exception, so setter must not keep the pointer.
        /// </summary>
        public static void StringToUtf8IntPtr(string value, Action<IntPtr> setter) {
            var bytes = Encoding.UTF8.GetBytes(value + '\0');
            IntPtr ptr = Marshal.AllocHGlobal(bytes.Length);

            try {
                Marshal.Copy(bytes, 0, ptr, bytes.Length);
                setter(ptr);
            }
            finally {
                Marshal.FreeHGlobal(ptr);
            }
        }
    }
}
