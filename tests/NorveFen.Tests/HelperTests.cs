/*
 * Checks the library's static helpers by their outputs alone, with no database: SQL text builders,
 * field formatting for saving, type and engine name conversion, JSON value conversion, the machine
 * id and the list wrapper. Each assertion pairs an input with the exact text or value expected, so
 * a change in quoting, spacing, separators or culture handling fails here first. The culture check
 * switches the thread's current culture and puts it back in finally, so the asserts after it run
 * under the original culture again.
 */
using System.Text.Json.Nodes;

namespace NorveFen.Tests;

public class HelperTests
{
    [Fact]
    public void SQLTextHelpersBuildLiteralText()
    {
        // The comma-separated text splits into two quoted items, and the quote in O'b is doubled
        // to O''b so the literal stays valid SQL.
        Assert.Equal("id in('a','O''b')", QXSQLHelper.MakeInOrEqSQL("a,O'b", "id"));
        // A single item gives "=" rather than "in(...)"; with false the value is left unquoted,
        // and an empty column name leaves nothing before the operator.
        Assert.Equal("=5", QXSQLHelper.MakeInOrEqSQL(new[] { "5" }, "", false));
        Assert.Equal("in(1,2)", QXSQLHelper.MakeInOrEqSQL(new List<int> { 1, 2 }, "", false));
        Assert.Equal("a','b", QXSQLHelper.JoinString(new[] { "a", "b" }));
        Assert.Equal("t.a,t.b", QXSQLHelper.FillPrefix("a, b", "t"));
        Assert.Equal("x=1 or y=2", QXSQLHelper.JoinCondition(new[] { "x=1", "y=2" }, "or"));
        // Page 2 of 30 rows skips 2 × 30 = 60 rows; SQLite gets LIMIT/OFFSET while SQL Server gets
        // the OFFSET ... FETCH NEXT form.
        Assert.Equal(" LIMIT 30 OFFSET 60", QXSQLHelper.MakeLimitOffsetSQL(2, 30, QXDBServer.SQLite));
        Assert.Equal(" OFFSET 60 ROWS FETCH NEXT 30 ROWS ONLY", QXSQLHelper.MakeLimitOffsetSQL(2, 30, QXDBServer.SQLServer));
        // The search text is trimmed before quoting, and one like clause per listed column is
        // joined with or; a blank search gives an empty string.
        Assert.Equal("name like N'%O''N%' or mail like N'%O''N%'", QXSearchString.Make(" O'N ", "name,mail"));
        Assert.Equal("", QXSearchString.Make(" ", new System.Collections.ArrayList { "name" }));

        // Text is trimmed and its quote doubled, while a blank text becomes the bare word null.
        Assert.Equal("'O''Neil'", QXDBField.PrepareFieldForSave(" O'Neil ", QXDBType.Text));
        Assert.Equal("null", QXDBField.PrepareFieldForSave(" ", QXDBType.Text));
        Assert.Equal("'2020-01-02 13:05:09.123'", QXDBField.PrepareFieldForSave(new DateTime(2020, 1, 2, 13, 5, 9, 123), QXDBType.DateTime));
        // For an Int column "1.5e3" goes in unquoted but "1,5" is quoted as text, so these two
        // lines pin which strings count as numbers.
        Assert.Equal("1.5e3", QXDBField.PrepareFieldForSave("1.5e3", QXDBType.Int));
        Assert.Equal("'1,5'", QXDBField.PrepareFieldForSave("1,5", QXDBType.Int));
        // CURRENT_TIMESTAMP with type None stays bare, so it reaches the SQL as a function and not
        // as a string.
        Assert.Equal("CURRENT_TIMESTAMP", QXDBField.PrepareFieldForSave("CURRENT_TIMESTAMP", QXDBType.None));
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Under de-DE the decimal separator is a comma; the expected "1.5" shows numbers are
        // written with a dot whatever the culture.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            Assert.Equal("1.5", QXDBField.PrepareFieldForSave(1.5m, QXDBType.Numeric));
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }
        Assert.Equal("'{\"a\":\"O''N\"}'::json", QXDBField.PreparePGJsonFieldForSave("{\"a\":\"O'N\"}", QXDBType.Json));
        // An empty text parameter becomes DBNull.Value, not an empty string.
        Assert.Equal(DBNull.Value, QXDBField.PrepareSqlParemeter("", QXDBType.Text));

        // The money text "1,200" passes the mandatory check and is written as 1200, with the group
        // separator dropped.
        var price = new QXDBColumn { FieldName = "price", FieldValue = "1,200", DBType = QXDBType.Money, IsManadatory = true };
        Assert.True(price.VerifyField());
        Assert.Equal("price=1200", price.GetForSQLUpdate());
        var name = new QXDBColumn { FieldName = "name", FieldValue = "O'N" };
        Assert.True(name.GetForSQLInsert(out string field, out string value));
        Assert.Equal(("name", "'O''N'"), (field, value));
        Assert.Equal("'O''N'", name.Format());
        Assert.False(new QXDBColumn { IsManadatory = true }.VerifyField());

