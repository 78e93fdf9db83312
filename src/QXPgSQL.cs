/*
 * Wraps one Npgsql connection and an optional transaction behind the QXDBConnection members,
 * running SQL text with optional named parameters as readers, scalars or row counts in sync and
 * async forms. Each command method builds a new NpgsqlCommand on the shared DBConnection, copies
 * the connection's timeout, adds each (name, value) pair and enlists the current DBTransaction if
 * one is set, so Open or OpenAsync has to run first. Statements are logged when WriteSQLLog is on.
 * Failures are logged and rethrown wrapped in a plain Exception that keeps the original as
 * InnerException. ExecuteSQLArray uses the transaction members to run a batch all-or-nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;

namespace NorveFen;

/// <summary>
/// A PostgreSQL implementation of QXDBConnection; one instance owns one NpgsqlConnection and at
/// most one current transaction, both shared by every command method.
/// </summary>
public class QXPgSQl : QXDBConnection
{
    /// <summary>
    /// Created unopened and without a connection string; Open or OpenAsync assigns the string and
    /// opens it. It is public, so callers can also use the Npgsql connection directly.
    /// </summary>
    public NpgsqlConnection DBConnection = new();
    /// <summary>
    /// Set by NewTransaction and cleared by DelTransaction; while it is non-null, every command
    /// built here joins it.
    /// </summary>
    public NpgsqlTransaction? DBTransaction;

    public QXPgSQl() { }
    public QXPgSQl(string connectionString)
    {
        // Only stores the string in the base ConnectionString property; nothing connects until
        // Open or OpenAsync is called with an empty argument.
        ConnectionString = connectionString;
    }
    public override bool Close()
    {
        DBConnection.Close();
        // Always returns true; an exception from Close reaches the caller, and DBTransaction is
        // left as it is.
        return true;
    }

    public override DbDataReader? GetDataReader(string sqlCommand, List<(string, object)>? parameterList = null)
    {
        // Only the Closed state short-circuits; an empty command text also gives null, so callers
        // must check the result for null before reading.
        if (string.IsNullOrEmpty(sqlCommand) || DBConnection.State == System.Data.ConnectionState.Closed)
            return null;

        try
        {
            if (WriteSQLLog)
                QXLog.AddLog(sqlCommand).Wait();

            // CommandTimeout reuses the connection's open timeout in seconds, the Timeout value of
            // the connection string, so a query gets as long to run as a connect gets to succeed.
            NpgsqlCommand cmd = new(sqlCommand, DBConnection) { CommandTimeout = DBConnection.ConnectionTimeout };
            if (parameterList != null)
            {
                foreach (var parameter in parameterList)
                {
                    // AddWithValue infers the PostgreSQL type from the value's runtime type; names
                    // go in as given and must match the placeholders in the SQL text.
                    cmd.Parameters.AddWithValue(parameter.Item1, parameter.Item2);
                }
            }
            if (DBTransaction != null)
                cmd.Transaction = DBTransaction;

            // The open reader belongs to the caller, who must dispose it before running another
            // command on this connection, since an Npgsql connection serves one command at a time.
            return cmd.ExecuteReader(CommandBehavior.Default);
        }
        catch (Exception ex)
        {
            QXLog.AddErrLog(ex.Message);
            // The original exception is kept as InnerException, so callers that need the Npgsql
            // error details, such as ExecuteSQLArray, look there.
            throw new System.Exception(ex.Message, ex);
        }
    }

    public override async Task<DbDataReader?> GetDataReaderAsync(string sqlCommand, List<(string, object)>? parameterList = null)
    {
        if (string.IsNullOrEmpty(sqlCommand) || DBConnection.State == System.Data.ConnectionState.Closed)
            return null;

        try
        {
            if (WriteSQLLog)
                await QXLog.AddLogAsync(sqlCommand);

            NpgsqlCommand cmd = new(sqlCommand, DBConnection) { CommandTimeout = DBConnection.ConnectionTimeout };

            if (parameterList != null)
            {
                foreach (var parameter in parameterList)
                {
                    cmd.Parameters.AddWithValue(parameter.Item1, parameter.Item2);
                }
            }
            if (DBTransaction != null)
                cmd.Transaction = DBTransaction;

            return await cmd.ExecuteReaderAsync();
        }
        catch (Exception ex)
        {
            await QXLog.AddErrLogAsync(ex.Message);
            throw new System.Exception(ex.Message, ex);
        }
    }

    public override bool Open(string connectionString = "")
    {
        // An empty argument falls back to the ConnectionString property, and a missing fallback
        // throws instead of returning false; a non-empty argument is used for this connection
        // without being stored in ConnectionString.
        if (string.IsNullOrEmpty(connectionString))
        {
            if (string.IsNullOrEmpty(ConnectionString))
                throw new System.Exception("Not exist connection string");

            connectionString = ConnectionString;
        }

        bool ret = false;

        try
        {
            DBConnection.ConnectionString = connectionString;
            DBConnection.Open();
            ret = true;
        }
        catch (Exception ex)
        {
            // A failed open is logged and reported only through the false result; the exception is
            // not rethrown.
            QXLog.AddErrLog(ex.Message);
        }

        return ret;
    }
    public override async Task<bool> OpenAsync(string connectionString = "")
    {
        // Same fallback and false-on-failure rules as Open.
        if (string.IsNullOrEmpty(connectionString))
        {
            if (string.IsNullOrEmpty(ConnectionString))
                throw new System.Exception("Not exist connection string");

            connectionString = ConnectionString;
        }

        bool returnValue = false;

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
        // Compares with Open exactly, so a closed or broken connection gives false.
        return DBConnection.State == System.Data.ConnectionState.Open;
    }

    public override int ExeSQLCommand(string sqlCommand, List<(string, object)>? parameterList = null)
    {
        if (string.IsNullOrEmpty(sqlCommand) || DBConnection.State == System.Data.ConnectionState.Closed)
            return -100;

        int nReturn = -100;
        try
        {
            if (WriteSQLLog)
                QXLog.AddLog(sqlCommand).Wait();

            NpgsqlCommand cmd = new(sqlCommand, DBConnection) { CommandTimeout = DBConnection.ConnectionTimeout };

            if (parameterList != null)
            {
                foreach (var parameter in parameterList)
                {
                    cmd.Parameters.AddWithValue(parameter.Item1, parameter.Item2);
                }
            }
            if (DBTransaction != null)
                cmd.Transaction = DBTransaction;

            // ExecuteNonQuery gives the rows affected by INSERT, UPDATE or DELETE and -1 for
            // statements without a row count, so a negative result alone is not an error.
            nReturn = cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            nReturn = -100;
            // With WriteSQLLog on, the statement was logged before it ran; with it off, the
            // statement is logged only here, so the log holds the failing SQL next to the error
            // either way.
            if (!WriteSQLLog)
                QXLog.AddLog(sqlCommand).Wait();

            QXLog.AddErrLog(ex.Message);
            throw new System.Exception(ex.Message, ex);
        }

        return nReturn;
    }
    /// <summary>
    /// Runs like ExeSQLCommand and differs only on failure: the statement and the error are logged
    /// only when WriteSQLLog is on, so with logging off only the rethrown exception reports the
    /// failure.
    /// </summary>
    public override int ExeSQLCommandEx(string sqlCommand, List<(string, object)>? parameterList = null)
    {
        if (string.IsNullOrEmpty(sqlCommand) || DBConnection.State == System.Data.ConnectionState.Closed)
            return -100;

        int nReturn = -100;
        try
        {
            if (WriteSQLLog)
                QXLog.AddLog(sqlCommand).Wait();

            NpgsqlCommand cmd = new(sqlCommand, DBConnection) { CommandTimeout = DBConnection.ConnectionTimeout };

            if (parameterList != null)
            {
                foreach (var parameter in parameterList)
                {
                    cmd.Parameters.AddWithValue(parameter.Item1, parameter.Item2);
                }
            }
            if (DBTransaction != null)
                cmd.Transaction = DBTransaction;

            nReturn = cmd.ExecuteNonQuery();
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
    public override async Task<int> ExeSQLCommandAsync(string sqlCommand, List<(string, object)>? parameterList = null)
    {
        int nReturn = -100;
        // -100 is returned before anything runs when the command is empty or the connection is
        // closed.
        if (string.IsNullOrEmpty(sqlCommand) || DBConnection.State == System.Data.ConnectionState.Closed)
            return nReturn;

        try
        {
            if (WriteSQLLog)
                await QXLog.AddLogAsync(sqlCommand);

            NpgsqlCommand cmd = new(sqlCommand, DBConnection) { CommandTimeout = DBConnection.ConnectionTimeout };

            if (parameterList != null)
            {
                foreach (var parameter in parameterList)
                {
                    cmd.Parameters.AddWithValue(parameter.Item1, parameter.Item2);
                }
            }
            if (DBTransaction != null)
                cmd.Transaction = DBTransaction;

            nReturn = await cmd.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        {
            nReturn = -100;
            // Same logging rule as ExeSQLCommand, with both log writes awaited.
            if (!WriteSQLLog)
                await QXLog.AddLogAsync(sqlCommand);

            await QXLog.AddErrLogAsync(ex.Message);
            throw new System.Exception(ex.Message, ex);
        }

        return nReturn;
    }
    public override void NewTransaction()
    {
        // Replaces any current DBTransaction without ending it; callers pair it with
        // CommitTransaction or RollbackTransaction and then DelTransaction, as ExecuteSQLArray
        // does.
        DBTransaction = DBConnection.BeginTransaction();
    }
    public override void DelTransaction()
    {
        // Throws ArgumentNullException when there is no transaction; setting the field to null
        // afterwards stops later commands from enlisting in the ended transaction.
        ArgumentNullException.ThrowIfNull(DBTransaction, nameof(DBTransaction));
        DBTransaction.Dispose();
        DBTransaction = null;
    }
    public override void CommitTransaction()
    {
        ArgumentNullException.ThrowIfNull(DBTransaction, nameof(DBTransaction));
        // Commit leaves DBTransaction set, so DelTransaction is the step that detaches it from
        // later commands.
        DBTransaction.Commit();
    }
    public override void RollbackTransaction()
    {
        ArgumentNullException.ThrowIfNull(DBTransaction, nameof(DBTransaction));
        // Same precondition as CommitTransaction: a transaction from NewTransaction must exist.
        DBTransaction.Rollback();
    }
    /// <summary>
    /// Runs a list of SQL strings inside one transaction and returns the sum of their positive row
    /// counts. On the first failing statement it rolls everything back, sets errorText and returns
    /// -100. For counts 3, -1 and 2 the result is 5, since -1 is not added. An empty list or a
    /// closed connection returns 0 without starting a transaction, which is the same value as a
    /// successful batch that changed no rows.
    /// </summary>
    public override int ExecuteSQLArray(System.Collections.ArrayList sqlArray, out string errorText)
    {
        errorText = "";
        int nReturn = 0;
        if (sqlArray.Count == 0)
            return 0;

        if (DBConnection.State == ConnectionState.Closed)
            return 0;

        int nErrorCount = 0;

        // Starting the transaction makes every ExeSQLCommand call below enlist in it through
        // DBTransaction.
        NewTransaction();

        if (WriteSQLLog)
            QXLog.AddLog("Begin transaction").Wait();

        // An item that is not a string fails its cast below and rolls the batch back like a
        // failed statement.
        foreach (object? item in sqlArray)
        {
            int deadLockCount = 0;
            while (true)
            {
                try
                {
                    string? sqlQuery = (string?)item;
                    // A null or empty item is skipped and does not count as an error.
                    if (string.IsNullOrEmpty(sqlQuery))
                        break;

                    // The check runs before each try, so a statement is attempted at most six
                    // times: after the sixth deadlock the count is 6 and the loop stops.
                    if (deadLockCount > 5)
                        break;

                    int count = ExeSQLCommand(sqlQuery);
                    if (count > 0)
                        nReturn += count;

                    break;
                }
                catch (Exception e)
                {
                    // ExeSQLCommand wraps the Npgsql error in a plain Exception, so its
                    // InnerException is checked as well as the exception itself.
                    var ex = e as NpgsqlException ?? e.InnerException as NpgsqlException;
                    // Error code 1205 retries the same statement after a one-second pause instead
                    // of failing the batch.
                    if (ex?.ErrorCode == 1205) //Dead Lock
                    {
                        deadLockCount++;

                        QXLog.AddLog("ExecuteSQLArray()-->1205 Dead lock -->" + item).Wait();
                        Thread.Sleep(1000);
                        continue;
                    }

                    nErrorCount++;
                    // The Npgsql message is preferred over the wrapper's; when ExeSQLCommand did
                    // the wrapping, the two carry the same text.
                    errorText = (ex ?? e).Message;
                    break;
                }
            }

            // The first error ends the batch, so later statements do not run.
            if (nErrorCount > 0)
                break;
        }

        if (nErrorCount > 0)
        {
            // Rollback is logged whatever WriteSQLLog says, while Commit is logged only with
            // WriteSQLLog on.
            RollbackTransaction();
            QXLog.AddLog("Rollback").Wait();
            nReturn = -100;
        }
        else
        {
            CommitTransaction();

            if (WriteSQLLog)
                QXLog.AddLog("Commit").Wait();
        }

        // Runs on both paths, so the instance is left without a transaction and later commands run
        // on their own.
        DelTransaction();

        return nReturn;
    }
    public override System.Data.Common.DbCommand GetCommand()
    {
        // The command is bound to the transaction that is current when it is created; the caller
        // sets CommandText and owns disposal.
        NpgsqlCommand command = new NpgsqlCommand() { Connection = DBConnection, CommandTimeout = DBConnection.ConnectionTimeout };
        if (DBTransaction != null)
            command.Transaction = DBTransaction;

        return command;
    }
    public override DbTransaction? GetDbTransaction()
    {
        return DBTransaction;
    }
    public override async Task<object?> ExeScalarAsync(string sqlCommand, List<(string, object)>? parameterList = null)
    {
        // DBConnection is a public field that can be set to null, so it is checked before its
        // State is read.
        ArgumentNullException.ThrowIfNull(DBConnection, nameof(DBConnection));
        if (string.IsNullOrEmpty(sqlCommand) || DBConnection.State == System.Data.ConnectionState.Closed)
            return null;

        try
        {
            if (WriteSQLLog)
                await QXLog.AddLogAsync(sqlCommand);

            NpgsqlCommand cmd = new(sqlCommand, DBConnection) { CommandTimeout = DBConnection.ConnectionTimeout };
            if (parameterList != null)
            {
                foreach (var parameter in parameterList)
                {
                    cmd.Parameters.AddWithValue(parameter.Item1, parameter.Item2);
                }
            }
            if (DBTransaction != null)
                cmd.Transaction = DBTransaction;

            // Gives the first column of the first row. It returns null when the query returns no
            // rows and DBNull for an SQL NULL value.
            return await cmd.ExecuteScalarAsync();
        }
        catch (Exception ex)
        {
            if (!WriteSQLLog)
                await QXLog.AddLogAsync(sqlCommand);

            await QXLog.AddErrLogAsync(ex.Message);
            throw new Exception(ex.Message, ex);
        }

    }
    /// <summary>
    /// Runs a query, hands the open reader to readAction and returns 1 once the reader is done;
    /// -100 means an empty command or a closed connection, and failures throw.
    /// </summary>
    public override async Task<int?> ExePgSQLWithReturnAsync(string sqlCommand, Func<System.Data.Common.DbDataReader, Task> readAction, List<(string, object)>? parameterList = null)
    {
        int nReturn = -100;
        if (string.IsNullOrEmpty(sqlCommand) || DBConnection.State == System.Data.ConnectionState.Closed)
            return nReturn;

        try
        {
            if (WriteSQLLog)
                await QXLog.AddLogAsync(sqlCommand);

            NpgsqlCommand cmd = new(sqlCommand, DBConnection) { CommandTimeout = DBConnection.ConnectionTimeout };

            if (parameterList != null)
            {
                foreach (var parameter in parameterList)
                {
                    cmd.Parameters.AddWithValue(parameter.Item1, parameter.Item2);
                }
            }
            if (DBTransaction != null)
                cmd.Transaction = DBTransaction;


            // The using closes the reader also when readAction throws.
            using var rd = await cmd.ExecuteReaderAsync();
            if (rd != null)
            {
                // readAction runs only when there are rows; the reader is closed on both paths.
                if (rd.HasRows)
                {
                    // The reader is passed before its first row, so readAction must call ReadAsync
                    // itself to step through the rows.
                    await readAction(rd);
                }

                rd.Close();
            }

            return 1;
        }
        catch (Exception ex)
        {
            nReturn = -100;
            if (!WriteSQLLog)
                await QXLog.AddLogAsync(sqlCommand);

            await QXLog.AddErrLogAsync(ex.Message);
            throw new Exception(ex.Message, ex);
        }
    }
    /// <summary>
    /// Same as GetDataReaderAsync, except that a failure also logs the statement when WriteSQLLog
    /// is off; the caller must dispose the returned reader.
    /// </summary>
    public override async Task<DbDataReader?> ExePgSQLWithReturnReaderAsync(string sqlCommand, List<(string, object)>? parameterList = null)
    {
        if (string.IsNullOrEmpty(sqlCommand) || DBConnection.State == System.Data.ConnectionState.Closed)
            return null;

        try
        {
            if (WriteSQLLog)
                await QXLog.AddLogAsync(sqlCommand);

            NpgsqlCommand cmd = new(sqlCommand, DBConnection) { CommandTimeout = DBConnection.ConnectionTimeout };

            if (parameterList != null)
            {
                foreach (var parameter in parameterList)
                {
                    cmd.Parameters.AddWithValue(parameter.Item1, parameter.Item2);
                }
            }
            if (DBTransaction != null)
                cmd.Transaction = DBTransaction;


            return await cmd.ExecuteReaderAsync();
        }
        catch (Exception ex)
        {
            if (!WriteSQLLog)
                await QXLog.AddLogAsync(sqlCommand);

            await QXLog.AddErrLogAsync(ex.Message);
            throw new Exception(ex.Message, ex);
        }


    }
}
