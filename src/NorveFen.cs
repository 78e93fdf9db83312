/*
 * Runs SQL against either a SQLite or a SQL Server connection through the same set of
 * QXDBConnection overrides, and adds a helper for the assembly folder and a class that builds a
 * machine identifier from host and network data. Each connection class holds one connection object
 * and at most one current transaction in DBTransaction, and every command it builds joins that
 * transaction whenever it is set. Callers must open the connection first, because commands on a
 * closed connection return -100 or null without running. When the inherited WriteSQLLog flag is
 * set, statement text goes to QXLog before it runs, and failures are logged in either case.
 */
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Net.NetworkInformation;
using System.Reflection;
using Microsoft.Data.SqlClient;

namespace NorveFen;

/// <summary>
/// Runs SQL on one SQLite connection; on a closed connection or failure, readers come back null,
/// while the statement methods throw.
/// </summary>
public class QXSQLite : QXDBConnection
{
    /// <summary>
    /// Created unopened with the instance; Open or OpenAsync gives it a connection string and opens
    /// it, and every command below uses it.
    /// </summary>
    public SQLiteConnection DBConnection = new SQLiteConnection();
    /// <summary>
    /// Stays null until NewTransaction and goes back to null in DelTransaction; while set, every
    /// command built here is attached to it.
    /// </summary>
    public SQLiteTransaction DBTransaction;

    public QXSQLite()
    {
    }

    /// <summary>
    /// Only stores the string; nothing is opened until Open or OpenAsync is called with no
    /// argument.
    /// </summary>
    public QXSQLite(string connectionString)
    {
        ConnectionString = connectionString;
    }


    /// <summary>
    /// Closes the connection and returns true unless Close itself throws, so callers cannot use the
    /// result to detect failure.
    /// </summary>
    public override bool Close()
    {
        DBConnection.Close();

        return true;
    }

