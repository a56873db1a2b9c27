using System.Net.Sockets;
using lanlaNix.LocalServer.Replication;

namespace lanlaNix.ByteCodes
{
    interface ICallbackTarget
    {
        void Register(D41 callback);
    }

    interface IElementAcceptor
    {
        void Accept(I253 element);
    }
    interface IBuilderFactory
    {
        I258 Build(C263 source);
    }
}
