/*
 * Collects column name and value pairs for one table and turns them into INSERT or UPDATE
 * statements, either as literal SQL text or as parameterized commands run on the connection of a
 * QXDB instance. Add checks each name against the table schema loaded by the two-argument
 * constructor, lowercases it and records a QXMakeSQLItem in ColumnList, while the date helpers
 * feed it parsed dates or server-specific date expressions. GetInsertSQL and GetUpdateSQL render
 * every value inline. ExecInsertAsync and ExecUpdateAsync bind most values as parameters and
 * inline only None, Json and JsonB items. Callers fill ColumnList first and then build or execute;
 * the list is kept until Clear, so one instance can serve several statements.
 */
using System.Data.Common;
using System.Globalization;
using System.Numerics;

namespace NorveFen
{
    public class QXMakeSQL
    {
        public string TableName { get; set; }
        /// <summary>
        /// When false, Add logs and drops names missing from the schema instead of throwing; it has
        /// no effect while TableSchema is null.
        /// </summary>
        public bool ThrowIfNotExistColumn { get; set; } = true;
        /// <summary>
        /// Null when the parameterless constructor is used; Add then accepts any name unchecked and
        /// keeps the caller's type.
        /// </summary>
        public QXDBTbSchema TableSchema;
        /// <summary>
        /// Supplies the server kind and the connection; ExecInsertAsync and ExecUpdateAsync throw
        /// ArgumentNullException if it is null.
        /// </summary>
        public QXDB QXdb;
        public string ConnectString { get; private set; }
        /// <summary>
        /// Starts true, but both constructors set it to false unless the "sqllog" config value is
        /// "yes"; when true, executed statements and their parameters are written to the log.
        /// </summary>
        public bool WriteSQLLog = true;
        /// <summary>
        /// Set only when ReturningColumn is non-empty on PostgreSQL; the RETURNING rows are then
        /// read from this reader.
        /// </summary>
        public DbDataReader ReturningReader { get; set; }
        /// <summary>
        /// Empty means no RETURNING clause; on servers other than PostgreSQL the value is ignored.
        /// </summary>
        public string ReturningColumn { get; set; } = "";

        /**
         *  Do not throw when colum not exist
         */
        public void DisableThrowIfNotExistColumn()
        {
            this.ThrowIfNotExistColumn = false;
        }

        public void EnableThrowIfNotExistColumn()
        {
            this.ThrowIfNotExistColumn = true;
        }

        public void SetReturningColumn(string columnName)
        {
            this.ReturningColumn = columnName;
        }

        public QXMakeSQL() 
        {
            // The comparison ignores case, so "YES" or "Yes" keep logging on and any other value
            // turns it off.
            if (String.Compare(QXConfig.GetConfigValue("sqllog"), "yes", true) != 0)
            {
                WriteSQLLog = false;
            }
        } 

        public bool HasValue
        {
            get
            {
                // True only when a schema was loaded and it has at least one column.
                return TableSchema != null && TableSchema.Count > 0;
            }
        }

        public QXMakeSQL( string tableName, QXDB qxdb)
        {
            if (String.Compare(QXConfig.GetConfigValue("sqllog"), "yes", true) != 0)
            {
                WriteSQLLog = false;
            }
            this.TableName = tableName;
            this.QXdb = qxdb;
            // The schema is loaded once here, and Add looks up every column name in it.
            this.TableSchema = qxdb.GetTableSchema(tableName);
        }
        
