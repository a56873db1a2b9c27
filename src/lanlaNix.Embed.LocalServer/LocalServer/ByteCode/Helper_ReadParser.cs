using System;
using System.Collections.Generic;
using lanlaNix.LocalServer.IO;


namespace lanlaNix.ByteCodes
{
    sealed class ReadParserHelper
    {
        QueryExecUtil m_Exec;
        CodeNode m_Node;
        CodeBuilder m_Builder;
        public ReadParserHelper(CodeBuilder builder, CodeNode node)
        {
            m_Node = node;
            m_Exec = new QueryExecUtil(node);
            m_Builder = builder;
        }
        public CodeNode CReadExec()
        {
            if (m_Exec.Source is TableSource)
            {
                WhereIndexFake CFake = new WhereIndexFake(m_Exec.Index);
                List<CodeNode> items = new List<CodeNode>();
                bool hasIDIndex = Scan_HasIDIndex(m_Exec.Where.Children, CFake.Fields);

                foreach (CodeNode ARow in m_Exec.Where.Children)
                {
                    CodeNode item = ARow;
                    if (ARow.Type == NodeType.ID && hasIDIndex)
                    {
                        item = null;
                    }
                    else if (ARow.Type == NodeType.WhereIndex)
                    {
                        item = Scan_WhereSubOrDel(ARow, CFake);
                    }
                    if (item != null)
                    {
                        items.Add(item);
                    }
                }

                CodeNode where = m_Exec.Where.CCloneChildStubType2(items.ToArray());
                CodeNode query = QueryExecUtil.CMakeQueryItems(m_Builder, m_Exec.Source, QueryExecUtil.CMakeAllFields(m_Builder), where, m_Exec.Index);
                return Touch_WhereEqual_Index(m_Builder, query, CFake.Fields);
            }
            return Errors.CThrow<CodeNode>();
        }


        static CodeNode Touch_WhereEqual_Index(CodeBuilder builder, CodeNode node, FieldValue[] fields)
        {
            return NodeWalker.CLookupTopRight(node, delegate(CodeNode CA)
            {
                if (CA.Type == NodeType.WhereEqual)
                {
                    WhereValueNode CIndex = new WhereValueNode(CA);
                    for (int Out = 0; Out < fields.Length; Out++)
                    {
                        if (CIndex.FieldName == fields[Out].Name)
                        {
                            if (fields.Length == 1)
                            {
                                return IndexConstNode.CMakeIndexConstBox(builder, -1);
                            }
                            return IndexConstNode.CMakeIndexConstBox(builder, Out);
                        }
                    }
                }
                return null;
            }
            );
        }

        List<IDNode> ScanIDInChildren(CodeNode[] children)
        {
            bool? Beign = null;
            List<IDNode> IDs = new List<IDNode>();
            foreach (CodeNode sn in children)
            {
                if (sn.Type == NodeType.ID)
                {
                    IDNode ID = new IDNode(sn);
                    if (ID.Value.Type == NodeType.WhereEqual)
                    {
                        if (Beign != null && ID.Asc != Beign.Value)
                        {
                            return null;
                        }
                        Beign = ID.Asc;
                        IDs.Add(ID);
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            return IDs;
        }

        bool CIsOrAndWhereEqual(CodeNode node)
        {
            if (NodeTypes.CIsWhereEx(node.Type))
            {
                WhereExNode ex = new WhereExNode(node);
                if (ex.Op == WhereOp.OR)
                {
                    if (ex.Left.Type == NodeType.WhereConst || ex.Right.Type == NodeType.WhereConst)
                    {
                        if (ex.Left.Type == NodeType.WhereEqual || ex.Right.Type == NodeType.WhereEqual)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }


        bool Scan_HasIDIndex(CodeNode[] children, FieldValue[] fields)
        {

            List<IDNode> ids = ScanIDInChildren(children);
            if (ids == null || ids.Count < 1)
            {
                return false;
            }

            int start = -1;
            WhereValueNode first = new WhereValueNode(ids[0].Value);
            for (int i = 0; i < fields.Length; i++)
            {
                FieldValue field = fields[i];
                if (field.Name == first.FieldName)
                {
                    start = i;
                    break;
                }
                if (!CIsOrAndWhereEqual(field.Value))
                {
                    return false;
                }
            }
            if (start < 0)
            {
                return false;
            }

            if (ids.Count > (fields.Length - start))
            {
                return false;
            }

            for (int i = start; i < start + ids.Count; i++)
            {
                FieldValue field = fields[i];
                if (field.Asc != null && field.Asc == ids[i - start].Asc && field.Name == (new WhereValueNode(ids[i - start].Value).FieldName))
                {
                    continue;
                }
                return false;
            }
            return true;
        }

        CodeNode Scan_WhereSubOrDel(CodeNode p11, WhereIndexFake fake)
        {
            CodeNode inner = new WhereSubNode(p11).Inner;
            List<CodeNode> needDel = Get_ID_Or_Gt(fake);
            inner = Scan_FilterNeedDelItems(inner, needDel);
            if (inner != null)
            {
                inner = WhereSubNode.CMake(m_Builder, inner);
            }
            return inner;
        }

        CodeNode Scan_FilterNeedDelItems(CodeNode node, List<CodeNode> needDel)
        {
            if (needDel.Contains(node))
            {
                return null;
            }
            if (NodeTypes.CIsWhereEx(node.Type))
            {
                WhereExNode ex = new WhereExNode(node);
                if (ex.Op == WhereOp.AND)
                {
                    CodeNode left = Scan_FilterNeedDelItems(ex.Left, needDel);
                    CodeNode right = Scan_FilterNeedDelItems(ex.Right, needDel);
                    if (left == null)
                    {
                        return right;
                    }
                    if (right == null)
                    {
                        return left;
                    }
                    return WhereExNode.CMake(m_Builder, left, WhereOp.AND, right);
                }
            }
            return node;
        }

        List<CodeNode> Get_ID_Or_Gt(WhereIndexFake fake)
        {
            List<CodeNode> result = new List<CodeNode>();
            foreach (FieldValue field in fake.Fields)
            {
                CScan_Touch_ID_Or_Gt(field.Value, result);
            }
            return result;
        }


        void CScan_Touch_ID_Or_Gt(CodeNode node, List<CodeNode> result)
        {
            result.Add(node);

            if (NodeTypes.CIsWhereEx(node.Type))
            {
                WhereExNode ex = new WhereExNode(node);
                if (ex.Op == WhereOp.AND)
                {
                    CScan_Touch_ID_Or_Gt(ex.Left, result);
                    CScan_Touch_ID_Or_Gt(ex.Right, result);
                }
            }
        }
    }
}
