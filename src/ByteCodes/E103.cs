/*
 * One-byte type and value codes. C90 writes them through writeCode, and C52 reaches them through
 * C104.getType. Every value is set explicitly, so changing a number changes the codes that read
 * has to decode.
 */
namespace lanlaNix.ByteCodes
{
    internal enum E103
    {

        /// <summary>
        /// UNKNOWN alone is 0; every other code is 129 or higher.
        /// </summary>
        UNKNOWN = 0,
        NONE = 129,
        /// <summary>
        /// These fourteen members name primitive types from byte to double, numbered 130 to 143.
        /// </summary>
        _byte = 130,
        _sbyte = 131,
        _short = 132,
        _ushort = 133,
        _int = 134,
        _uint = 135,
        _long = 136,
        _ulong = 137,
        _string = 138,
        _char = 139,
        _bool = 140,
        _decimal = 141,
        _float = 142,
        _double = 143,

        /// <summary>
        /// A second run of fourteen, 149 to 162, follows the same order with short letters.
        /// </summary>
        B = 149,
        SB = 150,
        S = 151,
        US = 152,
        I = 153,
        UI = 154,
        L = 155,
        UL = 156,
        STR = 157,
        C = 158,
        Z = 159,
        M = 160,
        F = 161,
        D = 162,
        NULL = 163,
        /// <summary>
        /// ZERO through NEGATIVE_E are ten consecutive codes, 169 to 178.
        /// </summary>
        ZERO = 169,
        POSITIVE_S = 170,
        POSITIVE_M = 171,
        POSITIVE_L = 172,
        POSITIVE_E = 173,
        NEGATIVE = 174,
        NEGATIVE_S = 175,
        NEGATIVE_M = 176,
        NEGATIVE_L = 177,
        NEGATIVE_E = 178,

        TRUE = 179,
        FALSE = 180,

        CHAR_NULL_STRING = 181,

        BITS_ZERO = 182,
        BITS_1026 = 183,
        VAR = 189,
        FN = 190,
        EQ = 191,
        NE = 192,
        GT = 193,
        GE = 194,

        __LAST__CODE__ = 196,

        /// <summary>
        /// QPMap and QPList come after __LAST__CODE__, at 197 and 198.
        /// </summary>
        QPMap = 197,
        QPList = 198,


    }
}
