/*
 * Lists column data kinds with None as the zero default; QXJson re-parses Json and JsonB column
 * text.
 */
using System;

namespace NorveFen
{
    public enum QXDBType
    {
        None,  // 未知
        Text,
        DateTime,
        Smallint,
        Money,
        Numeric,
        Tinyint,
        BigInt,
        Int,
        Uniqueidentifier,
        Json,
        JsonB,
        Date
    }
}
