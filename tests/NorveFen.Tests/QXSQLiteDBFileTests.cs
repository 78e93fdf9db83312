/*
 * Checks that QXSQLiteDBFile creates a SQLite database file, applies a script's table definitions
 * to it, and reports success or failure. The test then reopens the file through QXDB to inspect
 * the journal mode and each table's columns, and repeats the steps to show what a second run and a
 * forced rebuild do.
 */
namespace NorveFen.Tests;

public class QXSQLiteDBFileTests
{
    [Fact]
    public void CreatesTheFileAndBringsItUpToTheScript()
    {
        string file = Path.Combine(TestDb.Folder, Guid.NewGuid().ToString("N") + ".db");
        string script = Path.Combine(TestDb.Folder, Guid.NewGuid().ToString("N") + ".sql");
        // The script mixes a comment line, a plain create, a quoted IF NOT EXISTS create and an
        // insert; the zero row count checked below shows the insert does not run.
        File.WriteAllText(script, """
            -- the example's tables
            create table people (id integer primary key, name varchar(40));
            CREATE TABLE IF NOT EXISTS "pets" (id integer, owner integer);
            insert into people (name) values ('not run');
            """);

        var dbFile = new QXSQLiteDBFile();
        dbFile.Create(file);
        Assert.True(dbFile.VerifyDatabase(script));

        using (var db = new QXDB(dbFile.ConnectionString!, QXDBServer.SQLite))
        {
            // A default Create turns on write-ahead logging.
            Assert.Equal("wal", db.ExeScalarAsync("PRAGMA journal_mode").Result);
            Assert.Equal(2, db.GetTableSchema("people").Count);
            Assert.Equal(2, db.GetTableSchema("pets").Count);
            Assert.Equal(0L, db.ExeScalarAsync("select count(*) from people").Result);
            // Adding a third column lets the second verify show, through the count of 3 below,
            // that an existing table is not rebuilt.
            db.ExeSQLCommand("alter table people add column age int");
        }

        // Tables already there are left as they are; a missing script gives false.
        Assert.True(dbFile.VerifyDatabase(script));
        Assert.False(dbFile.VerifyDatabase(script + ".missing"));
        using (var db = new QXDB(dbFile.ConnectionString!, QXDBServer.SQLite))
        {
            Assert.Equal(3, db.GetTableSchema("people").Count);
        }

        // With force the file is built again with WAL off, so the journal mode reads "delete" and
        // people, never recreated, reports no columns.
        dbFile.Create(file, force: true, enableWAL: false);
        using (var db = new QXDB(dbFile.ConnectionString!, QXDBServer.SQLite))
        {
            Assert.Equal("delete", db.ExeScalarAsync("PRAGMA journal_mode").Result);
            Assert.Equal(0, db.GetTableSchema("people").Count);
        }
    }
}
