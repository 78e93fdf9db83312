/*
 * Runs QXDB against PostgreSQL and SQLite: parameterised commands and readers in sync and async
 * forms, SQL logging by the sqllog setting, transactions and batches, script files, and the
 * PostgreSQL-only calls. Parameters are passed as (name, value) tuples. Some tests change the
 * shared static settings in QXConfig and reset them in finally, so the order of steps inside a
 * test matters. Each table comes from the test helper and is disposed with it through using.
 */
using System.Collections;
using Npgsql;

namespace NorveFen.Tests;

public class QXDBTests
{
    [Theory]
    [InlineData(QXDBServer.PostgreSQL)]
    [InlineData(QXDBServer.SQLite)]
    public async Task RunsSQLWithParameters(QXDBServer server)
    {
        using var t = new TestDb(server, "id int, name varchar(20)");
        string insert = $"insert into {t.Table} values (@id, @name)";

        // All three insert paths return the number of affected rows, 1 for each single-row insert.
        Assert.Equal(1, t.DB.ExeSQLCommand(insert, [("@id", 1), ("@name", "a")]));
        Assert.Equal(1, t.DB.ExeSQLCommandEx(insert, [("@id", 2), ("@name", "b")]));
        Assert.Equal(1, await t.DB.ExeSQLCommandAsync(insert, [("@id", 3), ("@name", "c")]));
        // Three rows have id > 0; Convert.ToInt64 is needed because the engines return the count
        // as different integer types.
        Assert.Equal(3L, Convert.ToInt64(await t.DB.ExeScalarAsync($"select count(*) from {t.Table} where id > @id", [("@id", 0)])));

        using (var dbr = t.DB.GetDataReader($"select name from {t.Table} where id = @id", [("@id", 2)])!)
        {
            Assert.True(dbr.Read());
            Assert.Equal("b", dbr.GetString(0));
        }
        using (var dbr = (await t.DB.GetDataReaderAsync($"select name from {t.Table} where id = @id", [("@id", 3)]))!)
        {
            Assert.True(await dbr.ReadAsync());
            Assert.Equal("c", dbr.GetString(0));
        }

        // new QXDB() takes the connection string and engine from QXVar.
        using (var fromVar = new QXDB())
        {
            Assert.Equal(server, fromVar.DBServer);
            Assert.Equal("a", await fromVar.ExeScalarAsync($"select name from {t.Table} where id = 1"));
        }

        // After Dispose the connection is closed, and ExeSQLCommand returns 0 instead of throwing.
        t.DB.Dispose();
        Assert.False(t.DB.DBConnection!.IsOpen());
        Assert.Equal(0, t.DB.ExeSQLCommand(insert, [("@id", 4), ("@name", "d")]));
    }

    [Fact]
    public void WritesSQLToTheLogOnlyWhenSqllogIsYes()
    {
        using var t = new TestDb(QXDBServer.SQLite, "id int");
        try
        {
            // sqllog is yes only around the first insert; the finally sets it back to empty so
            // other tests do not log their SQL.
            QXConfig.UpdateConfigValue("sqllog", "yes");
            using (var logged = new QXDB(t.ConnectionString, t.Server))
            {
                logged.ExeSQLCommand($"insert into {t.Table} values (7001)");
            }
            QXConfig.UpdateConfigValue("sqllog", "no");
            using (var silent = new QXDB(t.ConnectionString, t.Server))
            {
                silent.ExeSQLCommand($"insert into {t.Table} values (7002)");
            }
        }
        finally
        {
            QXConfig.UpdateConfigValue("sqllog", "");
        }

        string log = TestDb.ReadLog(".log");
        // Only the 7001 insert reaches the log, because 7002 ran while sqllog was no.
        Assert.Contains($"insert into {t.Table} values (7001)", log);
        Assert.DoesNotContain("7002", log);
    }

