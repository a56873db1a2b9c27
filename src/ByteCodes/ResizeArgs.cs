/*
 * Holds a previous and a new length, both as 64-bit values.
 */
namespace lanlaNix.ByteCodes
{
    internal sealed class ResizeArgs
    {
        public long OldLength;
        public long NewLength;
    }
}
