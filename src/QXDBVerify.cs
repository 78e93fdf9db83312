using System.Text.RegularExpressions;

namespace NorveFen;

/// <summary>
/// Brings a database up to a script: each CREATE TABLE of the script whose table the database
/// lacks is run, and tables already there are left as they are. A missing script file throws.
/// </summary>
public class QXDBVerify
{
    private static readonly Regex CreateTable = new(@"^\s*create\s+table\s+(?:if\s+not\s+exists\s+)?([^\s(]+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);

    public string ScriptFileName { get; set; } = "";
    private string ConnectionString = "";
    private QXDBServer DBServer;

    public void Connect(string connectionString, QXDBServer dbServer)
    {
        ConnectionString = connectionString;
        DBServer = dbServer;
    }

    public void VerifyDatabase()
    {
        string script = File.ReadAllText(ScriptFileName);

        using QXDB qxdb = new QXDB(ConnectionString, DBServer);

        foreach (string statement in script.Split(';'))
        {
            Match match = CreateTable.Match(statement);
            if (!match.Success)
            {
                continue;
            }

            string tableName = match.Groups[1].Value;
            tableName = tableName.Substring(tableName.LastIndexOf('.') + 1).Trim('"', '[', ']', '`');

            if (qxdb.GetTableSchema(tableName).Count == 0)
            {
                qxdb.ExeSQLCommand(statement);
            }
        }
    }
}
