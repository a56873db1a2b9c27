/*
 * Declares page-layer contracts: registering a limit callback, writing content into a
 * random-access writer, and decoding a page entry.
 */
using System.Net.Sockets;
using lanlaNix.LocalServer.Replication;

namespace lanlaNix.ByteCodes
{
    interface ILimitNotifier
    {
        void RegisterLimitHandler(LimitExceededHandler callback);
    }

    interface IPageContent
    {
        void WriteInto(IRandomAccessWriter element);
    }
    interface IPageDecoder
    {
        IParsedPage DecodePage(PageEntry source);
    }
}
