using lanlaNix.E;
using lanlaNix.LocalServer;
using Xunit;

namespace lanlaNix.Tests.Queries
{
    public class QlMember
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public int Age { get; set; }
    }

    public class QueriesTests : IDisposable
    {
        private readonly DirectoryInfo dir = Directory.CreateTempSubdirectory("lanlaNix-ql-");
        private DB db;
        private AutoBox auto;

        public QueriesTests()
        {
            Open();
            var rows = new[] { (1L, "Ann", 31), (2L, "Bob", 25), (3L, "Ann", 18), (4L, "Cid", 40), (5L, "Ann", 22), (6L, "Dan", 29) };
            foreach (var (id, name, age) in rows)
            {
                Assert.True(auto.Insert("Member", new QlMember { Id = id, Name = name, Age = age }));
            }
        }

        private void Open()
        {
            db = new DB(1, dir.FullName);
            db.GetConfig().EnsureTable<QlMember>("Member", "Id");
            db.GetConfig().EnsureIndex<QlMember>("Member", "Name");
            auto = db.Open();
        }

        public void Dispose()
        {
            db.Dispose();
            dir.Delete(true);
        }

        private long[] Ids(string ql, params object[] args) => auto.Select<QlMember>(ql, args).Select(m => m.Id).ToArray();

        // Runs a query that must fail, and fails the test if it does not end within 10 s.
        private static Exception Fails(Func<object> query)
        {
            var t = Task.Run(query);
            Assert.True(((IAsyncResult)t).AsyncWaitHandle.WaitOne(10000), "query hung");
            Assert.True(t.IsFaulted, "query did not fail");
            return t.Exception.InnerException;
        }

        [Fact]
        public void AutoBoxSelectJob()
        {
            Assert.Equal(new long[] { 5, 1 }, Ids("from Member where Name==? & Age>? order by Id desc limit 0,10", "Ann", 20));

            List<Local> locals = auto.Select("from Member where Id>=?", 2L);
            Assert.Equal(new object[] { 2L, 3L, 4L, 5L, 6L }, locals.Select(l => l["Id"]).ToArray());
            Assert.Equal("Bob", locals[0]["Name"]);

            Assert.Equal(4, auto.SelectCount("from Member where Age<?", 30));
        }

        [Fact]
        public void KeyIndexAndScanPaths()
        {
            // key range, in key order
            Assert.Equal(new long[] { 3, 4, 5 }, Ids("from Member where Id>? & Id<=?", 2L, 5L));
            // index made with EnsureIndex: rows come in Name order, so the index was walked
            Assert.Equal(new long[] { 1, 3, 5, 2, 4, 6 }, Ids("from Member where Name>=?", "A"));
            Assert.Equal(new long[] { 2, 4 }, Ids("from Member where Name>=? & Name<?", "B", "D"));
            // no index on Age: a scan
            Assert.Equal(new long[] { 1, 4, 6 }, Ids("from Member where Age>=?", 29));
        }

        [Fact]
        public void AndOrConditions()
        {
            Assert.Equal(new long[] { 3, 5 }, Ids("from Member where Name==? & Age<?", "Ann", 30));
            Assert.Equal(new long[] { 1, 2, 4 }, Ids("from Member where Name==? | Age>?", "Bob", 30));
            Assert.Equal(new long[] { 2, 6 }, Ids("from Member where Name==? | Name==?", "Dan", "Bob"));
            // two conditions on one field around another are merged into one range
            Assert.Equal(new long[] { 5 }, Ids("from Member where Age>? & Name==? & Age<?", 18, "Ann", 31));
        }

        [Fact]
        public void OrderByAndLimit()
        {
            Assert.Equal(new long[] { 4, 1, 6, 2, 5, 3 }, Ids("from Member order by Age desc"));
            Assert.Equal(new long[] { 5, 4, 3 }, Ids("from Member where Id>? & Id<=? order by Id desc", 2L, 5L));
            Assert.Equal(new long[] { 5, 3, 1, 2, 4, 6 }, Ids("from Member order by Name, Id desc"));

            Assert.Equal(new long[] { 2, 3 }, Ids("from Member limit 1,2"));
            Assert.Equal(new long[] { 6, 2 }, Ids("from Member order by Age desc limit ?,?", 2, 2));
            // one number is the start: LimitNode.CreateNode makes the count -1 (all the rest)
            Assert.Equal(new long[] { 3, 4, 5, 6 }, Ids("from Member limit 2"));
        }

        [Fact]
        public void StarPrefixPreloadsTheSameRows()
        {
            // '*' sets BoxContext.Select flagA → QueryRunner load → RowPreloader, which reads the rows in file order first;
            // reopen so nothing is cached and the preload really reads.
            db.Dispose();
            Open();
            using (var box = auto.Cube())
            {
                var ids = box.Select<QlMember>("*from Member where Age>? order by Age desc", 20).Select(m => m.Id).ToArray();
                Assert.Equal(new long[] { 4, 1, 6, 2, 5 }, ids);
                Assert.Equal(3, box.SelectCount("*from Member where Name==?", "Ann"));
            }
        }

        [Fact]
        public void BangPrefixKeepsReadRowsForConflict()
        {
            using (var box = auto.Cube())
            {
                // '!' does not reverse: rows come in key order, and '*!' strips both marks
                Assert.Equal(new long[] { 2, 3 }, box.Select<QlMember>("!from Member where Id<=? & Id>=?", 3L, 2L).Select(m => m.Id).ToArray());
                Assert.Equal(new long[] { 2, 3 }, box.Select<QlMember>("*!from Member where Id<=? & Id>=?", 3L, 2L).Select(m => m.Id).ToArray());
                Assert.True(auto.Update("Member", new QlMember { Id = 2, Name = "Bob", Age = 26 }));
                box["Member"].Insert(new QlMember { Id = 20, Name = "Zed", Age = 1 });
                Assert.Equal(CommitResult.Conflict.Ord, box.Commit().Ord);
            }
            using (var box = auto.Cube())
            {
                Assert.Single(box.Select<QlMember>("from Member where Id==?", 3L));
                Assert.True(auto.Update("Member", new QlMember { Id = 3, Name = "Ann", Age = 19 }));
                box["Member"].Insert(new QlMember { Id = 21, Name = "Zed", Age = 1 });
                Assert.Equal(CommitResult.OK.Ord, box.Commit().Ord);
            }
            Assert.Null(auto.Get<QlMember>("Member", 20L));
            Assert.NotNull(auto.Get<QlMember>("Member", 21L));
        }

        [Fact]
        public void ParameterCountNotMatching()
        {
            Assert.IsType<IndexOutOfRangeException>(Fails(() => auto.Select<QlMember>("from Member where Name==? & Age>?", "Ann")));
            // extra arguments are not read
            Assert.Equal(new long[] { 1, 3, 5 }, Ids("from Member where Name==?", "Ann", 99));
        }

        [Fact]
        public void UnknownTableAndMalformedQL()
        {
            Assert.Contains("TableNotFound", Fails(() => auto.Select<QlMember>("from Nope where Id==?", 1L)).Message);
            Assert.Contains("TableNotFound", Fails(() => auto.SelectCount("from Nope")).Message);

            Assert.IsType<UnexpectedException>(Fails(() => auto.Select<QlMember>("select * from Member")));
            Assert.IsType<UnexpectedException>(Fails(() => auto.Select<QlMember>("from Member where (Id==?", 1L)));
            Assert.IsType<UnexpectedException>(Fails(() => auto.Select<QlMember>("from Member where Name==? Age>?", "Ann", 1)));
            Assert.IsType<UnexpectedException>(Fails(() => auto.Select<QlMember>("from Member limit x")));

            // the database still answers after the failures
            Assert.Equal(6, auto.SelectCount("from Member"));
        }
    }
}
