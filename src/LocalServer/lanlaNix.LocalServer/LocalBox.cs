using System;
using lanlaNix.LocalServer.IO;

using lanlaNix.ByteCodes;
namespace lanlaNix.LocalServer
{
    public abstract class Box : IDisposable, IBox
    {
        internal C29 Core;

        internal LocalDatabaseServer ldbs;
        public readonly long LocalAddress;
        public readonly long DestAddress;

        private bool InLocalCommit = false;

        internal Box(LocalDatabaseServer p, C29 v)
        {
            var socket = v.f106.f687;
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
            this.Core = C34.m128(this.Core);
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
                if (ret != null)
                {
                    this.Core.m91().f75 = ret;
                    return CommitResult.IndexConstraint;
                }

                return C12.m38(this.Core.m101(commitEvent == null ? null : (D1)delegate()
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

                this.Core.Dispose();
            }

        }

        public long NewId(byte name = 0, long step = 1)
        {
            return this.Core.m114(name, step);
        }


        public long SelectCount(string QL, params object[] arguments)
        {
            bool Diff = QL[0] == '*';
            if (Diff)
            {
                QL = QL.Substring(1);
            }
            long count = 0;
            var qItems = this.ParseQL(QL);
            var boxer = C238.Bind<object>(qItems, arguments);
            var e = this.Core.m103<object>(boxer, Diff, false);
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
            var boxer = C238.Bind<V>(qItems, arguments);
            return this.Core.m103<V>(boxer, Diff_, Reverse);
        }

        internal C203 ParseQL(string QL)
        {
            return C238.Compile(QL, this.Core);
        }


        private ILocalBox Local()
        {
            return (ILocalBox)this;
        }
    }
}
