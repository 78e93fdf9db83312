/*
 * Converts between engine and column-type names and the QXDBServer and QXDBType enums, and turns
 * values into SQL text for statements built by string concatenation. GetDBType maps a column type
 * such as int4 or varchar(40) to a QXDBType, and that type decides how PrepareFieldForSave and
 * QXDBColumn.Format write a value: text, identifiers and dates are quoted with single quotes
 * doubled, numeric strings go in bare, and empty values become null. PrepareSqlParemeter does the
 * same job for parameterized commands, returning DBNull or a typed object instead of text.
 * QXSQLiteDBFile creates a SQLite database file and runs a verification script against it; Create
 * has to run first because it sets DBFileName.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;

namespace NorveFen;
/// <summary>
/// The names here match GetDBServer case-insensitively, so GetDBServer(GetText(x)) returns x for
/// every member, Default included.
/// </summary>
public static class QXDBServerConvert
{
    public static string GetText(QXDBServer value)
    {
        string ret = "";
        switch (value)
        {
            case QXDBServer.Default:
                // Default and any enum value not named here both give an empty string.
                ret = "";
                break;
            case QXDBServer.SQLServer:
                ret = "SQLServer";
                break;
            case QXDBServer.PostgreSQL:
                ret = "PostgreSQL";
                break;
            case QXDBServer.SQLite:
                ret = "SQLite";
                break;
            case QXDBServer.MariaDB:
                ret = "MariaDB";
                break;
            default:
                ret = "";
                break;
        }

        return ret;
    }
    public static QXDBServer GetDBServer(string value)
    {
        QXDBServer ret = QXDBServer.Default;
        // Null, empty and "default" in any case give Default, and so does any unrecognised name
        // such as "mysql".
        if (string.IsNullOrEmpty(value) || string.Compare("default", value, true) == 0)
            return ret;

        // Matching ignores case in any culture, so "SQLITE" and "sqlite" both give SQLite.
        switch (value.ToLowerInvariant())
        {
            case "sqlserver":
                ret = QXDBServer.SQLServer;
                break;
            case "postgresql":
                ret = QXDBServer.PostgreSQL;
                break;
            case "sqlite":
                ret = QXDBServer.SQLite;
                break;
            case "mariadb":
                ret = QXDBServer.MariaDB;
                break;
            default:
                break;
        }
        return ret;
    }
}
public static class QXDBTypeConvert
{
    /// <summary>
    /// Matches PostgreSQL and SQL Server type names without regard to case. Exact names are tested
    /// before prefixes, so a type with a length or precision suffix still matches: "int4" gives
    /// Int, "numeric(12,2)" gives Numeric, "varchar(40)" gives Text, and "bytea" falls through to
    /// None. A null columnType passes the exact comparisons and then throws NullReferenceException
    /// at the first StartsWith.
    /// </summary>
    public static QXDBType GetDBType(string columnType)
    {
        QXDBType ret;
        if ((string.Compare("smallint", columnType, true) == 0) || (string.Compare("int2", columnType, true) == 0))
        {
            ret = QXDBType.Smallint;
        }
        else if (string.Compare("Tinyint", columnType, true) == 0)
        {
            ret = QXDBType.Tinyint;
        }
        else if ((string.Compare("Int", columnType, true) == 0) || (string.Compare("Int4", columnType, true) == 0) || (string.Compare("integer", columnType, true) == 0))
        {
            ret = QXDBType.Int;
        }
        else if ((string.Compare("Bigint", columnType, true) == 0) || (string.Compare("Int8", columnType, true) == 0))
        {
            ret = QXDBType.BigInt;
        }
        else if (string.Compare("money", columnType, true) == 0)
        {
            ret = QXDBType.Money;
        }
        else if (string.Compare("numeric", columnType, true) == 0)
        {
            ret = QXDBType.Numeric;
        }
        else if (columnType.StartsWith("numeric", StringComparison.CurrentCultureIgnoreCase))
        {
            ret = QXDBType.Numeric;
        }
        else if (string.Compare("Uniqueidentifier", columnType, true) == 0)
        {
            ret = QXDBType.Uniqueidentifier;
        }
        else if (string.Compare("uuid", columnType, true) == 0)
        {
            ret = QXDBType.Uniqueidentifier;
        }
        else if (string.Compare("datetime", columnType, true) == 0)
        {
            ret = QXDBType.DateTime;
        }
        else if (string.Compare("timestamp", columnType, true) == 0)
        {
            ret = QXDBType.DateTime;
        }
        else if (string.Compare("timestamptz", columnType, true) == 0)
        {
            ret = QXDBType.DateTime;
        }
        else if (string.Compare("date", columnType, true) == 0)
        {
            ret = QXDBType.Date;
        }
        else if (columnType.StartsWith("timestamp", StringComparison.CurrentCultureIgnoreCase))
        {
            ret = QXDBType.DateTime;
        }
        else if (columnType.StartsWith("timestampz", StringComparison.CurrentCultureIgnoreCase))
        {
            ret = QXDBType.DateTime;
        }
        else if (string.Compare("text", columnType, true) == 0)
        {
            ret = QXDBType.Text;
        }
        else if (columnType.StartsWith("varchar", StringComparison.CurrentCultureIgnoreCase))
        {
            ret = QXDBType.Text;
        }
        else if (columnType.StartsWith("nvarchar", StringComparison.CurrentCultureIgnoreCase))
        {
            ret = QXDBType.Text;
        }
        else if (columnType.StartsWith("character"))
        {
            ret = QXDBType.Text;
        }
        else if (columnType.StartsWith("jsonb", StringComparison.CurrentCultureIgnoreCase))
        {
            ret = QXDBType.Json;
        }
        else if (columnType.StartsWith("json", StringComparison.CurrentCultureIgnoreCase))
        {
            ret = QXDBType.Json;
        }
        else
        {
            ret = QXDBType.None;
        }

        return ret;
    }
    /// <summary>
    /// Gives a name that GetDBType maps back to the same member for every value except JsonB, whose
    /// text "Json" comes back as Json; None gives an empty string, which GetDBType also reads as
    /// None.
    /// </summary>
    public static string GetDBTypeText(QXDBType dbType)
    {
        string ret = "";

        switch (dbType)
        {
            case QXDBType.Smallint:
                ret = "SmallInt";
                break;
            case QXDBType.Money:
                ret = "Money";
                break;
            case QXDBType.Numeric:
                ret = "Numeric";
                break;
            case QXDBType.DateTime:
                ret = "DateTime";
                break;
            case QXDBType.Tinyint:
                ret = "Tinyint";
                break;
            case QXDBType.BigInt:
                ret = "Bigint";
                break;
            case QXDBType.Int:
                ret = "Int";
                break;
            case QXDBType.Uniqueidentifier:
                ret = "Uniqueidentifier";
                break;
            case QXDBType.Text:
                ret = "Text";
                break;
            case QXDBType.Json:
                ret = "Json";
                break;
            case QXDBType.JsonB:
                ret = "Json";
                break;
            case QXDBType.Date:
                ret = "Date";
                break;
            case QXDBType.None:
                ret = "";
                break;
            default:
                ret = "";
                break;
        }

        return ret;
    }
    /// <summary>
    /// Matches exact names only, so sized types such as varchar(40), as well as unknown names like
    /// int4, fall to SqlDbType.Text; text maps to NVarChar, while json and jsonb map to Text.
    /// </summary>
    public static SqlDbType GetSqlDBType(string columnType)
    {
        SqlDbType ret;
        if (string.Compare("smallint", columnType, true) == 0)
        {
            ret = SqlDbType.SmallInt;
        }
        else if (string.Compare("Tinyint", columnType, true) == 0)
        {
            ret = SqlDbType.TinyInt;
        }
        else if (string.Compare("Int", columnType, true) == 0)
        {
            ret = SqlDbType.Int;
        }
        else if (string.Compare("Bigint", columnType, true) == 0)
        {
            ret = SqlDbType.BigInt;
        }
        else if (string.Compare("money", columnType, true) == 0)
        {
            ret = SqlDbType.Money;
        }
        else if (string.Compare("Uniqueidentifier", columnType, true) == 0)
        {
            ret = SqlDbType.UniqueIdentifier;
        }
        else if (string.Compare("datetime", columnType, true) == 0)
        {
            ret = SqlDbType.DateTime;
        }
        else if (string.Compare("date", columnType, true) == 0)
        {
            ret = SqlDbType.Date;
        }
        else if (string.Compare("text", columnType, true) == 0)
        {
            ret = SqlDbType.NVarChar;
        }
        else if (string.Compare("varchar", columnType, true) == 0)
        {
            ret = SqlDbType.VarChar;
        }
        else if (string.Compare("nvarchar", columnType, true) == 0)
        {
            ret = SqlDbType.NVarChar;
        }
        else if (string.Compare("jsonb", columnType, true) == 0)
        {
            ret = SqlDbType.Text;
        }
        else if (string.Compare("json", columnType, true) == 0)
        {
            ret = SqlDbType.Text;
        }
        else
        {
            ret = SqlDbType.Text;
        }

        return ret;

    }
}
public static class QXDBField
{
    /// <summary>
    /// Null, DBNull, blank text and a default DateTime all become the unquoted word null. A value
    /// of the wrong runtime type fails the cast, is logged, and also gives null; a Guid for a
    /// Uniqueidentifier is written as its quoted text.
    /// </summary>
    public static string PrepareFieldForSave(object? value, QXDBType type)
    {
        string ret = "null";
        if (value == null || value == DBNull.Value)
            return ret;

        try
        {
            if (type == QXDBType.Text || type == QXDBType.Uniqueidentifier)
            {
                var fValue = type == QXDBType.Uniqueidentifier && value is Guid ? value.ToString()! : (string)value;
                // Trims before quoting, so "  O'Brien " is written as 'O''Brien'.
                fValue = fValue.Trim();
                if (!string.IsNullOrEmpty(fValue))
                {
                    fValue = fValue.Replace("'", "''");
                    return "'" + fValue + "'";
                }
                else
                    return ret;
            }

            // A DateTime for a date column is written the same way; a date string is quoted below.
            if (type == QXDBType.DateTime || (type == QXDBType.Date && value is DateTime))
            {
                var fValue = (DateTime)value;
                if (fValue != new DateTime())
                {
                    // A time of 13:05:09.123 is written as '2020-01-02 13:05:09.123', a form that
                    // every engine reads.
                    var s = fValue.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.CreateSpecificCulture("en"));
                    return "'" + s + "'";
                }
                else
                    return ret;
            }

            // A string of type None is an SQL expression such as CURRENT_TIMESTAMP and goes in as
            // it is. Non-numeric strings of any other type are quoted; numeric strings such as
            // "1.5e3" pass through unquoted.
            if (value is string sValue && type != QXDBType.None && !IsNumericLiteral(sValue))
                return "'" + sValue.Replace("'", "''") + "'";

            // Numbers are written with a dot whatever the current culture, so 1.5m gives 1.5.
            return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!;
        }
        catch (Exception ex)
        {
            QXLog.AddErrLog("PrepareFieldForSave()-->" + ex.Message);
        }

        return ret;
    }
    /// <summary>
    /// NumberStyles.Float allows a sign, a decimal point, an exponent and surrounding spaces but no
    /// thousands separator, so "-3.5" stays bare while "1,000" is quoted; the invariant culture
    /// makes the result the same on every machine.
    /// </summary>
    private static bool IsNumericLiteral(string value)
    {
        return decimal.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _);
    }
    /// <summary>
    /// Accepts a JsonObject or JsonArray, written out with ToString, or a JSON string; any other
    /// value, blank text or a type other than Json or JsonB gives null. With JsonB, the value
    /// {"n":"it's"} becomes '{"n":"it''s"}'::jsonb, and the cast tells PostgreSQL how to read the
    /// literal.
    /// </summary>
    public static string PreparePGJsonFieldForSave(object? columnValue, QXDBType type = QXDBType.JsonB)
    {
        string value = "";

        if (typeof(System.Text.Json.Nodes.JsonObject).IsInstanceOfType(columnValue) || typeof(System.Text.Json.Nodes.JsonArray).IsInstanceOfType(columnValue))
            value = columnValue!.ToString()!;

        if (typeof(string).IsInstanceOfType(columnValue))
            value = (string)columnValue!;

        string ret = "null";

        if (string.IsNullOrEmpty(value) || (type != QXDBType.Json && type != QXDBType.JsonB))
            return ret;

        try
        {
            value = value.Trim();
            if (!string.IsNullOrEmpty(value))
            {
                value = value.Replace("'", "''");
                string cast = (type == QXDBType.Json ? "::json" : (type == QXDBType.JsonB ? "::jsonb" : ""));
                return "'" + value + "'" + cast;
            }
            else
                return ret;
        }
        catch (Exception ex)
        {
            QXLog.AddErrLog("PreparePGJsonFieldForSave()-->" + ex.Message);
        }

        return ret;
    }
    /// <summary>
    /// Prepares a value for a DbParameter instead of SQL text: null, a default DateTime and empty
    /// Text become DBNull, a string for Uniqueidentifier is parsed into a Guid, and every other
    /// value, JSON nodes included, passes through unchanged.
    /// </summary>
    public static object PrepareSqlParemeter(object? value, QXDBType type)
    {
        object ret = DBNull.Value;

        if (value != null)
        {
            if (type == QXDBType.DateTime)
            {
                // Unboxing throws InvalidCastException when a DateTime column gets anything but a
                // DateTime, as does the string cast below for a Text column given a non-string;
                // nothing here catches either.
                var fValue = (DateTime)value;
                if (fValue != new DateTime())
                    ret = fValue;
            }
            else
            if (type == QXDBType.Text && string.IsNullOrEmpty((string)value))
            {
                ret = DBNull.Value;
            }
            else
            if (type == QXDBType.Uniqueidentifier && value.GetType() == typeof(string))
            {
                // new Guid throws FormatException for text that is not a GUID, and that exception
                // also reaches the caller.
                ret = new Guid((string)value);
            }
            else
            if (type == QXDBType.JsonB && (value.GetType() == typeof(System.Text.Json.Nodes.JsonObject) || value.GetType() == typeof(System.Text.Json.Nodes.JsonArray)))
            {
                ret = value;
            }
            else
            if (type == QXDBType.Json && (value.GetType() == typeof(System.Text.Json.Nodes.JsonObject) || value.GetType() == typeof(System.Text.Json.Nodes.JsonArray)))
            {
                ret = value;
            }
            else
                ret = value;
        }

        return ret;
    }
}

/// <summary>
/// Holds one column's value as text together with its type and builds SET and INSERT fragments from
/// it. Call VerifyField before GetForSQLUpdate, since IsValid starts false and an invalid column
/// yields an empty fragment.
/// </summary>
public class QXDBColumn
{
    public string FieldName { get; set; }
    public string FieldValue { get; set; }
    public QXDBType DBType { get; set; } = QXDBType.Text;
    public string SourceDBType { get; set; } = "";
    public int Length { get; set; }
    public bool IsManadatory { get; set; }
    public bool IsValid { get; set; }
    public bool IsPrimary { get; set; } = false;
    public string TableName { get; set; }
    public QXDBColumn()
    {
        FieldName = "";
        FieldValue = "";
        DBType = QXDBType.Text;
        Length = 0;
        IsManadatory = false;
        IsValid = false;
    }
    public bool IsNullOrEmpty()
    {
        return string.IsNullOrEmpty(FieldValue);
    }
    /// <summary>
    /// A column is valid unless it is mandatory and empty. For Money and Smallint the commas are
    /// also stripped, so "1,250.50" becomes "1250.50" and then passes the numeric test in Format.
    /// </summary>
    public bool VerifyField()
    {
        IsValid = false;
        if (IsManadatory)
        {
            if (!string.IsNullOrEmpty(FieldValue))
                IsValid = true;
        }
        else
            IsValid = true;

        if (DBType == QXDBType.Money || DBType == QXDBType.Smallint)
            FieldValue = FieldValue.Replace(",", string.Empty);

        return IsValid;
    }
    public string GetForSQLUpdate()
    {
        string ret = "";
        if (!IsValid)
            return "";

        // FieldName goes in unquoted: a Money column price holding 12.5 gives price=12.5, and an
        // empty value gives price=null.
        ret = string.Format("{0}={1}", FieldName, Format());

        return ret;
    }
    /// <summary>
    /// Unlike GetForSQLUpdate, this ignores IsValid; an empty value returns false with blank
    /// outputs, so the caller leaves the column out of the INSERT.
    /// </summary>
    public bool GetForSQLInsert(out string fieldName, out string fieldValue)
    {
        if (string.IsNullOrEmpty(FieldValue))
        {
            fieldName = "";
            fieldValue = "";
            return false;
        }

        fieldName = FieldName;
        fieldValue = Format();
        return true;
    }
    /// <summary>
    /// Text, Uniqueidentifier and DateTime values are always quoted, even when they look like
    /// numbers. Other types go in bare only when numeric, so an Int holding "12" gives 12, "12a"
    /// gives '12a', and a Text holding "12" gives '12'.
    /// </summary>
    public string Format()
    {
        string ret = "";
        if (string.IsNullOrEmpty(FieldValue))
            return "null";

        if (DBType == QXDBType.Text)
        {
            ret = string.Format("'{0}'", FieldValue.Replace("'", "''"));
        }
        else if (DBType == QXDBType.Uniqueidentifier)
        {
            ret = string.Format("'{0}'", FieldValue.Replace("'", "''"));
        }
        else if (DBType == QXDBType.DateTime)
        {
            ret = string.Format("'{0}'", FieldValue.Replace("'", "''"));
        }
        else if (IsNumericLiteral(FieldValue))
        {
            ret = string.Format("{0}", FieldValue);
        }
        else
        {
            ret = string.Format("'{0}'", FieldValue.Replace("'", "''"));
        }
        return ret;
    }
    /// <summary>
    /// Same test as QXDBField.IsNumericLiteral, so both builders agree on which values go in
    /// unquoted.
    /// </summary>
    private static bool IsNumericLiteral(string value)
    {
        return decimal.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _);
    }
}

/// <summary>
/// Creates a SQLite database file and runs a schema script against it; Create sets DBFileName and
/// ConnectionString, which VerifyDatabase needs.
/// </summary>
public class QXSQLiteDBFile
{
    public string? ConnectionString { get; set; }
    public string? DBFileName { get; private set; }
    public QXSQLiteDBFile() { }
    public void Create(string dbFileName, bool force = false, bool enableWAL = true)
    {
        ArgumentNullException.ThrowIfNull(dbFileName, "Not specify database filename or Connection string");

        int i = -1;
        // When the text before the first '=' starts with Data Source, dbFileName is read as a
        // connection string and the file name is taken up to the first ';': "Data
        // Source=app.db;Version=3" gives app.db.
        if ((i = dbFileName.IndexOf("=")) != -1)
        {
            var s = dbFileName.Substring(0, i);
            if (s.StartsWith("Data Source", StringComparison.OrdinalIgnoreCase))
            {
                ConnectionString = dbFileName;
                string[] sPara = dbFileName.Substring(i + 1).Split(";", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                dbFileName = sPara[0];
            }
        }

        if (System.IO.File.Exists(dbFileName))
        {
            // Without force, an existing file is kept and the method returns before DBFileName is
            // set, though ConnectionString may already hold a passed connection string.
            if (force)
                System.IO.File.Delete(dbFileName);
            else
                return;
        }

        DBFileName = dbFileName;

        System.Data.SQLite.SQLiteConnection connection = new System.Data.SQLite.SQLiteConnection();
        // The connection string is rebuilt from the file name alone, so any other keys in a passed
        // connection string are dropped.
        ConnectionString = "Data Source =" + DBFileName + ";Version = 3;";
        connection.ConnectionString = ConnectionString;

        // Opening the connection creates the empty database file.
        connection.OpenAsync().Wait();

        if (enableWAL)
        {
            // WAL mode is stored in the database file, so setting it once here also applies to
            // later connections.
            System.Data.SQLite.SQLiteCommand command = new System.Data.SQLite.SQLiteCommand("PRAGMA journal_mode=WAL;", connection);
            command.ExecuteNonQuery();
        }


        connection.Close();
        // Releases pooled handles to the file so that Create does not leave it held open.
        System.Data.SQLite.SQLiteConnection.ClearPool(connection);

    }

    /// <summary>
    /// Returns false for an empty script name or a missing DBFileName, and throws when
    /// ConnectionString is null. A failure from the script run is logged and also gives false; true
    /// means the run finished without an exception.
    /// </summary>
    public bool VerifyDatabase(string scriptFileName)
    {
        bool ret = false;

        if (string.IsNullOrEmpty(scriptFileName))
            return ret;

        if (!System.IO.File.Exists(DBFileName))
            return ret;

        ArgumentNullException.ThrowIfNull(ConnectionString, "Not specify ConnectionString");


        if (System.IO.File.Exists(DBFileName))
        {
            try
            {
                QXDBVerify verify = new();
                // Runs the script through QXDBVerify over a SQLite connection built from
                // ConnectionString.
                verify.Connect(ConnectionString, QXDBServer.SQLite);
                verify.ScriptFileName = scriptFileName;
                verify.VerifyDatabase();
                ret = true;
            }
            catch (Exception ex)
            {
                QXLog.AddErrLog(string.Format("VerifyDatabase() -->{0} script {1}", ex.Message, scriptFileName));
            }
        }
        else
            QXLog.AddErrLog(string.Format("Not found database file {0}", DBFileName));

        return ret;
    }
}
