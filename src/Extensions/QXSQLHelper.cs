/*
 * Builds SQL text fragments by string concatenation. These cover IN or equality predicates from
 * comma-separated text, arrays or lists, column lists with a table prefix, conditions joined by an
 * operator, and paging clauses per server kind. Quoted forms double each single quote in the
 * values. The List overloads turn elements into strings, with null as "", and delegate to the
 * array overloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorveFen.Extensions
{
    public class QXSQLHelper
    {
        public static string MakeInOrEqSQL(
            string values, string colname = "", bool isQuoteString = true)
        {
            // With quoting, "a,b'c" becomes a','b''c and then in('a','b''c'), while "x" gives
            // ='x'. The IN choice depends on a comma in the original input.
            var text = isQuoteString ? values.Replace("'", "''").Replace(",", "','") : values;
            if (values.IndexOf(",") != -1)
            {
                text = isQuoteString ? $"in('{text}')" : $"in({text})";
            }
            else
            {
                text = isQuoteString ? $"='{text}'" : $"={text}";
            }
            if (!string.IsNullOrEmpty(colname))
            {
                return colname + " " + text;
            }
            return text;
        }

        // Quoted elements are joined one by one, so a comma inside an element stays in its value.
        public static string JoinString(
            string[] values, bool isQuoteString = true)
        {
            // Null elements stay null through ?. and are joined as empty text. The unquoted path
            // joins the values as given.
            return isQuoteString ? string.Join("','", values.Select(x => x?.Replace("'", "''"))) : string.Join(",", values);
        }

        public static string JoinString<T>(
            List<T> values, bool isQuoteString = true)
        {
            return JoinString(values.Select(x => x?.ToString() ?? "").ToArray(), isQuoteString);
        }

        public static string MakeInOrEqSQL(string[] values,
            string colname = "", bool isQuoteString = true)
        {
            var text = JoinString(values, isQuoteString);
            // Quoted input picks IN by element count, so ["a,b"] gives ='a,b'. Unquoted input
            // picks IN by a comma in the joined text, so ["1","2"] gives in(1,2).
            text = isQuoteString ? (values.Length > 1 ? $"in('{text}')" : $"='{text}'") : (text.IndexOf(",") != -1 ? $"in({text})" : $"={text}");
            return string.IsNullOrEmpty(colname) ? text : colname + " " + text;
        }

        public static string MakeInOrEqSQL<T>(List<T> values,
            string colname = "", bool isQuoteString = true)
        {
            return MakeInOrEqSQL(values.Select(x => x?.ToString() ?? "").ToArray(), colname, isQuoteString);
        }

        /// <summary>
        /// With prefix "t", "id, name" becomes t.id,t.name. Spaces are stripped only when a comma
        /// is present.
        /// </summary>
        public static string FillPrefix(string text, string prefix = "")
        {
            if (string.IsNullOrEmpty(prefix))
            {
                return text;
            }
            if (text.IndexOf(",") == -1)
            {
                return prefix + "." + text;
            }
            text = text.Replace(" ", "");
            return prefix + "." + text.Replace(",", "," + prefix + ".");
        }

        public static string JoinCondition(string[] conditions,
            string joinOperator = "and")
        {
            // An empty array gives an empty string.
            return string.Join($" {joinOperator} ", conditions);
        }

        public static string JoinCondition<T>(List<T> conditions,
            string joinOperator = "and")
        {
            return string.Join($" {joinOperator} ", conditions);
        }
        
        /// <summary>
        /// pageIndex counts from zero, so page 2 of size 30 gives LIMIT 30 OFFSET 60. SQL Server's
        /// OFFSET/FETCH needs an ORDER BY before it. Any other server gets "".
        /// </summary>
        public static string MakeLimitOffsetSQL(
            int pageIndex = 0, int pageSize = 30, 
            QXDBServer dbServer = QXDBServer.Default)
        {
            if (dbServer == QXDBServer.PostgreSQL || 
                dbServer == QXDBServer.SQLite)
            {
                return $" LIMIT {pageSize} OFFSET {pageIndex * pageSize}";
            }
            if (dbServer == QXDBServer.SQLServer)
            {
                return $" OFFSET {pageIndex * pageSize} ROWS " +
                    $"FETCH NEXT {pageSize} ROWS ONLY";
            }
            return "";
        }
    }
}
