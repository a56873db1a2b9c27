/*
 * Provides building blocks shared by the database layer. These are a helper that turns internal
 * failures into one exception type, delegate shapes for callbacks, and numeric codes for field
 * types, commit outcomes and query-tree nodes. It also defines small interfaces for random-access
 * I/O and decoded pages. The enums' numbers fall into bands, so a value can be classified by its
 * range.
 */
using System;
using lanlaNix.LocalServer;
using lanlaNix.LocalServer.Replication;
using lanlaNix.LocalServer.IO;

namespace lanlaNix.ByteCodes
{
    /// <summary>
    /// Only static members. Every failure routed through Throw becomes an UnexpectedException.
    /// </summary>
    internal abstract class ExceptionHelper
    {
        public static void ThrowToDo(string message = null)
        {
            throw new lanlaNix.E.ToDoException(message);
        }

        public static void Throw(string message = null, Exception inner = null) {
            Throw<object>(message, inner);
        }
        
        /// <summary>
        /// Always throws, with "DB:" in front of the message, so a null message yields just "DB:".
        /// The T return type lets a call stand where a value is required.
        /// </summary>
        public static T Throw<T>(string message = null, Exception inner = null)
        {
            throw new lanlaNix.E.UnexpectedException("DB:" + message, inner);
        }
    }
    internal sealed class Watermark
    {
        public Watermark()
        { }
        public static string WatermarkText = " From 2011/3/21. you can't see me";
    }
    internal delegate void ActionCallback();
    internal delegate void ValueHandler<T>(T t);
    internal delegate TResult ResultCallback<TResult>();
    internal delegate TResult UnaryFunction<A, TResult>(A a);
    internal delegate void LimitExceededHandler(ILimitNotifier self, ResizeArgs args, string msg);
    internal delegate TResult BinaryFunction<A, B, TResult>(A a, B b);
    /// <summary>
    /// Each value marks the start of a band in FieldType. The members of a group sit just above its
    /// start and below the next group's start.
    /// </summary>
    internal enum FieldTypeGroup
    {
        FixedTypes = 128,
        NullableTypes = 148,
        ArrayTypes = 168,
        ObjectTypes = 188
    }
    /// <summary>
    /// The fixed, nullable and array variants of a type are 20 apart. For example, Int is 135,
    /// NullableInt is 155 and IntArray is 175, and likewise Bool is 129, NullableBool is 149 and
    /// BoolArray is 169.
    /// </summary>
    internal enum FieldType
    {
        None = 0,
        Bool = 129,
        Byte = 130,
        SByte = 131,
        Char = 132,
        Short = 133,
        UShort = 134,
        Int = 135,
        UInt = 136,
        Long = 137,
        ULong = 138,
        Float = 139,
        Double = 140,
        Decimal = 141,
        DateTime = 142,
        Guid = 143,
        NullableBool = 149,
        NullableByte = 150,
        NullableSByte = 151,
        NullableChar = 152,
        NullableShort = 153,
        NullableUShort = 154,
        NullableInt = 155,
        NullableUInt = 156,
        NullableLong = 157,
        NullableULong = 158,
        NullableFloat = 159,
        NullableDouble = 160,
        NullableDecimal = 161,
        NullableDateTime = 162,
        NullableGuid = 163,
        BoolArray = 169,
        ByteArray = 170,
        SByteArray = 171,
        CharArray = 172,
        ShortArray = 173,
        UShortArray = 174,
        IntArray = 175,
        UIntArray = 176,
        LongArray = 177,
        ULongArray = 178,
        FloatArray = 179,
        DoubleArray = 180,
        DecimalArray = 181,
        DateTimeArray = 182,
        GuidArray = 183,
        /// <summary>
        /// From String on, the members fall in the object band and have no fixed, nullable or array
        /// counterpart.
        /// </summary>
        String = 189,
        StringArray = 190,
        UString = 191,
        MemoryStream = 192,
        Dictionary = 193,
        NoneValue = 194,
        ObjectArray = 196,
        Null = 197,
        Unsupported = 198
    }
    /// <summary>
    /// TransactionManager returns Conflict when a watched or changed page was modified by another
    /// commit. It returns DuplicateKey when the commit action throws or the database is the wrong
    /// kind for the call, and IndexConstraint when validation raises OverLimitedException.
    /// </summary>
    internal enum CommitStatus
    {
        Conflict = 0,
        Success = 1,
        DuplicateKey = 2,
        IndexConstraint = 3
    }
    /// <summary>
    /// Values 18 through 27 bracket the binary operators, and BinaryOperator uses the same numbers.
    /// A cast between the two enums therefore maps, for example, NodeKind.Equal 21 to
    /// BinaryOperator.Equal.
    /// </summary>
    internal enum NodeKind
    {
        Undefined = 0,
        Projection = 1,
        ClauseList = 2,
        ConstantValue = 3,
        TypedSelect = 4,
        QueryExpression = 5,
        Reserved6 = 6,
        Reserved7 = 7,
        FieldReference = 8,
        KeyColumnReference = 9,
        Statement = 10,
        FromTable = 11,
        IndexField = 12,
        Parameter = 13,
        WhereCondition = 14,
        Ordering = 15,
        RowLimit = 16,
        FunctionCall = 17,
        BinaryBegin = 18,
        AndAlso = 19,
        OrElse = 20,
        Equal = 21,
        NotEqual = 22,
        LessThan = 23,
        LessThanOrEqual = 24,
        GreaterThan = 25,
        GreaterThanOrEqual = 26,
        BinaryEnd = 27
    }
    internal enum BinaryOperator
    {
        NoOperator = 0,
        BinaryBegin = 18,
        AndAlso = 19,
        OrElse = 20,
        Equal = 21,
        NotEqual = 22,
        LessThan = 23,
        LessThanOrEqual = 24,
        GreaterThan = 25,
        GreaterThanOrEqual = 26,
        BinaryEnd = 27
    }
    internal interface IOutputBuffer : IDisposable
    {
        byte[] GetBuffer();
        int Position
        {
            get;
            set;
        }
        int Length
        {
            get;
        }
    }
    /// <summary>
    /// Writes count bytes from buffer at an absolute position. RecordData's writer calls it with
    /// the record's start address.
    /// </summary>
    internal interface IRandomAccessWriter
    {
        void Write(long position, byte[] buffer, int offset, int count);
    }
    /// <summary>
    /// Returns an int from the read, and the call takes an absolute position, like Write.
    /// </summary>
    internal interface IRandomAccessReader
    {
        int ReadAt(long position, byte[] buffer, int offset, int count);
    }
    /// <summary>
    /// The decoded content of a page. CreateView yields the IPageContent that writes the content
    /// back. RecordData is one implementation.
    /// </summary>
    internal interface IParsedPage
    {
        IPageContent CreateView(PageEntry entry, ByteArrayBuffer buffer);
    }
}
