/*
 * A sealed BoxException; CommitChanges turns one raised during validation into IndexConstraint.
 */
using lanlaNix.LocalServer;

namespace lanlaNix.E
{
    public sealed class OverLimitedException : BoxException
    {
        internal OverLimitedException(string msg)
            : base(msg)
        {
        }
    }
}
