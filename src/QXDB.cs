using Microsoft.Data.SqlClient;
using Npgsql;
using System.Collections;
using System.Data.Common;
using System.Data.SQLite;

namespace NorveFen
{
    /// <summary>
    /// This class provides DB functions and properties.
    /// </summary>
    public class QXDB : IDisposable
    {
        /// <summary>
        /// Gets server type.
        /// </summary>
        public QXDBServer DBServer { get; private set; } = QXDBServer.Default;

        /// <summary>
        /// Gets DB connection object.
        /// </summary>
        public QXDBConnection? DBConnection { get; set; }

        /// <summary>
        /// Gets connection string.
        /// </summary>
        public string ConnectionString { get; set; }
        /// <summary>
        /// Schema of the table named in SaveTableSchemaName, reused by GetMakeSQL while the same
        /// table is asked for.
        /// </summary>
        public QXDBTbSchema? SaveTableSchema;
        private string SaveTableSchemaName = "";

        /// <summary>
        /// Default constructor, gets connection string and database server from current Config file.
        /// </summary>
        public QXDB()
        {
            // The settings come from QXVar, and an empty connection string stops construction.
            ConnectionString = QXVar.SQLConnectionString;
            DBServer = QXVar.DefaultDBServer;

            if (string.IsNullOrEmpty(ConnectionString))
            {
                throw new Exception("Not exist connection string");
            }

            // Default means SQL Server; any unlisted server type leaves DBConnection null and the
            // check below throws.
            if (DBServer == QXDBServer.SQLServer || DBServer == QXDBServer.Default)
            {
                DBConnection = new QXSQLServer();
            }

            if (DBServer == QXDBServer.PostgreSQL)
            {
                DBConnection = new QXPgSQl();
            }

            if (DBServer == QXDBServer.SQLite)
            {
                DBConnection = new QXSQLite();
            }

            ArgumentNullException.ThrowIfNull(DBConnection, nameof(DBConnection));

            // SQL logging stays on only when the config value sqllog equals "yes" in any case; a
            // missing key turns it off.
            if (string.Compare(QXConfig.GetConfigValue("sqllog"), "yes", true) != 0)
            {
                DBConnection.WriteSQLLog = false;
            }

            DBConnection.DBServer = DBServer;

            // Blocks until the open finishes, so an error from opening arrives wrapped in an
            // AggregateException. The bool result is not checked; later calls then find IsOpen
            // false and return 0 or null.
            DBConnection.OpenAsync(ConnectionString).Wait();
        }

        /// <summary>
        /// Constructor using connection string and database server.
        /// </summary>
        /// <param name="connectionString">Connection string for the database.</param>
        /// <param name="dbServer">Database server type.</param>
        public QXDB(string connectionString, QXDBServer dbServer = QXDBServer.Default)
        {
            // An empty argument leaves ConnectionString unset; nothing is read from the config
            // here.
            if (!string.IsNullOrEmpty(connectionString))
            {
                ConnectionString = connectionString;
            }

            DBServer = dbServer;

            if (DBServer == QXDBServer.SQLServer || DBServer == QXDBServer.Default)
            {
                DBConnection = new QXSQLServer();
            }

            if (DBServer == QXDBServer.PostgreSQL)
            {
                DBConnection = new QXPgSQl();
            }

            if (DBServer == QXDBServer.SQLite)
            {
                DBConnection = new QXSQLite();
            }

            ArgumentNullException.ThrowIfNull(DBConnection, nameof(DBConnection));

            if (string.Compare(QXConfig.GetConfigValue("sqllog"), "yes", true) != 0)
            {
                DBConnection.WriteSQLLog = false;
            }

            DBConnection.DBServer = DBServer;

            DBConnection.OpenAsync(ConnectionString).Wait();
        }

        public void Dispose()
        {
            // Only closes the connection; the QXDBConnection object stays assigned.
            DBConnection!.Close();
        }

        /// <summary>
        /// Gets Data Reader of the result set of the SQL query.
        /// With using this function, remember to close the Reader with Close() method.
        /// If protect column name(Order, Table, ... ) in MS SQL Server [Column]
        /// The same holds in PostgreSQL.
        /// </summary>
        /// <param name="sqlCommand">SQL string.</param>
        /// <param name="parameterList">Parameters list.</param>
        /// <returns></returns>
        public DbDataReader? GetDataReader(string sqlCommand, List<(string name, object value)>? parameterList = null)
        {
            ArgumentNullException.ThrowIfNull(DBConnection, nameof(DBConnection));

            // A closed connection gives null rather than an exception, so callers must check the
            // result.
            if (DBConnection.IsOpen())
            {
                return DBConnection.GetDataReader(sqlCommand, parameterList);
            }

            return null;
        }

