/*
 * BoxData wraps the serialized bytes of one commit record and replays it into another database.
 * GetActions loads the record and turns each logged action into a BEntity, taking row bytes for
 * inserts and updates from the record's changed pages. Slave replication commits the raw record
 * bytes unchanged through a box from Cube(0, null). Master replication replays each action as
 * Insert, Update or Delete calls on a box and then commits that box.
 */
using lanlaNix.ByteCodes;
using lanlaNix.LocalServer.IO;
using System;
using System.Collections.Generic;
namespace lanlaNix.LocalServer.Replication
{
    public sealed class BoxData
    {
        /// <summary>
        /// List of decoded actions, together with the socket of the record they came from.
        /// </summary>
        public sealed class Actions : List<BEntity>
        {
            public Socket Socket;
        }

        private byte[] value;

        public static BoxData Create(byte[] bs)
        {
            return new BoxData(bs);
        }

        public BoxData(byte[] _buffer)
        {
            this.value = _buffer;
        }

        public byte[] ToBytes()
        {
            return this.value;
        }


        public Actions GetActions()
        {
            var tree = CommitRecord.Load(this.value, true);
            var sPhases = tree.LoggedActions;
            var ret = new Actions();
            ret.Socket = tree.ReplicationSocket;
            // A record with no logged actions still yields an empty list that carries its socket.
            if (sPhases == null)
            {
                return ret;
            }
            foreach (var block in sPhases)
            {
                byte[] obj = null;
                switch (block.ActionType)
                {
                    case ActionType.Insert:
                    case ActionType.Update:
                        // Key-only tables store no row value, so their inserts and updates keep
                        // Value null and carry only the key. For other tables the bytes come from
                        // the changed page slot addressed by block.Value.
                        if (!IsKeyOnlyTable(block.TableName))
                        {
                            obj = ((CommitRecord.SlotContent)tree.ChangedPages[block.Value].GetView(null)).ToBytes();
                        }
                        break;
                    case ActionType.Delete:
                        obj = null;
                        break;
                    case ActionType.None:
                        break;
                }
                // Length and AppID come from block.Value for every action type, including deletes,
                // whose Value stays null.
                ret.Add(new BEntity()
                {
                    TableName = block.TableName,
                    ActionType = block.ActionType,
                    Key = block.Key,
                    Value = obj,
                    Length = block.Value.Length,
                    AppID = block.Value.Start
                });

            }
            return ret;
        }


        public CommitResult SlaveReplicate(IDatabase self)
        {
            return SlaveReplicate(self, this);
        }

        public CommitResult MasterReplicate(IDatabase self)
        {
            return MasterReplicate(self, this);
        }

        internal static byte[][] GetBoxBytes(BoxData[] data)
        {
            var baArray = new byte[data.Length][];
            for (int i = 0; i < data.Length; i++)
            {
                baArray[i] = data[i].ToBytes();
            }
            return baArray;
        }

        public static CommitResult SlaveReplicate(IDatabase self, params BoxData[] data)
        {
            if (data == null || data.Length < 1)
            {
                return CommitResult.OK;
            }

            // All records go through one box and one Commit call, so they are applied as a single
            // commit. A null or empty array returns OK without opening a box.
            using (var box = (ILocalBox)self.Cube(0, null))
            {
                return box.Commit(GetBoxBytes(data));
            }
        }

        public static CommitResult MasterReplicate(IDatabase self, params BoxData[] data)
        {
            // long.MaxValue is used as the destination address when none is given.
            return MasterReplicate(self, long.MaxValue, data);
        }

        public static CommitResult MasterReplicate(IDatabase self, long dest, params BoxData[] data)
        {
            // Every record's actions are replayed into the same box before the single Commit.
            using (var box = self.Cube(dest, null))
            {
                foreach (var d in data)
                {
                    MasterReplicate(box, d);
                }
                return box.Commit(null);
            }
        }

        public static IBox MasterReplicate(IBox box, BoxData data)
        {
            if (data == null)
            {
                return box;
            }

            var ldbs = (ILocalBox)box;

            var Actions = data.GetActions();
            if (Actions != null && Actions.Count > 0)
            {
                foreach (var entity in Actions)
                {
                    MasterAction<byte[]>(entity, ldbs);
                }
            }
            return box;
        }
        public static bool MasterAction<V>(BEntityAntecedent<V> op, ILocalBox box) where V : class
        {
            switch (op.ActionType)
            {
                case ActionType.Insert:
                    if (IsKeyOnlyTable(op.TableName))
                    {
                        // Inserts into key-only tables pass the key with length 0 instead of a
                        // value.
                        return box.Insert<Object>(op.TableName, op.Key, 0).Has();
                    }

                    return box.Insert<V>(op.TableName, op.Value, op.Length).Has();
                case ActionType.Delete:
                    return box.Delete<Object>(op.TableName, op.Key).Has();

                case ActionType.Update:

                    // An update whose target row is missing falls back to inserting the value, so
                    // replaying onto a database without the row still leaves the row present.
                    if (box.Update<Object,V>(op.TableName, op.Key, op.Value).Has())
                    { return true; }

                    return box.Insert<V>(op.TableName, op.Value, op.Length).Has();

                // Begin markers need no work. None and any other type reach
                // ExceptionHelper.Throw<bool>().
                case ActionType.Begin:
                    return true;

                
            }
            return ExceptionHelper.Throw<bool>();
        }

        public static bool IsKeyOnlyTable(string tableName)
        {
            return TableMap.HasKeyOnlyPrefix(tableName);
        }
    }

}
