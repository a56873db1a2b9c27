/*
 * Brings a stored database's tables in line with the table definitions its configuration declares,
 * using a side file named after the database with a .frag suffix as a temporary copy. m85 creates
 * missing tables and collects those whose stored definition differs. m89 copies the collected
 * tables into the side database, and m90 then appends a version GUID as a completion marker. m87
 * drops each affected table from the main database, recreates it from the side file's definitions
 * and copies its records back with m88. Because the marker is written last, m87 replays only a
 * side file whose backup finished and truncates any other.
 */
namespace lanlaNix.ByteCodes
{
    using lanlaNix.LocalServer;
    using lanlaNix.LocalServer.Helper;
    using lanlaNix.LocalServer.IO;

    using System;
    using System.Collections.Generic;



    sealed class C26
    {
       
        /// <summary>
        /// Commit cadence for bulk deletes and copies: a commit happens when the running count
        /// modulo 100 equals 1, that is after records 1, 101, 201 and so on, so the first batch
        /// holds one record and later batches 100.
        /// </summary>
        static readonly int SyncWindow = 100;
        /// <summary>
        /// Size in bytes of the GUID trailer that m90 appends and GetFragHeader reads back.
        /// </summary>
        static readonly int SyncLength = 16;
       
        /// <summary>
        /// Trailer value that marks a side file as a completed backup; any other trailer makes m87
        /// empty the file instead of replaying it.
        /// </summary>
        static readonly Guid FRAG_VERSION = new Guid("{D89A18F6-9A64-42A4-BB95-3C87CDEBF761}");

        /// <summary>
        /// Returns null when the update succeeds, or the message of the exception that stopped the
        /// backup.
        /// </summary>
        public static string m85(C31 db)
        {
            C277.m515("CheckingMetadata " + db.p1, new object[0]);


            string _fragName = m91(db.p1);
            // A side file left by an earlier interrupted run is replayed or emptied before
            // definitions are compared.
            if (db.m125().ExistsStream(_fragName))
            {
                m87(db, _fragName);
            }

            // Table definitions declared by the configuration; each is checked below against the
            // database's stored definitions.
            var remote = db.m125().m38();
            var fragTables = new C59();
            string rt_str;

            using (var local = db.m127(lanlaNix.LocalServer.Replication.Socket.Empty))
            {
                var local_tables = local.m38();
                foreach (var kv in remote)
                {
                    if (local_tables.ContainsKey(kv.Key))
                    {
                        // Stored tables whose definition differs from the declared one are queued
                        // for rebuild; equal ones are left untouched.
                        if (!local_tables[kv.Key].Equals(kv.Value))
                        {
                            fragTables.m164(kv.Value);
                        }
                    }
                    else
                    {
                        // Tables the database lacks are created directly, since they hold no
                        // records that need preserving.
                        C277.m515("Creating Table " + db.p1 + "." + kv.Value.f149, new object[0]);
                        local.m96(kv.Key, kv.Value);
                    }
                }
                C10.m34(local.m103(null)).Assert("");
            }

            rt_str = null;

            // Backup and marker are written only when some table needs rebuilding. If either step
            // throws, no valid trailer exists, so the m87 call below truncates the partial file
            // rather than replaying it.
            if (fragTables.Count > 0)
            {
                try
                {
                    m89(db, _fragName, fragTables);
                    m90(db.m125(), _fragName, FRAG_VERSION);
                }
                catch (System.Exception ee)
                {
                    rt_str = "Exception Stopping Update " + ee.Message;
                    C277.m515(rt_str, new object[0]);
                }

                m87(db, _fragName);
            }

            return rt_str;
        }

        /// <summary>
        /// Reads the last 16 bytes as a GUID: for a 1000-byte stream it reads bytes 984 to 999. A
        /// stream of 16 bytes or fewer yields Guid.Empty.
        /// </summary>
        static Guid GetFragHeader(DatabaseConfig config, string path)
        {

            using (var fs = config.CreateStream(path, StreamAccess.Read))
            {
                long offset = fs.Length - SyncLength;
                if (offset <= 0)
                {
                    return Guid.Empty;
                }
                var header = new byte[SyncLength];

                fs.Read(offset, header, 0, header.Length);
                return new Guid(header);
            }
        }