    [Theory]
    [InlineData(QXDBServer.PostgreSQL)]
    [InlineData(QXDBServer.SQLite)]
    public void TransactionsCommitRollBackAndRunBatches(QXDBServer server)
    {
        using var t = new TestDb(server, "id int primary key");

        Assert.True(t.DB.BeginTransaction());
        t.DB.ExeSQLCommand($"insert into {t.Table} values (1)");
        // Rollback discards id 1, while the commit below keeps id 2.
        Assert.True(t.DB.Rollback());

        Assert.True(t.DB.BeginTransaction());
        t.DB.ExeSQLCommand($"insert into {t.Table} values (2)");
        Assert.True(t.DB.Commit());

        var batch = new ArrayList { $"insert into {t.Table} values (3), (4)", "", $"insert into {t.Table} values (5)" };
        // The empty middle item does not fail the batch, and the error text stays empty.
        Assert.Equal(3, t.DB.ExecuteSQLArray(batch, out string errorText));
        Assert.Equal("", errorText);

        // A failing statement rolls back the whole batch.
        var failing = new ArrayList { $"insert into {t.Table} values (6)", $"insert into {t.Table} values (2)", $"insert into {t.Table} values (7)" };
        // Inserting 2 again breaks the primary key, so the batch returns -100 and the insert of 6
        // before it is undone too.
        Assert.Equal(-100, t.DB.ExecuteSQLArray(failing, out errorText));
        Assert.NotEqual("", errorText);
        // So does an item that is not a string, and the transaction is closed after it.
        Assert.Equal(-100, t.DB.ExecuteSQLArray(new ArrayList { $"insert into {t.Table} values (8)", 9 }, out errorText));
        Assert.NotEqual("", errorText);
        // After the failed batch no transaction is left on the connection.
        Assert.Null(t.DB.DBConnection!.GetDbTransaction());

        // Rows 2, 3, 4 and 5 remain: count 4 and sum 2+3+4+5 = 14, which shows that 6, 7 and 8
        // were all rolled back.
        Assert.Equal(4L, Convert.ToInt64(t.Scalar($"select count(*) from {t.Table}")));
        Assert.Equal(14L, Convert.ToInt64(t.Scalar($"select sum(id) from {t.Table}")));
    }

    [Fact]
    public async Task RunsScriptsFromTheWorkingFolder()
    {
        using var t = new TestDb(QXDBServer.SQLite, "id integer primary key, name varchar(20)");
        // Scripts given by bare file name are looked up in this scripts folder under the working
        // folder, while withParameter is a full path.
        string scripts = Directory.CreateDirectory(Path.Combine(TestDb.Folder, "scripts")).FullName;
        File.WriteAllText(Path.Combine(scripts, "add_name.sql"), "insert into #TABLE# (name) values ('#NAME#')");
        string withParameter = Path.Combine(TestDb.Folder, t.Table + ".sql");
        File.WriteAllText(withParameter, $"insert into {t.Table} (name) values (@name)");
        File.WriteAllText(Path.Combine(scripts, t.Table + "_count.sql"), $"select count(*) from {t.Table} where name <> @name");

        // The #TABLE# and #NAME# tokens are replaced in the text before the script runs, unlike
        // @name in the other scripts, which goes as a parameter.
        Assert.Equal(1, await t.DB.RunScriptAsync("add_name.sql", new SortedList<string, string> { { "#TABLE#", t.Table }, { "#NAME#", "ann" } }));
        Assert.Equal(1, await t.DB.RunScriptExAsync(withParameter, [("@name", "bob")]));
        // Only bob's row has a name other than ann, so the count is 1.
        Assert.Equal(1L, Convert.ToInt64(await t.DB.RunScalarScriptExAsync(t.Table + "_count.sql", [("@name", "ann")])));
        // With "integer primary key" SQLite numbers the rows 1 and 2 in insert order, so bob is id
        // 2.
        Assert.Equal("bob", t.Scalar($"select name from {t.Table} where id = 2"));

        // Missing scripts give -1 or null instead of throwing, and the error log names the full
        // path under the scripts folder.
        Assert.Equal(-1, await t.DB.RunScriptAsync("missing_" + t.Table + ".sql"));
        Assert.Equal(-1, await t.DB.RunScriptExAsync("missing.sql"));
        Assert.Null(await t.DB.RunScalarScriptExAsync("missing.sql"));
        Assert.Contains($"File not found [{scripts}/missing_{t.Table}.sql]", TestDb.ReadLog("_err.log"));
    }

