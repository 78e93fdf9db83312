using System.Data.Common;

namespace NorveFen;

/// <summary>
/// The columns of one table, read through an open connection: SQLite from pragma_table_info, the
/// other engines from information_schema.columns. A table that doesn't exist has no columns.
/// </summary>
public class QXDBTbSchema
{
    private readonly List<QXDBColumn> Columns = new();

    public int Count => Columns.Count;

    public QXDBTbSchema(string tableName, QXDBConnection connection)
    {
        string sql = connection.DBServer == QXDBServer.SQLite
            ? "select name, type from pragma_table_info(@table)"
            : "select column_name, data_type from information_schema.columns where table_name = @table order by ordinal_position";

        using DbDataReader? dbr = connection.GetDataReader(sql, [("@table", tableName)]);

        while (dbr != null && dbr.Read())
        {
            string type = dbr.GetString(1);
            int indx = type.IndexOf('(');

            Columns.Add(new QXDBColumn
            {
                FieldName = dbr.GetString(0),
                SourceDBType = type,
                DBType = QXDBTypeConvert.GetDBType(indx > 0 ? type.Substring(0, indx) : type),
                TableName = tableName
            });
        }
    }

    /// <summary>
    /// Column names match whatever their case; null only for a column the table lacks.
    /// </summary>
    public QXDBColumn? GetColumn(string colName)
    {
        return Columns.Find(x => string.Equals(x.FieldName, colName, StringComparison.OrdinalIgnoreCase));
    }

    public QXDBType GetColumnDBType(string colName)
    {
        return GetColumn(colName)?.DBType ?? QXDBType.None;
    }
}
