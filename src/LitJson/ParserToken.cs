/*
 * Names the internal parser's token and grammar symbols.
 */
namespace LitJson
{
    internal enum ParserToken
    {
        /// <summary>
        /// Starting at Char.MaxValue + 1 (65536) places every symbol above all char values, so none
        /// equals a character code.
        /// </summary>
        None = System.Char.MaxValue + 1,
        Number,
        True,
        False,
        Null,
        CharSeq,
        Char,

        Text,
        Object,
        ObjectPrime,
        Pair,
        PairRest,
        Array,
        ArrayPrime,
        Value,
        ValueRest,
        String,

        End,

        Epsilon
    }
}
