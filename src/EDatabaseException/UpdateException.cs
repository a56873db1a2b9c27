using lanlaNix.LocalServer;

namespace lanlaNix.E
{
    public sealed class UpdateException : BoxException
    {
        private readonly IDatabase database;

        internal UpdateException(IDatabase database, string msg)
            : base(msg)
        {
            this.database = database;
        }

        public IDatabase Database
        {
            get { return this.database; }
        }
    }
}