        public void Add( string colName, object colValue, QXDBType colType = QXDBType.Text)
        {
            if (string.IsNullOrEmpty(colName))
            {
                // A null or empty name is ignored without error.
                return;
            }

            // Names are stored lowercased, so "UserName" and "username" refer to the same item.
            string colNameLower = colName.ToLower();
            try
            {
                if (TableSchema != null)
                {
                    if (colName.StartsWith("@"))
                    {
                        // With a schema a leading @ is dropped, e.g. "@Name" is stored as "name";
                        // without a schema the @ is kept and the Exec methods treat such a name as
                        // a bare parameter.
                        colNameLower = colNameLower.Substring(1);
                    }
                    if( colValue != null && colValue.GetType() == typeof(String))
                    {
                        // String values lose surrounding whitespace, so " Bob " is stored as
                        // "Bob".
                        colValue = ((String)colValue).Trim();
                    }
                    
                    QXDBType dataType = TableSchema.GetColumnDBType(colNameLower);

                    if (dataType != QXDBType.None)
                    {
                        // The caller's type matters only when it is None, which keeps the value as
                        // raw SQL text; any other requested type is replaced by the schema's type,
                        // e.g. the default Text on a column whose schema type is DateTime is
                        // stored as DateTime.
                        dataType = colType == QXDBType.None ? QXDBType.None : dataType;
                        if (!ColumnList.Exists(x => x.Name == colNameLower) )
                        {
                            ColumnList.Add(new QXMakeSQLItem { Name = colNameLower, Value = colValue, Type = dataType });
                        }
                        else
                        { 
                            // A repeated Add for the same name overwrites value and type in place,
                            // so the column keeps its original position.
                            var item = ColumnList.Where(x=> x.Name == colNameLower).FirstOrDefault();
                            if (item != null)
                            {
                                item.Value = colValue;
                                item.Type = dataType;
                            }
                            
                        }
                    }
                    else if (dataType == QXDBType.None && this.TableSchema.GetColumn(colNameLower) != null)
                    {
                        // As above, a repeated Add replaces the value.
                        ColumnList.RemoveAll(x => x.Name == colNameLower);
                        // Removing and re-adding moves this column to the end of the list, unlike
                        // the in-place update above.
                        ColumnList.Add(new QXMakeSQLItem { Name = colNameLower, Value = colValue, Type = QXDBType.None });
                    }
                    else
                    {
                        // The name is not a column of the table: with ThrowIfNotExistColumn off
                        // the value is logged and dropped.
                        if (!this.ThrowIfNotExistColumn)
                        {
                            QXLog.AddErrLogAsync("Skip not exist '" + colName + "' on " + this.TableName).Wait();
                            return;
                        }
                        else
                        {
                            String msg = "Invalid column '" + colName + "' on " + this.TableName;
                            QXLog.AddErrLog(msg);
                            throw new Exception(msg);    
                        }
                        
                    }
                }
                else
                {
                    // Without a schema a duplicate name is ignored, so the first value wins,
                    // unlike the overwrite that happens when a schema exists.
                    if (!ColumnList.Exists(x => x.Name == colNameLower))
                    {
                        ColumnList.Add(new QXMakeSQLItem { Name = colNameLower, Value = colValue, Type = colType });
                    }
                }
            } 
            catch(Exception ex)
            {
                // Every failure, including the invalid-column exception above, is logged with the
                // method name and rethrown unchanged.
                QXLog.AddErrLog("QXMakeSQL::Add()-->" + ex.Message);   
                throw;
            }
            
        }

        public void AddDateTimeStr(string colName, string colValue, string format= "")
        {
            string fmt = string.IsNullOrEmpty(format) ? "yyyy-MM-dd HH:mm:ss" : format;
            CultureInfo provider = CultureInfo.CreateSpecificCulture("en");
            // ParseExact throws FormatException when the text does not match the format exactly,
            // and then no column is added.
            DateTime dtvalue = DateTime.ParseExact(colValue, fmt, provider);
            // The DateTime type asked for here is replaced by the schema's type when the column
            // exists in a loaded schema.
            this.Add( colName, dtvalue, QXDBType.DateTime );
        }

        public void AddCurrentDateTime(string colName)
        {
            // The expression is added as a None item, so it is written into the statement text
            // rather than bound as a parameter; for a server not tested below nothing is added.
            if(this.QXdb.DBServer == QXDBServer.PostgreSQL)
            {
                this.Add( colName, "CURRENT_TIMESTAMP" , QXDBType.None );
            }

            if(this.QXdb.DBServer == QXDBServer.SQLite)
            {
                this.Add( colName, "datetime('now')" , QXDBType.None );
            }

            if(this.QXdb.DBServer == QXDBServer.SQLServer)
            {
                this.Add( colName, "getdate()" , QXDBType.None );
            }

            if(this.QXdb.DBServer == QXDBServer.Oracle)
            {
                // Oracle gets the same expression as SQL Server.
                this.Add( colName, "getdate()" , QXDBType.None );
            }
        }

