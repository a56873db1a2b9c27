using lanlaNix.LocalServer;
using lanlaNix.LocalServer.IO;
using lanlaNix.LocalServer.Replication;
using System;
using System.Collections.Generic;

namespace lanlaNix.ByteCodes
{
    internal sealed class C27
    {
        private static readonly int BatchSize = 100;
        private static readonly int MarkerLength = 16;
        private static readonly Guid CompleteMarker = new Guid("{D89A18F6-9A64-42A4-BB95-3C87CDEBF761}");
        public static bool m82(C33 database, string targetPath)
        {
            if (targetPath == null)
            {
                return false;
            }
            using (var stream = database.m125().CreateStream(targetPath, StreamAccess.Read))
            {

                if (stream.Length > 0)
                {
                    return false;
                }
            }
            C280.m512(("CopyTo " + database.p1) + " TO " + targetPath, new object[0]);
            using (var sourceBox = database.m127(Socket.Empty))
            {
                m87(database, targetPath, sourceBox.m41());
                var targetConfig = new ForwardingConfig(database.m125());
                using (var target = new C33(database.p4, targetPath, targetConfig, null))
                {
                    using (var targetBox = target.m127(Socket.Empty))
                    {
                        for (int j = 0; j <= 255; j++)
                        {
                            long n = sourceBox.m114((byte)j, 0L);
                            targetBox.m114((byte)j, n);
                        }
                        C12.m38(targetBox.m101(null)).Assert("");
                    }
                }
            }
            return true;
        }
        public static string m83(C33 database)
        {
            C280.m512("CheckingMetadata " + database.p1, new object[0]);
            string text = m89(database.p1);
            if (database.m125().ExistsStream(text))
            {
                m85(database, text);
            }
            var src = database.m125().m41();
            var dest = new C61();
            using (var box = database.m127(Socket.Empty))
            {
                var dict = box.m41();
                foreach (var entry in src)
                {

                    if (dict.ContainsKey(entry.Key))
                    {
                        if (!dict[entry.Key].Equals(entry.Value))
                        {
                            dest.m164(entry.Value);
                        }
                    }
                    else
                    {
                        C280.m512("Creating Table " + database.p1 + "." + entry.Value.f161, new object[0]);
                        box.m94(entry.Key, entry.Value);
                    }
                }
                C12.m38(box.m101(null)).Assert("");
            }
            string result = null;
            if (dest.Count > 0)
            {
                try
                {
                    m87(database, text, dest);
                    m88(database.m125(), text, CompleteMarker);
                }
                catch (Exception ex)
                {
                    result = "Exception Stopping Update " + ex.Message;
                    C280.m512(result, new object[0]);
                }
                m85(database, text);
            }
            return result;
        }
        private static Guid ReadMarker(DatabaseConfig config, string path)
        {
            using (var iBStream = config.CreateStream(path, StreamAccess.Read))
            {
                long num = iBStream.Length - (long)MarkerLength;
                if (num <= 0L)
                {
                    return Guid.Empty;
                }
                var array = new byte[MarkerLength];
                iBStream.Read(num, array, 0, array.Length);
                return new Guid(array);
            }
        }
        public static void m85(C33 database, string fragPath)
        {
            var fragConfig = new ForwardingConfig(database.m125());
            using (var iBStream = fragConfig.CreateStream(fragPath, StreamAccess.ReadWrite))
            {
                if (!CompleteMarker.Equals(ReadMarker(fragConfig, fragPath)))
                {
                    iBStream.SetLength(0L);
                    return;
                }
            }
            C280.m512("Load " + fragPath + " To " + database.p1, new object[0]);
            using (var fragment = new C33(database.p4, fragPath, fragConfig, null))
            {
                C61 tables = null;
                using (var fragmentBox = fragment.m127(Socket.Empty))
                {
                    tables = fragmentBox.m41();
                    foreach (var table in tables.Values)
                    {
                        bool flag = false;
                        using (var checkBox = database.m127(Socket.Empty))
                        {
                            if (checkBox.m93() != null)
                            {
                                if (checkBox.m93().m137(table.f161, out C54 existing))
                                {
                                    flag = true;
                                }
                            }
                        }
                        if (flag)
                        {
                            C280.m512("Deleting Records " + database.p1 + "." + table.f161, new object[0]);
                            C29 next = null;
                            long code = 0L;
                            foreach (var record in fragmentBox.m97(table.m151().f171).m250<Dictionary<string, object>>(true))
                            {
                                if (next == null)
                                {
                                    next = database.m127(Socket.Empty);
                                }
                                next.m110<Dictionary<string, object>>(table.f161, record);
                                code += 1L;
                                if (code % BatchSize != 1L)
                                {
                                    continue;
                                }
                                if (next.m101(null) != E131.f329)
                                {
                                    C280.m512("Delete Ignore " + table.f161, new object[0]);
                                }
                                next = null;
                            }
                            if (next != null)
                            {
                                if (next.m101(null) != E131.f329)
                                {
                                    C280.m512("Delete Ignore " + table.f161, new object[0]);
                                }
                                next = null;
                            }
                            C280.m512("Deleting Table " + database.p1 + "." + table.f161, new object[0]);
                            using (next = database.m127(Socket.Empty))
                            {
                                next.m95(table.f161);
                                C12.m38(next.m101(null)).Assert("");
                            }
                        }
                    }
                    using (var createBox = database.m127(Socket.Empty))
                    {
                        foreach (var created in tables.Values)
                        {
                            C280.m512("Creating Table " + database.p1 + "." + created.f161, new object[0]);
                            createBox.m94(created.f161, created);
                        }
                        C12.m38(createBox.m101(null)).Assert("");
                    }
                }
                using (var copyBox = fragment.m127(Socket.Empty))
                {
                    foreach (var copied in tables.Values)
                    {
                        m86(copyBox, database, copied.f161, copied.f161);
                    }
                }
            }
            using (var iBStream2 = fragConfig.CreateStream(fragPath, StreamAccess.ReadWrite))
            {
                iBStream2.SetLength(0L);
            }
        }
        public static long m86(C29 source, C33 target, string sourceTable, string targetTable)
        {
            C280.m512(string.Concat(new object[]
			{
				"Copying ",
				source.f105.p1,
				".",
				sourceTable,
				" To ",
				target.p1,
				".",
				targetTable
			}), new object[0]);
            source.m93().m137(sourceTable, out C54 currentTab);
            long num = 0L;
            C29 box = null;
            try
            {
                foreach (var entity in source.m97(currentTab.m151().f171).m250<BEntity>(true))
                {
                    if (box == null)
                    {
                        box = target.m127(Socket.Empty);
                    }
                    if (entity.Value == null)
                    {
                        var values = entity.Select<Dictionary<string, object>>();
                        box.m109<Dictionary<string, object>>(targetTable, values, 0);
                    }
                    else
                    {
                        box.m109<byte[]>(targetTable, entity.Value, entity.Length);
                    }
                    num += 1L;
                    if (num % BatchSize != 1L)
                    {
                        continue;
                    }
                    C12.m38(box.m101(null)).Assert("");
                    box = null;
                }
            }
            catch (Exception ex)
            {
                if (box != null)
                {
                    box.Dispose();
                    box = null;
                }
                throw ex;
            }
            if (box != null)
            {
                C12.m38(box.m101(null)).Assert("");
                box = null;
            }
            C280.m512(string.Concat(new object[]
			{
				"Copied ",
				target.p1,
				".",
				targetTable,
				", Totals ",
				num
			}), new object[0]);
            return num;
        }
        public static void m87(C33 database, string targetPath, C61 tables)
        {
            C280.m512("Backup " + database.p1 + " To " + targetPath, new object[0]);
            ForwardingConfig config = new ForwardingConfig(database.m125());
            config.m42(tables);
            using (var target = new C33(database.p4, targetPath, config, null))
            {
                m83(target);
                using (var box = database.m127(Socket.Empty))
                {
                    foreach (var table in tables.Values)
                    {
                        m86(box, target, table.f161, table.f161);
                    }
                }
            }
        }
        public static void m88(DatabaseConfig config, string path, Guid marker)
        {
            using (var iBStream = config.CreateStream(path, StreamAccess.ReadWrite))
            {
                byte[] array = marker.ToByteArray();
                long length = iBStream.Length;
                iBStream.SetLength(length + (long)array.Length);
                iBStream.Write(length, array, 0, array.Length);
                iBStream.Flush();
            }
        }
        public static string m89(string path)
        {
            return path + ".frag";
        }
        private sealed class ForwardingConfig : DatabaseConfig
        {
            private DatabaseConfig inner;
            public ForwardingConfig(DatabaseConfig config)
            {
                inner = config;
                CacheLength = config.CacheLength;
                FileIncSize = config.FileIncSize;
            }
            public override SwapType GetSwapType()
            {
                return SwapType.None;
            }
            public override string GetDatabaseCreater()
            {
                return inner.GetDatabaseCreater();
            }
            public override IBStream CreateStream(string path, StreamAccess access)
            {
                return inner.CreateStream(path, access);
            }
            public override bool ExistsStream(string path)
            {
                return inner.ExistsStream(path);
            }
        }
    }
}
