using System.Net.Sockets;
using lanlaNix.LocalServer.Replication;

namespace lanlaNix.ByteCodes
{
    interface I42
    {
        void m130(D41 callback);
    }

    interface I259
    {
        void m72(I253 element);
    }
    interface I260
    {
        I258 m168(C263 source);
    }
}