        public void AddCurrentDate(string colName)
        {
            // Same pattern as AddCurrentDateTime, but with date-only expressions.
            if(this.QXdb.DBServer == QXDBServer.PostgreSQL)
            {
                this.Add( colName, "CURRENT_DATE" , QXDBType.None );
            }

            if(this.QXdb.DBServer == QXDBServer.SQLite)
            {
                this.Add( colName, "date('now')" , QXDBType.None );
            }

            if(this.QXdb.DBServer == QXDBServer.SQLServer)
            {
                this.Add( colName, "CONVERT(date, getdate())" , QXDBType.None );
            }

            if(this.QXdb.DBServer == QXDBServer.Oracle)
            {
                this.Add( colName, "CONVERT(date, getdate())" , QXDBType.None );
            }
        }

        public void Clear()
        { 
            // Only the collected columns are removed; table name, schema, ReturningColumn and
            // RowsAffeted stay as they are.
            ColumnList.Clear();
        }

        /// <summary>
        /// List order is the column order in every generated statement; Add keeps each name at most
        /// once.
        /// </summary>
        public List<QXMakeSQLItem> ColumnList = new List<QXMakeSQLItem>();

        public string GetInsertSQL()
        {
            // An empty list yields "" rather than an invalid statement.
            if (ColumnList.Count == 0)
            {
                return "";
            }

            string sql = string.Format("insert into {0}(##COLUMN##) values(##VALUES##)", this.TableName);
            List<string> list = ColumnList.Select(x => x.Name).ToList();
            string colNames = string.Join(",", list);
            List<string> valueList = new List<string>();
            for (int i = 0; i < ColumnList.Count; i++)
            {
                // Every value, whatever its type, is rendered as literal text by
                // PrepareFieldForSave; this method binds no parameters.
                valueList.Add(QXDBField.PrepareFieldForSave(ColumnList[i].Value, ColumnList[i].Type));
            }

            string values = String.Join(",", valueList);
            if (list.Count != valueList.Count)
            {
                throw new Exception("Column and value is not match");
            }

            // Example: items name and age give "insert into T(name,age) values(...)" with the two
            // rendered values in the same order.
            sql = sql.Replace("##COLUMN##", colNames);
            sql = sql.Replace("##VALUES##", values);

            return sql;
        }

        //  update table set a=b,c=d where   id=100" 
        public string GetUpdateSQL(string whereCondition)
        {
            if (ColumnList.Count == 0)
            {
                return "";
            }

            // An empty condition returns "" rather than an update without a WHERE clause.
            if (string.IsNullOrEmpty(whereCondition))
            {
                return "";
            }

            // whereCondition is inserted into the text exactly as given.
            string sql = "update " + this.TableName + " set ##SETLIST## where " + whereCondition;
            string values = "";
            for (int i = 0; i < ColumnList.Count; i++)
            {
                if (values.Length > 0)
                {
                    values += ",";
                }

                values += ColumnList[i].Name + "=" + QXDBField.PrepareFieldForSave(ColumnList[i].Value, ColumnList[i].Type);
            }

            sql = sql.Replace("##SETLIST##", values);

            return sql;
        }

