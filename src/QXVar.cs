/*
 * Holds process-wide database settings as static properties, with SQL Server as the default server
 * kind until changed.
 */
using Microsoft.Data.SqlClient;

namespace NorveFen;


public static class QXVar
{
    public static string SQLConnectionString { get; set; }
    public static string SQLDBName { get; set; }
    public static string SQLServerName { get; set; }
    public static string SQLUserID { get; set; }
    public static string SQLPassword { get; set; }

    public static QXDBServer DefaultDBServer { get; set; } = QXDBServer.SQLServer;
}