    [Fact]
    public async Task PostgreSQLCallsReadResultsAndNativeCommandsJoinTheTransaction()
    {
        using var t = new TestDb(QXDBServer.PostgreSQL, "id int, name varchar(20)");
        t.DB.ExeSQLCommand($"insert into {t.Table} values (1, 'a'), (2, 'b')");

        var names = new List<string>();
        // The call returns 1 and hands the open reader to the callback, which reads the names in
        // id order.
        Assert.Equal(1, await t.DB.ExePgSQLWithReturnAsync($"select name from {t.Table} order by id", async dbr =>
        {
            while (await dbr.ReadAsync())
            {
                names.Add(dbr.GetString(0));
            }
        }));
        Assert.Equal(["a", "b"], names);

        // No rows, or a read that throws: the reader is still closed, so the connection runs the
        // next command.
        Assert.Equal(1, await t.DB.ExePgSQLWithReturnAsync($"select name from {t.Table} where id = 0", _ => Task.CompletedTask));
        await Assert.ThrowsAsync<Exception>(() => t.DB.ExePgSQLWithReturnAsync($"select name from {t.Table}", _ => throw new InvalidOperationException()));
        // The returning clause gives the inserted id, 3, back through the reader.
        using (var dbr = (await t.DB.ExePgSQLWithReturnReaderAsync($"insert into {t.Table} values (@id, 'c') returning id", [("@id", 3)]))!)
        {
            Assert.True(await dbr.ReadAsync());
            Assert.Equal(3, dbr.GetInt32(0));
        }

        Assert.True(t.DB.BeginTransaction());
        // The native NpgsqlCommand is bound to the open transaction, so its delete of 3 rows is
        // undone by Rollback and the count stays 3.
        NpgsqlCommand command = t.DB.GetNativeCommand<NpgsqlCommand>()!;
        Assert.Same(t.DB.DBConnection!.GetDbTransaction(), command.Transaction);
        command.CommandText = $"delete from {t.Table}";
        Assert.Equal(3, command.ExecuteNonQuery());
        Assert.True(t.DB.Rollback());
        Assert.Equal(3L, t.Scalar($"select count(*) from {t.Table}"));
    }

    [Fact]
    public async Task OtherEnginesRefuseThePostgreSQLCallsAndGiveTheirNativeCommand()
    {
        using var t = new TestDb(QXDBServer.SQLite, "id int");

        // On SQLite the PostgreSQL calls throw, both on QXDB and on its connection.
        await Assert.ThrowsAsync<Exception>(() => t.DB.ExePgSQLWithReturnAsync("select 1", _ => Task.CompletedTask));
        await Assert.ThrowsAsync<Exception>(() => t.DB.ExePgSQLWithReturnReaderAsync("select 1"));
        await Assert.ThrowsAsync<Exception>(() => t.DB.DBConnection!.ExePgSQLWithReturnReaderAsync("select 1"));

        // The default engine is SQL Server, here one that is not there; its native command is
        // still a SqlCommand on its connection.
        using var sqlServer = new QXDB("Server=127.0.0.1,1;Connect Timeout=1", QXDBServer.Default);
        var command = sqlServer.GetNativeCommand<Microsoft.Data.SqlClient.SqlCommand>();
        // The native command uses the same connection object that GetConnection returns.
        Assert.Same(sqlServer.DBConnection!.GetConnection(), command!.Connection);
    }
}
