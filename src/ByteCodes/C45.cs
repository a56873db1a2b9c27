/*
 * Creates a C173 sized by the caller and hooks it into C42 performance logging under the
 * "DatabaseConfig.SwapFileBuffer" label.
 */
namespace lanlaNix.ByteCodes
{
    internal class C45
    {
        public static C173 swapFileBuffer(int size)
        {
            // A zero or negative request still yields a queue of size 1.
            if (size < 1)
            {
                size = 1;
            }

            C173 q = new C173(size);
            C42.loop(q, "DatabaseConfig.SwapFileBuffer", size);
            return q;
        }
    }
}
