using System.IO;
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.IO;
using lanlaNix.LocalServer.Replication;
using Xunit;

namespace lanlaNix.Tests.Replication
{
    public class Item
    {
        public long Id { get; set; }
        public string Name { get; set; }
    }

    public class ReplicationTests
    {
        static DB NewDb(string folder, long address = 1)
        {
            var db = new DB(address, folder);
            db.GetConfig().EnsureTable<Item>("Item", "Id");
            return db;
        }

        // a database with an address below 1 is a replica: it takes SlaveReplicate, not local commits
        const long ReplicaAddress = -1;

        static void InTemp(Action<string, string> body)
        {
            var a = Directory.CreateTempSubdirectory("lanlaNix-repl-");
            var b = Directory.CreateTempSubdirectory("lanlaNix-repl-");
            try { body(a.FullName, b.FullName); }
            finally
            {
                try { a.Delete(true); } catch { }
                try { b.Delete(true); } catch { }
            }
        }

        static string Names(AutoBox auto)
        {
            return string.Join(",", auto.Select<Item>("from Item order by Id").Select(i => i.Id + ":" + i.Name));
        }

        // Inserts 1,2,3, updates 2, deletes 3 as single commits, plus one commit with nothing in it.
        static void Work(AutoBox auto)
        {
            Assert.True(auto.Insert("Item", new Item { Id = 1, Name = "a" }));
            Assert.True(auto.Insert("Item", new Item { Id = 2, Name = "b" }));
            Assert.True(auto.Insert("Item", new Item { Id = 3, Name = "c" }));
            Assert.True(auto.Update("Item", new Item { Id = 2, Name = "B" }));
            Assert.True(auto.Delete("Item", 3L));
            using (var box = auto.Cube())
            {
                Assert.Equal(CommitResult.OK, box.Commit());
            }
        }

        static BEntity Single(BoxData data)
        {
            var acts = data.GetActions();
            Assert.Equal(ActionType.Begin, acts[0].ActionType);
            Assert.Equal(acts.Socket.ID, acts[0].Key);
            return acts.Skip(1).Single();
        }

        static List<BoxData> Record(DB db, List<bool> normals = null)
        {
            var list = new List<BoxData>();
            // opening a new database commits its schema: these BoxData come first, with no actions
            db.SetBoxRecycler((socket, outBox, normal) =>
            {
                lock (list)
                {
                    normals?.Add(normal);
                    // carried between processes as bytes
                    list.Add(new BoxData(outBox.ToBytes()));
                }
            });
            return list;
        }

        [Fact]
        public void Recycler_GetsOneBoxPerCommit_ActionsListChanges_SlaveReplicateCopiesRecords()
        {
            InTemp((masterDir, replicaDir) =>
            {
                var master = NewDb(masterDir);
                var normals = new List<bool>();
                var boxes = Record(master, normals);
                var auto = master.Open();
                int schemaBoxes = boxes.Count;
                Assert.True(schemaBoxes > 0);
                Assert.All(boxes, b => Assert.Empty(b.GetActions()));
                Work(auto);
                Assert.Equal("1:a,2:B", Names(auto));

                // one BoxData per non-empty commit; the empty commit sends none
                Assert.Equal(schemaBoxes + 5, boxes.Count);
                Assert.All(normals, Assert.True);
                var acts = boxes.Skip(schemaBoxes).Select(Single).ToList();
                Assert.Equal(new[] { ActionType.Insert, ActionType.Insert, ActionType.Insert, ActionType.Update, ActionType.Delete },
                    acts.Select(a => a.ActionType).ToArray());
                Assert.All(acts, a => Assert.Equal("Item", a.TableName));
                Assert.Equal(2L, acts[3].Key);
                Assert.Equal("B", acts[3].Select<Item>().Name);
                Assert.Null(acts[4].Value);

                var replica = NewDb(replicaDir, ReplicaAddress);
                try
                {
                    var rauto = replica.Open();
                    // a box whose bytes do not load is refused, and the replica still takes the good ones
                    var bad = new BoxData(new byte[] { 1, 2, 3, 4 });
                    Assert.Throws<lanlaNix.E.UnexpectedException>(() => bad.SlaveReplicate(rauto.GetDatabase()));
                    Assert.Throws<lanlaNix.E.UnexpectedException>(() => BoxData.SlaveReplicate(rauto.GetDatabase(), boxes[0], bad));
                    foreach (var b in boxes)
                    {
                        Assert.Equal(CommitResult.OK, b.SlaveReplicate(rauto.GetDatabase()));
                    }
                    Assert.Equal("1:a,2:B", Names(rauto));
                    // a master database does not take slave data
                    Assert.Equal(CommitResult.Duplicate, boxes[0].SlaveReplicate(auto.GetDatabase()));
                }
                finally { replica.Dispose(); master.Dispose(); }

                var reopened = NewDb(replicaDir, ReplicaAddress);
                try { Assert.Equal("1:a,2:B", Names(reopened.Open())); }
                finally { reopened.Dispose(); }
            });
        }

