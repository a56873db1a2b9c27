/*
 * Serializes an object array as its length in a variable-length int, followed by each element as
 * an E103 code and the bytes from the C104 serializer for that code. read decodes in the same
 * order, so the code must always come before its value.
 */
namespace lanlaNix.ByteCodes
{
    internal sealed class C90 : C91
    {
        public C90()
        {
        }
        C91 ObjInst(E103 wt)
        {
            return C104.getInstance(wt);
        }

        public override void write(C172 b, object value)
        {
            object[] os = (object[])value;
            int len = os.Length;
            // For {5, "a"} this writes 2, then the code and bytes for 5, then the code and bytes
            // for "a".
            b.writeVInt32(len);
            for (int i = 0; i < len; i++)
            {
                object x = os[i];
                E103 et = C104.getType(x);
                b.writeCode(et);
                this.ObjInst(et).write(b, x);
            }
        }

        public override object read(C171 b)
        {
            int len = b.readVInt32();
            object[] ret = new object[len];
            for (int i = 0; i < len; i++)
            {
                E103 et = b.readCode();
                ret[i] = this.ObjInst(et).read(b);
            }
            return ret;
        }
    }
}
