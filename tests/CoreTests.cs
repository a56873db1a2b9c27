using System.IO;
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.IO;
using Xunit;

namespace lanlaNix.Tests.Core
{
    public class Member
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public int Age { get; set; }
        public string Note { get; set; }
    }

    public class CoreTests
    {
        static DB NewDb(string folder, bool uniqueName = false)
        {
            var db = new DB(1, folder);
            Ensure(db, uniqueName);
            return db;
        }

        static void Ensure(DB db, bool uniqueName = false)
        {
            db.GetConfig().EnsureTable<Member>("Member", "Id");
            db.GetConfig().EnsureIndex<Member>("Member", uniqueName, "Name");
        }

        static void InTemp(Action<string> body)
        {
            var dir = Directory.CreateTempSubdirectory("lanlaNix-core-");
            try { body(dir.FullName); }
            finally { try { dir.Delete(true); } catch { } }
        }

        [Fact]
        public void FileDatabase_InsertGetUpdateReplaceDelete_ReopenReadsBack()
        {
            InTemp(folder =>
            {
                var db = NewDb(folder);
                var auto = db.Open();
                Assert.True(auto.Insert("Member", new Member { Id = 1, Name = "Ann", Age = 30 }));
                Assert.True(auto.Insert("Member", new Member { Id = 2, Name = "Bob", Age = 20 }));
                Assert.True(auto.Insert("Member", new Member { Id = 3, Name = "Cid", Age = 40 }));
                Assert.Equal("Ann", auto.Get<Member>("Member", 1L).Name);
                Assert.True(auto.Update("Member", new Member { Id = 2, Name = "Bob", Age = 21 }));
                Assert.True(auto.Replace("Member", new Member { Id = 3, Name = "Cy", Age = 41 }));
                Assert.True(auto.Replace("Member", new Member { Id = 4, Name = "Dee", Age = 50 }));
                Assert.True(auto.Insert("Member", new Member { Id = 5, Name = "Bob", Age = 5 }));
                Assert.True(auto.Delete("Member", 1L));
                Assert.Null(auto.Get<Member>("Member", 1L));
                db.Dispose();

                var db2 = NewDb(folder);
                try
                {
                    var a2 = db2.Open();
                    Assert.Null(a2.Get<Member>("Member", 1L));
                    Assert.Equal(21, a2.Get<Member>("Member", 2L).Age);
                    Assert.Equal("Cy", a2.Get<Member>("Member", 3L).Name);
                    Assert.Equal("Dee", a2.Get<Member>("Member", 4L).Name);
                    var names = a2.Select<Member>("from Member where Age>? order by Id", 20).Select(m => m.Name).ToArray();
                    Assert.Equal(new[] { "Bob", "Cy", "Dee" }, names);
                    Assert.Equal(2L, a2.SelectCount("from Member where Name==?", "Bob"));
                }
                finally { db2.Dispose(); }
            });
        }

        [Fact]
        public void Rules_ExistingKeyKept_MissingKeyUpdateDeleteFalse_UniqueIndexRefuses()
        {
            InTemp(folder =>
            {
                var db = NewDb(folder, uniqueName: true);
                try
                {
                    var auto = db.Open();
                    Assert.True(auto.Insert("Member", new Member { Id = 1, Name = "Ann", Age = 30 }));
                    var dup = Assert.Throws<lanlaNix.E.CommitException>(() => auto.Insert("Member", new Member { Id = 1, Name = "Other", Age = 99 }));
                    Assert.Contains("Duplicate", dup.Message);
                    var kept = auto.Get<Member>("Member", 1L);
                    Assert.Equal("Ann", kept.Name);
                    Assert.Equal(30, kept.Age);

                    Assert.False(auto.Update("Member", new Member { Id = 9, Name = "Nine" }));
                    Assert.False(auto.Delete("Member", 9L));
                    Assert.Null(auto.Get<Member>("Member", 9L));

                    var uniq = Assert.Throws<lanlaNix.E.CommitException>(() => auto.Insert("Member", new Member { Id = 2, Name = "Ann", Age = 1 }));
                    Assert.Contains("Duplicate", uniq.Message);
                    Assert.Null(auto.Get<Member>("Member", 2L));
                    Assert.True(auto.Insert("Member", new Member { Id = 2, Name = "Bea", Age = 2 }));
                    Assert.Throws<lanlaNix.E.CommitException>(() => auto.Update("Member", new Member { Id = 2, Name = "Ann", Age = 2 }));
                    Assert.Equal("Bea", auto.Get<Member>("Member", 2L).Name);
                    Assert.Equal(2L, auto.SelectCount("from Member"));
                }
                finally { db.Dispose(); }
            });
        }

        [Fact]
        public void MemoryDatabase_BufferReopensWithSameRecords_AndGrows()
        {
            var db = new DB(new byte[0]);
            Ensure(db);
            db.GetConfig().FileIncSize = 4096;
            var auto = db.Open();
            Assert.True(auto.Insert("Member", new Member { Id = 1, Name = "Ann" }));
            int first = db.GetBuffer().Length;
            for (long i = 2; i <= 300; i++)
            {
                Assert.True(auto.Insert("Member", new Member { Id = i, Name = "M" + i, Note = new string('x', 200) + i }));
            }
            byte[] bytes = db.GetBuffer();
            Assert.True(bytes.Length > first);
            db.Dispose();

            var db2 = new DB(bytes);
            Ensure(db2);
            try
            {
                var a2 = db2.Open();
                Assert.Equal("Ann", a2.Get<Member>("Member", 1L).Name);
                Assert.Equal(new string('x', 200) + 300, a2.Get<Member>("Member", 300L).Note);
                Assert.Equal(300L, a2.SelectCount("from Member"));
            }
            finally { db2.Dispose(); }
        }

        [Fact]
        public void CacheOnlyDatabase_InsertsAndGetsWithoutFile()
        {
            var db = new DB(DB.CacheOnlyArg);
            Ensure(db);
            try
            {
                var auto = db.Open();
                for (long i = 1; i <= 200; i++)
                {
                    Assert.True(auto.Insert("Member", new Member { Id = i, Name = "N" + i }));
                }
                Assert.True(auto.Update("Member", new Member { Id = 7, Name = "Seven" }));
                Assert.Equal("Seven", auto.Get<Member>("Member", 7L).Name);
                Assert.Equal("N200", auto.Get<Member>("Member", 200L).Name);
                Assert.Equal(200L, auto.SelectCount("from Member"));
                Assert.True(((CacheStreamConfig)db.GetConfig()).Length > 0);
            }
            finally { db.Dispose(); }
        }

        [Fact]
        public void ReadonlyStreams_ServeGetAndSelectOfAnotherDbsFile()
        {
            InTemp(folder =>
            {
                var w = new DB(1, folder);
                Ensure(w);
                var auto = w.Open();
                Assert.True(auto.Insert("Member", new Member { Id = 1, Name = "Ann", Age = 30 }));
                Assert.True(auto.Insert("Member", new Member { Id = 2, Name = "Bob", Age = 20 }));
                w.Dispose();

                string file = Path.Combine(folder, DatabaseConfig.GetNameByAddrDefault(1));
                var s1 = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                var s2 = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                var r = new DB(s1, s2);
                Ensure(r);
                try
                {
                    var ra = r.Open();
                    Assert.Equal("Bob", ra.Get<Member>("Member", 2L).Name);
                    var names = ra.Select<Member>("from Member where Age>? order by Id", 10).Select(m => m.Name).ToArray();
                    Assert.Equal(new[] { "Ann", "Bob" }, names);
                }
                finally { r.Dispose(); s1.Dispose(); s2.Dispose(); }
            });
        }

        [Fact]
        public void SharedFolder_TwoDbsAfterWaitAnotherApp_SeeEachOthersCommits()
        {
            InTemp(folder =>
            {
                var d1 = new DB(1, folder); Ensure(d1); d1.WaitAnotherApp(3000);
                var d2 = new DB(1, folder); Ensure(d2); d2.WaitAnotherApp(3000);
                d2.MinConfig();
                try
                {
                    using (var a = d1.Open()) { Assert.True(a.Insert("Member", new Member { Id = 1, Name = "One" })); }
                    using (var b = d2.Open())
                    {
                        Assert.Equal("One", b.Get<Member>("Member", 1L).Name);
                        Assert.True(b.Insert("Member", new Member { Id = 2, Name = "Two" }));
                    }
                    using (var a = d1.Open())
                    {
                        Assert.Equal("Two", a.Get<Member>("Member", 2L).Name);
                        Assert.Equal(2L, a.SelectCount("from Member"));
                    }
                }
                finally { d1.Dispose(); d2.Dispose(); }
            });
        }

        [Fact]
        public void SameFolderWithoutWaitAnotherApp_SecondOpenRefused()
        {
            InTemp(folder =>
            {
                var d1 = new DB(1, folder); Ensure(d1);
                var d2 = new DB(1, folder); Ensure(d2);
                try
                {
                    d1.Open();
                    var ex = Assert.ThrowsAny<Exception>(() => d2.Open());
                    Assert.Contains("Opened Twice", ex.ToString());
                }
                finally { d2.Dispose(); d1.Dispose(); }
            });
        }

        [Fact]
        public void OpenThatFailsOnAFile_LeavesItFreeForTheNextOpen()
        {
            InTemp(folder =>
            {
                var swap = Path.Combine(folder, DatabaseConfig.GetNameByAddrDefault(1) + ".swp");
                Directory.CreateDirectory(swap);
                var d1 = NewDb(folder);
                Assert.ThrowsAny<Exception>(() => d1.Open());
                d1.Dispose();
                Directory.Delete(swap);
                var d2 = NewDb(folder);
                try { Assert.True(d2.Open().Insert("Member", new Member { Id = 1, Name = "Ann" })); }
                finally { d2.Dispose(); }
            });
        }

        sealed class FolderServer : LocalDatabaseServer
        {
            readonly string folder;
            public FolderServer(string folder) { this.folder = folder; }
            protected override DatabaseConfig BuildDatabaseConfig(long address)
            {
                var config = new BoxFileStreamConfig { LocalRootPath = folder + Path.DirectorySeparatorChar };
                config.EnsureTable<Member>("Member", "Id");
                return config;
            }
        }

        [Fact]
        public void OwnServer_ServesGetInstance_AndConfigIsSupported()
        {
            InTemp(folder =>
            {
                var config = new BoxFileStreamConfig { LocalRootPath = folder + Path.DirectorySeparatorChar };
                Assert.True(config.IsSupported());

                using (var server = new FolderServer(folder))
                {
                    var auto = server.GetInstance(3).Get();
                    Assert.True(auto.Insert("Member", new Member { Id = 1, Name = "Own" }));
                    Assert.Same(server.GetInstance(3), auto.GetDatabase());
                }
                Assert.True(File.Exists(Path.Combine(folder, DatabaseConfig.GetNameByAddrDefault(3))));
                using (var server = new FolderServer(folder))
                {
                    Assert.Equal("Own", server.GetInstance(3).Get().Get<Member>("Member", 1L).Name);
                }
            });
        }
    }
}
