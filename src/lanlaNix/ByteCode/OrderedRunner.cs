using System;
using System.Threading;

namespace lanlaNix.ByteCodes
{
    internal sealed class C158 : IDisposable
    {
        private int count;
        private D1 waitAction;
        private int turn = 1;
        private ManualResetEvent signal = new ManualResetEvent(true);

        public C158()
        {
            waitAction = new D1(C170.Initial);
        }

        public D3<C19> m55(D3<C19> func)
        {
            int ticket = C170.m71(ref count, 1);
            return delegate
            {
                while (ticket != C170.m71(ref turn, 0))
                {
                    waitAction();
                    signal.WaitOne();
                }
                signal.Reset();
                try
                {
                    C19 result = func();
                    return result;
                }
                finally
                {
                    signal.Set();
                    C170.m71(ref turn, 1);
                }
            };
        }

        public void Dispose()
        {
            signal = C34.m128(signal);
            waitAction = null;
        }
    }
}