        class Recycler3 : IBoxRecycler3
        {
            public bool On;
            public List<string> Calls = new List<string>();
            public void Dispose() { }
            public bool Enabled() { lock (Calls) { Calls.Add("Enabled"); } return On; }
            public void OnReceiving(Socket socket) { lock (Calls) { Calls.Add("Receiving"); } }
            public void OnReceived(Socket socket, BoxData outBox, bool normal) { lock (Calls) { Calls.Add("Received:" + normal); } }
            public void OnFlushed(Socket socket) { lock (Calls) { Calls.Add("Flushed"); } }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Recycler3_ReceivingThenEnabledThenReceivedThenFlushed(bool enabled)
        {
            InTemp((dir, _) =>
            {
                var db = NewDb(dir);
                var rec = new Recycler3 { On = enabled };
                db.SetBoxRecycler(rec);
                try
                {
                    var auto = db.Open();
                    Assert.Same(rec, auto.GetDatabase().GetBoxRecycler());
                    rec.Calls.Clear();
                    Assert.True(auto.Insert("Item", new Item { Id = 1, Name = "a" }));
                    var expected = enabled
                        ? new[] { "Receiving", "Enabled", "Received:True", "Flushed" }
                        : new[] { "Receiving", "Enabled", "Flushed" };
                    Assert.Equal(expected, rec.Calls);
                }
                finally { db.Dispose(); }
            });
        }

        [Fact]
        public void RecyclerThatThrows_FailsItsCommit_AndTheCommitQueuedBehindItEnds()
        {
            InTemp((dir, _) =>
            {
                var db = NewDb(dir);
                var entered = new ManualResetEventSlim();
                db.SetBoxRecycler((socket, outBox, normal) =>
                {
                    if (outBox.GetActions().Count > 0 && !entered.IsSet)
                    {
                        entered.Set();
                        Thread.Sleep(300);
                        throw new IOException("recycler down");
                    }
                });
                try
                {
                    var auto = db.Open();
                    Exception firstError = null;
                    var first = new Thread(() =>
                    {
                        try { auto.Insert("Item", new Item { Id = 1, Name = "a" }); }
                        catch (Exception e) { firstError = e; }
                    });
                    var second = new Thread(() =>
                    {
                        try { auto.Insert("Item", new Item { Id = 2, Name = "b" }); }
                        catch (Exception) { }
                    }) { IsBackground = true };
                    first.Start();
                    Assert.True(entered.Wait(5000));
                    second.Start();
                    first.Join();
                    Assert.IsType<IOException>(firstError);
                    // the second commit took its turn behind the first one; it ends once the first one failed
                    Assert.True(second.Join(5000));
                }
                finally { db.Dispose(); }
            });
        }

