/*
 * Sentinel for "no value". The private constructor makes Value the only instance, so callers test
 * for it by reference.
 */
namespace lanlaNix.LocalServer
{
    public sealed class FNone
    {
        private FNone()
        {

        }

        public override string ToString()
        {
            return "NonValue";
        }

        public readonly static FNone Value = new FNone();
    }

}
