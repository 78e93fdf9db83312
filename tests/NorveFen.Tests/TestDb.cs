global using NorveFen;
global using NorveFen.Extensions;
global using Xunit;

// The library keeps its settings in static classes (QXVar, QXConfig), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorveFen.Tests;

/// <summary>
/// One real table for a test: on the PostgreSQL that NORVEFEN_PG names, or in a new SQLite file in
/// a temporary folder. "{id}" in the columns becomes each engine's auto-numbered key. QXVar and
/// the config's WORKINGFOLDER point at it, as a caller sets them.
/// </summary>
public sealed class TestDb : IDisposable
{
    public static readonly string PgConnectionString = Environment.GetEnvironmentVariable("NORVEFEN_PG")
        ?? "Host=127.0.0.1;Port=5432;Username=norvefen;Password=norvefen;Database=norvefen";

    public static readonly string Folder = Directory.CreateTempSubdirectory("norvefen-").FullName;

    public QXDBServer Server { get; }
    public string ConnectionString { get; }
    public string Table { get; } = "nf_" + Guid.NewGuid().ToString("N")[..12];
    public QXDB DB { get; }

    public TestDb(QXDBServer server, string columns)
    {
        Server = server;
        ConnectionString = server == QXDBServer.PostgreSQL
            ? PgConnectionString
            : "Data Source=" + Path.Combine(Folder, Table + ".db");
        QXConfig.UpdateConfigValue("WORKINGFOLDER", Folder);
        QXVar.SQLConnectionString = ConnectionString;
        QXVar.DefaultDBServer = server;

        DB = new QXDB(ConnectionString, server);
        string id = server == QXDBServer.PostgreSQL ? "serial primary key" : "integer primary key";
        DB.ExeSQLCommand($"create table {Table} ({columns.Replace("{id}", id)})");
    }

    public object? Scalar(string sql) => DB.ExeScalarAsync(sql).Result;

    public void Dispose()
    {
        DB.Dispose();
        if (Server == QXDBServer.PostgreSQL)
        {
            using QXDB db = new QXDB(ConnectionString, Server);
            db.ExeSQLCommand("drop table if exists " + Table);
        }
    }

    public static string ReadLog(string fileEnding)
    {
        string file = Path.Combine(Folder, "log", DateTime.Now.ToString("yyyyMMdd") + fileEnding);
        return File.Exists(file) ? File.ReadAllText(file) : "";
    }
}