        // Type names match by their base name: "numeric(10,2)" gives Numeric and "jsonb" gives
        // Json, while "boolean" has no match and gives None.
        Assert.Equal(QXDBType.DateTime, QXDBTypeConvert.GetDBType("timestamp with time zone"));
        Assert.Equal(QXDBType.Numeric, QXDBTypeConvert.GetDBType("numeric(10,2)"));
        Assert.Equal(QXDBType.Text, QXDBTypeConvert.GetDBType("character varying"));
        Assert.Equal(QXDBType.Json, QXDBTypeConvert.GetDBType("jsonb"));
        Assert.Equal(QXDBType.None, QXDBTypeConvert.GetDBType("boolean"));
        Assert.Equal("Bigint", QXDBTypeConvert.GetDBTypeText(QXDBType.BigInt));
        Assert.Equal(System.Data.SqlDbType.UniqueIdentifier, QXDBTypeConvert.GetSqlDBType("uniqueidentifier"));
        Assert.Equal(QXDBServer.SQLite, QXDBServerConvert.GetDBServer("SQLITE"));
        // Engine names match whatever their case, and a name with no match falls back to Default.
        Assert.Equal(QXDBServer.Default, QXDBServerConvert.GetDBServer("oracle"));
        Assert.Equal("PostgreSQL", QXDBServerConvert.GetText(QXDBServer.PostgreSQL));
    }

    [Fact]
    public void JsonHelpersConvertValues()
    {
        JsonNode json = JsonNode.Parse("""{"n": "42", "i": 7, "big": 9000000000, "d": "1.5", "b": "TRUE", "t": true, "s": "x", "dt": "2024-06-07T08:09:10", "day": "2024-06-07"}""")!;

        // A string holding digits is parsed, so "42" gives 42; a non-numeric string or a missing
        // key gives null instead of throwing.
        Assert.Equal(42, QXJsonNode.ToInt(json["n"]));
        Assert.Null(QXJsonNode.ToInt(json["s"]));
        Assert.Null(QXJsonNode.ToInt(json["missing"]));
        Assert.Equal(7, QXJsonNode.ToInt<int?>(json["i"]));
        // 9000000000 is above the int range, so it is read through ToInt64.
        Assert.Equal(9000000000L, QXJsonNode.ToInt64(json["big"]));
        Assert.Equal(1.5m, QXJsonNode.ToDecimal(json["d"]));
        // The string "TRUE" reads as true just as the JSON literal true does.
        Assert.True(QXJsonNode.ToBool(json["b"]));
        Assert.True(QXJsonNode.ToBool(json["t"]));
        Assert.Equal("x", QXJsonNode.ToString(json["s"]));
        Assert.Equal(new DateTime(2024, 6, 7, 8, 9, 10), QXJsonNode.ToDate(json["dt"]));
        Assert.Equal(new DateOnly(2024, 6, 7), QXJsonNode.ToDateOnly(json["day"]));
        // A value that does not convert gives null.
        JsonNode odd = JsonNode.Parse("""{"f": 1.5, "t": true, "s": "soon"}""")!;
        Assert.Null(QXJsonNode.ToDate(odd["s"]));
        Assert.Null(QXJsonNode.ToDateOnly(odd["s"]));
        Assert.Null(QXJsonNode.ToInt(odd["f"]));
        Assert.Null(QXJsonNode.ToInt(odd["t"]));

        Assert.Equal(5, QXJsonValue.ToInt(JsonValue.Create(5)));
        // The JsonValue helpers are stricter: 5.5 gives no int, and a number gives no string.
        Assert.Null(QXJsonValue.ToInt(JsonValue.Create(5.5)));
        Assert.Equal(5L, QXJsonValue.ToInt64(JsonValue.Create(5L)));
        Assert.Equal(2.5m, QXJsonValue.ToDecimal(JsonValue.Create(2.5m)));
        Assert.Null(QXJsonValue.ToString(JsonValue.Create(5)));
        Assert.True(QXJsonValue.ToBool(JsonValue.Create(true)));
        Assert.Equal(new DateTime(2024, 6, 7), QXJsonValue.ToDate(JsonValue.Create(new DateTime(2024, 6, 7))));
    }

    [Fact]
    public void MachineIdIsTheEncryptedHardwareKeyAndStable()
    {
        var info = new QXComputerInfo();
        string id = info.GetMachineID();

        Assert.Equal(Environment.MachineName, info.ComputerName);
        // The id is the Encrypt output of the four hardware fields joined in this order; Encrypt's
        // fixed key and IV make a second instance give the same id.
        Assert.Equal(Encrypt.EncryptString(info.ComputerName + info.MACAddress + info.NetworkGUID + info.HDSerial), id);
        Assert.Equal(id, new QXComputerInfo().GetMachineID());
    }

    [Fact]
    public void ImmutableListAddsReplacesAndRemoves()
    {
        var list = new QXImmutableList<(int Id, string Name)>();
        list.Add((1, "a"));
        list.Insert((0, "z"), 0);
        // AddOrUpdate returns false when the predicate matches and the item is replaced in place,
        // and true when it appends.
        Assert.False(list.AddOrUpdate(x => x.Id == 1, (1, "b")));
        Assert.True(list.AddOrUpdate(x => x.Id == 2, (2, "c")));
        Assert.Equal([(0, "z"), (1, "b"), (2, "c")], list.Values);

        list.Replace((0, "z"), (0, "y"));
        list.Remove((1, "b"));
        list.RemoveAll(x => x.Id == 2);
        Assert.Equal([(0, "y")], list.Values);
        list.Clear();
        Assert.Equal(0, list.Count);
    }
}
