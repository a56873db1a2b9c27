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

        C256 mirror;
        protected DatabaseConfig config;

        public Mirror(DatabaseConfig config, long address)
            : this(config, DatabaseConfig.GetNameByAddrDefault(address))
        {
        }

        public Mirror(DatabaseConfig config, string name)
        {
            this.mirror = C256.m191(config, name, null);
            this.config = config;
        }


        public void Write(params BoxData[] outBox)
        {
            if (outBox == null || outBox.Length == 0)
            {
                return;
            }
            var boxBts = BoxData.GetBoxBytes(outBox);

            var btree = C23.Write(boxBts);
            mirror.m466(btree);
        }

        public void Write(long position, byte[] buffer, int offset, int count)
        {
            var btree = new C19(Socket.Empty);
            C23.Write(btree, position, count, buffer, offset);
            mirror.m466(btree);
        }



        public void Dispose()
        {
            this.mirror = C34.m128(this.mirror);
            this.config = C34.m128(this.config);
        }
    }
}
