/*
 * Copies a local database's underlying box to a new file, named either directly or by the default
 * naming for an address. An address of zero or below returns false without copying.
 */
using lanlaNix.ByteCodes;
using lanlaNix.LocalServer.IO;

namespace lanlaNix.LocalServer.Replication
{
    public class BoxDefragment
    {
        public static bool Copy(ILocalDatabase ldb, long destAddr)
        {
            if (destAddr <= 0)
            {
                return false;
            }
            var file = DatabaseConfig.GetNameByAddrDefault(destAddr);
            return Copy(ldb, file);
        }

        public static bool Copy(ILocalDatabase ldb, string toNewFile)
        {
            var miniDB = ((DatabaseInstance)ldb).box;
            return DatabaseMaintenance.CopyTo(miniDB, toNewFile);
        }


    }
}
