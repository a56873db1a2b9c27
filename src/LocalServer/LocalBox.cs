/*
 * Box is a unit of work on a local database, with its source and destination addresses taken from
 * the current transaction's replication socket. Indexers and Bind build Binder objects over the
 * box cast to ILocalBox. Select and SelectCount compile a query string against Core and run it.
 * Commit runs the subclass's BeforeCommit check, then commits Core's changes, and disposes Core at
 * the end of every call that gets past the re-entry check.
 */
using System;
using lanlaNix.LocalServer.IO;

using lanlaNix.ByteCodes;
namespace lanlaNix.LocalServer
{
    public abstract class Box : IDisposable, IBox
    {
        internal BoxContext Core;

        internal LocalDatabaseServer ldbs;
        public readonly long LocalAddress;
        public readonly long DestAddress;

        /// <summary>
        /// Set while the commit callback runs, so a Commit call made from inside that callback
        /// returns OK at once without committing or disposing Core.
        /// </summary>
        private bool InLocalCommit = false;

        internal Box(LocalDatabaseServer p, BoxContext v)
        {
            var socket = v.CurrentTransaction.ReplicationSocket;
            this.LocalAddress = socket.SourceAddress;
            this.DestAddress = socket.DestAddress;
            this.Core = v;
            this.ldbs = p;

        }

        public Binder this[string tableName]
        {
            get
            {
                return this.Bind(tableName);
            }
        }
        public Binder Bind(string tableName)
        {
            return new Binder(this.Local(), tableName, FNone.Value);
        }
        public Binder this[string tableName, params object[] ks]
        {
            get
            {
                return this.Bind(tableName, ks);
            }
        }
        public Binder Bind(string tableName, params object[] ks)
        {
            // Zero keys bind with FNone.Value, and a single key is passed by itself. Two or more
            // keys are passed as the whole array, so ks {5} binds 5 while ks {1, 2} binds the
            // array {1, 2}.
            if (ks == null || ks.Length == 0)
            {
                return new Binder(this.Local(), tableName, FNone.Value);
            }
            if (ks.Length == 1)
            {
                return new Binder(this.Local(), tableName, ks[0]);
            }
            return new Binder(this.Local(), tableName, ks);
        }
        public Binder this[string tableName, object k]
        {
            get
            {
                return this.Bind(tableName, k);
            }
        }
        public Binder Bind(string tableName, object k)
        {
            return new Binder(this.Local(), tableName, k);
        }


        public void Dispose()
        {
            this.Core = DisposeHelper.SafeDispose(this.Core);
            this.ldbs = null;
        }

        protected abstract string BeforeCommit();

        public CommitResult Commit(OnCommit commitEvent = null)
        {
            if (this.InLocalCommit)
            {
                return CommitResult.OK;
            }
            try
            {
                var ret = this.BeforeCommit();
                // A non-null string from BeforeCommit vetoes the commit: it becomes the commit
                // log's error message and IndexConstraint is returned. Core is still disposed by
                // the finally block.
                if (ret != null)
                {
                    this.Core.GetCommitLog().ErrorMessage = ret;
                    return CommitResult.IndexConstraint;
                }

                // The callback is wrapped so that InLocalCommit is true only while it runs, and
                // the inner finally resets the flag even if the callback throws. The status from
                // CommitChanges is then mapped to a CommitResult.
                return CommitResultConverter.FromStatus(this.Core.CommitChanges(commitEvent == null ? null : (ActionCallback)delegate()
                {
                    this.InLocalCommit = true;
                    try
                    {
                        commitEvent();
                    }
                    finally
                    {
                        this.InLocalCommit = false;
                    }
                }
                ));

            }
            finally
            {
                commitEvent = null;

                // Runs on every path past the re-entry check, including a veto and an exception.
                this.Core.Dispose();
            }

        }

        public long NewId(byte name = 0, long step = 1)
        {
            return this.Core.NewId(name, step);
        }


        public long SelectCount(string QL, params object[] arguments)
        {
            // A leading '*' sets the Diff flag passed to Core.Select and is stripped before
            // parsing. The count comes from enumerating every result, and a null enumerable counts
            // as zero.
            bool Diff = QL[0] == '*';
            if (Diff)
            {
                QL = QL.Substring(1);
            }
            long count = 0;
            var qItems = this.ParseQL(QL);
            var boxer = SqlParser.Bind<object>(qItems, arguments);
            var e = this.Core.Select<object>(boxer, Diff, false);
            if (e == null)
            {
                return count;
            }
            var te = e.GetEnumerator();
            while (te.MoveNext())
            {
                count += 1;
            }
            te.Dispose();

            return count;
        }

        public IBEnumerable<Local> Select(string QL, params object[] arguments)
        {
            return this.Select<Local>(QL, arguments);
        }


        public IBEnumerable<V> Select<V>(string QL, params object[] arguments) where V : class, new()
        {
            // The first two characters may hold the '*' (Diff) and '!' (Reverse) flags in either
            // order, and one or two characters are stripped to match. For example, "!*Q" sets both
            // flags and parses "Q".
            bool Diff = QL[0] == '*' || QL[1] == '*';
            bool Reverse = QL[0] == '!' || QL[1] == '!';
            if (Diff && Reverse)
            {
                QL = QL.Substring(2);
            }
            else if (Diff || Reverse)
            {
                QL = QL.Substring(1);
            }

            var qItems = this.ParseQL(QL);

            bool Diff_ = Diff;
            var boxer = SqlParser.Bind<V>(qItems, arguments);
            return this.Core.Select<V>(boxer, Diff_, Reverse);
        }

        internal ExpressionNode ParseQL(string QL)
        {
            return SqlParser.Compile(QL, this.Core);
        }


        private ILocalBox Local()
        {
            return (ILocalBox)this;
        }
    }
}
