/*
 * Serializes and merges write batches that pair a source socket and a visibility flag with a map
 * from address ranges to page streams and an optional log of table actions. W.Read parses a
 * length-prefixed byte image, checks a marker guid and repeated socket-id guids, and rebuilds
 * pages as CallBigRead objects that point back into the parsed buffer. W.Dump produces the same
 * layout, or replays cached bytes. W2BypassSource.MergeW folds several W objects into one,
 * wrapping colliding pages in Merge, which keeps sorted non-overlapping byte segments so that data
 * written into it first wins.
 */
using System;
using System.Collections.Generic;
using System.Text;
using lanlaNix.LocalServer.Replication;
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.IO;

namespace lanlaNix.ByteCodes
{
    /// <summary>
    /// Holds one batch; Bytes, when set, is the exact image Dump will emit, so code that changes
    /// the other fields afterwards must clear Bytes or the change is not serialized.
    /// </summary>
    sealed class W
    {
        public string DbName;

        public volatile bool IsCacheCleared;

        public byte[] Bytes;

        public Socket SourceSocket;
        public bool MainDBObjectInVisible;

        /// <summary>
        /// Marker that Read expects right after the length prefix; Dump writes it in the same
        /// place.
        /// </summary>
        static readonly Guid FeatureID = new Guid("{A226F922-4149-46CC-BC2B-9EA23E6222FE}");

        /// <summary>
        /// Maps an address range to the page whose main stream supplies the bytes for that range;
        /// Write emits keys in enumeration order and ends them with C70.NIL.
        /// </summary>
        public Dictionary<C70, C260> Dict = new Dictionary<C70,C260>();
        public W(Socket source)
        {
            MainDBObjectInVisible = false;
            SourceSocket = source;
        }
        internal List<VEntity<object, C70>> UserList;
        static readonly C84 EntityConverter = C105.EntityConverter;
        /// <summary>
        /// Creates the list on first use, so a batch with no actions keeps UserList null and Dump
        /// writes it as null.
        /// </summary>
        internal void UserLog(string tableName, ActionType action, C136 key)
        {
            if(UserList == null)
            {
                UserList = new List<VEntity<object, C70>>();
            }
            UserList.Add(new VEntity<object, C70>
            {
                TableName = tableName,
                ActionType = action,
                Key = key.GetBytes(),
                Value = key.GetValue()
            });
        }


        /// <summary>
        /// Returns null instead of throwing when the length prefix, the marker or a trailing guid
        /// does not match, so callers must check the result. Layout: int total length, marker guid,
        /// socket, visibility flag, page map, socket id, then the action list and another socket
        /// id. With readUser false the action section is left unread and UserList stays null.
        /// </summary>
        internal static W Read(byte[] bytes, bool readUser)
        {
            W raw = new W(Socket.Empty);
            // Keeping the input makes a later Dump copy these bytes verbatim.
            raw.Bytes = bytes;
            using (var rd = new C173(bytes))
            {
                // The prefix counts the whole image, itself included, as patched in by Dump.
                if (rd.ReadInt32() != bytes.Length)
                {
                    return null;
                }
                //Guid FeatureID
                if (FeatureID != rd.ReadGuid())
                {
                    return null;
                }
                raw.SourceSocket = (Socket)(EntityConverter.Read(rd));
                raw.MainDBObjectInVisible = rd.ReadBoolean();
                //Dictionary<C70, C260> dict
                Read(rd, raw.Dict);
                // The socket id repeated after the page map checks that the map was consumed to
                // its exact end.
                if (rd.ReadGuid() != raw.SourceSocket.ID)
                {
                    return null;
                }
                if (readUser)
                {

                    if (!rd.ReadIsNull())
                    {
                        int c = rd.ReadInt32();
                        raw.UserList = new List<VEntity<object, C70>>();
                        for (int i = 0; i < c; i++)
                        {
                            VEntity<object, C70> ve = new VEntity<object, C70>
                            {
                                TableName = rd.ReadString(),
                                ActionType = rd.ReadActionType(),
                                Key = C104.ReadC70(rd),
                                Value = rd.ReadC70()
                            };
                            raw.UserList.Add(ve);
                        }
                    }
                    if (rd.ReadGuid() != raw.SourceSocket.ID)
                    {
                        return null;
                    }
                }

            }
            return raw;
        }


