/*
 * Results of tree updates and commits; C68 treats only HAS_ADD from tree.set as success, and
 * __NONE__ is 0.
 */
namespace lanlaNix.ByteCodes
{
    internal enum E129
    {
        __NONE__,
        HAS_ADD,
        HAS_DEL,
        E129_ADD_UPDATE,
    }
}