        /// <summary>
        /// Holds the last Exec result: 0 before execution, when nothing ran or with RETURNING; the
        /// driver's row count on success; -100 after a failure.
        /// </summary>
        public int RowsAffeted { get; set; }
        public int ExecInsert()
        {
            RowsAffeted = 0;
            if( this.ColumnList.Count == 0)
            {
                return 0;
            }
            // Blocks on the async version, so its exceptions arrive wrapped in an
            // AggregateException by Task.Wait.
            Task<int> resp = ExecInsertAsync();
            resp.Wait();
            RowsAffeted = resp.Result;
            return RowsAffeted;
        }
        public async Task<int> ExecInsertAsync()
        {
            RowsAffeted = 0;
            if( this.ColumnList.Count == 0)
            {
                return 0;
            }

            // Checked before any SQL is built, because the command comes from QXdb.DBConnection.
            ArgumentNullException.ThrowIfNull(this.QXdb, "QXDB is null");
            
            using DbCommand cmdInsert = QXdb.DBConnection.GetCommand();

            ArgumentNullException.ThrowIfNull(cmdInsert, "DBCommand is null");

            String returning = "";
            // RETURNING is appended only for PostgreSQL; on other servers a plain non-query runs
            // and ReturningColumn has no effect.
            if( !string.IsNullOrEmpty(this.ReturningColumn) && this.QXdb.DBServer == QXDBServer.PostgreSQL )
            {
                returning = " RETURNING " + this.ReturningColumn; 
            }    

            string insertSQL = "insert into " + TableName + "(##COLUMNLIST##) values(##VALUELIST##) " + returning;

            String columnListStr = "";
            String valueListStr = "";
            string colName = "";
            try
            {
                for (int i = 0; i < ColumnList.Count; i++)
                {
                    colName = ColumnList[i].Name;
                    QXDBType colType = ColumnList[i].Type;
                    object colValue = ColumnList[i].Value;
                    // None, Json and JsonB values are written into the SQL text; every other type
                    // becomes a parameter further down.
                    if(colType == QXDBType.None || colType ==QXDBType.Json || colType == QXDBType.JsonB )
                    {
                        // The column's source type from the schema decides the point case below.
                        string defType = TableSchema.GetColumn(colName).SourceDBType;
                        String values="";
                        if (colType != QXDBType.None &&  QXdb.DBConnection.DBServer == QXDBServer.PostgreSQL)
                        {
                            // JSON values on PostgreSQL use the dedicated JSON formatter instead
                            // of the generic one.
                            values = QXDBField.PreparePGJsonFieldForSave( colValue, colType) ;
                        }else if( colType == QXDBType.None && string.IsNullOrEmpty(defType) == false && defType.ToLower() == "point" && QXdb.DBConnection.DBServer == QXDBServer.PostgreSQL )
                        {
                            // A None item on a PostgreSQL point column must hold an NpgsqlPoint;
                            // any other value makes the cast throw, which the catch logs with the
                            // column name.
                            values = "POINT" + ((NpgsqlTypes.NpgsqlPoint) colValue).ToString();
                        }else{
                            values = QXDBField.PrepareFieldForSave( colValue, colType) ;
                        }

                        if (columnListStr.Length > 0)
                        {
                            columnListStr += ",";
                        }

                        if (valueListStr.Length > 0)
                        {
                            valueListStr += ",";
                        }
                        columnListStr += colName;
                        valueListStr += values;

                        // Inline items need no parameter, so the rest of the loop body is skipped.
                        continue;
                    }

                    String valuePara = "";
                    // Ordinary columns get a placeholder named @p plus the column name, e.g.
                    // column "name" is bound as "@pname".
                    if (!colName.StartsWith("@"))
                    { 
                        if (columnListStr.Length > 0)
                        {
                            columnListStr += ",";
                        }

                        if (valueListStr.Length > 0)
                        {
                            valueListStr += ",";
                        }
                        columnListStr += colName;
                        valueListStr += "@p" + colName;
                        valuePara = "@p" + colName;
                    }
                    else
                    {
                        // An @-named item adds a parameter but no column; such names reach here
                        // when Add ran without a schema.
                        valuePara = colName; //for nuser
                    }

                    var param = cmdInsert.CreateParameter();
                    param.ParameterName = valuePara;
                    // Null becomes DBNull.Value so the provider sends SQL NULL; other values are
                    // prepared for the column type.
                    param.Value = colValue == null ? DBNull.Value : QXDBField.PrepareSqlParemeter(colValue, colType);

                    cmdInsert.Parameters.Add(param);
                }
            }
            catch (Exception ee)
            {
                QXLog.AddErrLog("ExecInsert() add parameter [" + colName + "] -->" + ee.Message);
                // -100 lets callers that catch the exception still see from RowsAffeted that
                // execution failed.
                RowsAffeted = -100;
                throw;
            }

            try
            {
                insertSQL = insertSQL.Replace("##COLUMNLIST##", columnListStr);
                insertSQL = insertSQL.Replace("##VALUELIST##", valueListStr);

                if (this.WriteSQLLog)
                {
                    // Logging happens before execution, so the statement is recorded even when it
                    // then fails.
                    await QXLog.AddLogAsync(insertSQL);
                    foreach (DbParameter item in cmdInsert.Parameters)
                    {
                        await QXLog.AddLogAsync($"{item.ParameterName},{item.DbType},{item.Value}");
                    }
                }
                cmdInsert.CommandText = insertSQL;
                if( String.IsNullOrEmpty(this.ReturningColumn) || this.QXdb.DBServer != QXDBServer.PostgreSQL )
                {
                    RowsAffeted = await cmdInsert.ExecuteNonQueryAsync();
                }
                else
                {
                    // With RETURNING the rows are exposed through ReturningReader and RowsAffeted
                    // stays 0.
                    this.ReturningReader = await cmdInsert.ExecuteReaderAsync();
                }
            }
            catch (Exception ex)
            {
                QXLog.AddErrLog("QXMakeSQL::ExecInsertAsync()-->" + ex.Message);
                RowsAffeted = -100;
                // Logs every collected item with its type and value to help trace the failed
                // statement.
                this.DumpParameter();
                throw;
            } 

            return RowsAffeted;
        }