        /// <summary>
        /// Writes from position 0 of the writer and leaves the position at the end of the image.
        /// Example: for a 120-byte image the first int is written as -1, position returns to 0, 120
        /// replaces the -1, and position is set back to 120.
        /// </summary>
        internal void Dump(C173 wr)
        {
            C173 sw = wr;
            sw.Position = 0;
            // A W created by Read still holds its input here, so it is re-emitted without
            // re-encoding.
            if (Bytes != null)
            {
                sw.Write(Bytes);
                return;
            }
            // Placeholder for the total length, overwritten once the length is known.
            sw.Write(-1);
            //Guid FeatureID
            sw.WriteGuid(FeatureID);
            //Socket SourceSocket
            EntityConverter.Write(sw, SourceSocket);
            //bool MainDBObjectInVisible
            sw.Write(MainDBObjectInVisible);
            //Dictionary<C70, C260> Dict
            Write(Dict, sw);
            sw.WriteGuid(SourceSocket.ID);

            // The null flag is written first; the count and records follow only when a list
            // exists, matching ReadIsNull in Read.
            if (!sw.WriteIsNull(UserList == null))
            {
                sw.Write(UserList.Count);
                foreach (VEntity<object, C70> ve in UserList)
                {
                    sw.WriteString(ve.TableName);
                    sw.WriteActionType(ve.ActionType);
                    C104.Write(sw, ve.Key);
                    sw.WriteC70(ve.Value);
                }
            }
            sw.WriteGuid(SourceSocket.ID);

            int newLen = sw.Length;
            sw.Position = 0;
            sw.Write(newLen);
            sw.Position = newLen;

        }




        /// <summary>
        /// Each entry is the key, then the page's segments as (long address, int count, bytes)
        /// triples emitted through Out, then -1L; the whole map ends with C70.NIL. Example: a page
        /// with one 8-byte segment at address 4096 adds the key, 4096, 8, the eight bytes and -1.
        /// </summary>
        public static void Write(Dictionary<C70, C260> dict, C172 wr)
        {
            Out o = new Out(wr);
            foreach (KeyValuePair<C70, C260> ele in dict)
            {
                wr.WriteC70(ele.Key);
                ele.Value.GetMainStream(null).Write(o);
                wr.Write(-1L);
            }
            wr.WriteC70(C70.NIL);
        }
        sealed class Out : I250
        {
            C172 wr;
            public Out(C172 w)
            {
                wr = w;
            }

            void I250.Write(long address, byte[] buffer, int offset, int count)
            {
                wr.Write(address);
                wr.Write(count);
                wr.Write(buffer, offset, count);
            }
        };


        /// <summary>
        /// Parses the layout produced by Write and stops at the NIL key; Dictionary.Add throws if a
        /// key appears twice.
        /// </summary>
        public static void Read(BufferStream re, Dictionary<C70, C260> dict)
        {
            while (true)
            {
                C70 buffer = re.ReadC70();
                if (buffer.IsNIL())
                {
                    break;
                }
                // CallBigRead keeps only positions into the buffer from GetBuffer, so segment
                // bytes are taken later from that buffer rather than here.
                CallBigRead r = new CallBigRead(re.GetBuffer());
                for (; ; )
                {
                    long address = re.ReadInt64();
                    if (address == -1)
                    {
                        break;
                    }
                    int count = re.ReadInt32();
                    // Records where the segment's bytes start, then skips over them so the next
                    // read lands on the next address.
                    r.AddRange(address, count, re.Position);
                    re.Position += count;
                }
                dict.Add(buffer, new C260(buffer,r));
            }
        }
        /// <summary>
        /// Page source that replays recorded (address, length, offset) triples from root, in the
        /// order they were added, to whatever I250 it is asked to write to.
        /// </summary>
        public sealed class CallBigRead : I256
        {
            List<C70_Data> addList;
            public readonly byte[] root;
            public CallBigRead(byte[] r)
            {
                root = r;
            }

            public void AddRange(long address, int count, int i32p)
            {
                if (addList == null)
                {
                    addList = new List<C70_Data>();
                }
                addList.Add(C70_Data.New(C70.New(address, count), i32p));
            }
            public void Write(I250 mainstream)
            {
                if (addList != null)
                {
                    foreach (C70_Data data in addList)
                    {
                        mainstream.Write(data.Address.Pos, root, data.i32p, data.Address.Len);
                    }
                }
            }

