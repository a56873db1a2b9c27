/*
 * Writes the implementing object to the given I250 target.
 */
namespace lanlaNix.ByteCodes
{
    internal interface I256
    {
         void write(I250 r);
    }
}
