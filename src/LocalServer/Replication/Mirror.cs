/*
 * Mirror appends commit records to a swap file created from a config and a file name, which may be
 * derived from an address. Create builds a file-stream config for this, optionally under a backup
 * root, with swap buffering off unless asked for, no read streams and a file increment size of 1.
 * Write either logs several BoxData records combined into one record or logs a single raw byte
 * range. The mirror owns the config and disposes it.
 */
using System;
using System.IO;
using lanlaNix.LocalServer.IO;

using lanlaNix.ByteCodes;
namespace lanlaNix.LocalServer.Replication
{
    public class Mirror : IDisposable
    {
        public static Mirror Create(long address, string backupRoot = null, bool useSwap = false)
        {
            var config = new BoxFileStreamConfig();
            if (backupRoot != null)
            {
                config.LocalRootPath = BoxFileStreamConfig.RutRoot(backupRoot);
            }
            if (!useSwap)
            {
                config.SwapFileBuffer = 0;
            }
            config.ReadStreamCount = 0;
            config.FileIncSize = 1;

            return new Mirror(config, address);

        }

        SwapFileBase mirror;
        protected DatabaseConfig config;

        public Mirror(DatabaseConfig config, long address)
            : this(config, DatabaseConfig.GetNameByAddrDefault(address))
        {
        }

        public Mirror(DatabaseConfig config, string name)
        {
            this.mirror = SwapFileBase.Create(config, name, null);
            this.config = config;
        }


        public void Write(params BoxData[] outBox)
        {
            if (outBox == null || outBox.Length == 0)
            {
                return;
            }
            var boxBts = BoxData.GetBoxBytes(outBox);

            var btree = CommitLogHelper.Write(boxBts);
            mirror.WriteLog(btree);
        }

        public void Write(long position, byte[] buffer, int offset, int count)
        {
            // The range goes into a fresh record with an empty socket, so it carries zero source
            // and destination addresses.
            var btree = new CommitRecord(Socket.Empty);
            CommitLogHelper.Write(btree, position, count, buffer, offset);
            mirror.WriteLog(btree);
        }



        public void Dispose()
        {
            this.mirror = DisposeHelper.SafeDispose(this.mirror);
            this.config = DisposeHelper.SafeDispose(this.config);
        }
    }
}
