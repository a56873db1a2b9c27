using lanlaNix.LocalServer;
using lanlaNix.LocalServer.Helper;
using System;
using System.Collections.Generic;
using System.Linq;
using linq = System.Linq;

namespace lanlaNix.ByteCodes
{
    sealed class C201
    {
        public C205 m383(object p1)
        {
            return new C205(p1);
        }

        public C203 m384(E195 p1, params C203[] p2)
        {
            return new C203(p1, p2);
        }

        public C204<T> m384<T>(E195 p1, params C203[] p2) where T : class
        {
            return new C204<T>(p1, p2);
        }
    }
    sealed class C202
    {
        internal static readonly C201 f513 = new C201();
    }
    class C203
    {
        E195 f514;
        C203[] f515;
        public C203(E195 p1, params C203[] p2)
        {
            f514 = p1;
            f515 = p2;
        }
        public E195 p22
        {
            get { return f514; }
        }
        public C203[] p23
        {
            get { return f515; }
        }
        public virtual C203 m387(C203[] p1)
        {
            return new C203(p22, p1);
        }
    }

    sealed class C204<T> : C203 where T : class
    {
        public C204(E195 p1, params C203[] p2) : base(p1, p2) { }
        public override C203 m387(C203[] p1)
        {
            return new C204<T>(p22, p1);
        }
    }
    sealed class C205 : C203
    {
        object f516;

        public C205(object p1) : base(E195.f457) //Value
        {
            f516 = p1;
        }

        public object p24
        {
            get { return f516; }
        }
        public object p25
        {
            get
            {
                return f516;
            }
        }
        public override C203 m387(C203[] p1)
        {
            return new C205(p24);
        }

        public static C205 m390(C203 p1)
        {
            if (p1 is C205 && ((C205)p1).p24 is string)
            {
                return (C205)p1;
            }
            return null;
        }
        public static C205 m391(C203 p1)
        {
            if (p1 is C205 && ((C205)p1).p24 is IFunction)
            {
                return (C205)p1;
            }
            return null;
        }
    }
    sealed class C206
    {
        public static readonly string f517 = "*";
        public readonly C203 f518;
        public C206(C203 p1)
        {
            if (p1.p22 != E195.f459)
            {
                C280.f723.m509(new object[] { E195.f459, p1.p22 });
            }
            f518 = p1.p23[0];
        }

        public static C203 m392(C201 p1, C203 p2, C48 p3)
        {
            var w = new C246(p1, p2, p3);
            C203 func = w.m440();
            return p1.m384(E195.f459, func);
        }
    }
    sealed class C207
    {
        public readonly string f519;
        public readonly C203 f520;
        public readonly System.Nullable<bool> f521;
        public C207(string p1, C203 p2, System.Nullable<bool> p3)
        {
            f519 = p1;
            f520 = p2;
            f521 = p3;
        }

        public C207(string p1, C203 p2) : this(p1, p2, default(System.Nullable<bool>)) { }

        public C207(C203 p1)
        {
            if (p1.p22 != E195.f466)
            {
                C280.f723.m509(new object[] { E195.f466, p1.p22 });
            }
            f519 = (string)((C205)p1.p23[0]).p24;
            f520 = p1.p23[1];
            f521 = (System.Nullable<bool>)((C205)p1.p23[2]).p24;
        }

        public C203 m393(C201 p1)
        {
            return m394(p1, f519, f520, f521);
        }

        public static C203 m394(C201 p1, string p2, C203 p3)
        {
            return m394(p1, p2, p3, default(System.Nullable<bool>));
        }

        public static C203 m394(C201 p1, string p2, C203 p3, System.Nullable<bool> p4)
        {
            return p1.m384(E195.f466, p1.m383(p2), p3, p1.m383(p4));
        }
    }
    sealed class C208
    {
        public readonly string f523;
        public readonly C207[] f524;
        public C208(C203 p1)
        {
            if (p1.p22 != E195.f465)
            {
                C280.f723.m509(new object[] { E195.f465, p1.p22 });
            }
            f523 = (p1.p23[0] is C205) ? (string)((C205)p1.p23[0]).p24 : null;
            if (p1.p23.Length > 1)
            {
                f524 = new C207[p1.p23.Length - 1];
                for (int i = 0; i < f524.Length; i++)
                {
                    f524[i] = new C207(p1.p23[i + 1]);
                }
            }
            else
            {
                f524 = null;
            }
        }

