using System;
using lanlaNix.LocalServer;

namespace lanlaNix.ByteCodes
{
    sealed class C10 : IFunction
    {
        private readonly IFunction function;

        private object[] iFunObjs;

        public C10(IFunction _function)
        {
            function = _function;
        }

        public override Object Execute(int argCount, Object[] args)
        {
            return function.Execute(argCount, args);
        }
        internal Object[] m28(int len)
        {
            if (iFunObjs == null)
            {
                iFunObjs = new Object[len];
            }
            return iFunObjs;
        }
    }
}
