using System.IO;
using lanlaNix.LocalServer;
using Xunit;

namespace lanlaNix.Tests.Maintenance
{
    public class Item
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public int Age { get; set; }
    }

    public class MaintenanceTests
    {
        static DB NewDb(string folder)
        {
            var db = new DB(1, folder);
            db.GetConfig().EnsureTable<Item>("Item", "Id");
            db.GetConfig().EnsureIndex<Item>("Item", "Name");
            return db;
        }

        static void InTemp(Action<string> body)
        {
            var dir = Directory.CreateTempSubdirectory("lanlaNix-maint-");
            try { body(dir.FullName); }
            finally { try { dir.Delete(true); } catch { } }
        }

        [Fact]
        public void GetSchemata_GivesTablesAndIndexes_AndSortsRunQLByIndexUse()
        {
            InTemp(folder =>
            {
                var db = NewDb(folder);
                try
                {
                    var auto = db.Open();
                    auto.Insert("Item", new Item { Id = 1, Name = "Ann", Age = 30 });
                    auto.Select<Item>("from Item where Name==?", "Ann");
                    auto.Select<Item>("from Item where Age>?", 1);
                    auto.Select<Item>("from Item where Name==? & Age>?", "Ann", 1);

                    var schema = auto.GetDatabase().GetSchemata();
                    var table = (Dictionary<string, object>)schema["Item"];
                    Assert.Equal("Item", table["TableName"]);
                    var indexes = ((List<object>)table["Indexes"]).Cast<Dictionary<string, object>>().ToList();
                    Assert.Equal(new[] { "Item@Id", "Item@Name" }, indexes.Select(i => (string)i["IndexName"]));
                    Assert.Equal(new[] { true, false }, indexes.Select(i => (bool)i["IsKey"]));
                    Assert.Equal(new[] { true, false }, indexes.Select(i => (bool)i["IsUnique"]));
                    var idColumn = (Dictionary<string, object>)((List<object>)indexes[0]["Columns"]).Single();
                    Assert.Equal("Id", idColumn["Name"]);
                    Assert.Equal(8, idColumn["Length"]);

                    var full = (List<string[]>)schema["__FullIndexQL"];
                    var notFull = (List<string[]>)schema["__NotFullIndexQL"];
                    Assert.Equal(new[] { "from Item where Name==?", "Item@Name", "1" }, Assert.Single(full));
                    Assert.Equal(2, notFull.Count);
                    Assert.Contains(notFull, q => q.SequenceEqual(new[] { "from Item where Age>?", "Item@Id", "1" }));
                    Assert.Contains(notFull, q => q.SequenceEqual(new[] { "from Item where Name==? & Age>?", "Item@Name", "1" }));
                }
                finally { db.Dispose(); }
            });
        }

        [Fact]
        public void GetStatus_CountsBoxesOpenNow_NoShutdownWhileRunning()
        {
            InTemp(folder =>
            {
                var db = NewDb(folder);
                try
                {
                    var database = db.Open().GetDatabase();
                    Assert.Equal(0, database.GetStatus().BoxCount);
                    using (var box = database.Cube())
                    {
                        var open = database.GetStatus();
                        Assert.Equal(1, open.BoxCount);
                        Assert.Null(open.Shutdown);
                    }
                    var after = database.GetStatus();
                    Assert.Equal(0, after.BoxCount);
                    Assert.Null(after.Shutdown);
                }
                finally { db.Dispose(); }
            });
        }

        [Fact]
        public void DeleteDBFiles_OnClosedDatabase_SameAddressOpensEmpty()
        {
            InTemp(folder =>
            {
                var db = NewDb(folder);
                db.Open().Insert("Item", new Item { Id = 1, Name = "Ann", Age = 30 });
                db.Dispose();
                Assert.True(File.Exists(Path.Combine(folder, "db1.box")));

                var started = BoxSystem.DBDebug.StartWatch();
                BoxSystem.DBDebug.DeleteDBFiles(1L, folder + Path.DirectorySeparatorChar);
                Assert.True(BoxSystem.DBDebug.StopWatch() <= DateTime.Now - started);
                Assert.Empty(Directory.GetFiles(folder));

                var again = NewDb(folder);
                try
                {
                    var auto = again.Open();
                    Assert.Null(auto.Get<Item>("Item", 1L));
                    Assert.Equal(0L, auto.SelectCount("from Item"));
                }
                finally { again.Dispose(); }
            });
        }

        [Fact]
        public void PerformancePrint_ReceivesReportWhenSwapBufferOutgrowsItsSize()
        {
            var messages = new List<string>();
            BoxSystem.Performance.Print = m => { lock (messages) messages.Add(m); };
            try
            {
                InTemp(folder =>
                {
                    var db = NewDb(folder);
                    db.GetConfig().SwapFileBuffer = 64;
                    try
                    {
                        db.Open().Insert("Item", new Item { Id = 1, Name = "Ann", Age = 30 });
                    }
                    finally { db.Dispose(); }
                });
            }
            finally { BoxSystem.Performance.Print = null; }
            lock (messages)
            {
                Assert.Contains(messages, m => m.StartsWith("DatabaseConfig.SwapFileBuffer  Def ( 64 , 64 ), Used "));
            }
        }

        [Fact]
        public void Open_FileOfAnotherVersion_ThrowsBoxDBVersionException()
        {
            InTemp(folder =>
            {
                var db = NewDb(folder);
                db.Open().Insert("Item", new Item { Id = 1, Name = "Ann", Age = 30 });
                db.Dispose();

                // The header keeps lanlaNixVersion.Version as an Int32 at byte 400 of the file.
                var file = Path.Combine(folder, "db1.box");
                var bytes = File.ReadAllBytes(file);
                Assert.Equal(lanlaNixVersion.Version, BitConverter.ToInt32(bytes, 400));
                BitConverter.GetBytes(lanlaNixVersion.Version + 1).CopyTo(bytes, 400);
                File.WriteAllBytes(file, bytes);

                var other = NewDb(folder);
                try
                {
                    var e = Assert.Throws<lanlaNix.E.BoxDBVersionException>(() => other.Open());
                    Assert.Contains("DBFileIs " + (lanlaNixVersion.Version + 1) + " AssemblyIs " + lanlaNixVersion.Version, e.Message);
                }
                finally { other.Dispose(); }
            });
        }
    }
}
