/*
 * Exercises the readers against real tables made by TestDb: QXDBRow's typed field getters on one
 * PostgreSQL row, QXModelBuilder filling a model from a reader, and QXSQLToJson and QXJson turning
 * query results into JSON nodes. Each test inserts known values and asserts the exact strings,
 * numbers and JSON text that come back, so the expectations record the formats. The JSON helpers
 * called without a QXDB still read the test's table, which TestDb reaches by setting QXVar's
 * connection string and server.
 */
using System.Data.Common;
using System.Text.Json.Nodes;

namespace NorveFen.Tests;

public class ReadTests
{
    public class Person
    {
        public int Id { get; set; }
        /// <summary>
        /// The attribute binds UserName to the "name" column. The other properties match columns
        /// whose names differ only in case, such as Id and id, and Active takes the int column
        /// holding 1.
        /// </summary>
        [QXDBField("name")]
        public string? UserName { get; set; }
        public DateTime Seen { get; set; }
        public DateTime Born { get; set; }
        public decimal Price { get; set; }
        public bool Active { get; set; }
        public Guid Uid { get; set; }
    }

    /// <summary>
    /// One column per getter under test; big, flag and note have no Person property, and note is
    /// left null to show the null handling.
    /// </summary>
    private const string Columns = "id int, name varchar(20), seen timestamp, born date, price numeric(10,2), active int, uid uuid, big bigint, flag boolean, note text";
    private const string Row = "(1, 'Ann', '2024-06-07 08:09:10', '2024-06-07', 1234.5, 1, 'b6a7e1c4-4f0e-4c57-9d5e-2f6f3a2c1d10', 9000000000, true, null)";

    [Fact]
    public void ReadsRowsTypedAndIntoModels()
    {
        using var t = new TestDb(QXDBServer.PostgreSQL, Columns);
        t.DB.ExeSQLCommand($"insert into {t.Table} values {Row}");
        DbDataReader dbr = t.DB.GetDataReader($"select * from {t.Table}")!;
        Assert.True(dbr.Read());

        // A timestamp comes back as year-month-day with time, a date without time, and
        // numeric(10,2) keeps both decimals, as in "1234.50".
        Assert.Equal("2024-06-07 08:09:10", QXDBRow.GetFieldValueString(ref dbr, "seen"));
        Assert.Equal("2024-06-07", QXDBRow.GetFieldValueString(ref dbr, "born"));
        Assert.Equal("1234.50", QXDBRow.GetFieldValueString(ref dbr, "price"));
        // A null column reads as an empty string here.
        Assert.Equal("", QXDBRow.GetFieldValueString(ref dbr, "note"));
        Assert.Equal("Ann", QXDBRow.GetFieldValue<string>(ref dbr, "name"));
        Assert.Equal(1, QXDBRow.GetFieldValueInt(ref dbr, "id"));
        Assert.Equal(9000000000L, QXDBRow.GetFieldValueInt64(ref dbr, "big"));
        Assert.Equal(1234.5m, QXDBRow.GetFieldValueDecimal(ref dbr, "price"));
        // The Str variant adds a thousands separator to the same 1234.5.
        Assert.Equal("1,234.50", QXDBRow.GetFieldValueDecimalStr(ref dbr, "price"));
        Assert.Equal(new DateTime(2024, 6, 7), QXDBRow.GetFieldValueDate(ref dbr, "born"));
        Assert.Null(QXDBRow.GetFieldValueDateNull(ref dbr, "note"));
        // The date strings put the day first: 2024-06-07 becomes "07-06-2024".
        Assert.Equal("07-06-2024", QXDBRow.GetFieldValueDateStr(ref dbr, "born"));
        Assert.Equal("07-06-2024 08:09:10", QXDBRow.GetFieldValueDateTimeStr(ref dbr, "seen"));
        Assert.True(QXDBRow.GetFieldValueBool(ref dbr, "flag"));
        Assert.Equal(Guid.Parse("b6a7e1c4-4f0e-4c57-9d5e-2f6f3a2c1d10"), QXDBRow.GetFieldValueGUID(ref dbr, "uid"));

        // Get and Fill both read the row the reader already sits on, so the reader is only closed
        // after both are built.
        Person person = QXModelBuilder.Get<Person>(ref dbr);
        var filled = new Person();
        Assert.True(QXModelBuilder.Fill(ref filled, ref dbr));
        dbr.Close();

        foreach (Person p in new[] { person, filled })
        {
            Assert.Equal(1, p.Id);
            Assert.Equal("Ann", p.UserName);
            Assert.Equal(new DateTime(2024, 6, 7, 8, 9, 10), p.Seen);
            Assert.Equal(new DateTime(2024, 6, 7), p.Born);
            Assert.Equal(1234.5m, p.Price);
            Assert.True(p.Active);
            Assert.Equal(Guid.Parse("b6a7e1c4-4f0e-4c57-9d5e-2f6f3a2c1d10"), p.Uid);
        }

        // SQLite's reader names the type with its length: varchar(20).
        using var lite = new TestDb(QXDBServer.SQLite, "id int, name varchar(20)");
        lite.DB.ExeSQLCommand($"insert into {lite.Table} values (1, 'Ann')");
        DbDataReader liteRow = lite.DB.GetDataReader($"select * from {lite.Table}")!;
        Assert.True(liteRow.Read());
        var liteFilled = new Person();
        // The SQLite reader reports the type as varchar(20); Fill and Get must still map the name
        // column to UserName.
        Assert.True(QXModelBuilder.Fill(ref liteFilled, ref liteRow));
        Assert.Equal("Ann", liteFilled.UserName);
        Assert.Equal("Ann", QXModelBuilder.Get<Person>(ref liteRow).UserName);
        liteRow.Close();
    }