        public static C203 m394(C201 p1, string p2, params C207[] p3)
        {
            C203[] selectors = null;
            if (p3 != null && p3.Length != 0)
            {
                selectors = new C203[p3.Length];
                for (int i = 0; i < selectors.Length; i++)
                {
                    selectors[i] = p3[i].m393(p1);
                }
            }
            if (selectors == null)
            {
                return C281.m514<C203>((string)null, (System.Exception)null);
            }
            return p1.m384(E195.f465, C177.m345(selectors, p1.m383(p2)));
        }

        public static C203 m395(C201 p1)
        {
            return p1.m384(E195.f465, p1.m383(default_from_id));
        }
        static readonly object default_from_id = new Guid("{3C4F9636-1CD5-4D89-9FC7-583691E92F34}");
    }
    sealed class C209
    {
        public readonly C203 f525;
        public readonly C203 f526;
        public readonly C203 f527;
        public readonly C203 f528;
        public C209(C203 p1)
        {
            if (p1.p22 != E195.f464)
            {
                C280.f723.m509(new object[] { E195.f464, p1.p22 });
            }
            f525 = p1.p23[0];
            f526 = p1.p23[1];
            f527 = p1.p23[2];
            f528 = p1.p23[3];
        }

        static C203 m394(C201 p1, C203 p2)
        {
            C203 func = m398(p1);
            C203 relation = p1.m384(E195.f456);
            return m399(p1, p2, func, relation);
        }

        public static C203 m396(C201 p1, string p2)
        {
            if (p2.Contains(" "))
            {
                return C280.f707.m509<C203>(new object[] { p2 });
            }
            C205 name = p1.m383(p2);
            return m394(p1, name);
        }

        public static C203 m397(C201 p1, C203 p2, C203 p3)
        {
            C209 left = new C209(p2);
            return m399(p1, left.f525, left.f526, left.f527, p3);
        }

        public static C203 m398(C201 p1)
        {
            return p1.m384(E195.f455);
        }


        public static C203 m399(C201 p1, C203 p2, C203 p3, C203 p4, C203 p5 = null)
        {
            if (p5 == null)
            {
                p5 = C208.m395(p1);
            }
            if (C205.m390(p2) != null && p3.p22 == E195.f455 && p4.p22 == E195.f456 && p5.p22 == E195.f465)
            {
                return p1.m384(E195.f464, p2, p3, p4, p5);
            }
            return C281.m514<C203>((string)null, (System.Exception)null);
        }

        public static C203 m400(C201 p1, C203 p2, C203 p3)
        {
            if (p2.p22 != E195.f464)
            {
                C280.f723.m509(new object[] { E195.f464, p2.p22 });
            }
            if (p3.p22 == E195.f467)
            {
                return C281.m514<C203>((string)null, (System.Exception)null);
            }
            if (p3.p22 != E195.f469 && p3.p22 != E195.f468 && p3.p22 != E195.f470)
            {
                return C281.m514<C203>((string)null, (System.Exception)null);
            }
            C203 name = p2.p23[0];
            C203 name2 = p2.p23[1];
            C203 link = p2.p23[2];
            link = p1.m384(E195.f456, C177.m347<C203>(link.p23, new C203[] { p3 }));
            return m399(p1, name, name2, link);
        }

