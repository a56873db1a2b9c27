using lanlaNix.LocalServer;
using lanlaNix.LocalServer.Helper;
using lanlaNix.LocalServer.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using s = System;

namespace lanlaNix.ByteCodes
{
    sealed class C198
    {
        readonly C134<C138> f493;
        readonly C57 f494;
        readonly C84 f495;
        readonly s::Comparison<C138> f496;
        readonly s::Comparison<C138> f497;
        public readonly C53 f498;
        public readonly bool f499;
        C150<C138> f500;
        C136<C138> f501;
        System.Collections.Generic.List<C200> f502;
        int f503;
        object f504;
        object f505;
        public C270.C272 f506;
        private E131 f507 = E131.f329;
        private C72 au;
        bool f508;

        public C198(C270.C272 p1, C57 p2, C84 p3, C53 p4)
        {
            f506 = p1;
            f493 = C133.m219(p3, p1, p2.f171);
            f494 = p2;
            f495 = p3;
            p21 = p2.f176;
            f496 = p3.Compare;
            f497 = p3.m198;
            f498 = p4;
            f499 = C61.m165(p2.f172);
            f500 = null;
            f501 = null;
            m378();
        }

        public string m364()
        {
            return f494.f171;
        }

        public s::Comparison<C138> m368()
        {

            return f497;
        }
        object m369<V>(V p1, C72 p2, bool p3) where V : class
        {
            if (f502 == null)
            {
                f502 = new System.Collections.Generic.List<C200>();
            }
            object a = FNone.Value == (object)p1 ? (object)p1 : m381(p1);//object FNone
            if (a != FNone.Value)
            {
                f502.Add(new C200(new C138(p2, a), p3));
            }
            else if (f494.m157())
            {
                C280.f716.m509(new object[] { f494.f171 + " , use box.NewId() or ConvertFieldType" });
            }
            return a;
        }
        public object m71<V>(V p1, C72 p2) where V : class
        {
            return m369<V>(p1, p2, true);
        }
        public void m268<V>(V p1, C72 p2) where V : class
        {
            m369<V>(p1, p2, false);
        }
        public void m108(object p1, object p2, C72 p3)
        {
            m268<object>(p1, p3);
            m71<object>(p2, p3);
        }
        bool m370()
        {
            return !(f507 == E131.f329);
        }
        C136<C138> m371()
        {
            throw new E.CommitException(C12.m38(f507).ToString() + ":" + m364() + "  "
                + ObjectStringHelper.ToObjectString<object>(f504) + " DB:"
                + ObjectStringHelper.ToObjectString<object>(f505));
        }
        public C72 p21
        {
            get { return au; }
            private set { au = value; }
        }
        public C136<C138> m374()
        {
            if (m370())
            {
                return m371();
            }
            f507 = m377();
            if (m370())
            {
                return m371();
            }
            return f500;
        }
        public C136<C138> m375()
        {
            if (f501 == null)
            {
                f501 = f493.m223();
            }
            return f501;
        }
        public bool m376()
        {
            if (f502 == null)
            {
                return false;
            }
            return f503 < f502.Count;
        }
        E131 m377()
        {
            if (f500 == null)
            {
                f500 = f493.m225();
            }
            var quest = f502;
            if (quest == null)
            {
                return E131.f329;
            }
            if (f503 < quest.Count)
            {
                C143<C138> f = C133.m222<C138>(f500, p21, f496);
                while (f503 < quest.Count)
                {
                    var item = quest[f503];
                    f504 = item.f512.m229();//object
                    if (item.f511)
                    {
                        E131 rr = f.m237(item.f512);
                        if (rr != E131.f329)
                        {
                            if (rr == E131.f330)
                            {
                                return E131.f330;
                            }
                            C281.m514((string)null, (s.Exception)null);
                        }
                    }
                    else
                    {
                        C138 m1_o;
                        if (!f.m238(item.f512, out m1_o))
                        {//bool
                            return E131.f330;
                        }
                        if (m1_o.m228() != item.f512.m228())
                        {//long
                            f505 = m1_o.m229();//object
                            return E131.f330;
                        }
                    }
                    f503++;
                }
            }
            return E131.f329;
        }

        public void m378()
        {
            f503 = 0;
            if (f500 == null)
            {
                return;
            }
            f500.m278();
        }

        public E131 m379()
        {
            if (m370())
            {
                return f507;
            }
            if (f508)
            {
                C281.m514((string)null, (s.Exception)null);
            }
            f508 = true;
            var quest = f502;
            if (quest == null)
            {
                return E131.f329;
            }
            if (f501 == null)
            {
                f501 = f493.m223();
            }
            C143<C138> f = C133.m222<C138>(f501, p21, f496);
            for (int i = 0; i < quest.Count; i++)
            {
                var item = quest[i];
                f504 = item.f512.m229();//object
                if (item.f511)
                {
                    if (f506.f681 && f494.m158())
                    {
                        object[] k = item.f512.m227();
                        if (k == null)
                        {
                            if (item.f512.m229() is long)
                            {//entity long key
                                item.f512 = C138.m55(item.f512.m81(), (object)f506.f680);
                            }
                        }
                        else
                        {
                            if (k[k.Length - 1] is long)
                            {
                                k[k.Length - 1] = f506.f680;
                            }
                        }
                    }
                    E131 rr = f.m237(item.f512);
                    if (rr != E131.f329)
                    {
                        if (rr == E131.f330)
                        {
                            return E131.f330;
                        }
                        C281.m514((string)null, (s.Exception)null);
                    }
                }
                else
                {
                    C138 m1_o;
                    if (!f.m238(item.f512, out m1_o))
                    {
                        return E131.f330;
                    }

                    if (m1_o.m228() != item.f512.m228())
                    {
                        return E131.f330;
                    }
                }
            }
            f502 = null;
            f503 = 0;
            return E131.f329;
        }
        public object m380()
        {
            return f504;
        }
        internal object m381<K>(K p1) where K : class
        {
            object m1_o = f498.m144<K>(p1);
            if (FNone.Value != m1_o && !f495.f236.m192(m1_o))
            {
                m1_o = FNone.Value;
            }
            return m1_o;
        }
        public C138 m382<K>(K p1) where K : class
        {
            object m1_o = f498.m144<K>(p1);
            C138 c2 = new C138(C72.f207, m1_o);
            C138 qc;
            if (C133.m222<C138>(m374(), p21, null).m251(f496, c2, out qc))
            { return qc; }
            return null;
        }
        public System.Collections.Generic.IEnumerable<T> m250<T>(bool p1) where T : class, new()
        {
            var it = C133.m222<C138>(m374(), p21, null);
            return new C236<T>(this, it.m250(p1), false);
        }

        public sealed class C200
        {
            public readonly bool f511;
            public C138 f512;
            public C200(C138 p1, bool p2)
            {
                f512 = p1;
                f511 = p2;
            }
        }

        private enum E199 : int
        {
            f509 = 0,
            f510 = 1,
        }
    }
}
