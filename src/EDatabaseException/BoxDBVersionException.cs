/*
 * A BoxException with a message; only this assembly can construct it.
 */
using lanlaNix.LocalServer;

namespace lanlaNix.E
{
	public class BoxDBVersionException : BoxException
	{
        
        internal BoxDBVersionException(string msg)
            : base(msg)
        {
        }
	}
}
