/*
 * Declares an empty marker class used as the type of a version field.
 */
namespace lanlaNix
{
    public sealed class lanlaNixRelease
    {
    }
}
