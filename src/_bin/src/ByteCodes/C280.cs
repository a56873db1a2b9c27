using System;
using lanlaNix.LocalServer;

namespace lanlaNix.ByteCodes
{
    internal class C280
    {
        public static readonly C280 f706 = new C280("Copyright(c) Jordan Sample. All rights reserved.");
        public static readonly C280 f707 = new C280("' {0} '  #from <table> where <condition> order by <field1> desc,<field2> limit <0, 1>  #Condition  == != < <= > >= & | , #IFunction=[F1,F2,F3]");
        public static C280 f708 = new C280("StreamQueueFileFormatError {0}");
        public static readonly C280 f709 = new C280("Warning Call Dispose {0}");
        public static readonly C280 f710 = new C280("This is < {0} Type > Database , if you want to change , please backup and delete all < {1} >");
        public static readonly C280 f711 = new C280("TryingRepair {0}");
        public static readonly C280 f712 = new C280("NotSafetyCloseBefore");
        public static readonly C280 f713 = new C280("SwapFileIsBroken {0}");
        public static readonly C280 f714 = new C280("Over AllocatedSpace,  defined {0} {1}");
        public static readonly C280 f715 = new C280("IndexTypeNotMatch {0}");
        public static readonly C280 f716 = new C280("NotField '{0}'");
        public static readonly C280 f717 = new C280("CannotFindField '{0}',  Fields: {1}");
        public static readonly C280 f718 = new C280("SessionIsClosed");
        public static readonly C280 f719 = new C280("UpdateIncrementContract {0}");
        public static readonly C280 f720 = new C280("KeyOnlyTable {0}");
        public static readonly C280 f721 = new C280("CannotFindTable {0}");
        public static readonly C280 f722 = new C280("CantFindBinaryExpressionExecutor {0} {1} {2}");
        public static readonly C280 f723 = new C280("UnexpectedExpressionFlow Expect {0} Got {1}");
        public static readonly C280 f724 = new C280("Rollback or Commit is Called");
        public static readonly C280 f725 = new C280("UpdateInsideSelecting ( use DB.ToList() or ToArray()  Copy Data First)");
        public static readonly C280 f726 = new C280("ThisNotMasterDB ( masterId over zero is Maser, under is Slave )");
        public static C280 f727 = new C280("DatabaseClosed");
        public static readonly C280 f728 = new C280("{0}  Def ( {1} , {2} ), Used {3} , {4} ");
        public static readonly C280 f729 = new C280("Table,Index,Field Name Must (IsLetterOrDigit) {0} ");
        public static readonly C280 f730 = new C280("NotPrimitiveType {0}");
        public static readonly C280 f731 = new C280("TableIndexExisted {0}");
        public static readonly C280 f732 = new C280("FieldTypeInvalid {0}:{1}");
        public static readonly C280 f733 = new C280("TableNotFound {0}");
        public static readonly C280 f734 = new C280("TableNameMaxLength " + lanlaNix.LocalServer.GlobalDatabaseConfig.C.MaxTableNameLength);
        public static C280 f735 = new C280("IndexingMessage {0}");
        public static readonly C280 f736 = new C280("OverLimitedLength, EnsureTableOrIndex(ColumnName(Size)) StringID default is 32. {0},{1}");
        public static readonly C280 f737 = new C280("NotSupportedType {0}");
        public static readonly C280 f738 = new C280("ColumnSizeLessThenOne");
        public static C280 f739 = new C280("TraceEnabled, Set 'BoxSystem.Performance.Print=null' can disable it");
        public readonly string f705;
        public C280(string text)
        {
            this.f705 = text;
        }
        #region C2
        [System.Runtime.CompilerServices.SpecialName]
        public static C280 m508(string text)
        {
            return new C280(text);
        }
        public void m509(params object[] args)
        {
            this.m509<object>(args);
        }
        public T m509<T>(params object[] args)
        {
            return C281.m514<T>(this.m510(args), null);
        }
        public string m510(params object[] args)
        {
            return lanlaNix.LocalServer.BoxSystem.MessageFormat(this.f705, args);
        }
        public void m511(params object[] args)
        {
            C280.m512(this.f705, args);
        }
        public static void m512(string format, params object[] args)
        {
            if (lanlaNix.LocalServer.BoxSystem.Performance.Enable)
            {
                try
                {
                    if (args == null || args.Length < 1)
                    {
                        lanlaNix.LocalServer.BoxSystem.Performance.Print(format);
                    }
                    else
                    {
                        lanlaNix.LocalServer.BoxSystem.Performance.Print(lanlaNix.LocalServer.BoxSystem.MessageFormat(format, args));
                    }
                }
                catch
                {
                }
            }
        }
        public override string ToString()
        {
            return this.f705;
        }
        #endregion
    }
}
