using System;
using System.Threading;

namespace lanlaNix.ByteCodes
{
    internal sealed class OrderedRunner : IDisposable
    {
        private int count;
        private ActionCallback waitAction;
        private int turn = 1;
        private ManualResetEvent signal = new ManualResetEvent(true);

        public OrderedRunner()
        {
            waitAction = new ActionCallback(PlatformHelper.Initial);
        }

        public ResultCallback<CommitRecord> WrapInOrder(ResultCallback<CommitRecord> func)
        {
            int ticket = PlatformHelper.AtomicAdd(ref count, 1);
            return delegate
            {
                while (ticket != PlatformHelper.AtomicAdd(ref turn, 0))
                {
                    waitAction();
                    signal.WaitOne();
                }
                signal.Reset();
                try
                {
                    return func();
                }
                finally
                {
                    signal.Set();
                    PlatformHelper.AtomicAdd(ref turn, 1);
                }
            };
        }

        public void Dispose()
        {
            signal = DisposeHelper.SafeDispose(signal);
            waitAction = null;
        }
    }
}
