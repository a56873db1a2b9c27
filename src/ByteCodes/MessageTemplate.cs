/*
 * Holds a catalog of reusable message texts with placeholders and turns any of them into either a
 * thrown error or a diagnostic log line. Each instance wraps one fixed format string. ThrowError
 * formats the arguments through BoxSystem.MessageFormat and hands the result to
 * ExceptionHelper.Throw. Log passes the raw text and arguments to Print, which writes only while
 * performance tracing is enabled. Callers pick one of the shared static instances and call one of
 * these methods on it.
 */
using System;
using lanlaNix.LocalServer;

namespace lanlaNix.ByteCodes
{
    internal class MessageTemplate
    {
        public static readonly MessageTemplate Copyright = new MessageTemplate("Copyright(c) Jordan Sample. All rights reserved.");
        /// <summary>
        /// The single placeholder appears between quotes, followed by a fixed summary of the
        /// accepted query syntax.
        /// </summary>
        public static readonly MessageTemplate QuerySyntax = new MessageTemplate("' {0} '  #from <table> where <condition> order by <field1> desc,<field2> limit <0, 1>  #Condition  == != < <= > >= & | , #IFunction=[F1,F2,F3]");
        public static MessageTemplate StreamQueueFileFormatError = new MessageTemplate("StreamQueueFileFormatError {0}");
        public static readonly MessageTemplate WarningCallDispose = new MessageTemplate("Warning Call Dispose {0}");
        /// <summary>
        /// Takes two arguments: the first fills the type slot and the second fills the name of what
        /// must be deleted.
        /// </summary>
        public static readonly MessageTemplate DatabaseTypeMismatch = new MessageTemplate("This is < {0} Type > Database , if you want to change , please backup and delete all < {1} >");
        public static readonly MessageTemplate TryingRepair = new MessageTemplate("TryingRepair {0}");
        public static readonly MessageTemplate NotSafelyClosedBefore = new MessageTemplate("NotSafetyCloseBefore");
        public static readonly MessageTemplate SwapFileBroken = new MessageTemplate("SwapFileIsBroken {0}");
        /// <summary>
        /// RecordStorage.Update passes the slot capacity and then the serialized length. A 64-byte
        /// slot given 80 bytes produces "defined 64 80".
        /// </summary>
        public static readonly MessageTemplate OverAllocatedSpace = new MessageTemplate("Over AllocatedSpace,  defined {0} {1}");
        public static readonly MessageTemplate IndexTypeNotMatch = new MessageTemplate("IndexTypeNotMatch {0}");
        public static readonly MessageTemplate NotField = new MessageTemplate("NotField '{0}'");
        public static readonly MessageTemplate CannotFindField = new MessageTemplate("CannotFindField '{0}',  Fields: {1}");
        public static readonly MessageTemplate SessionIsClosed = new MessageTemplate("SessionIsClosed");
        public static readonly MessageTemplate UpdateIncrementContract = new MessageTemplate("UpdateIncrementContract {0}");
        public static readonly MessageTemplate KeyOnlyTable = new MessageTemplate("KeyOnlyTable {0}");
        public static readonly MessageTemplate CannotFindTable = new MessageTemplate("CannotFindTable {0}");
        public static readonly MessageTemplate CannotFindBinaryExpressionExecutor = new MessageTemplate("CantFindBinaryExpressionExecutor {0} {1} {2}");
        public static readonly MessageTemplate UnexpectedNodeKind = new MessageTemplate("UnexpectedExpressionFlow Expect {0} Got {1}");
        public static readonly MessageTemplate RollbackOrCommitCalled = new MessageTemplate("Rollback or Commit is Called");
        public static readonly MessageTemplate UpdateWhileSelecting = new MessageTemplate("UpdateInsideSelecting ( use DB.ToList() or ToArray()  Copy Data First)");
        public static readonly MessageTemplate NotMasterDatabase = new MessageTemplate("ThisNotMasterDB ( masterId over zero is Maser, under is Slave )");
        public static MessageTemplate DatabaseIsClosed = new MessageTemplate("DatabaseClosed");
        /// <summary>
        /// Takes five arguments in order: a label, two defined values, and two used values.
        /// </summary>
        public static readonly MessageTemplate LimitUsageReport = new MessageTemplate("{0}  Def ( {1} , {2} ), Used {3} , {4} ");
        public static readonly MessageTemplate NameMustBeLetterOrDigit = new MessageTemplate("Table,Index,Field Name Must (IsLetterOrDigit) {0} ");
        public static readonly MessageTemplate TypeNotPrimitive = new MessageTemplate("NotPrimitiveType {0}");
        public static readonly MessageTemplate TableOrIndexExists = new MessageTemplate("TableIndexExisted {0}");
        public static readonly MessageTemplate InvalidFieldType = new MessageTemplate("FieldTypeInvalid {0}:{1}");
        public static readonly MessageTemplate NoSuchTable = new MessageTemplate("TableNotFound {0}");
        /// <summary>
        /// The limit is concatenated once, when this class's static fields are initialized. Later
        /// changes to the configured length do not reach this text.
        /// </summary>
        public static readonly MessageTemplate TableNameTooLong = new MessageTemplate("TableNameMaxLength " + lanlaNix.LocalServer.GlobalDatabaseConfig.C.MaxTableNameLength);
        public static MessageTemplate IndexingNotice = new MessageTemplate("IndexingMessage {0}");
        public static readonly MessageTemplate LengthOverLimit = new MessageTemplate("OverLimitedLength, EnsureTableOrIndex(ColumnName(Size)) StringID default is 32. {0},{1}");
        public static readonly MessageTemplate TypeNotSupported = new MessageTemplate("NotSupportedType {0}");
        public static readonly MessageTemplate ColumnSizeLessThanOne = new MessageTemplate("ColumnSizeLessThenOne");
        public static MessageTemplate TracingEnabled = new MessageTemplate("TraceEnabled, Set 'BoxSystem.Performance.Print=null' can disable it");
        /// <summary>
        /// The unformatted template. ToString returns it, and Log passes it on without formatting
        /// it first.
        /// </summary>
        public readonly string Text;
        public MessageTemplate(string text)
        {
            this.Text = text;
        }
        #region Formatting, throwing and logging
        /// <summary>
        /// Wraps arbitrary text, such as a message built at run time, so that it can use the same
        /// throw and log paths as the catalog entries.
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public static MessageTemplate FromText(string text)
        {
            return new MessageTemplate(text);
        }
        /// <summary>
        /// Forwards to the generic overload with object, so call sites in statement position need
        /// no type argument.
        /// </summary>
        public void ThrowError(params object[] args)
        {
            this.ThrowError<object>(args);
        }
        /// <summary>
        /// Returns T only so that a caller can write it as the value of a return statement.
        /// ExceptionHelper.Throw&lt;T&gt; always throws, so this method never actually returns.
        /// </summary>
        public T ThrowError<T>(params object[] args)
        {
            return ExceptionHelper.Throw<T>(this.Format(args), null);
        }
        /// <summary>
        /// All placeholder handling belongs to BoxSystem.MessageFormat. This method only supplies
        /// the stored text.
        /// </summary>
        public string Format(params object[] args)
        {
            return lanlaNix.LocalServer.BoxSystem.MessageFormat(this.Text, args);
        }
        /// <summary>
        /// Formatting is left to Print, so no formatting work is done when tracing is off.
        /// </summary>
        public void Log(params object[] args)
        {
            MessageTemplate.Print(this.Text, args);
        }
        /// <summary>
        /// Nothing happens unless Performance.Enable is true. Any exception from formatting or
        /// printing is swallowed by the empty catch, so logging can never fail the caller.
        /// </summary>
        public static void Print(string format, params object[] args)
        {
            if (lanlaNix.LocalServer.BoxSystem.Performance.Enable)
            {
                try
                {
                    // With null or no arguments the text is printed as it is, without calling
                    // MessageFormat. For example, NotSafelyClosedBefore.Log() prints its text
                    // unchanged.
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
        /// <summary>
        /// Returns the template with its placeholders still in place, not a formatted message.
        /// </summary>
        public override string ToString()
        {
            return this.Text;
        }
        #endregion
    }
}