            sealed class C70_Data
            {
                public readonly C70 Address;
                public readonly int i32p;
                C70_Data(C70 b, int start)
                {
                    Address = b;
                    i32p = start;
                }
                public static C70_Data New(C70 b, int start)
                {
                    return new C70_Data(b, start);
                }
            }
        }
    }

    sealed class W2BypassSource
    {
        /// <summary>
        /// One input is returned unchanged, Bytes included; otherwise the last element is the base
        /// and earlier ones are folded in from newest to oldest, e.g. for A, B, C it starts from C,
        /// then folds B, then A. The visibility flag ends true if any input has it set. For a key
        /// present in both, the base's page is wrapped in a Merge and the older page is written
        /// into it, so bytes already present take precedence and older data only fills gaps.
        /// </summary>
        static W MergeW(W[] raws, bool useUserList)
        {
            if (raws.Length == 1)
            {
                return raws[0];
            }
            W ret = raws[raws.Length - 1];
            W newRaw = new W(ret.SourceSocket);
            newRaw.MainDBObjectInVisible = ret.MainDBObjectInVisible;

            if (ret.UserList != null)
            {
                // Copying the list lets the loop below replace it without touching the input's
                // list.
                newRaw.UserList = new List<VEntity<object, C70>>(ret.UserList);
            }

            // Only the dictionary is copied; the C260 values are shared with the inputs, so
            // SwitchMainStream below changes pages those inputs also hold.
            newRaw.Dict = new Dictionary<C70, C260>(ret.Dict);

            for (int n = raws.Length - 2; n >= 0; n--)
            {
                W raw = raws[n];

                if (raw.MainDBObjectInVisible)
                {
                    newRaw.MainDBObjectInVisible = true;
                }
                if (useUserList && raw.UserList != null && raw.UserList.Count > 0)
                {
                    // Older entries go in front, so after the loop the list holds raws[0]'s
                    // actions first and the last input's actions at the end.
                    List<VEntity<object, C70>> userListMerge = new List<VEntity<object, C70>>(raw.UserList);
                    if (newRaw.UserList != null)
                    {
                        userListMerge.AddRange(newRaw.UserList);
                    }
                    newRaw.UserList = userListMerge;
                }

                foreach (KeyValuePair<C70, C260> kv in raw.Dict)
                {
                    C260 stream;
                    if (newRaw.Dict.TryGetValue(kv.Key, out stream))
                    {
                        I256 main = stream.GetMainStream(null);
                        // Wrapping happens once; later colliding inputs add to the same Merge.
                        if (!(main is Merge))
                        {
                            main = new Merge(kv.Key, main);
                            stream.SwitchMainStream(main);
                        }
                        I256 rawMain = kv.Value.GetMainStream(null);
                        ((Merge)main).Add(rawMain);
                    }
                    else
                    {
                        newRaw.Dict.Add(kv.Key, kv.Value);
                    }
                }
            }
            // Clearing Bytes forces Dump to encode the merged fields instead of replaying an
            // input's image.
            newRaw.Bytes = null;
            if (!useUserList)
            {
                newRaw.UserList = null;
            }
            return newRaw;
        }
        public static W MergeW(W[] raws)
        {
            return MergeW(raws, true);
        }
        /// <summary>
        /// Collects writes for one address range as segments sorted by position that never overlap;
        /// bytes inside an existing segment are kept and the overlapping part of a new write is
        /// dropped. As an I256 it replays each segment in order.
        /// </summary>
        public class Merge : I250, I256
        {
            C70 address;

            List<Segment> tepList = new List<Segment>(32);