        public void m401(E195 p1, List<C203> p2)
        {
            C203[] a = f527.p23;
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i].p22 == p1)
                {
                    p2.Add(a[i]);
                }
            }
        }
    }
    sealed class C210
    {
        public readonly string f529;
        public readonly C203 f530;

        public static C204<T> m394<T>(C201 p1, C203 p2) where T : class
        {
            if (p2.p22 != E195.f459)
            {
                C280.f723.m509(new object[] { E195.f459, p2.p22 });
            }
            string sql = typeof(T).Name;
            C205 name = p1.m383(sql);
            return p1.m384<T>(E195.f458, name, p2);
        }
        public C210(C203 p1)
        {
            if (p1.p22 != E195.f458)
            {
                C280.f723.m509(new object[] { E195.f458, p1.p22 });
            }
            f530 = p1.p23[1];
            f529 = (string)((C205)p1.p23[0]).p24;
        }
    }
    sealed class C211
    {
        public readonly IFunction f531;
        public readonly C203[] f532;
        public C211(C203 p1)
        {
            if (p1.p22 != E195.f471)
            {
                C280.f723.m509(new object[] { E195.f471, p1.p22 });
            }
            f531 = (IFunction)((C205)p1.p23[0]).p24;
            f532 = new C203[p1.p23.Length - 1];
            Array.Copy(p1.p23, 1, f532, 0, f532.Length);
        }

        public static C203 m394(C201 p1, C203 p2, params C203[] p3)
        {
            C203 left = p2;
            if (C205.m391(left) != null || left.p22 == E195.f467)//hosting function
            {
                return p1.m384(E195.f471, C177.m347<C203>(new[] { left }, p3));
            }
            return C281.m514<C203>((string)null, (System.Exception)null);
        }

        static string[] f533 = new string[0];
    }
    sealed class C212
    {
        public readonly C203 f534;
        public readonly C203 f535;
        public readonly E197 f536;

        public C212(C203 p1)
        {
            if (C196.m367(p1.p22))
            {
                f534 = p1.p23[0];
                f535 = p1.p23[1];
                f536 = (E197)p1.p22;
                return;
            }
            f534 = f535 = null;
            f536 = E197.f482;
            C280.f723.m509(new object[] { "ET.*", p1.p22 });
        }


        public static C203 m351(C201 p1, C203 p2, C203 p3, C203 p4)
        {
            if (C196.m367(p2.p22))
            {
                return p1.m384(p2.p22, p3, p4);
            }
            return C281.m514<C203>((string)null, (System.Exception)null);
        }


        public static C203 m402<T>(C201 p1, C203 p2, E197 p3, T p4) where T : class
        {
            C205 arg2 = p1.m383(p4);
            return m394(p1, p2, p3, arg2);
        }

        public static C203 m394(C201 p1, C203 p2, E197 p3, C203 p4)
        {
            return p1.m384((E195)p3, p2, p4);
        }
    }
    sealed class C213
    {
        public readonly string f537;
        public C213(C203 p1)
        {
            if (p1.p22 != E195.f462)
            {
                C280.f723.m509(new object[] { E195.f462, p1.p22 });
            }
            f537 = (string)((C205)p1.p23[0]).p24;
        }

        public static string m403(C203 p1)
        {
            return (string)((C205)p1.p23[0]).p24;
        }

        public static C203 m394(C201 p1, string p2)
        {
            if (p2.Contains(" "))
            {
                return C280.f707.m509<C203>(new object[] { p2 });
            }
            C205 sql = p1.m383(p2);
            return p1.m384(E195.f462, sql);
        }
    }
    sealed class C214
    {
        public const int f538 = -1;

        public readonly int f539;

        public C214(C203 p1)
        {
            if (p1.p22 != E195.f463)
            {
                C280.f723.m509(new object[] { E195.f463, p1.p22 });
            }
            f539 = (int)((C205)p1.p23[0]).p24;
        }

        public static int m404(C203 p1)
        {
            return (int)((C205)p1.p23[0]).p24;
        }

        public static C203 m394(C201 p1, int p2)
        {
            C205 index = p1.m383(p2);
            return p1.m384(E195.f463, index);
        }
    }
    sealed class C215
    {
        public readonly C203 f540;
        public C215(C203 p1)
        {
            if (p1.p22 != E195.f468)
            {
                C280.f723.m509(new object[] { E195.f468, p1.p22 });
            }
            f540 = p1.p23[0];
        }
        public static C203 m394(C201 p1, C203 p2)
        {
            return p1.m384(E195.f468, p2);
        }
    }
    sealed class C216
    {
        public readonly C203 f541;
        public readonly bool f542;
        public C216(C203 p1)
        {
            if (p1.p22 != E195.f469)
            {
                C280.f723.m509(new object[] { E195.f469, p1.p22 });
            }
            f541 = p1.p23[0];
            f542 = (bool)((C205)p1.p23[1]).p24;
        }

        public C216(C203 p1, bool p2)
        {
            f541 = p1;
            f542 = p2;
        }

        public static C203 m394(C201 p1, C203 p2, bool p3)
        {
            return p1.m384(E195.f469, p2, p1.m383(p3));
        }
    }
    sealed class C217
    {
        public readonly long f543;
        public readonly long f544;
        public C217(C203 p1)
        {
            if (p1.p22 != E195.f470)
            {
                C280.f723.m509(new object[] { E195.f470, p1.p22 });
            }
            object m1_o = ((C205)p1.p23[0]).p25;
            f543 = m1_o is int ? (int)m1_o : (long)m1_o;

            object m2_o = ((C205)p1.p23[1]).p25;
            f544 = m2_o is int ? (int)m2_o : (long)m2_o;
        }

        public static C203 m394(C201 p1, C203 p2, C203 p3)
        {
            if (p3 == null)
            {
                p3 = p1.m383(-1L);
            }
            return p1.m384(E195.f470, p2, p3);
        }
    }
    sealed class C218
    {
        public readonly string f545;

        public static C203 m394(C201 p1, string p2)
        {
            C205 arg = p1.m383(p2);
            return p1.m384(E195.f467, arg);
        }

        public C218(C203 p1)
        {
            if (p1.p22 != E195.f467)
            {
                C280.f723.m509(new object[] { E195.f467, p1.p22 });
            }
            C205 param = (C205)p1.p23[0];
            f545 = (string)param.p24;
        }

        public static C203 m405(C201 p1, C203 p2, object[] p3)
        {
            return C193.m363(p2, new D4<C203, C203>(delegate (C203 script)
            {
                if (script.p22 == E195.f467)
                {
                    C218 paramref = new C218(script);
                    object rr = p3[int.Parse(paramref.f545)];
                    IFunction function = rr as IFunction;
                    if (function != null)
                    {
                        function = new C10(function);
                        return p1.m383(function);
                    }
                    return p1.m383(rr);
                }
                return null;
            }));
        }
    }
    sealed class C220
    {
        public static bool m360(object p1, E197 p2, object p3)
        {
            if (FNone.Value == p1 || FNone.Value == p3)//object FNone
            {
                return false;
            }
            switch (p2)
            {
                case E197.f486:
                    return (0 == m408(p1, p3));
                case E197.f487:
                    return (0 != m408(p1, p3));
                case E197.f488:
                    return (m408(p1, p3) < 0);
                case E197.f489:
                    return (m408(p1, p3) <= 0);
                case E197.f490:
                    return (m408(p1, p3) > 0);
                case E197.f491:
                    return (m408(p1, p3) >= 0);
                case E197.f484:
                    return (bool)p1 && (bool)p3;
                case E197.f485:
                    return (bool)p1 || (bool)p3;
                default:
                    return C280.f722.m509<bool>(new object[] { p1, p2, p3 });
            }
        }

        public static bool m407(object p1, object p2)
        {
            if (p1 == p2)
            {
                return true;
            }
            if (FNone.Value == p1 || FNone.Value == p2)//object FNone
            {
                return false;
            }
            object[] array = p1 as object[];
            if (array != null)
            {
                object[] array2 = p2 as object[];
                for (int i = 0; i < array.Length; i++)
                {
                    if (m408(array[i], array2[i]) != 0)
                    {
                        return false;
                    }
                }
                return true;
            }
            return m408(p1, p2) == 0;
        }



        public static int m408(object p1, object p2)
        {
            if (p1 is Variant)//value
            {
                p1 = ((Variant)p1).As(p2);
            }
            if (p2 is Variant)
            {
                p2 = ((Variant)p2).As(p1);
            }
            if (p1 == null)
            {
                if (p2 == null)
                {
                    return 0;
                }
                return -1;
            }
            else
            {
                if (p2 == null)
                {
                    return 1;
                }

                var pm = p1 as string;
                if (pm != null)
                {
                    return GlobalDatabaseConfig.StringComparison(pm, (string)p2);
                }
                return ((IComparable)p1).CompareTo(p2);
            }
        }
    }
    sealed class C221
    {
        public readonly C198 f548;
        public C138 f549;
        public C221(C138 p1)
        {
            f549 = p1;
            f548 = null;
        }

        public C221(C198 p1)
        {
            f548 = p1;
        }
    }

    internal abstract class C222
    {
        static bool m409(object p1)
        {
            return p1 is bool && (bool)p1;
        }
        public static object m410(C203 p1, C138 p2)
        {
            return m360(p1, new C221(p2));
        }
        public static object m360(C203 p1, C221 p2)
        {

            if (p1.p22 == E195.f457)//Value
            {
                return ((C205)p1).p25;
            }
            if (p1.p22 == E195.f463)//Index
            {
                int num = C214.m404(p1);
                if (num == -1)
                {
                    return p2.f549.m229();
                }
                return p2.f549.m227()[num];
            }
            if (p1.p22 == E195.f462)//Name
            {
                string name = C213.m403(p1);
                Local m1_o = p2.f549.m230(p2.f548);
                if (name.Equals(C206.f517))
                {
                    return m1_o;
                }
                return DictionaryHelper.BGetValue(m1_o, name);
            }
            if (p1.p22 == E195.f471)//HostingFunction
            {
                C211 function = new C211(p1);
                C10 m1_o = (C10)function.f531;
                int argCount = function.f532.Length;
                object[] parms = m1_o.m28(argCount);
                for (int i = 0; i < argCount; i++)
                {
                    parms[i] = m360(function.f532[i], p2);
                }
                return m1_o.Execute(argCount, parms);
            }
            if (C196.m367(p1.p22))//EqualType
            {
                C212 func = new C212(p1);
                object m1_o = m360(func.f534, p2);
                if (func.f536 == E197.f485 && m409(m1_o))
                {
                    return true;
                }
                object m2_o = m360(func.f535, p2);
                return C220.m360(m1_o, func.f536, m2_o);
            }
            return C281.m514<object>((string)null, (System.Exception)null);
        }

    }

    sealed class C223 : System.Collections.IEnumerable, System.Collections.Generic.IEnumerable<C138>
    {
        readonly C136<C138> f550;
        readonly C72 f551;
        readonly System.Comparison<C138> f552;
        readonly C138 f553;
        readonly C138 f554;
        readonly D4<C138, bool> f555;
        readonly bool f556;
        public static System.Collections.Generic.IEnumerable<C138> m55(C136<C138> p1, C72 p2, bool p3, C207[] p4, System.Comparison<C138> p5)
        {
            C223.C225 a = new C223.C225();
            C241 t = new C241(p4);
            C138 m1_o, m2_o;
            if (t.m431(out m1_o, out m2_o, out a.f558))
            {
                D4<C138, bool> m3_o = a.f558 != null ? new D4<C138, bool>(a.m291) : null;
                return new C223(p1, p2, p5, m1_o, m2_o, m3_o, p3);
            }
            return C167<C138>.f411;
        }

        public C223(C136<C138> p1, C72 p2, System.Comparison<C138> p3, C138 p4, C138 p5, D4<C138, bool> p6, bool p7)
        {
            f550 = p1;
            f551 = p2;
            f552 = p3;
            f553 = p4;
            f554 = p5;
            f555 = p6;
            f556 = p7;
        }

        System.Collections.Generic.IEnumerable<C138> m411()
        {
            C143<C138> f = C133.m222<C138>(f550, f551, null);
            C152<C138>.C154 m1_o = new C152<C138>.C154();
            C152<C138>.C154 m2_o = new C152<C138>.C154();
            if (f553 != null)
            {
                m1_o = new C152<C138>.C154(f552, f553);
            }
            if (f554 != null)
            {
                m2_o = new C152<C138>.C154(f552, f554);
            }
            return f.m252().m281(m1_o, m2_o, f556);
        }
        internal System.Collections.Generic.IEnumerator<C138> m412()
        {
            if (f555 == null)
            {
                return m411().GetEnumerator();
            }
            return new C224(m411(), f555).GetEnumerator();
        }
        sealed class C224 : C228
        {
            D4<C138, bool> f557;
            public C224(System.Collections.Generic.IEnumerable<C138> p1, D4<C138, bool> p2) : base(p1)
            {
                f557 = p2;
            }
            protected override bool m413(C138 p1)
            {
                return f557.Invoke(p1);
            }
        }

        sealed class C225
        {
            public C203 f558;

            internal bool m291(C138 p1)
            {
                return C169.m299(C222.m410(f558, p1));
            }
        }//end

        public System.Collections.Generic.IEnumerator<C138> GetEnumerator()
        {
            return new C226(this);
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }


    }
    sealed class C226 : System.IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerator<C138>
    {
        C223 f559;
        System.Collections.Generic.IEnumerator<C138> f560;
        public C226(C223 p1)
        {
            f559 = p1;
            f560 = p1.m412();
        }
        public C138 Current
        {
            get
            {
                return f560.Current;
            }
        }
        public void Dispose()
        {
            f559 = null;
            f560 = null;
        }
        object System.Collections.IEnumerator.Current
        {
            get
            {
                return Current;
            }
        }
        public bool MoveNext()
        {
            return f560.MoveNext();
        }
        public void Reset()
        {
            f560 = f559.m412();
        }
    }


    sealed class C227 : System.Collections.IEnumerable, System.Collections.Generic.IComparer<C138>, System.Collections.Generic.IEnumerable<C138>
    {
        System.Collections.Generic.IEnumerable<C138> f561;
        System.Collections.Generic.List<C216> f562;//IOrderList
        readonly C221 f563;
        System.Collections.Generic.List<C138> f564;
        public static C227 m55(System.Collections.Generic.IEnumerable<C138> p1, C198 p2, System.Collections.Generic.List<C216> p3)
        {
            return new C227(p1, p2, p3);
        }
        public C227(System.Collections.Generic.IEnumerable<C138> p1, C198 p2, System.Collections.Generic.List<C216> p3)
        {
            f561 = p1;
            f563 = new C221(p2);
            f562 = p3;
            f564 = null;
        }
        public System.Collections.Generic.IEnumerator<C138> GetEnumerator()
        {
            if (f564 == null)
            {
                f564 = new System.Collections.Generic.List<C138>(32);
                foreach (C138 current in f561)
                {
                    f564.Add(current);
                }
                f564.Sort(this);
            }
            return f564.GetEnumerator();
        }
        public int Compare(C138 x, C138 y)
        {
            for (int i = 0; i < f562.Count; i++)
            {
                C216 expression = f562[i];
                f563.f549 = x;
                object o = C222.m360(expression.f541, f563);
                f563.f549 = y;
                object m1_o = C222.m360(expression.f541, f563);
                int num = C220.m408(o, m1_o);
                if (num != 0)
                {
                    if (!expression.f542)
                    {
                        return 0 - num;
                    }
                    return num;
                }
            }
            return 0;
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }



    abstract class C228 : System.Collections.IEnumerable, System.Collections.Generic.IEnumerable<C138>
    {
        readonly System.Collections.Generic.IEnumerable<C138> f565;
        public C228(System.Collections.Generic.IEnumerable<C138> p1)
        {
            f565 = p1;
        }

        public System.Collections.Generic.IEnumerator<C138> GetEnumerator()
        {
            System.Collections.Generic.IEnumerator<C138> m1_o = f565.GetEnumerator();
            return new C229(this, m1_o);
        }

        protected abstract bool m413(C138 p1);

        public static bool m414(object p1)
        {
            return C169.m299(p1);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private class C229 : System.IDisposable, System.Collections.IEnumerator, System.Collections.Generic.IEnumerator<C138>
        {
            private C228 f566;
            private System.Collections.Generic.IEnumerator<C138> f567;
            private C138 f568;
            public C229(C228 p1, System.Collections.Generic.IEnumerator<C138> p2)
            {
                f566 = p1;
                f567 = p2;
            }
            public C138 Current
            {
                get
                {
                    return f568;
                }
            }
            public void Dispose()
            {
                f567 = C34.m128<System.Collections.Generic.IEnumerator<C138>>(f567);
            }
            public bool MoveNext()
            {
                while (f567.MoveNext())
                {
                    f568 = f567.Current;
                    if (f566.m413(f568))
                    {
                        return true;
                    }
                }
                return false;
            }
            object System.Collections.IEnumerator.Current
            {
                get
                {
                    return Current;
                }
            }
            public void Reset()
            {
                f567.Reset();
            }
        }//end
    }

    sealed class C230 : C228
    {
        readonly C203 f569;
        readonly C221 f570;
        public C230(System.Collections.Generic.IEnumerable<C138> p1, C198 p2, C203 p3) : base(p1)
        {
            f569 = p3;
            f570 = new C221(p2);
        }

        protected override bool m413(C138 p1)
        {
            f570.f549 = p1;
            return C228.m414(C222.m360(f569, f570));
        }
    }
}
