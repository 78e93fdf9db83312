using Npgsql;
using System.Data.Common;
using System.Globalization;

namespace NorveFen
{
    /// <summary>
    /// This class contains functions to read a row from DbDataReader.
    /// </summary>
    public static class QXDBRow
    {
        /// <summary>
        /// Gets a field from DataReader instance.
        /// </summary>
        public static T? GetFieldValue<T>(ref DbDataReader dbr, string fieldName)
        {
            T? result = default(T);

            // GetOrdinal throws IndexOutOfRangeException for an unknown column name; every method
            // here does this lookup first.
            int index = dbr.GetOrdinal(fieldName);

            if (!dbr.IsDBNull(index))
            {
                // T must match the provider's type for the column; NULL gives default, which is 0
                // for int and null for a reference type.
                result = dbr.GetFieldValue<T>(index);
            }
            else
            {
                result = default(T);
            }

            return result;
        }

        /// <summary>
        /// Gets Guid value from DataReader.
        /// </summary>
        public static Guid GetFieldValueGUID(ref DbDataReader dbr, string fieldName)
        {
            // NULL gives Guid.Empty.
            Guid result = Guid.Empty;

            int index = dbr.GetOrdinal(fieldName);

            if (!dbr.IsDBNull(index))
            {
                result = dbr.GetGuid(index);
            }

            return result;
        }

        /// <summary>
        /// Gets string value from DataReader.
        /// </summary>
        public static string GetFieldValueString(ref DbDataReader dbr, string fieldName)
        {
            // Returns "" for NULL and for any type not listed below, such as bit, boolean or real.
            string result = "";
            int index = dbr.GetOrdinal(fieldName);

            if (!dbr.IsDBNull(index))
            {
                String type = dbr.GetDataTypeName(index);
                
                type = type.ToLower();

                int indx;
                // Cuts a size suffix, so "varchar(50)" becomes "varchar"; a '(' at index 0 or 1 is
                // left in place.
                if ((indx = type.IndexOf('(')) > 1)
                {
                    type = type.Substring(0, indx);
                }

                if (type == "smallint")
                {
                    int value = dbr.GetInt16(index);
                    result = value.ToString();
                }
                else if (type == "int" || type == "integer")
                {
                    int value = dbr.GetInt32(index);
                    result = value.ToString();
                }
                else if (type == "bigint")
                {
                    long value = dbr.GetInt64(index);
                    result = value.ToString();
                }
                else if (type == "tinyint")
                {
                    int value = dbr.GetByte(index);
                    result = value.ToString();
                }
                else if (type == "money" || type == "decimal" || type == "numeric")
                {
                    decimal value = dbr.GetDecimal(index);
                    // Decimals are formatted in the current culture, unlike the date branches,
                    // which fix "en".
                    result = value.ToString();
                }
                else if (type == "uniqueidentifier" || type == "uuid")
                {
                    Guid value = dbr.GetGuid(index);
                    result = value.ToString();
                }
                else if (type == "datetime" || type.StartsWith("timestamp"))
                {
                    // The "timestamp" prefix also matches PostgreSQL's "timestamp with time zone"
                    // and "timestamp without time zone".
                    DateTime value = dbr.GetDateTime(index);

                    // Gives a 24-hour time after a year-first date, whatever the thread culture.
                    result = value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CreateSpecificCulture("en"));
                }
                else if (type == "date")
                {
                    DateTime value = dbr.GetDateTime(index);

                    result = value.ToString("yyyy-MM-dd", CultureInfo.CreateSpecificCulture("en"));
                }
                else if (type == "text" || type == "varchar" || type == "nvarchar" || type == "json" || type == "jsonb" || type.StartsWith("character"))
                {
                    // The "character" prefix covers "character varying" as well as "character".
                    result = dbr.GetString(index);
                }
            }

            return result;
        }

        /// <summary>
        /// Gets int value from DataReader.
        /// </summary>
        public static int GetFieldValueInt(ref DbDataReader dbr, string fieldName)
        {
            int result = 0;

            int index = dbr.GetOrdinal(fieldName);

            if (dbr.IsDBNull(index))
            {
                return 0;
            }

            // Sizes are not stripped here, and types not listed, such as numeric, give 0.
            string type = dbr.GetDataTypeName(index);

            type = type.ToLower();

            if (type == "smallint")
            {
                result = dbr.GetInt16(index);
            }
            else if (type == "int" || type == "integer")
            {
                result = dbr.GetInt32(index);
            }
            else if (type == "tinyint")
            {
                result = dbr.GetByte(index);
            }
            else if (type == "bigint")
            {
                // A value outside the int range throws instead of wrapping.
                result = checked((int)dbr.GetInt64(index));
            }

            return result;
        }

        /// <summary>
        /// Gets decimal value from DataReader.
        /// </summary>
        public static decimal GetFieldValueDecimal(ref DbDataReader dbr, string fieldName)
        {
            decimal result = 0.0M;

            int index = dbr.GetOrdinal(fieldName);
            if (dbr.IsDBNull(index))
            {
                return 0.0M;
            }

            result = dbr.GetDecimal(index);

            return result;
        }

