using Microsoft.Data.SqlClient;
using Npgsql;
using System.Collections;
using System.Data.Common;
using System.Data.SQLite;

namespace NorveFen
{
    /// <summary>
    /// Contract for DB connection functions and properties.
    /// </summary>
    public abstract class QXDBConnection
    {
        /// <summary>
        /// Opens DB connection.
        /// </summary>
        public abstract bool Open(string connectionString = "");

        /// <summary>
        /// Opens DB connection asynchronously.
        /// </summary>
        public abstract Task<bool> OpenAsync(string connectionString = "");

        /// <summary>
        /// Closes DB connection.
        /// </summary>
        public abstract bool Close();

        /// <summary>
        /// Returns the connection is open or not.
        /// </summary>
        public abstract bool IsOpen();

        /// <summary>
        /// Gets data reader.
        /// </summary>
        public abstract DbDataReader GetDataReader(string sqlCommand, List<(string Name, object Value)>? parameterList = null);

        /// <summary>
        /// Get native reader asynchronously.
        /// </summary>
        public abstract Task<DbDataReader> GetDataReaderAsync(string sqlCommand, List<(string Name, object Value)>? parameterList = null);

        /// <summary>
        /// Gets DbConnection.
        /// </summary>
        public abstract DbConnection? GetConnection();

        /// <summary>
        /// Gets DbCommand.
        /// </summary>
        public abstract DbCommand? GetCommand();

        /// <summary>
        /// Executes SQL.
        /// </summary>
        public abstract int ExeSQLCommand(string sqlCommand, List<(string Name, object Value)>? parameterList = null);

        /// <summary>
        /// Executes SQL and returns affected rows count using native DB command.
        /// </summary>
        public abstract int ExeSQLCommandEx(string sqlCommand, List<(string Name, object Value)>? parameterList = null);

        /// <summary>
        /// Executes SQL asynchronously and returns affected rows count.
        /// </summary>
        public abstract Task<int> ExeSQLCommandAsync(string sqlCommand, List<(string Name, object Value)>? parameterList = null);

        /// <summary>
        /// Executes SQL asynchronously and returns a single value.
        /// </summary>
        public abstract Task<object?> ExeScalarAsync(string sqlCommand, List<(string Name, object Value)>? parameterList = null);

        /// <summary>
        /// Executes PostgreSQL query and reads result with DbDataReader asynchronously.
        /// </summary>
        public abstract Task<int?> ExePgSQLWithReturnAsync(string sqlCommand, Func<DbDataReader, Task> readAction, List<(string Name, object Value)>? parameterList = null);

        /// <summary>
        /// Executes PostgreSQL query and returns native DbDataReader asynchronously.
        /// </summary>
        public abstract Task<DbDataReader?> ExePgSQLWithReturnReaderAsync(string sqlCommand, List<(string Name, object Value)>? parameterList = null);

        /// <summary>
        /// Executes SQL array.
        /// </summary>
        public abstract int ExecuteSQLArray(ArrayList sqlArray, out string errorText);

        /// <summary>
        ///  Creates db transaction.
        /// </summary>
        public abstract void NewTransaction();

        /// <summary>
        /// Deletes db transaction.
        /// </summary>
        public abstract void DelTransaction();

        /// <summary>
        /// Commits transaction.
        /// </summary>
        public abstract void CommitTransaction();

        /// <summary>
        /// Returns Db transaction.
        /// </summary>
        public abstract DbTransaction? GetDbTransaction();

        /// <summary>
        /// Gets and sets connection string.
        /// </summary>
        public string ConnectionString { get; set; }
        /// <summary>
        /// Gets database server type.
        /// </summary>
        public QXDBServer DBServer { get; set; }

        /// <summary>
        /// Wheteher write sql log or not, if true write sql log.
        /// </summary>
        public bool WriteSQLLog = true;

        /// <summary>
        /// Starts new transaction.
        /// </summary>
        public bool BeginTransaction()
        {
            // Errors from NewTransaction are logged and reported as false, not thrown.
            try
            {
                NewTransaction();
            }
            catch (Exception ex)
            {
                QXLog.AddErrLog(ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Rolls back transaction.
        /// </summary>
        /// <returns></returns>
        public bool Rollback()
        {
            try
            {
                // Rolls back first; DelTransaction follows only when the rollback succeeded.
                RollbackTransaction();
            }
            catch (Exception ex)
            {
                // A failed rollback returns false without calling DelTransaction.
                QXLog.AddErrLog(ex.Message);
                return false;
            }

            // Outside the try, so an error from DelTransaction is thrown to the caller rather than
            // turned into false.
            DelTransaction();

            return true;
        }

        /// <summary>
        /// Commits transaction.
        /// </summary>
        /// <returns></returns>
        public bool Commit()
        {
            try
            {
                // Same order as Rollback: commit, then DelTransaction only when the commit
                // succeeded.
                CommitTransaction();
            }
            catch (Exception ex)
            {
                // A failed commit returns false and skips DelTransaction, leaving the transaction
                // for Rollback.
                QXLog.AddErrLog(ex.Message);
                return false;
            }

            // As in Rollback, an error from DelTransaction is thrown to the caller.
            DelTransaction();

            return true;
        }

        /// <summary>
        /// Rolls back transaction.
        /// </summary>
        public abstract void RollbackTransaction();
    }
}
