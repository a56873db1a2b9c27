using System;
using System.Collections.Generic;
using lanlaNix.LocalServer.IO;


namespace lanlaNix.ByteCodes
{
    sealed class ReadParserHelper
    {
        C209 m_Exec;
        C203 m_Node;
        C201 m_Builder;
        public ReadParserHelper(C201 builder, C203 node)
        {
            m_Node = node;
            m_Exec = new C209(node);
            m_Builder = builder;
        }
        public C203 CReadExec()
        {
            if (m_Exec.f525 is C205)
            {
                C208 CFake = new C208(m_Exec.f528);
                List<C203> items = new List<C203>();
                bool hasIDIndex = Scan_HasIDIndex(m_Exec.f527.p23, CFake.f524);

                foreach (C203 ARow in m_Exec.f527.p23)
                {
                    C203 item = ARow;
                    if (ARow.p22 == E195.f469 && hasIDIndex)
                    {
                        item = null;
                    }
                    else if (ARow.p22 == E195.f468)
                    {
                        item = Scan_WhereSubOrDel(ARow, CFake);
                    }
                    if (item != null)
                    {
                        items.Add(item);
                    }
                }

                C203 where = m_Exec.f527.m387(items.ToArray());
                C203 query = C209.m399(m_Builder, m_Exec.f525, C209.m398(m_Builder), where, m_Exec.f528);
                return Touch_WhereEqual_Index(m_Builder, query, CFake.f524);
            }
            return C281.m514<C203>();
        }


        static C203 Touch_WhereEqual_Index(C201 builder, C203 node, C207[] fields)
        {
            return C193.m363(node, delegate(C203 CA)
            {
                if (CA.p22 == E195.f462)
                {
                    C213 CIndex = new C213(CA);
                    for (int Out = 0; Out < fields.Length; Out++)
                    {
                        if (CIndex.f537 == fields[Out].f519)
                        {
                            if (fields.Length == 1)
                            {
                                return C214.m394(builder, -1);
                            }
                            return C214.m394(builder, Out);
                        }
                    }
                }
                return null;
            }
            );
        }

        List<C216> ScanIDInChildren(C203[] children)
        {
            bool? Beign = null;
            List<C216> IDs = new List<C216>();
            foreach (C203 sn in children)
            {
                if (sn.p22 == E195.f469)
                {
                    C216 ID = new C216(sn);
                    if (ID.f541.p22 == E195.f462)
                    {
                        if (Beign != null && ID.f542 != Beign.Value)
                        {
                            return null;
                        }
                        Beign = ID.f542;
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

        bool CIsOrAndWhereEqual(C203 node)
        {
            if (C196.m367(node.p22))
            {
                C212 ex = new C212(node);
                if (ex.f536 == E197.f486)
                {
                    if (ex.f534.p22 == E195.f467 || ex.f535.p22 == E195.f467)
                    {
                        if (ex.f534.p22 == E195.f462 || ex.f535.p22 == E195.f462)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }


        bool Scan_HasIDIndex(C203[] children, C207[] fields)
        {

            List<C216> ids = ScanIDInChildren(children);
            if (ids == null || ids.Count < 1)
            {
                return false;
            }

            int start = -1;
            C213 first = new C213(ids[0].f541);
            for (int i = 0; i < fields.Length; i++)
            {
                C207 field = fields[i];
                if (field.f519 == first.f537)
                {
                    start = i;
                    break;
                }
                if (!CIsOrAndWhereEqual(field.f520))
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
                C207 field = fields[i];
                if (field.f521 != null && field.f521 == ids[i - start].f542 && field.f519 == (new C213(ids[i - start].f541).f537))
                {
                    continue;
                }
                return false;
            }
            return true;
        }

        C203 Scan_WhereSubOrDel(C203 p11, C208 fake)
        {
            C203 inner = new C215(p11).f540;
            List<C203> needDel = Get_ID_Or_Gt(fake);
            inner = Scan_FilterNeedDelItems(inner, needDel);
            if (inner != null)
            {
                inner = C215.m394(m_Builder, inner);
            }
            return inner;
        }

        C203 Scan_FilterNeedDelItems(C203 node, List<C203> needDel)
        {
            if (needDel.Contains(node))
            {
                return null;
            }
            if (C196.m367(node.p22))
            {
                C212 ex = new C212(node);
                if (ex.f536 == E197.f484)
                {
                    C203 left = Scan_FilterNeedDelItems(ex.f534, needDel);
                    C203 right = Scan_FilterNeedDelItems(ex.f535, needDel);
                    if (left == null)
                    {
                        return right;
                    }
                    if (right == null)
                    {
                        return left;
                    }
                    return C212.m394(m_Builder, left, E197.f484, right);
                }
            }
            return node;
        }

        List<C203> Get_ID_Or_Gt(C208 fake)
        {
            List<C203> result = new List<C203>();
            foreach (C207 field in fake.f524)
            {
                CScan_Touch_ID_Or_Gt(field.f520, result);
            }
            return result;
        }


        void CScan_Touch_ID_Or_Gt(C203 node, List<C203> result)
        {
            result.Add(node);

            if (C196.m367(node.p22))
            {
                C212 ex = new C212(node);
                if (ex.f536 == E197.f484)
                {
                    CScan_Touch_ID_Or_Gt(ex.f534, result);
                    CScan_Touch_ID_Or_Gt(ex.f535, result);
                }
            }
        }
    }
}
