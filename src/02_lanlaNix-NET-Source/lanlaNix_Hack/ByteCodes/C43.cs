namespace lanlaNix.ByteCodes
{
    internal sealed class C43
    {
        public long f139;
        public long f140;
    }
}
