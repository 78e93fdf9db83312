// Writes the JSON array given as the first argument into the people table, then prints the whole
// table as JSON. appconfig.json, beside the program, names the engine and the connection string.
using System.Text.Json.Nodes;
using NorveFen;
using NorveFen.Extensions;

Environment.CurrentDirectory = AppContext.BaseDirectory;
QXConfig.LoadConfig("appconfig.json");
QXVar.DefaultDBServer = QXDBServerConvert.GetDBServer(QXConfig.GetConfigValue("dbserver"));
QXVar.SQLConnectionString = QXConfig.GetConfigValue("connectionstring");

if (QXVar.DefaultDBServer == QXDBServer.SQLite)
{
    var dbFile = new QXSQLiteDBFile();
    dbFile.Create(QXVar.SQLConnectionString);
    dbFile.VerifyDatabase("people.sql");
}
else
{
    var verify = new QXDBVerify { ScriptFileName = "people.sql" };
    verify.Connect(QXVar.SQLConnectionString, QXVar.DefaultDBServer);
    verify.VerifyDatabase();
}

if (args.Length > 0)
{
    using var db = new QXDB();
    var toTable = new QXJsonToTable("people", db);
    toTable.Map("name");
    toTable.Map("age");
    await toTable.ExecInsertAsync(JsonNode.Parse(args[0])!.AsArray());
}

Console.WriteLine(QXSQLToJson.GetJsonArray("select * from people")?.ToJsonString());
