using System.IO;
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.Replication;
using Xunit;

namespace lanlaNix.Tests.Documents
{
    public class DocItem
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public int Age { get; set; }
    }

    [BoxReadable]
    public class DocShown
    {
        public long Id { get; set; }
        public string Name { get; set; }
        [NotColumn]
        public string Secret { get; set; }
    }

    public class DocumentsTests
    {
        private static void WithDb(Action<DB> configure, Action<DB.AutoBox> run, long dest = 0)
        {
            var dir = Directory.CreateTempSubdirectory("lanlaNix-docs-");
            var db = new DB(1, dir.FullName);
            try
            {
                configure(db);
                run(db.Open(dest));
            }
            finally
            {
                db.Dispose();
                dir.Delete(true);
            }
        }

        // J10: a table of dictionaries, rows inserted as Local, Ason and Dictionary, read back as Local
        [Fact]
        public void DictionaryTable_StoresLocalAsonAndDictionary_ReadsTypedLocal()
        {
            WithDb(db =>
            {
                db.GetConfig().EnsureTable(new Ason("Id:", 0L, "Name:", "", "Age:", 0), "Doc", "Id");
                db.GetConfig().EnsureIndex(new Dictionary<string, object> { { "Name", "" } }, "Doc", "Name");
            }, auto =>
            {
                var l = new Local();
                l["Id"] = 1L; l["Name"] = "Ann"; l["Age"] = 31;
                Assert.True(auto.Insert("Doc", l));
                Assert.True(auto.Insert("Doc", new Ason("Id:", 2L, "Name:", "Bob", "Age:", 25)));
                Assert.True(auto.Insert("Doc", new Dictionary<string, object> { { "Id", 3L }, { "Name", "Cid" }, { "Age", 40 } }));

                Local got = auto.Get("Doc", 1L);
                Assert.Equal(1L, got.l("Id"));
                Assert.Equal("Ann", got.str("Name"));
                Assert.Equal(31, got.i("Age"));
                Assert.Equal("Bob", auto.Get("Doc", 2L).str("Name"));
                Assert.Equal(40, auto.Get("Doc", 3L).i("Age"));

                var byName = auto.Select("from Doc where Name==?", "Cid");
                Assert.Equal(3L, Assert.Single(byName).l("Id"));
            });
        }

        // J10: a Local from a select is read-only; Select<T>()/Select() give a class or an Ason of it
        [Fact]
        public void SelectedLocal_IsReadOnly_AndSelectsClassOrAson()
        {
            WithDb(db => db.GetConfig().EnsureTable(new Ason("Id:", 0L, "Name:", "", "Age:", 0), "Doc", "Id"),
            auto =>
            {
                auto.Insert("Doc", new Ason("Id:", 1L, "Name:", "Ann", "Age:", 31));
                Local row = Assert.Single(auto.Select("from Doc"));

                Assert.True(row.IsReadOnly);
                var ex = Assert.Throws<Exception>(() => row["Name"] = "X");
                Assert.Equal("Readonly, use This.Select()", ex.Message);
                Assert.Throws<Exception>(() => row.Remove("Name"));
                Assert.Equal("Ann", row.str("Name"));

                DocItem item = row.Select<DocItem>();
                Assert.Equal(1L, item.Id);
                Assert.Equal("Ann", item.Name);
                Assert.Equal(31, item.Age);

                Ason copy = row.Select();
                copy["Name"] = "Changed";
                Assert.Equal("Changed", copy["Name"]);
                Assert.Equal("Ann", row.str("Name"));
            });
        }

        // J10: a typed table read back as Local, a Local table read back as a class
        [Fact]
        public void TypedAndLocalTables_ReadAcross()
        {
            WithDb(db =>
            {
                db.GetConfig().EnsureTable<DocItem>("Item", "Id");
                db.GetConfig().EnsureTable(new Dictionary<string, object> { { "Id", 0L }, { "Name", "" }, { "Age", 0 } }, "Doc", "Id");
            }, auto =>
            {
                auto.Insert("Item", new DocItem { Id = 7, Name = "Ann", Age = 31 });
                auto.Insert("Doc", new Ason("Id:", 8L, "Name:", "Bob", "Age:", 25));

                Local asLocal = auto.Get("Item", 7L);
                Assert.Equal("Ann", asLocal.str("Name"));
                Assert.Equal(31, asLocal.i("Age"));
                Assert.Equal(31, asLocal.Select<DocItem>().Age);

                DocItem asClass = auto.Get<DocItem>("Doc", 8L);
                Assert.Equal(8L, asClass.Id);
                Assert.Equal("Bob", asClass.Name);
                Assert.Equal(25, asClass.Age);
                Assert.Equal("Bob", Assert.Single(auto.Select<DocItem>("from Doc where Age>?", 20)).Name);
            });
        }

        // J10: Ason builders, Invoke, ToDBString, Cast; stored and read back
        [Fact]
        public void Ason_BuildsInvokesPrintsCasts_AndRoundTrips()
        {
            var flat = Ason.ason("Id:", 5L, "Name:", "Ann");
            var dict = Assert.IsType<Dictionary<string, object>>(flat);
            Assert.Equal(5L, dict["Id"]);
            var plain = Ason.ason(1, 2);
            Assert.IsType<object[]>(plain);

            var a = new Ason("Id:", 5L, "Name:", "Ann", "Twice:", new IFunction((n, args) => (int)args[0] * 2));
            Assert.Equal(10, a.Invoke("Twice", 5));
            Assert.Null(a.Get("Missing"));
            Assert.Contains("Ann", a.ToDBString());
            Assert.StartsWith("Ason(", a.ToString());
            Assert.Contains("\"Id:\",5L", a.ToString());
            Assert.Equal("Ason()", new Ason().ToString());
            Assert.Equal("Ason(\"A:\",ason(),\"B:\",null)", new Ason("A:", new object[0], "B:", null).ToString());

            var c = a.Cast();
            Assert.IsNotType<Ason>(c);
            Assert.Equal(3, c.Count);

            var table = new Ason(new object[,] { { "Id", 0L }, { "Name", "" } });
            WithDb(db => db.GetConfig().EnsureTable(table, "Doc", "Id"), auto =>
            {
                Assert.True(auto.Insert("Doc", new Ason("Id:", 5L, "Name:", "Ann")));
                Ason back = auto.Get("Doc", 5L).Select();
                Assert.Equal(5L, back["Id"]);
                Assert.Equal("Ann", back["Name"]);
            });
        }

        // J11: DB.ToString respects BoxReadable and NotColumn; ToDocument gives a detached dictionary
        [Fact]
        public void ToString_And_ToDocument_LeaveOutNotColumn()
        {
            var o = new DocShown { Id = 3, Name = "Ann", Secret = "hidden" };
            string s = DB.ToString(o);
            Assert.Contains("Ann", s);
            Assert.DoesNotContain("hidden", s);
            Assert.Equal("{NULL}", DB.ToString<DocShown>(null));

            // a BoxReadable record carries its text (without NotColumn fields) and reads back without them
            byte[] bytes = DB.From(o).ToArray();
            string text = System.Text.Encoding.Unicode.GetString(bytes, 0, bytes.Length & ~1)
                + System.Text.Encoding.Unicode.GetString(bytes, 1, (bytes.Length - 1) & ~1);
            Assert.Contains("Name:\"Ann\"", text);
            Assert.DoesNotContain("hidden", text);
            var read = DB.To<DocShown>(DB.From(o));
            Assert.Equal("Ann", read.Name);
            Assert.Null(read.Secret);

            var doc = DB.ToDocument(o);
            Assert.Equal(3L, doc["Id"]);
            Assert.Equal("Ann", doc["Name"]);
            Assert.False(doc.ContainsKey("Secret"));

            var src = new Dictionary<string, object> { { "A", 1 } };
            var copy = DB.ToDocument(src);
            copy["A"] = 2;
            Assert.Equal(1, src["A"]);
            Assert.Equal(1, DB.ToDocument(new System.Collections.Hashtable { { "A", 1 } })["A"]);
        }

        // J11: DB.From → stream, DB.To<T> gives an equal object; null and empty streams as DB.To says
        [Fact]
        public void FromTo_RoundTrip_NullAndEmpty()
        {
            var item = new DocItem { Id = 9, Name = "Ann", Age = 31 };
            MemoryStream ms = DB.From(item);
            var back = DB.To<DocItem>(ms);
            Assert.Equal(item.Id, back.Id);
            Assert.Equal(item.Name, back.Name);
            Assert.Equal(item.Age, back.Age);

            Assert.Null(DB.From<DocItem>(null));
            Assert.Null(DB.To<DocItem>(null));
            var empty = DB.To<DocItem>(new MemoryStream());
            Assert.NotNull(empty);
            Assert.Equal(0L, empty.Id);

            var list = DB.ToList(new[] { item, back });
            Assert.Equal(new[] { item, back }, list);
        }

        // J11: a replicated entity (from the box recycler) selects back as a class
        [Fact]
        public void ReplicatedEntity_SelectsAsClass()
        {
            var received = new List<BEntity>();
            WithDb(db =>
            {
                db.GetConfig().EnsureTable<DocItem>("Item", "Id");
                db.SetBoxRecycler((socket, outBox, normal) =>
                {
                    lock (received) { received.AddRange(outBox.GetActions()); }
                });
            }, auto =>
            {
                Assert.True(auto.Insert("Item", new DocItem { Id = 4, Name = "Ann", Age = 31 }));
                BEntity e = Assert.Single(received, x => x.ActionType == ActionType.Insert);
                Assert.Equal("Item", e.TableName);
                DocItem got = e.Select<DocItem>();
                Assert.Equal(4L, got.Id);
                Assert.Equal("Ann", got.Name);
                Assert.Equal("Ann", e.Select()["Name"]);
                Assert.False(e.Equals(null));
                Assert.False(e.Equals("Item"));
            }, dest: 2);
        }

        // J11: Variant converts to the type of a sample and keeps the raw when asked for nothing
        [Fact]
        public void Variant_ConvertsToSampleType()
        {
            var v = new Variant(5);
            Assert.Equal(5L, v.As(0L));
            Assert.Equal(5L, v.Value());
            Assert.Equal("x", new Variant("x").As(null));
            Assert.Null(new Variant(null).As(1));
        }

        // J11: an IFunction in the QL ([F1]), Bind, Row/JoinList, DB.Lock
        [Fact]
        public void IFunction_InQL_Row_JoinList_Lock()
        {
            WithDb(db => db.GetConfig().EnsureTable<DocItem>("Item", "Id"), auto =>
            {
                auto.Insert("Item", new DocItem { Id = 1, Name = "Ann", Age = 31 });
                auto.Insert("Item", new DocItem { Id = 2, Name = "Bob", Age = 25 });
                auto.Insert("Item", new DocItem { Id = 3, Name = "Cid", Age = 40 });

                var old = new IFunction((n, args) => (int)args[0] > 30);
                var rows = auto.Select<DocItem>("from Item where [Age]", old);
                Assert.Equal(new long[] { 1, 3 }, rows.Select(r => r.Id).ToArray());

                var named = new IFunction((n, args) => n == 2 && ((string)args[0]).StartsWith((string)args[1]));
                var b = auto.Select<DocItem>("from Item where [Name, ?]", named, "B");
                Assert.Equal(2L, Assert.Single(b).Id);
            });

            var add = new IFunction((n, args) => (int)args[0] + (int)args[1]);
            Assert.Equal(7, add.Bind(3).Execute(1, new object[] { 4 }));
            Assert.Equal(1, new IFunction((n, args) => n).Bind(null).Execute(1, new object[] { 4 }));

            var list = new IFunction.JoinList();
            var row = list.NewRow(new Dictionary<string, object> { { "A", 1 } })
                .Join(new Dictionary<string, object> { { "A", null }, { "B", 2 } });
            Assert.Equal(2, row.Length());
            Assert.Equal(1, row["A"]);
            Assert.Equal(2, row["B"]);
            Assert.Null(row["C"]);
            Assert.Contains("B", list.ToString());
            Assert.Null(list.NewRow(new Dictionary<string, object> { { "A", 1 } })["C"]);

            var locked = new object();
            object seen = null;
            var result = DB.Lock(new IFunction((n, args) =>
            {
                seen = args[0];
                return Monitor.IsEntered(locked);
            }), locked);
            Assert.Same(locked, seen);
            Assert.Equal(true, result);
            Assert.NotNull(DB.Lock(new IFunction((n, args) => args[0])));
        }
    }
}