        /// <summary>
        /// Replays a completed side file into db. It deletes the records of each table the file
        /// contains and drops that table from db, recreates the tables with the file's definitions,
        /// copies the records back and finally empties the file.
        /// </summary>
        public static void m87(C31 db, string fragName)
        {
            var conf = new C27(db.m125());

            // The stream is opened ReadWrite so that an incomplete or foreign file can be
            // truncated to zero right here.
            using (var fs = conf.CreateStream(fragName, StreamAccess.ReadWrite))
            {
                Guid head = GetFragHeader(conf, fragName);
                if (!FRAG_VERSION.Equals(head))
                {
                    fs.SetLength(0);
                    return;
                }
            }

            C277.m515("Load " + fragName + " To " + db.p1, new object[0]);


            // The side file is opened as its own database through C27, using the main
            // configuration's streams but no swap file.
            using (C31 fragDB = new C31(db.p4, fragName, conf, null))
            {

                C59 frags = null;
                using (var remote = fragDB.m127(lanlaNix.LocalServer.Replication.Socket.Empty))
                {
                    frags = remote.m38();
                    //remove table
                    foreach (var kv in frags.Values)
                    {
                        // Only tables that still exist in db need their records deleted before the
                        // table is dropped.
                        bool exists = false;

                        using (var mainSess = db.m127(lanlaNix.LocalServer.Replication.Socket.Empty))
                        {
                            if (mainSess.m95() != null)
                            {
                                C52 _unused;
                                exists = mainSess.m95().m137(kv.f149, out _unused);
                            }
                        }

                        if (exists)
                        {
                            C277.m515("Deleting Records " + db.p1 + "." + kv.f149, new object[0]);
                            C28 sess = null;


                            long count = 0L;
                            // Each record read from the side copy's primary index is passed to
                            // m111 as the key, so its counterpart in db is deleted.
                            var entitys = remote.m99(kv.m151().f159).m248<Dictionary<string, object>>(true);
                            foreach (var f in entitys)
                            {
                                if (sess == null)
                                {
                                    sess = db.m127(lanlaNix.LocalServer.Replication.Socket.Empty);
                                }
                                sess.m111<Dictionary<string, object>>(kv.f149, f);
                                count++;
                                // Commits at counts 1, 101, 201 and so on; a failed commit is only
                                // logged, and deletion continues in a fresh session.
                                if ((count % SyncWindow) == 1L)
                                {
                                    if (sess.m103(null) != E129.f316)
                                    {

                                        C277.m515("Delete Ignore " + kv.f149, new object[0]);
                                    }
                                    sess = null;
                                }
                            }
                            // Commits the tail batch after the last window boundary, for example
                            // records 102 to 150 when 150 were deleted.
                            if (sess != null)
                            {
                                if (sess.m103(null) != E129.f316)
                                {

                                    C277.m515("Delete Ignore " + kv.f149, new object[0]);
                                }
                                sess = null;
                            }

                            C277.m515("Deleting Table " + db.p1 + "." + kv.f149, new object[0]);
                            // The table is dropped only after all of its records have been
                            // deleted.
                            using (sess = db.m127(lanlaNix.LocalServer.Replication.Socket.Empty))
                            {
                                sess.m97(kv.f149);
                                C10.m34(sess.m103(null)).Assert("");
                            }
                        }
                    }

                    // All of the side file's tables are recreated in one session from the
                    // definitions stored in that file.
                    using (var sess = db.m127(lanlaNix.LocalServer.Replication.Socket.Empty))
                    {
                        foreach (var kv in frags.Values)
                        {
                            C277.m515("Creating Table " + db.p1 + "." + kv.f149, new object[0]);
                            sess.m96(kv.f149, kv);
                        }
                        C10.m34(sess.m103(null)).Assert("");
                    }



                }

                // Records are copied back only after every table has been recreated.
                using (var remote = fragDB.m127(lanlaNix.LocalServer.Replication.Socket.Empty))
                {
                    foreach (var kv in frags.Values)
                    {
                        m88(remote, db, kv.f149, kv.f149);
                    }
                }

            }

            // An emptied file has no trailer, so a later m87 on it finds Guid.Empty and only
            // truncates it again.
            using (var fs = conf.CreateStream(fragName, StreamAccess.ReadWrite))
            {
                fs.SetLength(0);
            }
        }

