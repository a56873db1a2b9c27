namespace lanlaNix.ByteCodes
{
    // Marks that DatabaseInstance.GetSchemata looks for in a cached QL to put it in __NotFullIndexQL.
    internal static class SNChars
    {
        // The index is read from its first entry on: no where condition bounds its first field.
        public const char OpenFullIndex = '*';
        // Where conditions or an order the index does not answer are left to filter and sort the rows read.
        public const char CloseNotFullIndex = '?';
    }

    // The index a QL compiled by C238.Compile (C48.C50 cache value) runs on.
    internal static class IndexNames
    {
        private static C209 Exec(C203 code)
        {
            if (code.p22 == E195.f459)
            {
                code = code.p23[0];
            }
            return code.p22 == E195.f464 ? new C209(code) : null;
        }

        public static string AsString(C203 code)
        {
            C209 exec = Exec(code);
            return exec == null ? null : new C208(exec.f528).f523;
        }

        public static object GetValue(C203 code, char mark)
        {
            C209 exec = Exec(code);
            if (exec == null)
            {
                return null;
            }
            if (mark == SNChars.OpenFullIndex)
            {
                C207[] fields = new C208(exec.f528).f524;
                return C196.m367(fields[0].f520.p22) ? null : fields[0];
            }
            if (mark == SNChars.CloseNotFullIndex)
            {
                foreach (C203 item in exec.f527.p23)
                {
                    if (item.p22 == E195.f468 || item.p22 == E195.f469)
                    {
                        return item;
                    }
                }
            }
            return null;
        }
    }
}