        /// <summary>
        /// Gets DataReader.
        /// </summary>
        /// <param name="sqlCommand"></param>
        /// <param name="parameterList"></param>
        /// <returns></returns>
        public async Task<DbDataReader?> GetDataReaderAsync(string sqlCommand, List<(string name, object value)>? parameterList = null)
        {
            ArgumentNullException.ThrowIfNull(DBConnection, nameof(DBConnection));

            if (DBConnection.IsOpen())
            {
                return await DBConnection.GetDataReaderAsync(sqlCommand, parameterList);
            }

            return null;
        }

        /// <summary>
        /// Executes SQL command, i.e.: SELECT, UPDATE, DELETE, INSERT.
        /// </summary>
        /// <param name="sqlCommand">SQL string.</param>
        /// <param name="parameterList">Parameters list.</param>
        /// <returns></returns>
        public int ExeSQLCommand(string sqlCommand, List<(string name, object value)>? parameterList = null)
        {
            // A closed connection returns 0, the same as a command that touched no rows.
            if (!DBConnection!.IsOpen())
            {
                return 0;
            }

            return DBConnection.ExeSQLCommand(sqlCommand, parameterList);
        }

        /// <summary>
        /// Executes SQL and return affected rows count using native DB command.
        /// </summary>
        /// <param name="sqlCommand"></param>
        /// <param name="parameterList"></param>
        /// <returns></returns>
        public int ExeSQLCommandEx(string sqlCommand, List<(string name, object value)>? parameterList = null)
        {
            if (!DBConnection!.IsOpen())
            {
                return 0;
            }

            return DBConnection.ExeSQLCommandEx(sqlCommand, parameterList);
        }

        /// <summary>
        /// Executes SQL and returns affected rows count asynchronously.
        /// </summary>
        public async Task<int> ExeSQLCommandAsync(string sqlCommand, List<(string name, object value)>? parameterList = null)
        {
            if (DBConnection!.IsOpen())
            {
                return await DBConnection.ExeSQLCommandAsync(sqlCommand, parameterList);
            }

            return 0;
        }

        /// <summary>
        /// Executes SQL array.
        /// </summary>
        /// <param name="sqlArray"></param>
        /// <param name="errorText"></param>
        /// <returns></returns>
        public int ExecuteSQLArray(ArrayList sqlArray, out string errorText)
        {
            // Unlike the other execute methods, no IsOpen check is made here.
            return DBConnection!.ExecuteSQLArray(sqlArray, out errorText);
        }

        /// <summary>
        /// Begins new SQL transaction.
        /// </summary>
        /// <returns></returns>
        public bool BeginTransaction() => DBConnection!.BeginTransaction();

        /// <summary>
        /// Rollback current transaction.
        /// </summary>
        /// <returns></returns>
        public bool Rollback() => DBConnection!.Rollback();

        /// <summary>
        /// Commits transaction.
        /// </summary>
        /// <returns></returns>
        public bool Commit() => DBConnection!.Commit();

        /// <summary>
        /// Creates new QXMakeSQL class for the table specified.
        /// </summary>
        /// <param name="tableName">Table name.</param>
        /// <returns></returns>
        public QXMakeSQL GetMakeSQL(string tableName)
        {
            // Only the last table's schema is kept, compared ignoring case: asking for "Users"
            // then "users" reads it once, while alternating between two tables reads it every
            // time.
            if (string.Compare(tableName, SaveTableSchemaName, true) != 0)
            {
                SaveTableSchema = GetTableSchema(tableName);
                SaveTableSchemaName = tableName;
            }

            QXMakeSQL make = new QXMakeSQL();
            make.TableName = tableName;
            make.QXdb = this;
            if (SaveTableSchema != null)
            {
                make.TableSchema = SaveTableSchema;
            }

            return make;
        }

        /// <summary>
        /// Gets table's schema.
        /// </summary>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public QXDBTbSchema GetTableSchema(string tableName)
        {
            ArgumentNullException.ThrowIfNull(DBConnection, nameof(DBConnection));

            if (DBServer == QXDBServer.PostgreSQL)//PostgreSQL table name must be lower-case.
            {
                tableName = tableName.ToLower();
            }

            return new QXDBTbSchema(tableName, DBConnection);
        }

        /// <summary>
        /// Execute SQLs from a scrint with optional parameters.
        /// This asynchoronously executes SQL statements from a script file with optional parameters.
        /// </summary>
        public async Task<int> RunScriptExAsync(string fileName, List<(string name, object value)>? parameterList = null)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return 0;
            }

