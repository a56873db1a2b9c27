using lanlaNix.LocalServer;
using Xunit;

namespace lanlaNix.Tests.Transactions
{
    public class Member
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public int Age { get; set; }
    }

    public class Post
    {
        public long Id { get; set; }
        public string Title { get; set; }
        public long Version { get; set; }
    }

    public class TransactionsTests : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory("lanlaNix-tx-").FullName;
        private readonly List<DB> dbs = new List<DB>();

        public void Dispose()
        {
            foreach (var db in dbs) { db.Dispose(); }
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }

        private DB NewDB(bool uniqueName = false, bool increment = false)
        {
            var db = new DB(1, folder);
            db.GetConfig().EnsureTable<Member>("Member", "Id");
            if (uniqueName)
            {
                db.GetConfig().EnsureIndex<Member>("Member", true, "Name");
            }
            if (increment)
            {
                db.GetConfig().EnsureTable<Post>("Post", "Id");
                db.GetConfig().EnsureUpdateIncrementIndex<Post>("Post", "Version");
            }
            dbs.Add(db);
            return db;
        }

        private static Member M(long id, string name, int age = 20)
        {
            return new Member { Id = id, Name = name, Age = age };
        }

        // J6: insert, update by key, delete by key in one box; Commit returns OK and all three hold.
        [Fact]
        public void BoxInsertUpdateDeleteCommitOK()
        {
            var auto = NewDB().Open();
            auto.Insert("Member", M(2, "Bob"));
            auto.Insert("Member", M(3, "Cid"));
            using (var box = auto.Cube())
            {
                Assert.True(box["Member"].Insert(M(1, "Ann")).Has());
                Assert.True(box["Member", 2L].Update(M(2, "Bobby", 40)).Has());
                Assert.True(box["Member", 3L].Delete().Has());
                Assert.False(box["Member", 9L].Delete().Has());
                Assert.Equal(CommitResult.OK, box.Commit());
            }
            Assert.Equal("Ann", auto.Get<Member>("Member", 1L).Name);
            Assert.Equal(40, auto.Get<Member>("Member", 2L).Age);
            Assert.Null(auto.Get<Member>("Member", 3L));
        }

        // J6: two boxes change the same record; the later commit is refused, the first one stays.
        [Fact]
        public void SecondBoxChangingSameRecordGetsConflict()
        {
            var auto = NewDB().Open();
            auto.Insert("Member", M(1, "Ann"));
            using (var a = auto.Cube())
            using (var b = auto.Cube())
            {
                a["Member", 1L].Update(M(1, "A", 1));
                b["Member", 1L].Update(M(1, "B", 2));
                Assert.Equal(CommitResult.OK, a.Commit());
                Assert.Equal(CommitResult.Conflict, b.Commit());
            }
            Assert.Equal("A", auto.Get<Member>("Member", 1L).Name);
        }

        // J6: a unique index or a repeated key is refused at commit; Assert throws, the messages carry the engine's text.
        [Fact]
        public void UniqueIndexAndRepeatedKeyAreRefused()
        {
            var auto = NewDB(uniqueName: true).Open();
            auto.Insert("Member", M(1, "Ann"));

            var box = auto.Cube();
            box["Member"].Insert(M(2, "Ann"));
            CommitResult r = box.Commit();
            Assert.True(r.Equals(CommitResult.Duplicate) || r.Equals(CommitResult.IndexConstraint), r.ToString());
            var e = Assert.Throws<lanlaNix.E.CommitException>(() => r.Assert());
            Assert.Contains(r.ToString(), e.Message);
            Assert.False(r.Assert(null));
            string msg = r.GetErrorMsg((Box)box);
            Assert.False(string.IsNullOrEmpty(msg));
            Assert.Equal(r + " , " + msg, r.ToString((Box)box));
            box.Dispose();
            Assert.Null(auto.Get<Member>("Member", 2L));

            using (var b2 = auto.Cube())
            {
                b2["Member"].Insert(M(1, "Zed"));
                CommitResult r2 = b2.Commit();
                Assert.True(r2.Equals(CommitResult.Duplicate) || r2.Equals(CommitResult.IndexConstraint), r2.ToString());
            }
            Assert.Equal("Ann", auto.Get<Member>("Member", 1L).Name);
            Assert.Throws<lanlaNix.E.CommitException>(() => auto.Insert("Member", M(1, "Zed")));
        }

        // J6: Commit(onCommit) runs the callback during the commit; a box disposed without Commit changes nothing.
        [Fact]
        public void CommitCallbackRunsAndUncommittedBoxChangesNothing()
        {
            var auto = NewDB().Open();
            auto.Insert("Member", M(1, "Ann"));
            int calls = 0;
            using (var box = auto.Cube())
            {
                box["Member"].Insert(M(2, "Bob"));
                Assert.Equal(CommitResult.OK, box.Commit(() => { calls++; }));
            }
            Assert.Equal(1, calls);
            Assert.NotNull(auto.Get<Member>("Member", 2L));

            using (var box = auto.Cube())
            {
                box["Member"].Insert(M(3, "Cid"));
                box["Member", 1L].Update(M(1, "Changed"));
                box["Member", 2L].Delete();
            }
            Assert.Null(auto.Get<Member>("Member", 3L));
            Assert.Equal("Ann", auto.Get<Member>("Member", 1L).Name);
            Assert.NotNull(auto.Get<Member>("Member", 2L));
        }

        // J7: deferred Update/Delete/Insert/Replace return objects that are written only at Commit.
        [Fact]
        public void DeferredEditsApplyAtCommit()
        {
            var auto = NewDB().Open();
            auto.Insert("Member", M(1, "Ann"));
            auto.Insert("Member", M(2, "Bob"));
            auto.Insert("Member", M(4, "Dan"));
            using (var box = auto.Cube())
            {
                Member u = box["Member", 1L].Update<Member>();
                Assert.Equal("Ann", u.Name);
                u.Name = "Annie";
                Assert.Equal("Bob", box["Member", 2L].Delete<Member>().Name);
                Member n = box["Member", 3L].Insert<Member>();
                Assert.Equal(3L, n.Id);
                n.Name = "Cid";
                Member rp = box["Member", 4L].Replace<Member>();
                Assert.Equal("Dan", rp.Name);
                rp.Age = 99;
                Member rn = box["Member", 5L].Replace<Member>();
                Assert.Equal(5L, rn.Id);
                rn.Name = "Eve";
                Assert.Null(box["Member", 8L].Update<Member>());

                Assert.Equal("Ann", auto.Get<Member>("Member", 1L).Name);
                Assert.NotNull(auto.Get<Member>("Member", 2L));
                Assert.Null(auto.Get<Member>("Member", 3L));
                Assert.Equal(CommitResult.OK, box.Commit());
            }
            Assert.Equal("Annie", auto.Get<Member>("Member", 1L).Name);
            Assert.Null(auto.Get<Member>("Member", 2L));
            Assert.Equal("Cid", auto.Get<Member>("Member", 3L).Name);
            Assert.Equal(99, auto.Get<Member>("Member", 4L).Age);
            Assert.Equal("Eve", auto.Get<Member>("Member", 5L).Name);
        }

        // J7: a deferred edit that cannot run at commit is refused as IndexConstraint with its description.
        [Fact]
        public void DeferredEditFailingAtCommitIsRefused()
        {
            var auto = NewDB().Open();
            auto.Insert("Member", M(1, "Ann"));
            using (var box = auto.Cube())
            {
                box["Member", 1L].Delete<Member>();
                Assert.True(box["Member", 1L].Delete().Has());
                CommitResult r = box.Commit();
                Assert.Equal(CommitResult.IndexConstraint, r);
                Assert.Contains("Delete Member", r.GetErrorMsg((Box)box));
            }
            Assert.Equal("Ann", auto.Get<Member>("Member", 1L).Name);
        }

        // J8: NewId increases per name, from box and AutoBox, and continues after reopen.
        [Fact]
        public void NewIdIncreasesPerNameAndSurvivesReopen()
        {
            var db = NewDB();
            var auto = db.Open();
            long a1 = auto.NewId(0, 1);
            long a2 = auto.NewId(0, 1);
            long b1 = auto.NewId(1, 10);
            long a3, b2;
            using (var box = auto.Cube())
            {
                a3 = box.NewId(0, 1);
                b2 = box.NewId(1, 10);
            }
            Assert.True(a1 < a2 && a2 < a3, a1 + " " + a2 + " " + a3);
            Assert.Equal(b1 + 10, b2);
            auto.Insert("Member", M(1, "Ann"));
            db.Dispose();

            var auto2 = NewDB().Open();
            Assert.True(auto2.NewId(0, 1) > a3);
            Assert.True(auto2.NewId(1, 10) > b2);
        }

        // EnsureUpdateIncrementIndex: each insert and update takes the next counter value; the index orders by it.
        [Fact]
        public void UpdateIncrementFieldAdvancesAndOrders()
        {
            var db = NewDB(increment: true);
            var auto = db.Open();
            auto.Insert("Post", new Post { Id = 1, Title = "a" });
            auto.Insert("Post", new Post { Id = 2, Title = "b" });
            long v1 = auto.Get<Post>("Post", 1L).Version;
            long v2 = auto.Get<Post>("Post", 2L).Version;
            Assert.True(v1 > 0 && v2 > v1, v1 + " " + v2);

            auto.Update("Post", new Post { Id = 1, Title = "a2" });
            long v1b = auto.Get<Post>("Post", 1L).Version;
            Assert.True(v1b > v2, v1b + " " + v2);

            var order = auto.Select<Post>("from Post order by Version").Select(p => p.Id).ToList();
            Assert.Equal(new long[] { 2, 1 }, order);
            Assert.Single(auto.Select<Post>("from Post where Version>?", v2));
        }
    }
}
