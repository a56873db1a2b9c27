using lanlaNix.LocalServer;
using System.Threading;


namespace lanlaNix.ByteCodes
{
    internal sealed class PlatformHelper
    {
        private static readonly object _lock = new object();
        private static long LockedAdd(ref long x, long y)
        {
            lock (_lock)
            {
                x += y;
                return x;
            }
        }

        public static long AtomicAdd(ref long x, long y)
        {
            try
            {
                return System.Threading.Interlocked.Add(ref x, y);
            }
            catch
            {
                return LockedAdd(ref x, y);
            }
        }

        public static int AtomicAdd(ref int x, int y)
        {
            return System.Threading.Interlocked.Add(ref x, y);
        }

        public static string InternString(string key)
        {
            return MTable.Intern(key);
        }

        public static void Initial()
        {
            MTable.Sleep(0);
        }
    }


}
