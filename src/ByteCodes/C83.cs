/*
 * Serializes a bare C70 id, which has a fixed width.
 */
namespace lanlaNix.ByteCodes
{
    internal sealed class C83 : C98
    {
        /// <summary>
        /// Adds up to 12 bytes in the order labeled; C82 uses this as the id prefix of every entry.
        /// </summary>
        public const int WIDTH = 1/*ID_Sign*/+ 8/*RowID*/+ 2/*ID*/+ 1/*Type*/;
        public C83()
        {
        }
        public override int width()
        {
            return WIDTH;
        }
        public override void write(C172 b, object data)
        {
            b.writeId((C70)data);
        }
        public override object read(C171 b)
        {
            return b.readId();
        }
    }
}
