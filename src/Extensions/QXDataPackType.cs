/*
 * Lists value kinds, each tagged with its own one-byte code; None is the only zero member, so it
 * is the enum's default.
 */
using System;

namespace NorveFen.Extensions
{
    public enum QXDataPackType
    {
        String      = 0xDA,
        Int16       = 0xD1,
        Int32       = 0xD2,
        Int64       = 0xD3,
        Float       = 0xCA,
        Double      = 0xCB,
        Boolean     = 0xC3,
        Null        = 0xC0,
        DateTime    = 0xD7,
        Date        = 0xD8,
        None        = 0
    }
}