        [Fact]
        public void Recycler_CommitLeftInSwapFile_IsRedoneOnOpenAndSentWithNormalFalse()
        {
            InTemp((dir, _) =>
            {
                var db = NewDb(dir);
                var boxes = Record(db);
                try
                {
                    var auto = db.Open();
                    Assert.True(auto.Insert("Item", new Item { Id = 1, Name = "a" }));
                    Assert.True(auto.Update("Item", new Item { Id = 1, Name = "b" }));
                }
                finally { db.Dispose(); }

                // as if the process stopped after the swap file was written: the update's box is still there
                var update = boxes.Last();
                var swap = Path.Combine(dir, DatabaseConfig.GetNameByAddrDefault(1) + ".swp");
                Assert.True(File.Exists(swap));
                using (var fs = new FileStream(swap, FileMode.Open))
                {
                    fs.Write(update.ToBytes());
                }

                var again = NewDb(dir);
                var normals = new List<bool>();
                var redone = Record(again, normals);
                try
                {
                    var auto = again.Open();
                    Assert.False(normals[0]);
                    Assert.Equal(update.ToBytes(), redone[0].ToBytes());
                    Assert.Equal(ActionType.Update, Single(redone[0]).ActionType);
                    Assert.Equal("1:b", Names(auto));
                }
                finally { again.Dispose(); }
            });
        }

        [Fact]
        public void MasterReplicate_AppliesActionsAsNewCommits_AlsoOntoReplicaHoldingTheRecord()
        {
            InTemp((masterDir, replicaDir) =>
            {
                var master = NewDb(masterDir);
                var boxes = Record(master);
                var replica = NewDb(replicaDir);
                var replicaBoxes = Record(replica);
                try
                {
                    var mauto = master.Open();
                    boxes.Clear();
                    Work(mauto);
                    var rauto = replica.Open();
                    var rdb = rauto.GetDatabase();

                    // replica already holds Id 2 (other value): the insert of 2 does not overwrite, the update does
                    Assert.True(rauto.Insert("Item", new Item { Id = 2, Name = "old" }));
                    replicaBoxes.Clear();

                    Assert.Equal(CommitResult.OK, boxes[0].MasterReplicate(rdb));
                    // the insert of a key the replica holds fails the whole commit
                    Assert.Equal(CommitResult.Duplicate, BoxData.MasterReplicate(rdb, boxes[1], boxes[2]));
                    Assert.Equal("1:a,2:old", Names(rauto));
                    Assert.Equal(CommitResult.OK, BoxData.MasterReplicate(rdb, boxes[2]));
                    Assert.Equal("1:a,2:old,3:c", Names(rauto));
                    using (var box = rauto.Cube())
                    {
                        BoxData.MasterReplicate(box, boxes[3]);
                        BoxData.MasterReplicate(box, boxes[4]);
                        BoxData.MasterReplicate(box, null);
                        Assert.Equal(CommitResult.OK, box.Commit());
                    }
                    Assert.Equal("1:a,2:B", Names(rauto));
                    // an update of a record the replica lacks inserts it
                    Assert.True(rauto.Delete("Item", 2L));
                    Assert.Equal(CommitResult.OK, boxes[3].MasterReplicate(rdb));
                    Assert.Equal("1:a,2:B", Names(rauto));
                    // a master replicate is a commit of the replica itself: its own recycler sees it;
                    // the failed commit sends a BoxData without actions
                    Assert.Equal(5, replicaBoxes.Count(b => b.GetActions().Count > 0));
                    Assert.Equal(6, replicaBoxes.Count);
                }
                finally { replica.Dispose(); master.Dispose(); }
            });
        }

        [Fact]
        public void SlaveReplicate_OntoReplicaAlreadyHoldingTheRecords_KeepsThem()
        {
            InTemp((masterDir, replicaDir) =>
            {
                var master = NewDb(masterDir);
                var boxes = Record(master);
                var replica = NewDb(replicaDir, ReplicaAddress);
                try
                {
                    Work(master.Open());
                    var rdb = replica.Open().GetDatabase();
                    Assert.Equal(CommitResult.OK, BoxData.SlaveReplicate(rdb, boxes.ToArray()));
                    Assert.Equal(CommitResult.OK, BoxData.SlaveReplicate(rdb, boxes.ToArray()));
                    Assert.Equal(CommitResult.OK, BoxData.SlaveReplicate(rdb));
                    Assert.Equal("1:a,2:B", Names(replica.Open()));
                }
                finally { replica.Dispose(); master.Dispose(); }
            });
        }

