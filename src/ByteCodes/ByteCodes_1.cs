/*
 * Holds the database's message templates and the two ways they are used: formatted into an
 * exception, or printed as a trace line. Each C277 wraps one template string, and the static
 * fields build them once through m511. m512 formats the template with BoxSystem.MessageFormat and
 * passes the text to C278.m517, which throws, so an m512 call never returns normally. m514 and
 * m515 print instead of throwing, and do nothing unless BoxSystem.Performance.Enable is set.
 */
namespace lanlaNix.ByteCodes
{
    using lanlaNix.LocalServer;
    using lanlaNix.E;

    using System;
    using System.Collections.Generic;


    class C277
    {

        public C277(string s)
        {
            f688 = s;
        }


        /// <summary>
        /// The unformatted template that m513, m514 and ToString read; it is readonly, so it is
        /// fixed at construction.
        /// </summary>
        public readonly string f688;


        public static readonly C277 f689 = m511("' {0} '  #from <table> where <condition> order by <field1> desc,<field2> limit <0,-1>  #Condition  == != < <= > >= & | #IFunction=[F1,F2,F3]");

        public static C277 f690 = m511("StreamQueueFileFormatError {0}");

        public static C277 f691 = m511("UseRandomAccessFailed {0}");

        public static readonly C277 f692 = m511("Warning Call Dispose {0}");

        public static readonly C277 f693 = m511("This is < {0} Type > Database , if you want to change , please backup and delete all < {1} >");

        public static readonly C277 f694 = m511("TryingRepair {0}");

        public static readonly C277 f695 = m511("NotSafetyCloseBefore");
        
        public static readonly C277 f696 = m511("SwapFileIsBroken {0}");
        
        public static readonly C277 f697 = m511("Over AllocatedSpace,  defined {0} {1}");
        
        public static readonly C277 f698 = m511("IndexTypeNotMatch {0}");
        
        public static readonly C277 f699 = m511("NotField '{0}'");
        
        public static readonly C277 f700 = m511("SessionIsClosed");
        
        public static readonly C277 f701 = m511("UpdateIncrementContract {0}");
        
        public static readonly C277 f702 = m511("KeyOnlyTable {0}");
        
        public static readonly C277 f703 = m511("CannotFindTable {0}");
        
        public static readonly C277 f704 = m511("CantFindBinaryExpressionExecutor {0} {1} {2}");

        public static readonly C277 f705 =
            m511("UnexpectedExpressionFlow Expect {0} Got {1}");

        public static readonly C277 f706 = m511("Rollback or Commit is Called");
        
        public static readonly C277 f707 = m511("UpdateInsideSelecting ( use new List<T>(select) or ToArray() )");
        
        public static readonly C277 f708 = m511("ThisNotMasterDB ( masterId over zero is Maser, under is Slave )");
        
        public static C277 f709 = m511("DatabaseClosed");
        
        public static readonly C277 f710 =
            m511("{0}  Def ( {1} , {2} ), Used {3} , {4} ");
        
        public static readonly C277 f711 =
            m511("Table,Index,Field Name Must (IsLetterOrDigit) {0} ");
        
        public static readonly C277 f712 = m511("NotPrimitiveType {0}");
        
        public static readonly C277 f713 = m511("TableIndexExisted {0}");
        
        public static readonly C277 f714 = m511("FieldTypeInvalid {0}:{1}");
        
        public static readonly C277 f715 = m511("TableNotFound {0}");
        
        /// <summary>
        /// The limit is concatenated when the static fields are initialised, so a later change to
        /// MaxTableNameLength does not show up in this text.
        /// </summary>
        public static readonly C277 f716 =
            m511("TableNameMaxLength "+ GlobalDatabaseConfig.C.MaxTableNameLength);
        
        public static C277 f717 = m511("IndexingMessage {0}");
        
        public static readonly C277 f718 =
            m511("OverLimitedLength, EnsureTableOrIndex(ColumnName(Size)) StringID default is 32. {0},{1}");
        
        public static readonly C277 f719 = m511("NotSupportedType {0}");
        
        public static readonly C277 f720 = m511("ColumnSizeLessThenOne");
        
        public static C277 f721 = m511("TraceEnabled, Set 'BoxSystem.Performance.Print=null' can disable it");

        public static C277 m511(string message) { return new C277(message); }





        /// <summary>
        /// Form for use as a statement; it forwards to m512&lt;object&gt;, which throws before
        /// anything is returned.
        /// </summary>
        public void m512(params object[] args) { this.m512<object>(args); }

        /// <summary>
        /// The type parameter lets callers write return C277.f715.m512&lt;bool&gt;(...) in a method
        /// that must produce a value; because m517 throws, no T is ever actually returned.
        /// </summary>
        public T m512<T>(params object[] args)
        {
            return C278.m517<T>(m513(args));
        }

        public string m513(params object[] args)
        {
            return BoxSystem.MessageFormat(f688, args);
        }

        public void m514(params object[] args)
        {
            m515(f688, args);
        }

        /// <summary>
        /// Any exception raised while printing is swallowed by the empty catch, so tracing cannot
        /// interrupt the caller.
        /// </summary>
        public static void m515(string message, params object[] args)
        {
            if (BoxSystem.Performance.Enable)
            {
                try
                {
                    // With null or empty args the text is printed as it is, so callers that build
                    // the whole string themselves and pass new object[0], as C26 does, bypass
                    // MessageFormat.
                    if (args == null || args.Length < 1)
                    {
                        BoxSystem.Performance.Print(message);
                    }
                    else
                    {
                        BoxSystem.Performance.Print(BoxSystem.MessageFormat(message, args));
                    }
                }
                catch { }
            }
        }

        public override string ToString()
        {
            return f688;
        }
    }

    abstract class C278
    {
       
        
        public static void m517(string message = null, Exception inner = null)
        {
            m517<object>(message, inner);
        }

        /// <summary>
        /// Throws UnexpectedException with "DB:" put in front of the message; the generic return
        /// type only lets the call sit where an expression of type T is expected.
        /// </summary>
        public static T m517<T>(string message = null, Exception inner = null)
        {
            throw new UnexpectedException("DB:" + message, inner);
        }

    }
}
