/*
 * Writes len bytes of data, starting at dpos, to the 64-bit position cpos.
 */
namespace lanlaNix.ByteCodes
{
    internal interface I250
    {
         void write64(long cpos, byte[] data, int dpos, int len);
    }
}