        [Fact]
        public void Mirror_WritesBackupThatOpensWithSameRecords()
        {
            InTemp((masterDir, backupDir) =>
            {
                var master = NewDb(masterDir);
                var boxes = Record(master);
                try
                {
                    Work(master.Open());
                    using (var mirror = Mirror.Create(1, backupDir))
                    {
                        mirror.Write(boxes.ToArray());
                        mirror.Write();
                    }
                }
                finally { master.Dispose(); }

                Assert.True(File.Exists(Path.Combine(backupDir, DatabaseConfig.GetNameByAddrDefault(1))));
                var backup = NewDb(backupDir);
                try { Assert.Equal("1:a,2:B", Names(backup.Open())); }
                finally { backup.Dispose(); }
            });
        }

        // HeaderInfo is the last 64 bytes of the database header; its first 16 and last 8 bytes are markers
        // the engine never reads back, so longs at 0, 8 and -8 are free for the user
        [Fact]
        public void HeaderInfo_UserLongs_CarriedByAsBoxDataAndSwappedMirror_ReadBackFromCopies()
        {
            InTemp((dir, backupDir) =>
            {
                var db = NewDb(dir);
                var boxes = Record(db);
                var replica = NewDb(dir, ReplicaAddress);
                HeaderInfo header;
                try
                {
                    var auto = db.Open();
                    Assert.True(auto.Insert("Item", new Item { Id = 1, Name = "a" }));
                    using (var reader = auto.GetDatabase().CreateFileReader())
                    {
                        header = reader.ReadHeaderInfo();
                    }
                    header.WriteLong(0, 42);
                    header.WriteLong(-8, 7);
                    Assert.Equal(7, header.ReadLong(HeaderInfo.MaxLength - 8));

                    var rdb = replica.Open().GetDatabase();
                    Assert.Equal(CommitResult.OK, BoxData.SlaveReplicate(rdb, boxes.ToArray()));
                    Assert.Equal(CommitResult.OK, header.AsBoxData().SlaveReplicate(rdb));

                    using (var mirror = Mirror.Create(1, backupDir, true))
                    {
                        mirror.Write(boxes.ToArray());
                        header.WriteLong(8, 99);
                        mirror.Write(HeaderInfo.Start, header.Buffer, 0, HeaderInfo.MaxLength);
                    }
                }
                finally { replica.Dispose(); db.Dispose(); }

                foreach (var copy in new[] { NewDb(dir, ReplicaAddress), NewDb(backupDir) })
                {
                    try
                    {
                        var cauto = copy.Open();
                        Assert.Equal("1:a", Names(cauto));
                        using (var reader = cauto.GetDatabase().CreateFileReader())
                        {
                            var read = reader.ReadHeaderInfo();
                            Assert.Equal(42, read.ReadLong(0));
                            Assert.Equal(7, read.ReadLong(-8));
                            if (cauto.GetDatabase().LocalAddress > 0)
                            {
                                Assert.Equal(99, read.ReadLong(8)); // only the mirror got the third long
                            }
                        }
                    }
                    finally { copy.Dispose(); }
                }
            });
        }

        static QBuffer OpenQueue(string dir)
        {
            var config = new BoxFileStreamConfig();
            config.LocalRootPath = dir + Path.DirectorySeparatorChar;
            return new QBuffer(QBuffer.GetBufferName("db1"), config);
        }

        static byte[] PeekBytes(QBuffer q)
        {
            Socket s;
            byte[] item;
            Assert.True(q.Peek(out s, out item));
            return item;
        }

