/*
 * Socket carries a commit's replication identity: its ID, source and destination addresses, an
 * optional tag and an Actions number. Only the two addresses are readonly after construction.
 */
using System;

namespace lanlaNix.LocalServer.Replication
{
    public sealed class Socket
    {
        public readonly long SourceAddress;
        public readonly long DestAddress;
        public Guid ID;
        public byte[] Tag;
        public int Actions;

        internal static Socket CreateSocket(Guid iD, long sourceAddress, long destAddress, byte[] tag)
        {
            return new Socket(iD, sourceAddress, destAddress, tag);
        }
        /// <summary>
        /// Each read builds a new socket with a fresh Guid, zero addresses and no tag.
        /// </summary>
        internal static Socket Empty
        {
            get
            {
                return Socket.CreateSocket(Guid.NewGuid(), 0, 0, null);
            }
        }

        public Socket(Guid id, long source, long dest, byte[] tag)
        {
            this.ID = id;
            this.SourceAddress = source;
            this.DestAddress = dest;
            this.Tag = tag;
        }
    }
}