            public Merge(C70 a)
            {
                address = a;
            }
            public Merge(C70 a, I256 x)
                : this(a)
            {
                Add(x);
            }
            public void Add(I256 x)
            {
                x.Write(this);
            }
            void I256.Write(I250 mainstream)
            {
                foreach (Segment d in tepList)
                {
                    mainstream.Write(d.Pos, d.Buffer, 0, d.Buffer.Length);
                }
            }
            Segment Create(long i21, byte[] buffer, int i32o, int i32l)
            {
                Segment d = new Segment();
                d.Pos = i21;
                d.Buffer = new byte[i32l];
                Buffer.BlockCopy(buffer, i32o, d.Buffer, 0, i32l);
                return d;
            }
            /// <summary>
            /// Prepends: the segment's start moves to i21 and its buffer becomes the incoming bytes
            /// followed by the old ones.
            /// </summary>
            void CR(Segment d, long i21, byte[] buffer, int i32o, int i32l)
            {
                d.Pos = i21;
                byte[] old_buffer = d.Buffer;
                d.Buffer = new byte[i32l + old_buffer.Length];
                Buffer.BlockCopy(buffer, i32o, d.Buffer, 0, i32l);
                Buffer.BlockCopy(old_buffer, 0, d.Buffer, i32l, old_buffer.Length);
            }
            /// <summary>
            /// Appends the incoming bytes after the segment's current end.
            /// </summary>
            void CE(Segment d, byte[] buffer, int i32o, int i32l)
            {
                byte[] old_buffer = d.Buffer;
                d.Buffer = new byte[i32l + old_buffer.Length];
                Buffer.BlockCopy(old_buffer, 0, d.Buffer, 0, old_buffer.Length);
                Buffer.BlockCopy(buffer, i32o, d.Buffer, old_buffer.Length, i32l);
            }
            /// <summary>
            /// Negative lengths and ranges outside address go to ThrowHelper.RThrow; zero-length
            /// writes are ignored. Cheap cases are tried first: after the last segment, touching
            /// its end, or wholly before the first segment. Otherwise the loop finds the first
            /// segment ending after the write's start.
            /// </summary>
            public void Write(long i21, byte[] buffer, int i32o, int i32l)
            {
                if (i32l == 0)
                {
                    return;
                }
                if (i32l < 0)
                {
                    ThrowHelper.RThrow();
                }
                if (i21 < address.Pos)
                {
                    ThrowHelper.RThrow();
                }
                if (i21 + i32l > (address.End))
                {
                    ThrowHelper.RThrow();
                }
                C70 LA = C70.New(i21, i32l);
                // A gap after the last segment starts a new segment.
                if (tepList.Count == 0 || LA.Pos > tepList[tepList.Count - 1].End)
                {
                    tepList.Add(Create(i21, buffer, i32o, i32l));
                    return;
                }
                if (tepList[tepList.Count - 1].End == LA.Pos)
                {
                    CE(tepList[tepList.Count - 1], buffer, i32o, i32l);
                    return;
                }
                // A range ending exactly at the first segment's start is not caught here; it
                // reaches the loop and CR prepends it at index 0.
                if (LA.End < tepList[0].Pos)
                {
                    tepList.Insert(0, Create(i21, buffer, i32o, i32l));
                    return;
                }
                for (int i = 0; i < tepList.Count; i++)
                {
                    Segment oOld = tepList[i];
                    if (LA.Pos < oOld.End)
                    {
                        if (LA.End < oOld.Pos)
                        {
                            // i is at least 1 here, because a range ending before the first
                            // segment returned above.
                            if (tepList[i - 1].End == LA.Pos)
                            {
                                CE(tepList[i - 1], buffer, i32o, i32l);
                                return;
                            }
                            tepList.Insert(i, Create(i21, buffer, i32o, i32l));
                            return;
                        }
                        if (LA.End == oOld.Pos)
                        {
                            CR(oOld, i21, buffer, i32o, i32l);
                            return;
                        }
                        // Overlap: only the parts before and after oOld are written, each by a
                        // recursive call that may join or overlap neighbours. Example: with one
                        // segment [10,20), a 20-byte write at 5 sends [5,10), which CR prepends,
                        // then [20,25) from offset i32o+15, which CE appends, giving [5,25).
                        long l = oOld.Pos - LA.Pos;
                        if (l > 0)
                        {
                            Write(LA.Pos, buffer, i32o, (int)l);
                        }
                        l = LA.End - oOld.End;
                        if (l > 0)
                        {
                            Write(oOld.End, buffer, (int)(i32o + i32l - l), (int)l);
                        }
                        return;
                    }
                }

            }


            /// <summary>
            /// A stored run of bytes starting at Pos; End is exclusive.
            /// </summary>
            sealed class Segment
            {
                public long Pos;
                public byte[] Buffer;


                public long End
                {
                    get
                    {
                        return Pos + Buffer.Length;
                    }
                }
            }
        };
    }


}