        /// <summary>
        /// Same guards as ExecUpdateAsync, repeated here so no task starts for an empty list or
        /// condition.
        /// </summary>
        public int ExecUpdate(string whereCondition, List<(string, object)>? parameterList = null)
        {
            RowsAffeted = 0;
            if( ColumnList.Count == 0 || String.IsNullOrEmpty(whereCondition))
            {
                return 0;
            }

            Task<int> resp = ExecUpdateAsync(whereCondition,parameterList);
            resp.Wait();
            RowsAffeted = resp.Result;
            return RowsAffeted;
        }

        /// <summary>
        /// Works like ExecInsertAsync but builds a SET list, and also binds parameterList entries
        /// so that placeholders inside whereCondition get values.
        /// </summary>
        public async Task<int> ExecUpdateAsync(string whereCondition, List<(string, object)>? parameterList = null )
        {
            RowsAffeted = 0;
            if (ColumnList.Count == 0 || string.IsNullOrEmpty(whereCondition))
            {
                return 0;
            }

            ArgumentNullException.ThrowIfNull(this.QXdb, "QXDB is null");

            using DbCommand cmd = QXdb.DBConnection.GetCommand();

            ArgumentNullException.ThrowIfNull(cmd, "DBCommand is null");

            String returning = "";
            if( !string.IsNullOrEmpty(this.ReturningColumn) && this.QXdb.DBServer == QXDBServer.PostgreSQL )
            {
                returning = " RETURNING " + this.ReturningColumn; 
            }    

            // Placeholders inside whereCondition are bound from parameterList or from @-named
            // items.
            string updateSQL = $"update {TableName} set ##SETLIST## where {whereCondition} {returning}";
            String setListStr = "";
            string colName = "";
            try
            {
                for (int i = 0; i < ColumnList.Count; i++)
                {
                    colName = ColumnList[i].Name;
                    QXDBType colType = ColumnList[i].Type;
                    object colValue = ColumnList[i].Value;
                    if (colType == QXDBType.None || colType == QXDBType.Json || colType == QXDBType.JsonB)
                    {
                         // The null-conditional lookups give a null defType when there is no
                         // schema or no such column, and that case skips the point branch.
                         string? defType = TableSchema?.GetColumn(colName)?.SourceDBType;
                         var values = "";
                         if (colType != QXDBType.None && QXdb.DBConnection.DBServer == QXDBServer.PostgreSQL)
                         {
                            values = QXDBField.PreparePGJsonFieldForSave(colValue, colType);

                         }else if( colType == QXDBType.None && string.IsNullOrEmpty(defType) == false && defType.ToLower() == "point" && QXdb.DBConnection.DBServer == QXDBServer.PostgreSQL )
                         {
                            values = "POINT" + ((NpgsqlTypes.NpgsqlPoint) colValue).ToString();
                         }else{
                            values = QXDBField.PrepareFieldForSave(colValue, colType);
                         }

                        string setColumn = colName + "=" + values;

                        if (setListStr.Length > 0)
                        {
                            setListStr += ",";
                        }

                        setListStr += setColumn;

                        continue;
                    }

                    string valuePara = "";
                    DbParameter param;
                    if (!colName.StartsWith("@"))
                    {
                        // E.g. column "age" becomes "age=@page" in the SET list.
                        string setColumn = colName + "=" + "@p" + colName;

                        if (setListStr.Length > 0)
                        {
                            setListStr += ",";
                        }

                        setListStr += setColumn;
                        valuePara = "@p" + colName;
                    }
                    else
                    {
                        // @-named items are bound without appearing in the SET list, so they can
                        // feed placeholders in whereCondition.
                        valuePara = colName;
                    }

                    param = cmd.CreateParameter();
                    param.ParameterName = valuePara;
                    param.Value = colValue == null ? DBNull.Value : QXDBField.PrepareSqlParemeter(colValue, colType);

                    cmd.Parameters.Add(param);
                }
            
                if (parameterList != null )
                {	
                    foreach(var item in parameterList )
                    {
                        DbParameter param = cmd.CreateParameter();
                        param.ParameterName = item.Item1;
                        // Extra parameters are bound exactly as given, with no DBNull conversion
                        // or type preparation.
                        param.Value = item.Item2;
                        cmd.Parameters.Add(param);
                    }
                }
            }
            catch (Exception ee)
            {
                QXLog.AddErrLog("QXMakeSQL::ExecUpdateAsync() add parameter [" + colName + "] -->" + ee.Message);
                RowsAffeted = -100;
                this.DumpParameter();
                throw;
            }

            try
            {
                updateSQL = updateSQL.Replace("##SETLIST##", setListStr);
                
                if (this.WriteSQLLog)
                {
                    await QXLog.AddLogAsync(updateSQL);
                    foreach (DbParameter item in cmd.Parameters)
                    {
                        await QXLog.AddLogAsync($"{item.ParameterName},{item.DbType},{item.Value}");
                    }
                }

                cmd.CommandText = updateSQL;
                if( String.IsNullOrEmpty(this.ReturningColumn) || this.QXdb.DBServer != QXDBServer.PostgreSQL )
                {
                    RowsAffeted = await cmd.ExecuteNonQueryAsync();
                }
                else
                {
                    this.ReturningReader = await cmd.ExecuteReaderAsync();
                }
            }
            catch (Exception ex)
            {
                QXLog.AddErrLog("QXMakeSQL::ExecUpdateAsync()-->" + ex.Message);
                RowsAffeted = -100;
                throw;
            }

            return RowsAffeted;
        }
        public void DumpParameter()
        {
            foreach (var item in ColumnList)
            {
                // One log line per item as name,type,value; a null value prints as "null".
                string typeText = QXDBTypeConvert.GetDBTypeText(item.Type);
                string valueText = item.Value == null ? "null" : item.Value.ToString();
                // Each log write is waited on, so this blocks even when called from the async
                // methods.
                QXLog.AddLog($"{item.Name},{typeText},{valueText}").Wait();
            }
        }

        /// <param name="colName"> specify column name, if start by @ , then ignore</param>
        /// <returns>-1, not found</returns>
        public int IndexOf(string colName)
        {
            if (string.IsNullOrEmpty(colName))
            {
                return -1;
            }
            string colNameLower = colName.ToLower();

            if (colName.StartsWith("@"))
            {
                // A leading @ is always stripped here, so IndexOf("@Name") looks for "name", the
                // form Add stores when a schema exists.
                colNameLower = colNameLower.Substring(1);
            }

            return ColumnList.FindIndex(x => x.Name == colNameLower);
        }
    }
}
