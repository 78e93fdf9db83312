/*
 * Round-trips query results through QXDataPack, whether built from a query or by hand, written to
 * a file or a stream, then read back and parsed. Read is the shared helper: it pulls rows with
 * TryReadData until that returns false and renders each row as name=value pairs, with dates as
 * yyyy-MM-dd and nulls as empty, so the tests compare plain strings.
 */
namespace NorveFen.Tests;

public class QXDataPackTests
{
    private static List<string> Read(QXDataPack pack)
    {
        var rows = new List<string>();
        while (pack.TryReadData(out List<QXDataPackItem> row))
        {
            // LogData takes the row by ref, and the row is formatted only after that call.
            pack.LogData(ref row);
            rows.Add(string.Join(",", row.Select(x => x.Name + "=" + (x.Data is DateTime d ? d.ToString("yyyy-MM-dd") : x.Data))));
        }
        return rows;
    }

    [Theory]
    [InlineData(QXDBServer.PostgreSQL)]
    [InlineData(QXDBServer.SQLite)]
    public async Task PacksAQueryAndReadsItBackFromAFile(QXDBServer server)
    {
        using var t = new TestDb(server, "id int, flag boolean, name varchar(20), born date, qty bigint");
        // Row 2 holds nulls in flag, born and qty, which show up as empty values in the expected
        // strings.
        t.DB.ExeSQLCommand($"insert into {t.Table} values (1, true, 'Alice', '2024-06-07', 5), (2, null, 'Bob', null, null)");

        var toPack = new QXSQLToDataPack { ConnectionString = t.ConnectionString, DBServer = server };
        Assert.True(toPack.TryGetDataPack(o =>
        {
            o.SQL = $"select id, flag, name, born, qty from {t.Table} where id > @id order by id";
            o.Parameters = [("@id", 0)];
        }, out QXDataPack pack, out int rowsCount));
        // rowsCount is the number of rows packed, 2 for the two inserted rows.
        Assert.Equal(2, rowsCount);
        string[] expected =
        [
            "id=1,flag=True,name=Alice,born=2024-06-07,qty=5",
            "id=2,flag=,name=Bob,born=,qty=",
        ];
        Assert.Equal(expected, Read(pack));
        // Text longer than the 16-bit length of the format fails the pack and is reported.
        Assert.False(toPack.TryGetDataPack(o =>
        {
            o.SQL = "select @text as t";
            o.Parameters = [("@text", new string('x', 40000))];
        }, out _, out _));

        string file = Path.Combine(TestDb.Folder, t.Table + ".pack");
        await pack.WriteFileAsync(file);
        var back = new QXDataPack();
        using (FileStream stream = File.OpenRead(file))
        {
            await back.ReadFromStreamAsync(stream);
        }
        // After reading, ParseColumn runs before the column calls; RenameColumn changes the name
        // shown for name, and SkipColumn drops flag from each row.
        back.ParseColumn();
        back.LogColumn();
        back.RenameColumn("name", "user");
        back.SkipColumn("flag");
        Assert.Equal(["id=1,user=Alice,born=2024-06-07,qty=5", "id=2,user=Bob,born=,qty="], Read(back));
    }

    [Fact]
    public void WritesToAStreamThatReadsBack()
    {
        var pack = new QXDataPack();
        pack.AddColumn("n", QXDataPackType.Int32);
        pack.AddColumn("s", QXDataPackType.String);
        // Here the pack is built in this order: columns, their names, the data position, one value
        // per column, then the end of the line.
        pack.WriteColumnName();
        pack.SaveDataPosition();
        pack.AddData("n", 7);
        pack.AddData("s", "x\r\ny");
        pack.WriteEndOfLine();
        // Adding a second column named n throws, even with another type.
        Assert.Throws<Exception>(() => pack.AddColumn("n", QXDataPackType.Int16));

        Stream stream = new MemoryStream();
        pack.WriteToStream(ref stream);
        var back = new QXDataPack();
        back.ReadFromStreamAsync(stream).Wait();
        back.ParseColumn();
        // The \r\n inside a value does not split the row, so one row comes back with the line
        // break kept.
        Assert.Equal(["n=7,s=x\r\ny"], Read(back));
    }
}