            string fileNameFullPath = "";
            int result = 0;
            //In such string,user must state extension as well, so we search for Directory -> folder name is included
            string? folder = Path.GetDirectoryName(fileName);
            string? workingFolder = QXConfig.GetConfigValue("WORKINGFOLDER");

            if (string.IsNullOrEmpty(workingFolder))
            {
                // Without WORKINGFOLDER in the config, the folder from QXTool.GetDllFolder is
                // used.
                workingFolder = QXTool.GetDllFolder();
            }

            if (string.IsNullOrEmpty(folder))
            {
                fileNameFullPath = string.Format(workingFolder + "/scripts/" + fileName);
            }
            else
            {
                fileNameFullPath = fileName;
            }

            if (File.Exists(fileNameFullPath))
            {
                try
                {
                    string? sqlCommand = File.ReadAllText(fileNameFullPath);
                    if (!string.IsNullOrEmpty(sqlCommand))
                    {
                        await QXLog.AddLog("Execute " + fileNameFullPath);

                        // The parameters are passed with the command, unlike RunScriptAsync, which
                        // edits the SQL text.
                        result = await ExeSQLCommandAsync(sqlCommand, parameterList);
                    }
                }
                catch (Exception ex)
                {
                    await QXLog.AddErrLogAsync("QXDB::RunScriptExAsync() -->" + ex.Message);
                    result = -100;
                    // The error is logged, then rethrown as a plain Exception carrying only the
                    // message.
                    throw new Exception(ex.Message);
                }
            }
            else
            {
                // Results: -1 for a missing file, 0 for an empty name or empty script, otherwise
                // the count from the command.
                result = -1;
                await QXLog.AddErrLogAsync($"QXDB::RunScriptAsync() File not found [" + fileNameFullPath + "]");
            }

