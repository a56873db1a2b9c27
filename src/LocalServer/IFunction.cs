/*
 * Wraps a delegate taking an argument count and an argument array as a callable object. Subclasses
 * can override Execute. Bind makes a new function with leading arguments fixed. Row and JoinList
 * hold joined dictionaries and look fields up across them.
 */
using System;
using System.Collections.Generic;
using lanlaNix.ByteCodes;

namespace lanlaNix.LocalServer
{
    public class IFunction
    {
        public static IFunction Func(IFun fun)
        {
            return new IFunction(fun);
        }

        private IFun fun;

        /// <summary>
        /// Leaves fun null; a subclass using this constructor must override Execute.
        /// </summary>
        protected IFunction()
        {
        }

        public IFunction(IFun fun)
        {
            this.fun = fun;
        }

        public virtual object Execute(int argCount, object[] args)
        {
            return fun(argCount, args);
        }

        public override string ToString()
        {
            return "IFunction";
        }

        /// <summary>
        /// Bound arguments come first, then the call's own. For example, f.Bind(1, 2).Execute(1,
        /// new object[] {3}) calls f with count 3 and {1, 2, 3}. The count adds the bound length to
        /// the passed argCount, while the array holds whatever passArgs contains.
        /// </summary>
        public IFunction Bind(params Object[] args)
        {
            return Func((argCount, passArgs) =>
            {
                List<object> list = new List<Object>();
                if (args != null)
                {
                    list.AddRange(args);
                }
                if (passArgs != null)
                {
                    list.AddRange(passArgs);
                }
                return this.Execute((args == null ? 0 : args.Length) + argCount, list.ToArray());
            });
        }

        public class Row
        {
            private List<IDictionary<string, object>> list = new List<IDictionary<string, object>>(2);

            public Object Tag;

            /// <summary>
            /// Null maps are skipped. Returns this so several Join calls can be chained.
            /// </summary>
            public Row Join(IDictionary<string, object> map)
            {
                if (map != null)
                {
                    list.Add(map);
                }
                return this;
            }

            public int Length()
            {
                return list.Count;
            }

            public IDictionary<string, object> Get(int pos)
            {
                return list[pos];
            }

            /// <summary>
            /// Uses the map's indexer directly, so a missing field follows that map's own rule,
            /// unlike Get(field).
            /// </summary>
            public Object Get(int pos, String field)
            {
                return Get(pos)[field];
            }

            /// <summary>
            /// With exactly one map, a missing field gives null. With several maps, the first
            /// non-null value in join order wins, so a null in an earlier map does not hide a value
            /// in a later one. With no maps it returns null.
            /// </summary>
            public Object Get(String field)
            {
                if (list.Count == 1)
                {
                    return Get(0).ContainsKey(field) ? Get(0, field) : null;
                }
                else
                {
                    foreach (IDictionary<string, object> map in list)
                    {
                        Object v = null;
                        if (map.TryGetValue(field, out v) && v != null)
                        {
                            return v;
                        }
                    }
                }
                return null;
            }

            public object this[String filed]
            {
                get { return Get(filed); }
            }

            public override string ToString()
            {
                return DB.ToString(list);
            }

        }

        public class JoinList : List<Row>
        {
            public Object Tag;
            public JoinList()
                : base(64)
            {

            }

            /// <summary>
            /// A null source gives an empty row, because Join skips null.
            /// </summary>
            public Row NewRow(IDictionary<string, object> src = null)
            {
                Row r = new Row();
                r.Join(src);
                this.Add(r);
                return r;
            }

            public override string ToString()
            {
                return DB.ToString(this);
            }
        }


        public delegate object IFun(int argCount, object[] args);
    }
}
