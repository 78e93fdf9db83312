/*
 * Holds a name style that defaults to "lower", a sorted column map that starts null, and a flag
 * for null values.
 */
using System.Collections.Generic;

namespace NorveFen.Extensions
{
    public record QXSQLToJsonOption
    {
        public string NameStyle { get; set; }

        public SortedList<string, string> MapColumns { get; set; }

        public bool NullAsEmptyString { get; set; }

        public QXSQLToJsonOption()
        {
            NameStyle = "lower";
        }
    }
}
