/*
 * Returns the I255 block that belongs to the given C260.
 */
namespace lanlaNix.ByteCodes
{
    internal interface I257
    {
        I255 block(C260 rid);
    }
}
