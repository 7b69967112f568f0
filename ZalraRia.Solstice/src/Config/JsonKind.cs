/*
 * Enumeration of JSON value kinds, visible only inside this assembly.
 */
using System;

namespace ZalraRia.Solstice.Config
{
    internal enum JsonKind
    {
        Null,
        Bool,
        Number,
        String,
        Object,
        Array
    }
}
