/*
 * Builds a condition that matches the trimmed search value anywhere in each listed column, with
 * the clauses joined by or. Single quotes are doubled, and N marks a Unicode literal. For example,
 * Make("ab", "name,code") gives name like N'%ab%' or code like N'%ab%'. A blank value or no
 * columns gives "".
 */
using System;
using System.Collections;

namespace NorveFen.Extensions
{
    public static class QXSearchString
    {
        public static string Make(string searchValue, string searchColumn)
        {
            if (string.IsNullOrWhiteSpace(searchValue) || string.IsNullOrEmpty(searchColumn))
            {
                return "";
            }
            searchValue = searchValue.Trim();
            searchValue = searchValue.Replace("'", "''");
            var strRet = "";
            // Column names are not trimmed, so any spaces around them stay in the output.
            var columns = searchColumn.Split(',');
            foreach (var column in columns)
            {
                if (strRet.Length > 0) strRet += " or ";
                strRet += $"{column} like N'%{searchValue}%'";
            }
            return strRet;
        }

        public static string Make(string searchValue, ArrayList searchColumn)
        {
            if (string.IsNullOrWhiteSpace(searchValue) || searchColumn.Count == 0)
            {
                return "";
            }
            searchValue = searchValue.Trim();
            searchValue = searchValue.Replace("'", "''");
            var strRet = "";
            // The loop casts each element to string, so a non-string entry throws
            // InvalidCastException.
            foreach (string column in searchColumn)
            {
                if (strRet.Length > 0) strRet += " or ";
                strRet += $"{column} like N'%{searchValue}%'";
            }
            return strRet;
        }
    }
}