            return result;
        }

        /// <summary>
        /// Execute SQLs from a scrint with optional parameters.
        /// This asynchoronously executes SQL statements from a script file with optional parameters.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="parameterList"></param>
        /// <returns></returns>
        public async Task<int> RunScriptAsync(string fileName, SortedList<string, string>? parameterList = null)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return 0;
            }

            string fileNameFullPath = "";
            int result = 0;
            //In such string,user must state extension as well, so we search for Directory -> folder name is included
            string? folder = Path.GetDirectoryName(fileName);
            string? workingFolder = QXConfig.GetConfigValue("WORKINGFOLDER");

            if (string.IsNullOrEmpty(workingFolder))
            {
                workingFolder = QXTool.GetDllFolder();
            }

            if (string.IsNullOrEmpty(folder))
            {
                fileNameFullPath = string.Format(workingFolder + "/scripts/" + fileName);
            }
            else
            {
                fileNameFullPath = fileName;
            }

            if (File.Exists(fileNameFullPath))
            {
                try
                {
                    string? sqlCommand = File.ReadAllText(fileNameFullPath);
                    if (!string.IsNullOrEmpty(sqlCommand))
                    {
                        await QXLog.AddLog("Execute " + fileNameFullPath);

                        if (parameterList != null)
                        {
                            // Keys are replaced as plain text in the SortedList's key order, so
                            // with "@id" and "@id2" the shorter key is replaced first and "@id2"
                            // becomes its value followed by "2".
                            for (int indx = 0; indx < parameterList.Count; indx++)
                            {
                                string key = parameterList.Keys[indx];
                                string value = parameterList.Values[indx];

                                sqlCommand = sqlCommand.Replace(key, value);
                            }
                        }

                        // No parameter list is passed; all values are already in the text.
                        result = await ExeSQLCommandAsync(sqlCommand);
                    }
                }
                catch (Exception ex)
                {
                    await QXLog.AddErrLogAsync("QXDB::RunScriptAsync() -->" + ex.Message);
                    result = -100;
                    throw new Exception(ex.Message);
                }
            }
            else
            {
                result = -1;
                await QXLog.AddErrLogAsync($"QXDB::RunScriptAsync() File not found [" + fileNameFullPath + "]");
            }

            return result;
        }

        /// <summary>
        /// Gets native command from QXDB instance.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public T? GetNativeCommand<T>() where T : DbCommand, new()
        {
            // T must be the command type of the current server; asking for NpgsqlCommand on SQL
            // Server makes "as" give null, and null is returned.
            T? command = default;

            try
            {
                if (DBServer == QXDBServer.PostgreSQL)
                {
                    command = new NpgsqlCommand() as T;
                }
                else if (DBServer == QXDBServer.SQLServer || DBServer == QXDBServer.Default)
                {
                    // The constructors open SQL Server for Default too.
                    command = new SqlCommand() as T;
                }
                else if (DBServer == QXDBServer.SQLite)
                {
                    command = new SQLiteCommand() as T;
                }
                else
                {
                    // An unlisted server type gives null.
                    return default;
                }

                //ドライバ別に連結を設定してかつトランザクション内なら設定を行う
                if (command != null && DBConnection != null)
                {
                    DbConnection? dbc = DBConnection.GetConnection();

                    command.Connection = dbc;
                    // The command timeout takes the connection's open timeout, in seconds.
                    command.CommandTimeout = dbc!.ConnectionTimeout;
                    DbTransaction? trans = DBConnection.GetDbTransaction();

                    // A SqlCommand on a connection with a pending transaction must carry that
                    // transaction, or it is rejected when executed.
                    if (trans != null)
                    {
                        command.Transaction = trans;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a null connection from GetConnection, is logged and gives
                // null.
                QXLog.AddErrLog("QXDB::GetNativeCommand()->" + ex.Message);
                return default;
            }

            return command;
        }

        /// <summary>
        /// Executes SQL command asynchronously and returns a single value.
        /// </summary>
        public async Task<object?> ExeScalarAsync(string sqlCommand, List<(string name, object value)>? parameterList = null)
        {
            ArgumentNullException.ThrowIfNull(DBConnection, nameof(DBConnection));

            if (DBConnection.IsOpen())
            {
                return await DBConnection.ExeScalarAsync(sqlCommand, parameterList);
            }

            return null;
        }

        /// <summary>
        /// Executes Scalar query with optional parameters.
        /// This asynchoronously executes SQL statements from a script file with optional parameters.
        /// </summary>
        public async Task<object?> RunScalarScriptExAsync(string fileName, List<(string name, object value)>? parameterList = null)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }

            string fileNameFullPath = "";
            //In such string,user must state extension as well, so we search for Directory -> folder name is included
            string? folder = Path.GetDirectoryName(fileName);
            string? workingFolder = QXConfig.GetConfigValue("WORKINGFOLDER");

            if (string.IsNullOrEmpty(workingFolder))
            {
                workingFolder = QXTool.GetDllFolder();
            }

            if (string.IsNullOrEmpty(folder))
            {
                fileNameFullPath = string.Format(workingFolder + "/scripts/" + fileName);
            }
            else
            {
                fileNameFullPath = fileName;
            }

            if (File.Exists(fileNameFullPath))
            {
                try
                {
                    string? sqlCommand = File.ReadAllText(fileNameFullPath);
                    // An empty script and a missing file both return null.
                    if (string.IsNullOrEmpty(sqlCommand))
                    {
                        return null;
                    }

                    return await ExeScalarAsync(sqlCommand, parameterList);
                }
                catch (Exception ex)
                {
                    await QXLog.AddErrLogAsync("QXDB::RunScalarScriptExAsync() -->" + ex.Message);
                    throw new Exception(ex.Message);
                }
            }
            else
            {
                await QXLog.AddErrLogAsync($"QXDB::RunScriptAsync() File not found [" + fileNameFullPath + "]");
            }

            return null;
        }

        /// <summary>
        /// Executes query and reads result with DbDataReader asynchronously.
        /// Useful for PostgreSQL functions that return record sets.
        /// </summary>
        public async Task<int> ExePgSQLWithReturnAsync(string sqlCommand, Func<DbDataReader, Task> readAction, List<(string name, object value)>? parameterList = null)
        {
            ArgumentNullException.ThrowIfNull(DBConnection, nameof(DBConnection));

            // Checked before IsOpen, so another server type throws even when the connection is
            // closed.
            if (DBServer != QXDBServer.PostgreSQL)
            {
                throw new Exception("ExePgSQLWithReturnAsync is only for PostgreSQL database");
            }

            if (DBConnection.IsOpen())
            {
                // A null count from the connection becomes 0.
                return (await DBConnection.ExePgSQLWithReturnAsync(sqlCommand, readAction, parameterList)) ?? 0;
            }

            return 0;
        }

        /// <summary>
        /// Executes PostgreSQL query and returns native DbDataReader asynchronously.
        /// This returns a native NpgsqlDataReader instead of generic DbDataReader.
        /// </summary>
        public async Task<DbDataReader?> ExePgSQLWithReturnReaderAsync(string sqlCommand, List<(string name, object value)>? parameterList = null)
        {
            ArgumentNullException.ThrowIfNull(DBConnection, nameof(DBConnection));

            if (DBServer != QXDBServer.PostgreSQL)
            {
                throw new Exception("ExePgSQLWithReturnReaderAsync is only for PostgreSQL database");
            }

            if (DBConnection.IsOpen())
            {
                return await DBConnection.ExePgSQLWithReturnReaderAsync(sqlCommand, parameterList);
            }

            return null;
        }
    }
}
