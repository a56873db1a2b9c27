/*
 * Declares storage and database contracts: byte streams addressed by absolute position, with
 * writes bracketed by begin and end calls, a layered set of socket-driven box recyclers, database
 * and server entry points, and small enums used around them.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Net.Sockets;

namespace lanlaNix.LocalServer.IO
{
    public interface IBStream : IDisposable
    {
        void SetLength(long value);
        /// <summary>
        /// Read and Write take an explicit position instead of a stream cursor.
        /// </summary>
        int Read(long position, byte[] buffer, int offset, int count);
        void BeginWrite(long appID, int maxLen);
        void Write(long position, byte[] buffer, int offset, int count);
        void EndWrite();
        void Flush();
        long Length
        {
            get;

        }
    }
    /// <summary>
    /// Suitable takes the same id and length pair that BeginWrite receives.
    /// </summary>
    public interface IPartitionStream : IDisposable, IBStream
    {
        bool Suitable(long id, int len);

    }

}


namespace lanlaNix.LocalServer.Replication
{
    public interface IBoxRecycler : IDisposable
    {
        void OnReceived(Socket socket, BoxData outBox, bool normal);



    }
    public interface IBoxRecycler2 : IDisposable, IBoxRecycler
    {
        void OnReceiving(Socket socket);
        void OnFlushed(Socket socket);

    }
    /// <summary>
    /// IBoxRecycler2 already brings in IBoxRecycler, so implementers supply every recycler level
    /// plus Enabled.
    /// </summary>
    public interface IBoxRecycler3 : IDisposable, IBoxRecycler, IBoxRecycler2
    {
        bool Enabled();

    }
}

namespace lanlaNix.LocalServer
{
    public delegate void OnCommit();
    public interface IBEntityAntecedent
    {
        bool Run(ILocalBox box);
    }

    /// <summary>
    /// V must be a reference type.
    /// </summary>
    public interface IBEnumerable<V> : IEnumerable<V>, IEnumerable
        where V:class
    {
        List<V> All();
    }
    public interface IDatabase : IDisposable
    {
        /// <summary>
        /// Both parameters are optional, defaulting to address 0 and a null tag.
        /// </summary>
        IBox Cube(long destAddress = 0L, byte[] tag = null);
        AutoBox Get(long destAddress = 0L);
        long LocalAddress { get; }

        Replication.IBoxRecycler GetBoxRecycler();
        Replication.IBStreamReader CreateFileReader();

        Dictionary<string, object> GetSchemata();

        DBStatus GetStatus();
    }
    public interface IDatabaseServer : IDisposable
    {
        /// <summary>
        /// This default address is 1, unlike the 0 default on Cube and Get.
        /// </summary>
        IDatabase GetInstance(long address=1);  
    }

    /// <summary>
    /// Values are explicit and non-contiguous, so integers cast to this enum depend on these exact
    /// numbers.
    /// </summary>
    public enum ActionType
    {
        None = 0,
        Insert = 1,
        Delete = 2,
        Update = 3,
        SelectByKey = 7,
        Begin = 21
    }

    public enum StreamAccess
    {
        ReadWrite = 0,
        Read = 1
    }
    public enum SwapType
    {
        None = 0,
        Last = 1
    }


}
