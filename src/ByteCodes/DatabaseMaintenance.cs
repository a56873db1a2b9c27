/*
 * Maintenance routines that copy data between database files in batches through BoxContexts.
 * UpdateSchema reconciles stored table definitions with the configured ones. New tables are
 * defined directly. Tables whose definition changed are backed up into a side fragment file, which
 * gets a completion marker appended. LoadFragment then deletes and drops the old tables, recreates
 * them and copies the rows back. A fragment without the marker is truncated instead of applied, so
 * an interrupted backup is discarded on the next UpdateSchema call.
 */
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.IO;
using lanlaNix.LocalServer.Replication;
using System;
using System.Collections.Generic;

namespace lanlaNix.ByteCodes
{
    internal sealed class DatabaseMaintenance
    {
        /// <summary>
        /// Rows per commit in CopyTable and LoadFragment, counted by the `% BatchSize != 1` test.
        /// </summary>
        private static readonly int BatchSize = 100;
        /// <summary>
        /// Length in bytes of a Guid, the size of the marker appended to a fragment file.
        /// </summary>
        private static readonly int MarkerLength = 16;
        private static readonly Guid CompleteMarker = new Guid("{D89A18F6-9A64-42A4-BB95-3C87CDEBF761}");
        /// <summary>
        /// Returns false for a null path or an existing non-empty target. It copies every table,
        /// then reopens the target and carries over the 256 id counters, slots 0 through 255.
        /// </summary>
        public static bool CopyTo(DatabaseEngine database, string targetPath)
        {
            if (targetPath == null)
            {
                return false;
            }
            using (var stream = database.GetConfig().CreateStream(targetPath, StreamAccess.Read))
            {

                if (stream.Length > 0)
                {
                    return false;
                }
            }
            MessageTemplate.Print(("CopyTo " + database.Name) + " TO " + targetPath, new object[0]);
            using (var sourceBox = database.NewBox(Socket.Empty))
            {
                BackupTables(database, targetPath, sourceBox.GetTableDefinitions());
                var targetConfig = new ForwardingConfig(database.GetConfig());
                using (var target = new DatabaseEngine(database.LocalAddress, targetPath, targetConfig, null))
                {
                    using (var targetBox = target.NewBox(Socket.Empty))
                    {
                        for (int j = 0; j <= 255; j++)
                        {
                            // For each slot, NewId is called with 0 on the source and the value
                            // returned is passed to the target.
                            long n = sourceBox.NewId((byte)j, 0L);
                            targetBox.NewId((byte)j, n);
                        }
                        CommitResultConverter.FromStatus(targetBox.CommitChanges(null)).Assert("");
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Returns null on success, or the error text if the backup of changed tables failed. A
        /// leftover fragment from an earlier run is handled first.
        /// </summary>
        public static string UpdateSchema(DatabaseEngine database)
        {
            MessageTemplate.Print("CheckingMetadata " + database.Name, new object[0]);
            string text = GetFragmentPath(database.Name);
            if (database.GetConfig().ExistsStream(text))
            {
                LoadFragment(database, text);
            }
            var src = database.GetConfig().GetTableDefinitions();
            var dest = new TableMap();
            using (var box = database.NewBox(Socket.Empty))
            {
                var dict = box.GetTableDefinitions();
                foreach (var entry in src)
                {

                    if (dict.ContainsKey(entry.Key))
                    {
                        // Tables whose definition differs from the stored one are not altered
                        // here; they are collected for the fragment rebuild below.
                        if (!dict[entry.Key].Equals(entry.Value))
                        {
                            dest.RegisterTable(entry.Value);
                        }
                    }
                    else
                    {
                        MessageTemplate.Print("Creating Table " + database.Name + "." + entry.Value.Name, new object[0]);
                        box.DefineTable(entry.Key, entry.Value);
                    }
                }
                CommitResultConverter.FromStatus(box.CommitChanges(null)).Assert("");
            }
            string result = null;
            if (dest.Count > 0)
            {
                try
                {
                    BackupTables(database, text, dest);
                    // The marker is appended only after every table is copied. If BackupTables
                    // throws, the marker is missing and the LoadFragment call below truncates the
                    // fragment.
                    AppendMarker(database.GetConfig(), text, CompleteMarker);
                }
                catch (Exception ex)
                {
                    result = "Exception Stopping Update " + ex.Message;
                    MessageTemplate.Print(result, new object[0]);
                }
                LoadFragment(database, text);
            }
            return result;
        }
        /// <summary>
        /// Reads the last 16 bytes as a Guid. For a 4096-byte file it reads bytes 4080 through
        /// 4095. A file of 16 bytes or fewer yields Guid.Empty.
        /// </summary>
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
        /// <summary>
        /// Applies a marked fragment in this order: for each fragment table that already exists in
        /// the live database, delete its rows in batches and drop it; define all fragment tables in
        /// one commit; copy each table's rows back. The fragment file is truncated at the end.
        /// </summary>
        public static void LoadFragment(DatabaseEngine database, string fragPath)
        {
            var fragConfig = new ForwardingConfig(database.GetConfig());
            using (var iBStream = fragConfig.CreateStream(fragPath, StreamAccess.ReadWrite))
            {
                if (!CompleteMarker.Equals(ReadMarker(fragConfig, fragPath)))
                {
                    iBStream.SetLength(0L);
                    return;
                }
            }
            MessageTemplate.Print("Load " + fragPath + " To " + database.Name, new object[0]);
            using (var fragment = new DatabaseEngine(database.LocalAddress, fragPath, fragConfig, null))
            {
                TableMap tables = null;
                using (var fragmentBox = fragment.NewBox(Socket.Empty))
                {
                    tables = fragmentBox.GetTableDefinitions();
                    foreach (var table in tables.Values)
                    {
                        bool flag = false;
                        using (var checkBox = database.NewBox(Socket.Empty))
                        {
                            if (checkBox.GetSchema() != null)
                            {
                                if (checkBox.GetSchema().TryGetTable(table.Name, out TableDescriptor existing))
                                {
                                    flag = true;
                                }
                            }
                        }
                        if (flag)
                        {
                            MessageTemplate.Print("Deleting Records " + database.Name + "." + table.Name, new object[0]);
                            BoxContext next = null;
                            long code = 0L;
                            // Counts records as they are deleted. A commit runs when the count
                            // leaves remainder 1 mod 100, i.e. after records 1, 101, 201 and so
                            // on, and then a new context is opened. A failed batch commit is only
                            // reported.
                            foreach (var record in fragmentBox.GetTable(table.GetPrimaryKey().Name).SelectAll<Dictionary<string, object>>(true))
                            {
                                if (next == null)
                                {
                                    next = database.NewBox(Socket.Empty);
                                }
                                next.Delete<Dictionary<string, object>>(table.Name, record);
                                code += 1L;
                                if (code % BatchSize != 1L)
                                {
                                    continue;
                                }
                                if (next.CommitChanges(null) != CommitStatus.Success)
                                {
                                    MessageTemplate.Print("Delete Ignore " + table.Name, new object[0]);
                                }
                                // CommitChanges already disposed the context; clearing it makes
                                // the next record open a new one.
                                next = null;
                            }
                            if (next != null)
                            {
                                if (next.CommitChanges(null) != CommitStatus.Success)
                                {
                                    MessageTemplate.Print("Delete Ignore " + table.Name, new object[0]);
                                }
                                next = null;
                            }
                            MessageTemplate.Print("Deleting Table " + database.Name + "." + table.Name, new object[0]);
                            using (next = database.NewBox(Socket.Empty))
                            {
                                next.DropTable(table.Name);
                                CommitResultConverter.FromStatus(next.CommitChanges(null)).Assert("");
                            }
                        }
                    }
                    using (var createBox = database.NewBox(Socket.Empty))
                    {
                        foreach (var created in tables.Values)
                        {
                            MessageTemplate.Print("Creating Table " + database.Name + "." + created.Name, new object[0]);
                            createBox.DefineTable(created.Name, created);
                        }
                        CommitResultConverter.FromStatus(createBox.CommitChanges(null)).Assert("");
                    }
                }
                using (var copyBox = fragment.NewBox(Socket.Empty))
                {
                    foreach (var copied in tables.Values)
                    {
                        CopyTable(copyBox, database, copied.Name, copied.Name);
                    }
                }
            }
            using (var iBStream2 = fragConfig.CreateStream(fragPath, StreamAccess.ReadWrite))
            {
                iBStream2.SetLength(0L);
            }
        }
        /// <summary>
        /// Copies every row of the source table's primary index into the target table in batches,
        /// using the same remainder-1 commit rule as LoadFragment, and returns the row count. Rows
        /// whose raw bytes are absent are inserted as field dictionaries, the others as raw bytes
        /// with their stored length. If an error occurs, the open uncommitted batch is disposed and
        /// the exception is rethrown.
        /// </summary>
        public static long CopyTable(BoxContext source, DatabaseEngine target, string sourceTable, string targetTable)
        {
            MessageTemplate.Print(string.Concat(new object[]
			{
				"Copying ",
				source.Engine.Name,
				".",
				sourceTable,
				" To ",
				target.Name,
				".",
				targetTable
			}), new object[0]);
            source.GetSchema().TryGetTable(sourceTable, out TableDescriptor currentTab);
            long num = 0L;
            BoxContext box = null;
            try
            {
                foreach (var entity in source.GetTable(currentTab.GetPrimaryKey().Name).SelectAll<BEntity>(true))
                {
                    if (box == null)
                    {
                        box = target.NewBox(Socket.Empty);
                    }
                    if (entity.Value == null)
                    {
                        var values = entity.Select<Dictionary<string, object>>();
                        box.Insert<Dictionary<string, object>>(targetTable, values, 0);
                    }
                    else
                    {
                        box.Insert<byte[]>(targetTable, entity.Value, entity.Length);
                    }
                    num += 1L;
                    if (num % BatchSize != 1L)
                    {
                        continue;
                    }
                    CommitResultConverter.FromStatus(box.CommitChanges(null)).Assert("");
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
                CommitResultConverter.FromStatus(box.CommitChanges(null)).Assert("");
                box = null;
            }
            MessageTemplate.Print(string.Concat(new object[]
			{
				"Copied ",
				target.Name,
				".",
				targetTable,
				", Totals ",
				num
			}), new object[0]);
            return num;
        }
        /// <summary>
        /// Creates or opens a database at targetPath whose configuration lists only the given
        /// tables. UpdateSchema on it defines those tables, and each one is then copied from the
        /// source.
        /// </summary>
        public static void BackupTables(DatabaseEngine database, string targetPath, TableMap tables)
        {
            MessageTemplate.Print("Backup " + database.Name + " To " + targetPath, new object[0]);
            ForwardingConfig config = new ForwardingConfig(database.GetConfig());
            config.SetTableDefinitions(tables);
            using (var target = new DatabaseEngine(database.LocalAddress, targetPath, config, null))
            {
                UpdateSchema(target);
                using (var box = database.NewBox(Socket.Empty))
                {
                    foreach (var table in tables.Values)
                    {
                        CopyTable(box, target, table.Name, table.Name);
                    }
                }
            }
        }
        /// <summary>
        /// Grows the stream by the marker's length, writes the marker at the old end and flushes.
        /// </summary>
        public static void AppendMarker(DatabaseConfig config, string path, Guid marker)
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
        public static string GetFragmentPath(string path)
        {
            return path + ".frag";
        }
        /// <summary>
        /// Reuses the inner configuration's streams, creator name, cache length and growth size,
        /// but reports SwapType.None. GetTableDefinitions is not overridden here; BackupTables sets
        /// its own set through SetTableDefinitions.
        /// </summary>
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