    /// <summary>
    /// Returns an open reader over the statement's results, or null when the text is empty, the
    /// connection is Closed or execution fails; failures are logged, not thrown. The caller owns
    /// the reader and must dispose it.
    /// </summary>
    public override DbDataReader GetDataReader(string sqlCommand, List<(string Name, object Value)> parameterList = null)
    {
        // Only the Closed state is rejected here; any other connection state goes on to build the
        // command.
        if (string.IsNullOrEmpty(sqlCommand) || DBConnection.State == ConnectionState.Closed)
        {
            return null;
        }

        try
        {
            if (WriteSQLLog)
            {
                // Blocks until the log write finishes, so the statement is logged before it runs.
                QXLog.AddLog(sqlCommand).Wait();
            }

            var dbCommand = new SQLiteCommand(sqlCommand, DBConnection);
            // The command timeout is copied from the connection's connect timeout, in seconds, so
            // both waits share one setting.
            dbCommand.CommandTimeout = DBConnection.ConnectionTimeout;
            if (parameterList != null)
            {
                foreach (var tuple in parameterList)
                {
                    // Each tuple's name must match a placeholder in the SQL text; a null list runs
                    // the text with no parameters.
                    dbCommand.Parameters.AddWithValue(tuple.Item1, tuple.Item2);
                }
            }

            // Attaching the current transaction lets reads see rows written earlier in the same
            // open transaction.
            if (DBTransaction != null) dbCommand.Transaction = DBTransaction;
            return dbCommand.ExecuteReader();
        }
        catch (Exception ex)
        {
            // Only the message is logged, and null is returned, so callers must check for null
            // instead of catching.
            QXLog.AddErrLog(ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Same rules as GetDataReader, with the log write and the read awaited instead of blocking.
    /// </summary>
    public override async Task<DbDataReader> GetDataReaderAsync(string sqlCommand,
        List<(string Name, object Value)> parameterList = null)
    {
        if (string.IsNullOrEmpty(sqlCommand) || DBConnection.State == ConnectionState.Closed)
        {
            return null;
        }

        try
        {
            if (WriteSQLLog)
            {
                await QXLog.AddLog(sqlCommand);
            }

            var dbCommand = new SQLiteCommand(sqlCommand, DBConnection);
            dbCommand.CommandTimeout = DBConnection.ConnectionTimeout;
            if (parameterList != null)
            {
                foreach (var tuple in parameterList)
                {
                    dbCommand.Parameters.AddWithValue(tuple.Item1, tuple.Item2);
                }
            }

            if (DBTransaction != null) dbCommand.Transaction = DBTransaction;
            return await dbCommand.ExecuteReaderAsync();
        }
        catch (Exception ex)
        {
            QXLog.AddErrLog(ex.Message);
            return null;
        }
    }


    /// <summary>
    /// An argument overrides the stored ConnectionString for this one open without replacing it;
    /// with both empty it throws. Any failure while opening is logged and reported as false.
    /// </summary>
    public override bool Open(string connectionString = "")
    {
        bool returnValue = false;

        if (string.IsNullOrEmpty(connectionString))
        {
            if (string.IsNullOrEmpty(ConnectionString))
            {
                throw new Exception("Not exist connection string");
            }
            else
            {
                connectionString = ConnectionString;
            }
        }


        try
        {
            DBConnection.ConnectionString = connectionString;
            DBConnection.Open();
            returnValue = true;
        }
        catch (Exception ex)
        {
            // Open failures are swallowed here, so a false result is the only signal to the
            // caller.
            QXLog.AddErrLog(ex.Message);
        }

        return returnValue;
    }

    /// <summary>
    /// Same rules as Open, with the open awaited.
    /// </summary>
    public override async Task<bool> OpenAsync(string connectionString = "")
    {
        bool returnValue = false;

        if (string.IsNullOrEmpty(connectionString))
        {
            if (string.IsNullOrEmpty(ConnectionString))
            {
                throw new Exception("Not exist connection string");
            }
            else
            {
                connectionString = ConnectionString;
            }
        }


        try
        {
            DBConnection.ConnectionString = connectionString;
            await DBConnection.OpenAsync();
            returnValue = true;
        }
        catch (Exception ex)
        {
            QXLog.AddErrLog(ex.Message);
        }

        return returnValue;
    }


    public override DbConnection GetConnection()
    {
        return DBConnection;
    }


    /// <summary>
    /// True only for Open; Connecting, Executing or Broken states all report false.
    /// </summary>
    public override bool IsOpen()
    {
        return DBConnection.State == ConnectionState.Open;
    }


    /// <summary>
    /// Runs a statement and returns the affected-row count, or -100 without running when the text
    /// is empty or the connection is Closed. On failure the statement is logged once, whatever
    /// WriteSQLLog says, followed by the error, and the original exception is rethrown, so
    /// ExecuteSQLArray can test its SQLite result code.
    /// </summary>
    public override int ExeSQLCommand(string sqlCommand, List<(string Name, object Value)> parameterList = null)
    {
        if (string.IsNullOrEmpty(sqlCommand) || DBConnection.State == ConnectionState.Closed)
        {
            return -100;
        }

        int nReturn = -100;
        try
        {
            if (WriteSQLLog)
            {
                QXLog.AddLog(sqlCommand).Wait();
            }

            using var dbCommand = new SQLiteCommand(sqlCommand, DBConnection);
            dbCommand.CommandTimeout = DBConnection.ConnectionTimeout;
            if (parameterList != null)
            {
                foreach (var tuple in parameterList)
                {
                    dbCommand.Parameters.AddWithValue(tuple.Item1, tuple.Item2);
                }
            }

            if (DBTransaction != null) dbCommand.Transaction = DBTransaction;
            nReturn = dbCommand.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            nReturn = -100;
            // Logs the statement here only if it was not already logged before running, so it
            // appears exactly once per failure.
            if (!WriteSQLLog)
            {
                QXLog.AddLog(sqlCommand).Wait();
            }

            QXLog.AddErrLog(ex.Message);
            // A bare rethrow keeps the original SQLiteException type and stack trace.
            throw;
        }

        return nReturn;
    }

    /// <summary>
    /// Differs from ExeSQLCommand on failure: the statement and error are logged only when
    /// WriteSQLLog is set, and the error is wrapped in a plain Exception whose InnerException holds
    /// the original.
    /// </summary>
    public override int ExeSQLCommandEx(string sqlCommand, List<(string Name, object Value)> parameterList = null)
    {
        if (string.IsNullOrEmpty(sqlCommand) || DBConnection.State == ConnectionState.Closed)
        {
            return -100;
        }

        int nReturn = -100;
        try
        {
            if (WriteSQLLog)
            {
                QXLog.AddLog(sqlCommand).Wait();
            }

            using var dbCommand = new SQLiteCommand(sqlCommand, DBConnection);
            dbCommand.CommandTimeout = DBConnection.ConnectionTimeout;
            if (parameterList != null)
            {
                foreach (var tuple in parameterList)
                {
                    dbCommand.Parameters.AddWithValue(tuple.Item1, tuple.Item2);
                }
            }

            if (DBTransaction != null) dbCommand.Transaction = DBTransaction;
            nReturn = dbCommand.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            nReturn = -100;
            if (WriteSQLLog)
            {
                QXLog.AddLog(sqlCommand).Wait();
                QXLog.AddErrLog(ex.Message);
            }

            throw new Exception(ex.Message, ex);
        }

        return nReturn;
    }

    /// <summary>
    /// Awaited version of ExeSQLCommand with the same -100 result, logging rule and rethrow of the
    /// original exception.
    /// </summary>
    public override async Task<int> ExeSQLCommandAsync(string sqlCommand, List<(string Name, object Value)> parameterList = null)
    {
        int nReturn = -100; // 예외를 위한 기본 리턴 값
        if (string.IsNullOrEmpty(sqlCommand) || DBConnection.State == ConnectionState.Closed)
        {
            return nReturn;
        }

        try
        {
            if (WriteSQLLog)
            {
                await QXLog.AddLogAsync(sqlCommand);
            }

            using var dbCommand = new SQLiteCommand(sqlCommand, DBConnection)
            {
                CommandTimeout = DBConnection.ConnectionTimeout
            };

            if (parameterList != null)
            {
                foreach (var tuple in parameterList)
                {
                    dbCommand.Parameters.AddWithValue(tuple.Item1, tuple.Item2);
                }
            }

            if (DBTransaction != null)
            {
                dbCommand.Transaction = DBTransaction;
            }

            nReturn = await dbCommand.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        {
            nReturn = -100;
            // As in ExeSQLCommand, the statement is logged only if it was not logged before
            // running.
            if (!WriteSQLLog)
            {
                await QXLog.AddLogAsync(sqlCommand);
            }

            await QXLog.AddErrLogAsync(ex.Message);
            throw;
        }

        return nReturn;
    }

    /// <summary>
    /// Replaces DBTransaction with a fresh one on the open connection; commands built afterward
    /// join it until DelTransaction runs.
    /// </summary>
    public override void NewTransaction()
    {
        DBTransaction = DBConnection.BeginTransaction();
    }

    /// <summary>
    /// Throws when there is no transaction. Disposing and clearing the field is what stops later
    /// commands from attaching to it, so it follows Commit or Rollback.
    /// </summary>
    public override void DelTransaction()
    {
        ArgumentNullException.ThrowIfNull(DBTransaction, nameof(DBTransaction));

        DBTransaction.Dispose();
        DBTransaction = null;
    }

    /// <summary>
    /// Leaves DBTransaction set after committing; DelTransaction must still be called to clear it.
    /// </summary>
    public override void CommitTransaction()
    {
        ArgumentNullException.ThrowIfNull(DBTransaction, nameof(DBTransaction));

        DBTransaction.Commit();
    }

    /// <summary>
    /// Like CommitTransaction, leaves the field set for DelTransaction to clear.
    /// </summary>
    public override void RollbackTransaction()
    {
        ArgumentNullException.ThrowIfNull(DBTransaction, nameof(DBTransaction));

        DBTransaction.Rollback();
    }

    /// <summary>
    /// Runs every statement in the list inside one transaction and returns the summed affected
    /// rows, or -100 after a rollback with errorText set to the failing message. An empty list or a
    /// Closed connection returns 0 without starting a transaction. The first non-retryable error
    /// stops the batch; otherwise it commits, and in both cases the transaction is disposed and
    /// cleared.
    /// </summary>
    public override int ExecuteSQLArray(ArrayList sqlArray, out string errorText)
    {
        errorText = "";
        int nReturn = 0;
        if (sqlArray.Count == 0)
        {
            return 0;
        }

        if (DBConnection.State == ConnectionState.Closed)
        {
            return 0;
        }

        int errCount = 0;

        // Transaction 시작
        NewTransaction();
        if (WriteSQLLog)
        {
            QXLog.AddLog("Begin transaction").Wait();
        }

        // An item that is not a string fails its cast below and rolls the batch back like a
        // failed statement.
        foreach (object? item in sqlArray)
        {
            int retryCount = 0;

            do
            {
                try
                {
                    string? sqlQuery = (string?)item;
                    // Null or empty items are skipped without running and without counting as
                    // errors.
                    if (string.IsNullOrEmpty(sqlQuery))
                    {
                        break;
                    }

                    // Caps retries: runs happen at retryCount 0 through 5, so a statement that
                    // stays busy is tried six times with six one-second pauses, and at retryCount
                    // 6 the loop leaves it.
                    if (retryCount > 5)
                    {
                        break;
                    }


                    int count = ExeSQLCommand(sqlQuery);
                    // Only positive counts are added, so statements that report 0 or -1 rows do
                    // not lower the total; for example counts 3, -1 and 2 give 5.
                    if (count > 0)
                    {
                        nReturn += count;
                    }

                    break;
                }
                catch (Exception ex)
                {
                    // A busy or locked database is retried after a one-second pause inside the
                    // same transaction, and only other errors count toward rollback.
                    if (ex is SQLiteException sqliteEx && (sqliteEx.ResultCode == SQLiteErrorCode.Busy || sqliteEx.ResultCode == SQLiteErrorCode.Locked))
                    {
                        retryCount++;
                        QXLog.AddLog("ExecuteSQLArray()-->" + sqliteEx.ResultCode + " -->" + item).Wait();
                        // The pause blocks the calling thread; continue jumps to while (true) and
                        // runs the statement again.
                        Thread.Sleep(1000);
                        continue;
                    }

                    ++errCount;
                    // Only the latest message is kept, and the batch stops right after it, so
                    // errorText names the statement that caused the rollback.
                    errorText = ex.Message;

                    break;
                }
            } while (true);

            // Ends the outer loop at the first counted error, so no further statements run before
            // the rollback.
            if (errCount > 0)
            {
                break;
            }
        }

        if (errCount > 0)
        {
            RollbackTransaction();
            // The rollback is logged even when WriteSQLLog is off, unlike the begin and commit
            // lines.
            QXLog.AddLog("Rollback").Wait();
            nReturn = -100;
        }
        else
        {
            CommitTransaction();
            if (WriteSQLLog)
            {
                QXLog.AddLog("Commit").Wait();
            }
        }

        // Runs after both branches so the instance holds no transaction when the method returns.
        DelTransaction();

        return nReturn;
    }


    /// <summary>
    /// Returns an empty command bound to this connection, its timeout and any current transaction;
    /// the caller sets the text and parameters and owns the command.
    /// </summary>
    public override DbCommand GetCommand()
    {
        SQLiteCommand command = new SQLiteCommand();

        command.Connection = DBConnection;
        command.CommandTimeout = DBConnection.ConnectionTimeout;
        if (DBTransaction != null) command.Transaction = DBTransaction;

        return command;
    }


    /// <summary>
    /// Returns null when no transaction is open.
    /// </summary>
    public override DbTransaction GetDbTransaction()
    {
        return DBTransaction;
    }


    /// <summary>
    /// Returns the first column of the first row, or null when the text is empty or the connection
    /// is Closed. Failures log the statement once, then the error, and rethrow the original
    /// exception.
    /// </summary>
    public override async Task<object> ExeScalarAsync(string sqlCommand, List<(string Name, object Value)> parameterList = null)
    {
        // DBConnection is a public field, so it is checked here because a caller can replace it
        // with null.
        ArgumentNullException.ThrowIfNull(DBConnection, nameof(DBConnection));

        if (string.IsNullOrEmpty(sqlCommand) || DBConnection.State == ConnectionState.Closed)
        {
            return null;
        }

        try
        {
            if (WriteSQLLog)
            {
                await QXLog.AddLogAsync(sqlCommand);
            }

            using var dbCommand = new SQLiteCommand(sqlCommand, DBConnection)
            {
                CommandTimeout = DBConnection.ConnectionTimeout
            };

            if (parameterList != null)
            {
                foreach (var tuple in parameterList)
                {
                    dbCommand.Parameters.AddWithValue(tuple.Item1, tuple.Item2);
                }
            }

            if (DBTransaction != null) dbCommand.Transaction = DBTransaction;

            return await dbCommand.ExecuteScalarAsync();
        }
        catch (Exception ex)
        {
            if (!WriteSQLLog)
            {
                await QXLog.AddLogAsync(sqlCommand);
            }

            await QXLog.AddErrLogAsync(ex.Message);
            throw;
        }
    }

    /// <summary>
    /// SQLite has no form of this call; it always throws.
    /// </summary>
    public override Task<int?> ExePgSQLWithReturnAsync(string sqlCommand, Func<DbDataReader, Task> readAction, List<(string Name, object Value)> parameterList = null)
    {
        throw new Exception("ExePgSQLWithReturnAsync is only for PostgreSQL database");
    }

    public override Task<DbDataReader> ExePgSQLWithReturnReaderAsync(string sqlCommand, List<(string Name, object Value)> parameterList = null)
    {
        throw new Exception("ExePgSQLWithReturnReaderAsync is only for PostgreSQL database");
    }
}

/// <summary>
/// Mirrors QXSQLite for SQL Server, except that the reader methods throw instead of returning null,
/// and ExeSQLCommand wraps its errors, which ExecuteSQLArray relies on.
/// </summary>
public class QXSQLServer : QXDBConnection
{
    public SqlConnection DBConnection = new SqlConnection();
    public SqlTransaction DBTransaction;

    public QXSQLServer()
    {
    }

    public QXSQLServer(string connectionString)
    {
        ConnectionString = connectionString;
    }


    public override bool Close()
    {
        DBConnection.Close();

        return true;
    }

    /// <summary>
    /// Returns null only for empty text or a Closed connection; execution errors are logged and
    /// rethrown wrapped, with the original as InnerException.
    /// </summary>
    public override DbDataReader GetDataReader(string sqlCommand, List<(string Name, object Value)> parameterList = null)
    {
        if (string.IsNullOrEmpty(sqlCommand) || DBConnection.State == ConnectionState.Closed)
        {
            return null;
        }

        try
        {
            if (WriteSQLLog)
            {
                QXLog.AddLog(sqlCommand).Wait();
            }

            var dbCommand = new SqlCommand(sqlCommand, DBConnection);
            dbCommand.CommandTimeout = DBConnection.ConnectionTimeout;
            if (parameterList != null)
            {
                foreach (var tuple in parameterList)
                {
                    dbCommand.Parameters.AddWithValue(tuple.Item1, tuple.Item2);
                }
            }

            if (DBTransaction != null) dbCommand.Transaction = DBTransaction;
            return dbCommand.ExecuteReader();
        }
        catch (Exception ex)
        {
            QXLog.AddErrLog(ex.Message);
            throw new Exception(ex.Message, ex);
        }
    }

    /// <summary>
    /// Awaited version of GetDataReader with the same null and wrapping rules.
    /// </summary>
    public override async Task<DbDataReader> GetDataReaderAsync(string sqlCommand,
        List<(string Name, object Value)> parameterList = null)
    {
        if (string.IsNullOrEmpty(sqlCommand) || DBConnection.State == ConnectionState.Closed)
        {
            return null;
        }

        try
        {
            if (WriteSQLLog)
            {
                await QXLog.AddLogAsync(sqlCommand);
            }

            var dbCommand = new SqlCommand(sqlCommand, DBConnection);
            dbCommand.CommandTimeout = DBConnection.ConnectionTimeout;
            if (parameterList != null)
            {
                foreach (var tuple in parameterList)
                {
                    dbCommand.Parameters.AddWithValue(tuple.Item1, tuple.Item2);
                }
            }

            if (DBTransaction != null) dbCommand.Transaction = DBTransaction;
            return await dbCommand.ExecuteReaderAsync();
        }
        catch (Exception ex)
        {
            await QXLog.AddErrLogAsync(ex.Message);
            throw new Exception(ex.Message, ex);
        }
    }

    /// <summary>
    /// Same connection-string rules as the SQLite Open: an argument wins, both empty throws, open
    /// failures log and return false.
    /// </summary>
    public override bool Open(string connectionString = "")
    {
        bool returnValue = false;

        if (string.IsNullOrEmpty(connectionString))
        {
            if (string.IsNullOrEmpty(ConnectionString))
            {
                throw new Exception("Not exist connection string");
            }
            else
            {
                connectionString = ConnectionString;
            }
        }


        try
        {
            DBConnection.ConnectionString = connectionString;
            DBConnection.Open();
            returnValue = true;
        }
        catch (Exception ex)
        {
            QXLog.AddErrLog(ex.Message);
        }

        return returnValue;
    }

    public override async Task<bool> OpenAsync(string connectionString = "")
    {
        bool returnValue = false;

        if (string.IsNullOrEmpty(connectionString))
        {
            if (string.IsNullOrEmpty(ConnectionString))
            {
                throw new Exception("Not exist connection string");
            }
            else
            {
                connectionString = ConnectionString;
            }
        }


        try
        {
            DBConnection.ConnectionString = connectionString;
            await DBConnection.OpenAsync();
            returnValue = true;
        }
        catch (Exception ex)
        {
            QXLog.AddErrLog(ex.Message);
        }

        return returnValue;
    }


    public override DbConnection GetConnection()
    {
        return DBConnection;
    }


    public override bool IsOpen()
    {
        return DBConnection.State == ConnectionState.Open;
    }

    /// <summary>
    /// Returns the affected-row count or -100 for empty text or a Closed connection. Unlike the
    /// SQLite version, failures are rethrown wrapped in a plain Exception, so the SqlException is
    /// found in InnerException.
    /// </summary>
    public override int ExeSQLCommand(string sqlCommand, List<(string Name, object Value)> parameterList = null)
    {
        if (string.IsNullOrEmpty(sqlCommand) || DBConnection.State == ConnectionState.Closed)
        {
            return -100;
        }

        int nReturn = -100;
        try
        {
            if (WriteSQLLog)
            {
                QXLog.AddLog(sqlCommand).Wait();
            }

            var dbCommand = new SqlCommand(sqlCommand, DBConnection);
            dbCommand.CommandTimeout = DBConnection.ConnectionTimeout;
            if (parameterList != null)
            {
                foreach (var tuple in parameterList)
                {
                    dbCommand.Parameters.AddWithValue(tuple.Item1, tuple.Item2);
                }
            }

            if (DBTransaction != null) dbCommand.Transaction = DBTransaction;
            nReturn = dbCommand.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            nReturn = -100;
            if (!WriteSQLLog)
            {
                QXLog.AddLog(sqlCommand).Wait();
            }

            QXLog.AddErrLog(ex.Message);
            // The wrapping is what makes ExecuteSQLArray test ex.InnerException instead of ex.
            throw new Exception(ex.Message, ex);
        }

        return nReturn;
    }

    /// <summary>
    /// Logs the statement and error only when WriteSQLLog is set, and wraps the error the same way
    /// as ExeSQLCommand.
    /// </summary>
    public override int ExeSQLCommandEx(string sqlCommand, List<(string Name, object Value)> parameterList = null)
    {
        if (string.IsNullOrEmpty(sqlCommand) || DBConnection.State == ConnectionState.Closed)
        {
            return -100;
        }

        int nReturn = -100;
        try
        {
            if (WriteSQLLog)
            {
                QXLog.AddLog(sqlCommand).Wait();
            }

            var dbCommand = new SqlCommand(sqlCommand, DBConnection);
            dbCommand.CommandTimeout = DBConnection.ConnectionTimeout;
            if (parameterList != null)
            {
                foreach (var tuple in parameterList)
                {
                    dbCommand.Parameters.AddWithValue(tuple.Item1, tuple.Item2);
                }
            }

            if (DBTransaction != null) dbCommand.Transaction = DBTransaction;
            nReturn = dbCommand.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            nReturn = -100;
            if (WriteSQLLog)
            {
                QXLog.AddLog(sqlCommand).Wait();
                QXLog.AddErrLog(ex.Message);
            }

            throw new Exception(ex.Message, ex);
        }

        return nReturn;
    }

    /// <summary>
    /// Unlike the synchronous ExeSQLCommand here, this rethrows the original exception without
    /// wrapping.
    /// </summary>
    public override async Task<int> ExeSQLCommandAsync(string sqlCommand, List<(string Name, object Value)> parameterList = null)
    {
        int nReturn = -100; // 예외를 위한 기본 리턴 값
        if (string.IsNullOrEmpty(sqlCommand) || DBConnection.State == ConnectionState.Closed)
        {
            return nReturn;
        }

        try
        {
            if (WriteSQLLog)
            {
                await QXLog.AddLogAsync(sqlCommand);
            }

            var dbCommand = new SqlCommand(sqlCommand, DBConnection)
            {
                CommandTimeout = DBConnection.ConnectionTimeout
            };

            if (parameterList != null)
            {
                foreach (var tuple in parameterList)
                {
                    dbCommand.Parameters.AddWithValue(tuple.Item1, tuple.Item2);
                }
            }

            if (DBTransaction != null)
            {
                dbCommand.Transaction = DBTransaction;
            }

            nReturn = await dbCommand.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        {
            nReturn = -100;
            if (!WriteSQLLog)
            {
                await QXLog.AddLogAsync(sqlCommand);
            }

            await QXLog.AddErrLogAsync(ex.Message);
            throw;
        }

        return nReturn;
    }

    /// <summary>
    /// As in QXSQLite, every command built after this joins the new transaction until
    /// DelTransaction clears it.
    /// </summary>
    public override void NewTransaction()
    {
        DBTransaction = DBConnection.BeginTransaction();
    }

    public override void DelTransaction()
    {
        ArgumentNullException.ThrowIfNull(DBTransaction, nameof(DBTransaction));

        DBTransaction.Dispose();
        DBTransaction = null;
    }

    public override void CommitTransaction()
    {
        ArgumentNullException.ThrowIfNull(DBTransaction, nameof(DBTransaction));

        DBTransaction.Commit();
    }

    public override void RollbackTransaction()
    {
        ArgumentNullException.ThrowIfNull(DBTransaction, nameof(DBTransaction));

        DBTransaction.Rollback();
    }

    /// <summary>
    /// Same batch rules as the SQLite version: empty list or Closed connection gives 0, the first
    /// non-retryable error rolls back and returns -100, otherwise commit and return the summed
    /// positive counts. Only the retryable error differs.
    /// </summary>
    public override int ExecuteSQLArray(ArrayList sqlArray, out string errorText)
    {
        errorText = "";
        int nReturn = 0;
        if (sqlArray.Count == 0)
        {
            return 0;
        }

        if (DBConnection.State == ConnectionState.Closed)
        {
            return 0;
        }

        int errCount = 0;

        // Transaction 시작
        NewTransaction();
        if (WriteSQLLog)
        {
            QXLog.AddLog("Begin transaction").Wait();
        }

        // An item that is not a string fails its cast below and rolls the batch back like a
        // failed statement.
        foreach (object? item in sqlArray)
        {
            int retryCount = 0;

            do
            {
                try
                {
                    string? sqlQuery = (string?)item;
                    if (string.IsNullOrEmpty(sqlQuery))
                    {
                        break;
                    }

                    // Same cap as in QXSQLite: six runs with six one-second pauses before the
                    // statement is left.
                    if (retryCount > 5)
                    {
                        break;
                    }


                    int count = ExeSQLCommand(sqlQuery);
                    if (count > 0)
                    {
                        nReturn += count;
                    }

                    break;
                }
                catch (Exception ex)
                {
                    // ExeSQLCommand wraps the SqlException in a plain Exception. Error number 1205
                    // counts as a deadlock: the statement is retried after a one-second pause
                    // inside the same transaction, and only other errors count toward rollback.
                    if (ex.InnerException is SqlException sqlEx && sqlEx.Number == 1205)
                    {
                        //1205-Deadlock 발생
                        retryCount++;
                        // This log line is written even when WriteSQLLog is off, so every deadlock
                        // retry is recorded.
                        QXLog.AddLog("ExecuteSQLArray()-->1205 Dead lock -->" + item).Wait();
                        Thread.Sleep(1000);
                        continue;
                    }

                    ++errCount;
                    errorText = ex.Message;

                    break;
                }
            } while (true);

            if (errCount > 0)
            {
                break;
            }
        }

        if (errCount > 0)
        {
            RollbackTransaction();
            QXLog.AddLog("Rollback").Wait();
            nReturn = -100;
        }
        else
        {
            CommitTransaction();
            if (WriteSQLLog)
            {
                QXLog.AddLog("Commit").Wait();
            }
        }

        DelTransaction();

        return nReturn;
    }


    /// <summary>
    /// Returns a new command bound to the connection, timeout and any current transaction; the
    /// caller fills in and disposes it.
    /// </summary>
    public override DbCommand GetCommand()
    {
        SqlCommand command = new SqlCommand();

        command.Connection = DBConnection;
        command.CommandTimeout = DBConnection.ConnectionTimeout;
        if (DBTransaction != null) command.Transaction = DBTransaction;

        return command;
    }


    public override DbTransaction GetDbTransaction()
    {
        return DBTransaction;
    }


    /// <summary>
    /// Same scalar rules as the SQLite version: null for empty text or a Closed connection, and the
    /// original exception rethrown after logging.
    /// </summary>
    public override async Task<object> ExeScalarAsync(string sqlCommand, List<(string Name, object Value)> parameterList = null)
    {
        ArgumentNullException.ThrowIfNull(DBConnection, nameof(DBConnection));

        if (string.IsNullOrEmpty(sqlCommand) || DBConnection.State == ConnectionState.Closed)
        {
            return null;
        }

        try
        {
            if (WriteSQLLog)
            {
                await QXLog.AddLogAsync(sqlCommand);
            }

            var dbCommand = new SqlCommand(sqlCommand, DBConnection)
            {
                CommandTimeout = DBConnection.ConnectionTimeout
            };

            if (parameterList != null)
            {
                foreach (var tuple in parameterList)
                {
                    dbCommand.Parameters.AddWithValue(tuple.Item1, tuple.Item2);
                }
            }

            if (DBTransaction != null) dbCommand.Transaction = DBTransaction;
            return await dbCommand.ExecuteScalarAsync();
        }
        catch (Exception ex)
        {
            if (!WriteSQLLog)
            {
                await QXLog.AddLogAsync(sqlCommand);
            }

            await QXLog.AddErrLogAsync(ex.Message);
            throw;
        }
    }

    /// <summary>
    /// SQL Server has no form of this call; it always throws.
    /// </summary>
    public override Task<int?> ExePgSQLWithReturnAsync(string sqlCommand, Func<DbDataReader, Task> readAction, List<(string Name, object Value)> parameterList = null)
    {
        throw new Exception("ExePgSQLWithReturnAsync is only for PostgreSQL database");
    }

    public override Task<DbDataReader> ExePgSQLWithReturnReaderAsync(string sqlCommand, List<(string Name, object Value)> parameterList = null)
    {
        throw new Exception("ExePgSQLWithReturnReaderAsync is only for PostgreSQL database");
    }
}

/// <summary>
/// Holds a static path helper.
/// </summary>
public class QXTool
{
    /// <summary>
    /// Returns the folder of the assembly that contains this code, taken from its load location.
    /// </summary>
    public static string GetDllFolder()
    {
        string assemblyLocation = Assembly.GetExecutingAssembly().Location;
        return Path.GetDirectoryName(assemblyLocation);
    }
}

/// <summary>
/// Gathers host and network values and turns them into a cached machine identifier; the public
/// properties hold the parts used for the last identifier.
/// </summary>
public class QXComputerInfo
{
    public string MachineID { get; set; }
    public string CPUID { get; set; }
    public string ComputerName { get; set; }
    public string MACAddress { get; set; }
    public string NetworkGUID { get; set; }
    public string HDSerial { get; set; }


    /// <summary>
    /// CPU ID is always empty here; only the machine name is filled in.
    /// </summary>
    public void GetCPUID(out string cpuID, out string computerName)
    {
        cpuID = "";
        computerName = Environment.MachineName;
    }

    /// <summary>
    /// Takes the first interface, in the order the system lists them, that has a non-empty physical
    /// address, and returns its address and interface Id; if none has one, both stay empty.
    /// </summary>
    public void GetMacAddress(out string macAddress, out string guid)
    {
        macAddress = "";
        guid = "";

        NetworkInterface[] networks = NetworkInterface.GetAllNetworkInterfaces();
        foreach (var network in networks)
        {
            // Interfaces without a hardware address, such as loopback, give an empty string and
            // are passed over.
            string address = network.GetPhysicalAddress().ToString();
            if (!string.IsNullOrEmpty(address))
            {
                var networkProperties = network.GetIPProperties();
                macAddress = address;
                guid = network.Id;
                break;
            }
        }
    }

    /// <summary>
    /// Always yields an empty serial, so it adds nothing to the identifier.
    /// </summary>
    public void GetHDSerial(out string hdSerial)

    {
        hdSerial = "";
    }

    /// <summary>
    /// Computes the identifier once and reuses it; after the first call the parts are not read
    /// again, so changes to network or host name do not affect it.
    /// </summary>
    public string GetMachineID()
    {
        // Setting MachineID before the first call makes the method return that value without
        // gathering anything.
        if (!string.IsNullOrEmpty(MachineID))
            return MachineID;

        GetCPUID(out string cpuid, out string computerName);
        GetMacAddress(out string macAddress, out string guid);
        GetHDSerial(out string hdSerial);

        // The key is the four parts joined with no separator, and the CPU ID is not part of it;
        // with name "PC1", address "AA", Id "G" and an empty serial, the key is "PC1AAG".
        string encKey = string.Format("{0}{1}{2}{3}",
            computerName,
            macAddress,
            guid,
            hdSerial);

        CPUID = cpuid;
        ComputerName = computerName;
        MACAddress = macAddress;
        NetworkGUID = guid;
        HDSerial = hdSerial;

        // The encrypted key is cached in MachineID, so later calls return the same value.
        MachineID = Encrypt.EncryptString(encKey);

        return MachineID;
    }
}
