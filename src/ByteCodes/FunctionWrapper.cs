/*
 * Wraps another IFunction and passes every Execute call straight through to it, while also keeping
 * one lazily created argument array.
 */
using System;
using lanlaNix.LocalServer;

namespace lanlaNix.ByteCodes
{
    sealed class FunctionWrapper : IFunction
    {
        private readonly IFunction function;

        private object[] iFunObjs;

        public FunctionWrapper(IFunction _function)
        {
            function = _function;
        }

        public override Object Execute(int argCount, Object[] args)
        {
            return function.Execute(argCount, args);
        }
        /// <summary>
        /// Only the first call allocates, using that call's len; every later call returns the same
        /// array, whatever len it passes.
        /// </summary>
        internal Object[] GetArgumentArray(int len)
        {
            if (iFunObjs == null)
            {
                iFunObjs = new Object[len];
            }
            return iFunObjs;
        }
    }
}