        /// <summary>
        /// Gets formated string of decimal value from DataReader.
        /// If result value is zero, return empty string.
        /// If format is not specified, return "0,0.00" format.
        /// </summary>
        public static string GetFieldValueDecimalStr(ref DbDataReader dbr, string fieldName, string format = "", CultureInfo? cul = null)
        {
            // With the default format and invariant culture, 1234.5 gives "1,234.50".
            string formatX = string.IsNullOrEmpty(format) ? "0,0.00" : format;

            decimal result = 0.0M;

            int index = dbr.GetOrdinal(fieldName);
            if (dbr.IsDBNull(index))
            {
                return "";
            }

            result = dbr.GetDecimal(index);

            // Zero gives "" just like NULL.
            if (result == 0.0M)
            {
                return "";
            }

            return result.ToString(formatX, cul ?? CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Gets Int64 value from DataReader.
        /// </summary>
        public static Int64 GetFieldValueInt64(ref DbDataReader dbr, string fieldName)
        {
            Int64 result = 0;

            int index = dbr.GetOrdinal(fieldName);
            if (dbr.IsDBNull(index))
            {
                return 0;
            }

            // Types not listed give 0, as in GetFieldValueInt.
            string type = dbr.GetDataTypeName(index);

            type = type.ToLower();

            if (type.ToLower() == "smallint")
            {
                int smallint = dbr.GetInt16(index);
                result = Convert.ToInt64(smallint);
            }
            else if (type == "int" || type == "integer")
            {
                int jInt = dbr.GetInt32(index);
                result = Convert.ToInt64(jInt);
            }
            else if (type == "bigint")
            {
                result = dbr.GetInt64(index);
            }
            else if (type == "tinyint")
            {
                int tinyInt = dbr.GetByte(index);
                result = Convert.ToInt64(tinyInt);
            }

            return result;
        }

        /// <summary>
        /// Gets date value from DataReader.
        /// By using this function, need to be sure about that value is valid date.
        /// </summary>
        public static DateTime GetFieldValueDate(ref DbDataReader dbr, string fieldName)
        {
            // NULL gives DateTime.MinValue, which cannot be told apart from a stored minimum date.
            DateTime result = DateTime.MinValue;

            int index = dbr.GetOrdinal(fieldName);

            if (!dbr.IsDBNull(index))
            {
                result = dbr.GetDateTime(index);
            }

            return result;
        }

        /// <summary>
        /// Gets nullable datetime value from DataReader.
        /// If value is DBNull, return null.
        /// </summary>
        /// <param name="dbr"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public static DateTime? GetFieldValueDateNull(ref DbDataReader dbr, string fieldName)
        {
            DateTime? result = null;

            int index = dbr.GetOrdinal(fieldName);

            if (!dbr.IsDBNull(index))
            {
                result = dbr.GetDateTime(index);
            }

            return result;
        }

        /// <summary>
        /// Gets formated string of date value from DataReader.
        /// If result value is Date.MinValue, return empty string.
        /// If format is not specified, return "dd-MM-yyyy" format.
        /// </summary>
        public static string GetFieldValueDateStr(ref DbDataReader dbr, string fielName, string format = "", CultureInfo? cul = null)
        {
            string formatX = string.IsNullOrEmpty(format) ? "dd-MM-yyyy" : format;
            DateTime result = DateTime.MinValue;

            int index = dbr.GetOrdinal(fielName);

            // Only NULL gives ""; a stored DateTime.MinValue is formatted like any other date.
            if (!dbr.IsDBNull(index))
            {
                result = dbr.GetDateTime(index);
                return result.ToString(formatX, cul ?? CultureInfo.CreateSpecificCulture("en"));
            }

            return "";
        }

        /// <summary>
        /// Gets formated string of datetime value from DataReader.
        /// If result value is Date.MinValue, return empty string.
        /// If format is not specified, return "dd-MM-yyyy HH:mm:ss" format.
        /// </summary>
        public static string GetFieldValueDateTimeStr(ref DbDataReader dbr, string fieldName,
            string format = "", CultureInfo? cul = null)
        {
            string formatX = string.IsNullOrEmpty(format) ? "dd-MM-yyyy HH:mm:ss" : format;
            DateTime result = DateTime.MinValue;

            int index = dbr.GetOrdinal(fieldName);

            // As in GetFieldValueDateStr, only NULL gives an empty string.
            if (!dbr.IsDBNull(index))
            {
                result = dbr.GetDateTime(index);
                return result.ToString(formatX, cul ?? CultureInfo.CreateSpecificCulture("en"));
            }

            return "";
        }

        /// <summary>
        /// Gets Boolean value from DataReader.
        /// If result value is DBNull, return false.
        /// </summary>
        public static bool GetFieldValueBool(ref DbDataReader dbr, string fieldName)
        {
            bool result = false;

            int index = dbr.GetOrdinal(fieldName);

            if (!dbr.IsDBNull(index))
            {
                result = dbr.GetBoolean(index);
            }

            return result;
        }
    }
}