        [Fact]
        public void QBuffer_EnqueuePeekDequeue_SurvivesReopen_ReadPastEndIsFalse()
        {
            InTemp((dir, masterDir) =>
            {
                var master = NewDb(masterDir);
                var boxes = Record(master);
                try
                {
                    var mauto = master.Open();
                    boxes.Clear();
                    Work(mauto);
                }
                finally { master.Dispose(); }

                var q = OpenQueue(dir);
                try
                {
                    foreach (var b in boxes.Take(3))
                    {
                        Assert.True(q.Enqueue(b.GetActions().Socket, b.ToBytes()));
                    }
                    // the same socket twice in a row is not queued again
                    Assert.False(q.Enqueue(boxes[2].GetActions().Socket, boxes[2].ToBytes()));
                    Assert.Equal(boxes[0].ToBytes(), PeekBytes(q));
                    Assert.True(q.Dequeue());
                }
                finally { q.Dispose(); }

                Assert.True(File.Exists(Path.Combine(dir, QBuffer.GetBufferName("db1"))));
                q = OpenQueue(dir);
                try
                {
                    Socket s;
                    byte[] item;
                    Assert.True(q.Peek(out s, out item));
                    Assert.Equal(boxes[1].ToBytes(), item);
                    Assert.Equal(boxes[1].GetActions().Socket.ID, s.ID);
                    Assert.True(q.Enqueue(boxes[3].GetActions().Socket, boxes[3].ToBytes()));
                    Assert.True(q.Dequeue());
                    Assert.Equal(boxes[2].ToBytes(), PeekBytes(q));
                    Assert.True(q.Dequeue());
                    var last = new BoxData(PeekBytes(q));
                    Assert.Equal(ActionType.Update, Single(last).ActionType);
                    Assert.True(q.Dequeue());

                    Assert.False(q.Peek(out s, out item));
                    Assert.Null(item);
                    Assert.False(q.Dequeue());
                }
                finally { q.Dispose(); }
            });
        }

        [Fact]
        public void BoxDefragment_Copy_ByAddressOrFileName_OpensWithSameRecords()
        {
            InTemp((dir, _) =>
            {
                var db = NewDb(dir);
                try
                {
                    var auto = db.Open();
                    Work(auto);
                    var ldb = (ILocalDatabase)auto.GetDatabase();
                    Assert.True(BoxDefragment.Copy(ldb, 2));
                    Assert.True(BoxDefragment.Copy(ldb, "db3.box"));
                    // an existing, non-empty target is not overwritten
                    Assert.False(BoxDefragment.Copy(ldb, 2));
                }
                finally { db.Dispose(); }

                foreach (var addr in new long[] { 2, 3 })
                {
                    var copy = NewDb(dir, addr);
                    try { Assert.Equal("1:a,2:B", Names(copy.Open())); }
                    finally { copy.Dispose(); }
                }
            });
        }

        [Fact]
        public void CreateFileReader_ReadsRecordFromInsertDirectRef()
        {
            InTemp((dir, _) =>
            {
                var db = NewDb(dir);
                var boxes = Record(db);
                try
                {
                    var auto = db.Open();
                    DirectRef dref;
                    using (var box = auto.Cube())
                    {
                        dref = box["Item"].Insert(new Item { Id = 5, Name = "five" });
                        Assert.True(dref.Has());
                        Assert.Equal(CommitResult.OK, box.Commit());
                    }
                    var action = Single(boxes.Last());
                    Assert.Equal(dref, action.AsDirectRef());
                    using (var reader = auto.GetDatabase().CreateFileReader())
                    {
                        var e = reader.Read(dref);
                        // the record fills the slot the DirectRef names; the action carries its bytes
                        Assert.Equal(dref.Length, e.Value.Length);
                        Assert.Equal(action.Value, e.Value.Take(action.Value.Length).ToArray());
                        Assert.Equal("five", e.Select<Item>().Name);
                    }
                }
                finally { db.Dispose(); }
            });
        }
    }
}
