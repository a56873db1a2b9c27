using System;
using System.Threading;

namespace lanlaNix.ByteCodes
{
    internal sealed class OrderedRunner : IDisposable
    {
        private int count;
        private ActionHandler waitAction;
        private int turn = 1;
        private ManualResetEvent signal = new ManualResetEvent(true);

        public OrderedRunner()
        {
            waitAction = new ActionHandler(XSystem.Initial);
        }

        public FuncHandler<CommitResult> Wrap(FuncHandler<CommitResult> func)
        {
            int ticket = XSystem.Add(ref count, 1);
            return delegate
            {
                while (ticket != XSystem.Add(ref turn, 0))
                {
                    waitAction();
                    signal.WaitOne();
                }
                signal.Reset();
                CommitResult result = func();
                signal.Set();
                XSystem.Add(ref turn, 1);
                return result;
            };
        }

        public void Dispose()
        {
            signal = DisposeUtil.TryDispose(signal);
            waitAction = null;
        }
    }
}