        /// <summary>
        /// Copies every record of table fromN, read through its primary index, into table ToN of
        /// ToDB and returns how many were copied.
        /// </summary>
        public static long m88(C28 fromSession, C31 ToDB, string fromN, string ToN)
        {
            C277.m515("Copying " + fromSession.f96.p1 + "." + fromN + " To " + ToDB.p1 + "." + ToN, new object[0]);
            C52 cdf;
            fromSession.m95().m137(fromN, out cdf);


            var entitys = fromSession.m99(cdf.m151().f159).m248<lanlaNix.LocalServer.BEntity>(true);

            long count = 0L;
            C28 senssionTo = null;
            try
            {
                foreach (var f in entitys)
                {
                    if (senssionTo == null)
                    {
                        senssionTo = ToDB.m127(lanlaNix.LocalServer.Replication.Socket.Empty);
                    }
                    // Entities without raw bytes are materialised as a dictionary and inserted
                    // with limitLen 0. Otherwise the raw bytes are inserted with f.Length as
                    // limitLen, so the new region is at least as long as the source entity's
                    // length.
                    if (f.Value == null)
                    {
                        var fm = f.Select<Dictionary<string, object>>();
                        senssionTo.m110<Dictionary<string, object>>(ToN, fm, 0);
                    }
                    else
                    {
                        senssionTo.m110<byte[]>(ToN, f.Value, f.Length);
                    }
                    count++;
                    // Same commit cadence as the deletes in m87, but here each commit result is
                    // passed to Assert instead of only being logged.
                    if ((count % SyncWindow) == 1L)
                    {
                        C10.m34(senssionTo.m103(null)).Assert("");
                        senssionTo = null;
                    }
                }
            }
            catch (System.Exception ee)
            {
                // The open batch session is disposed before the exception is rethrown.
                if (senssionTo != null)
                {
                    senssionTo.Dispose();
                    senssionTo = null;
                }
                throw ee;
            }
            // Commits whatever remains after the last window boundary.
            if (senssionTo != null)
            {
                C10.m34(senssionTo.m103(null)).Assert("");
                senssionTo = null;
            }
            C277.m515("Copied " + ToDB.p1 + "." + ToN +", Totals " + count, new object[0]);
            return count;
        }




        /// <summary>
        /// Creates the side database at path declaring only the tables in frags, lets m85 create
        /// those tables there, then copies each table's current records out of db.
        /// </summary>
        public static void m89(C31 db, string path, C59 frags)
        {
            C277.m515("Backup " + db.p1 + " To " + path, new object[0]);
            var conf = new C27(db.m125());
            conf.m39(frags);

            using (C31 fragDB = new C31(db.p4, path, conf, null))
            {
                // On an empty side file every declared table is missing, so m85 only creates
                // tables and queues none for rebuild.
                m85(fragDB);
                
                using (var local = db.m127(lanlaNix.LocalServer.Replication.Socket.Empty))
                {
                    foreach (var kv in frags.Values)
                    {
                       m88(local, fragDB, kv.f149, kv.f149);
                    }
                  
                }
            }
        }

        /// <summary>
        /// Appends the 16-byte GUID after the current end of the stream and flushes. In m85 it runs
        /// only after m89 has returned, so the trailer marks a finished copy.
        /// </summary>
        public static void m90(DatabaseConfig config, string path, Guid flag)
        {
            using (var fs = config.CreateStream(path, StreamAccess.ReadWrite))
            {
                byte[] b = flag.ToByteArray(); //16
                long length = fs.Length;
                fs.SetLength(length + b.Length);
                fs.Write(length, b, 0, b.Length);
                fs.Flush();
            }
        }

        public static string m91(string name)
        {
            return name + ".frag";
        }

        /// <summary>
        /// Configuration for the side database: it reuses the wrapped configuration's streams,
        /// creator, cache length and growth size, but reports SwapType.None.
        /// </summary>
        private sealed class C27 : DatabaseConfig
        {
            
            private DatabaseConfig inner;
            public C27(DatabaseConfig config)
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
