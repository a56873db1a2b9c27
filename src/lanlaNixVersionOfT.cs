/*
 * Builds a version label from a type name, version 5, the byte 240, build 118 and the pointer
 * width.
 */
using System;

namespace lanlaNix
{
    public abstract class lanlaNixVersion<T> where T : class
    {
        private const int BuildNumber = 118;

        public static string BuildVersion
        {
            get
            {
                // IntPtr.Size is 8 in a 64-bit process and 4 otherwise.
                return string.Concat(new object[] { typeof(lanlaNix.ByteCodes.Class0).Name, "  -", Version, "  -", (byte)240, "  -", BuildNumber, "  NET2 ", IntPtr.Size == 8 ? " 64bit" : " 32bit" });
            }
        }

        public static int Version
        {
            get { return 5; }
        }
    }
}
