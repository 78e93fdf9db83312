/*
 * Writes JSON into a table through QXJsonToTable on both engines: mapping JSON keys to columns,
 * fixed values and current date values, inserts from one object or an array, updates with a where
 * clause, and copying mappings from one instance to another. Values that do not convert to their
 * column's type make the write throw, and the test then checks that no such row was written.
 */
using System.Data.Common;
using System.Text.Json.Nodes;

namespace NorveFen.Tests;

public class QXJsonToTableTests
{
    private static JsonObject Obj(string json) => JsonNode.Parse(json)!.AsObject();

    [Theory]
    [InlineData(QXDBServer.PostgreSQL)]
    [InlineData(QXDBServer.SQLite)]
    public async Task WritesJsonObjectsAndArraysIntoTheTable(QXDBServer server)
    {
        using var t = new TestDb(server, "id {id}, name varchar(40), active int, born date, seen timestamp, made date, note varchar(20)");

        var toTable = new QXJsonToTable(t.Table, t.DB);
        // Map with two names sends the userName key to the name column; UnMap drops the mapping to
        // note, and Add then sets note to a fixed value, matching "NOTE" whatever its case.
        toTable.Map("userName", "name");
        toTable.Map("active");
        toTable.Map("born");
        toTable.Map("id", true);
        toTable.Map("ignored", "note");
        toTable.UnMap("note");
        toTable.AddCurrentDateTime("seen");
        toTable.AddCurrentDate("made");
        toTable.Add("NOTE", "const");

        // The readback asserts id is never 99, so the id sent in the JSON is not written.
        Assert.Equal(1, await toTable.ExecInsertAsync(Obj("""{"id": 99, "userName": "ann", "active": true, "born": "2024-06-07"}""")));
        // An array insert returns 1 here although it writes two rows; cid lacks active and born,
        // so both stay null.
        Assert.Equal(1, await toTable.ExecInsertAsync(JsonNode.Parse("""[{"userName": "bob", "active": false, "born": "2024-06-08"}, {"userName": "cid"}]""")!.AsArray()));
        // A value that does not convert to its column fails the write.
        await Assert.ThrowsAsync<Exception>(() => toTable.ExecInsertAsync(Obj("""{"userName": "eve", "active": 1.5}""")));
        await Assert.ThrowsAsync<Exception>(() => toTable.ExecInsertAsync(Obj("""{"userName": "eve", "born": "soon"}""")));
        Assert.Equal(0L, Convert.ToInt64(t.Scalar($"select count(*) from {t.Table} where name = 'eve'")));

        using (DbDataReader dbr = t.DB.GetDataReader($"select id, name, active, born, seen, made, note from {t.Table} order by name")!)
        {
            // Rows come back in name order: ann, bob, cid, with true and false stored as 1 and 0.
            var expected = new[] { ("ann", (object)1, (object)new DateTime(2024, 6, 7)), ("bob", 0, new DateTime(2024, 6, 8)), ("cid", DBNull.Value, DBNull.Value) };
            foreach (var (name, active, born) in expected)
            {
                Assert.True(dbr.Read());
                Assert.NotEqual(99, Convert.ToInt32(dbr.GetValue(0)));
                Assert.Equal(name, dbr.GetString(1));
                Assert.Equal(active, dbr.IsDBNull(2) ? DBNull.Value : Convert.ToInt32(dbr.GetValue(2)));
                Assert.Equal(born, dbr.IsDBNull(3) ? DBNull.Value : dbr.GetDateTime(3));
                // seen and made are checked within a day of today's UTC date, which allows for the
                // engine's time zone.
                Assert.Equal(DateTime.UtcNow.Date, dbr.GetDateTime(4).Date, TimeSpan.FromDays(1));
                Assert.Equal(DateTime.UtcNow.Date, dbr.GetDateTime(5).Date, TimeSpan.FromDays(1));
                Assert.Equal("const", dbr.GetString(6));
            }
        }

        var update = new QXJsonToTable(t.Table, t.DB);
        JsonObject change = Obj("""{"active": 1, "note": "changed"}""");
        // MapFromJson maps each key of the object to a column of the same name.
        update.MapFromJson(change);
        Assert.Equal(1, await update.ExecUpdateAsync("name = @name", change, [("@name", "cid")]));
        // After the update above, ann and cid both have active = 1, so the array update changes 2
        // rows.
        Assert.Equal(2, await update.ExecUpdateAsync("active = 1", JsonNode.Parse("""[{"active": 1, "note": "both"}]""")!.AsArray()));
        Assert.Equal(2L, Convert.ToInt64(t.Scalar($"select count(*) from {t.Table} where note = 'both'")));

        var copy = new QXJsonToTable(t.Table, t.DB);
        // Items are keyed by column name, so copying "name" brings the userName mapping along and
        // dan's row gets its name.
        Assert.Equal(2, copy.TryAdd(toTable, ["note", "name"]));
        Assert.True(copy.TryGetValue("Note", out QXJsonToTableItem? item));
        Assert.Equal("const", item!.ColValue);
        Assert.Equal(1, await copy.ExecInsertAsync(Obj("""{"userName": "dan"}""")));
        Assert.Equal("const", t.Scalar($"select note from {t.Table} where name = 'dan'"));
    }

    [Fact]
    public async Task PostgreSQLReturnsColumnsOfTheWrittenRow()
    {
        using var t = new TestDb(QXDBServer.PostgreSQL, "id {id}, name varchar(40)");
        var toTable = new QXJsonToTable(t.Table, t.DB);
        toTable.Map("name");

        // The returned reader holds the returning column of the new row, id 1 for the first row.
        using (DbDataReader dbr = (await toTable.ExecInsertWithReturnAsync(Obj("""{"name": "ann"}"""), "id"))!)
        {
            Assert.True(dbr.Read());
            Assert.Equal(1, dbr.GetInt32(0));
        }
        using (DbDataReader dbr = (await toTable.ExecUpdateWithReturnAsync("id = @id", Obj("""{"name": "bob"}"""), "name", [("@id", 1)]))!)
        {
            Assert.True(dbr.Read());
            Assert.Equal("bob", dbr.GetString(0));
        }
    }
}