    [Fact]
    public async Task QXSQLToJsonTurnsRowsIntoJson()
    {
        // The columns mix jsonb, json, text and int to show how each kind becomes a JSON value,
        // with a null in note, doc and qty.
        using var t = new TestDb(QXDBServer.PostgreSQL, "id int, Name varchar(20), note text, doc jsonb, tags json, qty int");
        t.DB.ExeSQLCommand($"insert into {t.Table} values (1, 'Ann', null, '{{\"a\": 1}}', '[1, 2]', null), (2, 'Bob', 'x', null, '\"plain\"', 5)");
        string sql = $"select * from {t.Table} order by id";

        JsonArray rows = QXSQLToJson.GetJsonArray(sql);
        Assert.Equal(2, rows.Count);
        // jsonb and json values are parsed into nested nodes, but a json column holding a string
        // keeps its quotes as plain text.
        Assert.Equal(1, (int)rows[0]!["doc"]!["a"]!);
        Assert.Equal(2, (int)rows[0]!["tags"]![1]!);
        Assert.Equal("\"plain\"", (string)rows[1]!["tags"]!);
        // By default a SQL NULL gives a JSON null whatever the column type.
        Assert.Null(rows[0]!["note"]);
        Assert.Null(rows[0]!["qty"]);
        Assert.Equal(5, (int)rows[1]!["qty"]!);

        // Upper names, NULL text as "", and a column map that renames and picks columns.
        JsonArray upper = (await QXSQLToJson.GetJsonArrayAsync(sql, "upper", null, true))!;
        // With the fourth argument true a null text column becomes "" while a null int stays null.
        Assert.Equal("", (string)upper[0]!["NOTE"]!);
        Assert.Null(upper[0]!["QTY"]);
        // MapColumns keeps only the listed columns and renames them, so each row holds just
        // userName.
        Assert.True(QXSQLToJson.TryGetJsonArray(sql, o => o.MapColumns = new() { { "name", "userName" } }, out JsonArray mapped));
        Assert.Equal("""[{"userName":"Ann"},{"userName":"Bob"}]""", mapped.ToJsonString());
        Assert.True(QXSQLToJson.TryGetJsonArray(sql, out JsonArray same));
        Assert.Equal(rows.ToJsonString(), same.ToJsonString());

        // GetJson takes the first row; the expected text puts doc before ID.
        JsonObject first = QXSQLToJson.GetJson(sql, "", new() { { "id", "ID" }, { "doc", "doc" } });
        Assert.Equal("""{"doc":{"a":1},"ID":1}""", first.ToJsonString());
        Assert.Equal("Ann", (string)(await QXSQLToJson.GetJsonAsync(sql))!["name"]!);
        Assert.True(QXSQLToJson.TryGetJson(sql, o => o.NullAsEmptyString = true, out JsonObject withEmpty));
        Assert.Equal("", (string)withEmpty["note"]!);
        Assert.True(QXSQLToJson.TryGetJson(sql, out JsonObject _));

        // No rows gives null.
        Assert.Null(QXSQLToJson.GetJsonArray(sql.Replace("order", "where id = 0 order")));

        // ReaderToJson converts only the current row, so the test advances the reader itself with
        // Read between calls.
        DbDataReader dbr = t.DB.GetDataReader(sql)!;
        Assert.True(dbr.Read());
        Assert.Equal("Ann", (string)QXSQLToJson.ReaderToJson(dbr)["name"]!);
        Assert.True(dbr.Read());
        Assert.Equal("Bob", (string)(await QXSQLToJson.ReaderToJsonAsync(dbr, "upper"))["NAME"]!);
        dbr.Close();
    }

