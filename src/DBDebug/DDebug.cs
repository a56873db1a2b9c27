/*
 * Measures elapsed time and deletes a database's files. StartWatch stores the current time in one
 * static field shared by every caller, and StopWatch subtracts it, so the two calls must be
 * paired. The address overloads resolve each database name, then _DeleteDBFiles removes that
 * database's files.
 */
using System;
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.IO;
using BoxSystem;

namespace lanlaNix.DBDebug
{
    public sealed class DDebug
    {
        public static string Tag = "DDebug";
        static DateTime dt;
        public static DateTime StartWatch()
        {
            dt = DateTime.Now;
            return dt;
        }
        public static TimeSpan StopWatch()
        {
            // Before any StartWatch call, dt holds DateTime.MinValue.
            return DateTime.Now - dt;
        }
        public static void DeleteDBFiles(long[] address, string root = null, Platform.FileAction df = null)
        {
            foreach (var a in address)
            {
                DeleteDBFiles(a, root, df);
            }
        }
        public static void DeleteDBFiles(long address, string root = null, Platform.FileAction df = null)
        {
            _DeleteDBFiles(DatabaseConfig.GetNameByAddrDefault(address), root, df);
        }
        public static void _DeleteDBFiles(string DBName, String root = null, Platform.FileAction df = null)
        {
            if (df == null) { df = Platform.DeleteFile; }
            if (root == null) { root = BoxFileStreamConfig.RootPath; }
            // Only the text before the first dot is kept: "a.db" gives root + "a.structure". Root
            // needs its own trailing separator.
            df(root + DBName.Split('.')[0] + ".structure");
            df(root + DBName.Split('.')[0] + ".data");
            df(root + DBName);
            String QBName = lanlaNix.LocalServer.Replication.QBuffer.GetBufferName(DBName);
            df(root + QBName.Split('.')[0] + ".data");
            df(root + QBName);
        }
    }
}
