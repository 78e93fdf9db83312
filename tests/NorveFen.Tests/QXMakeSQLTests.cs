/*
 * Builds insert and update statements with QXMakeSQL, which checks each added column against the
 * table schema from GetTableSchema and takes its type from there. Add throws for a column the
 * table lacks unless DisableThrowIfNotExistColumn was called first. A statement can be taken as
 * SQL text with GetInsertSQL or GetUpdateSQL, or run directly, and on PostgreSQL a returning
 * column leaves its values in ReturningReader.
 */
namespace NorveFen.Tests;

public class QXMakeSQLTests
{
    [Theory]
    [InlineData(QXDBServer.PostgreSQL)]
    [InlineData(QXDBServer.SQLite)]
    public async Task ReadsTheSchemaAndRunsInsertAndUpdate(QXDBServer server)
    {
        using var t = new TestDb(server, "id {id}, name varchar(40), qty int, seen timestamp, born date, uid uuid");

        QXDBTbSchema schema = t.DB.GetTableSchema(t.Table);
        // Six columns are read; lookup ignores case, a missing column gives None, and an unknown
        // table gives a count of 0.
        Assert.Equal(6, schema.Count);
        Assert.Equal(QXDBType.Text, schema.GetColumnDBType("NAME"));
        Assert.Equal(QXDBType.DateTime, schema.GetColumnDBType("seen"));
        Assert.Equal(QXDBType.None, schema.GetColumnDBType("missing"));
        Assert.Equal(0, t.DB.GetTableSchema("no_such_table").Count);

        var insert = new QXMakeSQL(t.Table, t.DB);
        // The value is trimmed with its quote doubled, the column appears in lower case, and the @
        // of @qty is dropped in the SQL.
        insert.Add("Name", " O'Neil ");
        insert.Add("@qty", 3, QXDBType.Int);
        // The text is read by the given day-first format, so 07/06/2024 08:09 becomes 2024-06-07
        // 08:09:00.000.
        insert.AddDateTimeStr("seen", "07/06/2024 08:09", "dd/MM/yyyy HH:mm");
        insert.AddCurrentDate("born");
        // IndexOf ignores case and counts in add order, name 0 and qty 1; id was never added, so
        // it gives -1.
        Assert.Equal(1, insert.IndexOf("QTY"));
        Assert.Equal(-1, insert.IndexOf("id"));
        // StartsWith is used because born holds the current date, which changes from day to day.
        Assert.StartsWith($"insert into {t.Table}(name,qty,seen,born) values('O''Neil',3,'2024-06-07 08:09:00.000',", insert.GetInsertSQL());
        insert.DumpParameter();
        Assert.Equal(1, await insert.ExecInsertAsync());

        var update = t.DB.GetMakeSQL(t.Table);
        update.Add("qty", 9, QXDBType.Int);
        update.AddCurrentDateTime("seen");
        // The current time is datetime('now') on SQLite and CURRENT_TIMESTAMP on the other engine.
        Assert.Equal($"update {t.Table} set qty=9,seen={(server == QXDBServer.SQLite ? "datetime('now')" : "CURRENT_TIMESTAMP")} where id=1", update.GetUpdateSQL("id=1"));
        Assert.Equal(1, update.ExecUpdate("name = @name", [("@name", "O'Neil")]));

        using var dbr = t.DB.GetDataReader($"select name, qty, seen, born from {t.Table}")!;
        Assert.True(dbr.Read());
        Assert.Equal("O'Neil", dbr.GetString(0));
        Assert.Equal(9, dbr.GetInt32(1));
        // seen is only checked within 15 hours of UTC, which allows for the engine storing local
        // time.
        Assert.True(Math.Abs((dbr.GetDateTime(2) - DateTime.UtcNow).TotalHours) < 15);
        Assert.Equal(DateTime.UtcNow.Date, dbr.GetDateTime(3).Date, TimeSpan.FromDays(1));
        dbr.Close();

        // The SQL text, run as it is: a DateTime, a DateTime for a date column and a Guid.
        Guid uid = Guid.NewGuid();
        var text = new QXMakeSQL(t.Table, t.DB);
        text.Add("id", 2, QXDBType.Int);
        text.Add("seen", new DateTime(2025, 8, 9, 10, 11, 12, 345));
        text.Add("born", new DateTime(2025, 8, 9));
        Assert.Equal(1, t.DB.ExeSQLCommand(text.GetInsertSQL()));
        // Clear empties the items, so the update sets only born and uid.
        text.Clear();
        text.Add("born", new DateTime(2025, 8, 10));
        text.Add("uid", uid);
        Assert.Equal(1, t.DB.ExeSQLCommand(text.GetUpdateSQL("id=2")));

        using var row = t.DB.GetDataReader($"select seen, born, cast(uid as text) from {t.Table} where id=2")!;
        Assert.True(row.Read());
        // The milliseconds, 345, survive the text form of the DateTime.
        Assert.Equal(new DateTime(2025, 8, 9, 10, 11, 12, 345), row.GetDateTime(0));
        // A DateTime added for a date column is stored as its date only.
        Assert.Equal(new DateTime(2025, 8, 10), row.GetDateTime(1));
        Assert.Equal(uid.ToString(), row.GetString(2));
    }

    [Fact]
    public void AddThrowsForAColumnTheTableLacksUnlessDisabled()
    {
        using var t = new TestDb(QXDBServer.SQLite, "id int, name varchar(40)");
        var make = new QXMakeSQL(t.Table, t.DB);

        Assert.Throws<Exception>(() => make.Add("nickname", "x"));

        make.DisableThrowIfNotExistColumn();
        make.Add("nickname", "x");
        make.Add("name", "ann");
        // After disabling the check, nickname is left out and only name is inserted.
        Assert.Equal($"insert into {t.Table}(name) values('ann')", make.GetInsertSQL());
    }

    [Fact]
    public async Task PostgreSQLReturnsTheReturningColumnAndWritesPoints()
    {
        using var t = new TestDb(QXDBServer.PostgreSQL, "id {id}, name varchar(40), place point");

        var insert = new QXMakeSQL(t.Table, t.DB);
        insert.Add("name", "ann");
        insert.Add("place", new NpgsqlTypes.NpgsqlPoint(1.5, 2));
        // SetReturningColumn makes ExecInsertAsync leave a reader in ReturningReader holding the
        // new id.
        insert.SetReturningColumn("id");
        await insert.ExecInsertAsync();
        using (var dbr = insert.ReturningReader)
        {
            Assert.True(await dbr.ReadAsync());
            Assert.Equal(1, dbr.GetInt32(0));
        }

        var update = new QXMakeSQL(t.Table, t.DB);
        update.Add("name", "bob");
        update.Add("place", new NpgsqlTypes.NpgsqlPoint(3, 4.5));
        update.SetReturningColumn("name");
        await update.ExecUpdateAsync("id = @id", [("@id", 1)]);
        using (var dbr = update.ReturningReader)
        {
            Assert.True(await dbr.ReadAsync());
            Assert.Equal("bob", dbr.GetString(0));
        }
        // The point is written as a native value and reads back as (3,4.5).
        Assert.Equal("(3,4.5)", t.Scalar($"select place::text from {t.Table}"));
    }
}
