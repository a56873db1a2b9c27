/*
 * Plain holder for a box count and an exception, with no behavior of its own.
 */
using System;

namespace lanlaNix.LocalServer
{
    public sealed class DBStatus
    {
        public int BoxCount;
        public Exception Shutdown;
    }
}
