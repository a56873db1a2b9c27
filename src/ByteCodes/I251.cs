/*
 * Reads up to count bytes from the 64-bit position p into buffer at pos, returning an int.
 */
namespace lanlaNix.ByteCodes
{
    internal interface I251
    {
         int read64(long p, byte[] buffer, int pos, int count);
    }
}
