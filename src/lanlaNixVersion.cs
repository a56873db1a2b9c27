/*
 * Builds a version banner string and holds a runtime check run at start-up. BuildVersion joins
 * C6's runtime type name, the fixed Version, two constants, a target label and the process
 * bitness. C6.CheckRuntime throws PlatformNotSupportedException when C6's runtime name is
 * "EmptyClass" and checking is enabled. It then calls MTable.Preload and ignores any exception
 * from it.
 */
using System;
using lanlaNix.ByteCodes;

namespace lanlaNix
{
    public sealed class lanlaNixVersion
    {
        public lanlaNixRelease VersionType;

        private const int _DBVER_S3_SUB_ = 157;

        public static int Ver_637231891836819206;

        public static string BuildVersion
        {
            get
            {
                // With C6 named as declared, a 64-bit process gives "C6  -5  -240  -157  NET2
                // 64bit"; IntPtr.Size of 8 picks " 64bit", anything else " 32bit".
                return typeof(C6).Name + "  -" + Version + "  -" + 240 + "  -" + _DBVER_S3_SUB_ + "  NET2 "
                    + (IntPtr.Size == 8 ? " 64bit" : " 32bit");
            }
        }

        public static int Version
        {
            get { return 5; }
        }
    }
}

namespace lanlaNix.ByteCodes
{
    sealed class C6
    {
        private C6()
        {
        }

        internal static void CheckRuntime()
        {
            MessageTemplate.Copyright.ToString();
            // Compares the class's runtime type name with a fixed string; setting CheckEnabled to
            // false skips the throw.
            if ("EmptyClass" == typeof(C6).Name && CheckEnabled)
            {
                throw new PlatformNotSupportedException();
            }
            try
            {
                // Any exception from preloading is swallowed, so the check still completes.
                MTable.Preload();
            }
            catch
            {
            }
        }

        public static bool IsType<T>()
        {
            return typeof(T) == typeof(C6);
        }

        public static void Noop()
        {

        }

        internal static bool CheckEnabled = true;

        public static readonly C6 Instance = new C6();
    }

}
