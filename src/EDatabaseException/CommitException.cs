/*
 * A BoxException with a message; only this assembly can construct it.
 */
using lanlaNix.LocalServer;

namespace lanlaNix.E
{
	public class CommitException : BoxException
	{
        
        internal CommitException(string msg)
            : base(msg)
        {
        }
	}
}
