using System;

namespace NorveFen.Extensions
{
    /// <summary>
    /// One-byte tags that mark each value's type in a packed data stream; None is zero and marks no
    /// tag.
    /// </summary>
    public enum QXDataPackType
    {
        String      = (byte)'Ú',
        Int16       = (byte)'Ñ',
        Int32       = (byte)'Ò',
        Int64       = (byte)'Ó',
        Float       = (byte)'Ê',
        Double      = (byte)'Ë',
        Boolean     = (byte)'Ã',
        Null        = (byte)'À',
        DateTime    = (byte)'×',
        Date        = (byte)'Ø',
        /// <summary>
        /// Zero sits outside the other tags' byte values, so it cannot be mistaken for a real type.
        /// </summary>
        None        = (byte)0
    }
}