    [Fact]
    public async Task QXJsonReadsWithOptionsAndParameters()
    {
        using var t = new TestDb(QXDBServer.PostgreSQL, "id int, name varchar(20), note text, doc jsonb");
        t.DB.ExeSQLCommand($"insert into {t.Table} values (1, 'Ann', null, '{{\"a\": [1]}}'), (2, 'Bob', 'x', '[]')");

        // The options callback supplies the SQL, the bound @id parameter, upper-case key names and
        // empty strings for nulls; the query runs on t.DB.
        JsonObject? one = await QXJson.FromSQLAsync(o =>
        {
            o.SQL = $"select * from {t.Table} where id = @id";
            o.SqlParameters = [("@id", 1)];
            o.NameStyle = "upper";
            o.NullAsEmptyString = true;
        }, t.DB);
        Assert.Equal("""{"ID":1,"NAME":"Ann","NOTE":"","DOC":{"a":[1]}}""", one!.ToJsonString());

        // With no QXDB passed, this call still reads the test's table, and the map both renames
        // and narrows to doc and note.
        JsonArray? all = await QXJson.ArrayFromSQLAsync(o =>
        {
            o.SQL = $"select * from {t.Table} order by id";
            o.MapColumns = new() { { "doc", "d" }, { "note", "n" } };
        });
        Assert.Equal("""[{"d":{"a":[1]},"n":null},{"d":[],"n":"x"}]""", all!.ToJsonString());
        // A query with no rows returns null rather than an empty object.
        Assert.Null(await QXJson.FromSQLAsync(o => o.SQL = $"select * from {t.Table} where id = 0", t.DB));

        // A mapped column the query lacks fails the call, and the reader is closed after it.
        Assert.Null(await QXJson.FromSQLAsync(o => { o.SQL = $"select * from {t.Table}"; o.MapColumns = new() { { "nick", "n" } }; }, t.DB));
        Assert.Null(await QXJson.ArrayFromSQLAsync(o => { o.SQL = $"select * from {t.Table}"; o.MapColumns = new() { { "nick", "n" } }; }, t.DB));
        // Two rows still counted on t.DB shows the failed calls changed nothing and the table can
        // still be queried.
        Assert.Equal(2L, t.Scalar($"select count(*) from {t.Table}"));
    }
}
