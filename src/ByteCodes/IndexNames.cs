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

    // The index a QL compiled by SqlParser.Compile (SchemaCatalog.CompiledQueryCache value) runs on.
    internal static class IndexNames
    {
        private static StatementParts Exec(ExpressionNode code)
        {
            if (code.NodeKind == NodeKind.QueryExpression)
            {
                code = code.ChildNodes[0];
            }
            return code.NodeKind == NodeKind.Statement ? new StatementParts(code) : null;
        }

        public static string AsString(ExpressionNode code)
        {
            StatementParts exec = Exec(code);
            return exec == null ? null : new FromNode(exec.From).SourceIndexName;
        }

        public static object GetValue(ExpressionNode code, char mark)
        {
            StatementParts exec = Exec(code);
            if (exec == null)
            {
                return null;
            }
            if (mark == SNChars.OpenFullIndex)
            {
                IndexField[] fields = new FromNode(exec.From).IndexFields;
                return ExpressionKinds.IsOperator(fields[0].ConditionNode.NodeKind) ? null : fields[0];
            }
            if (mark == SNChars.CloseNotFullIndex)
            {
                foreach (ExpressionNode item in exec.ClauseList.ChildNodes)
                {
                    if (item.NodeKind == NodeKind.WhereCondition || item.NodeKind == NodeKind.Ordering)
                    {
                        return item;
                    }
                }
            }
            return null;
        }
    }
}
