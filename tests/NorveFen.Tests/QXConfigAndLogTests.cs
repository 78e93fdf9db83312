/*
 * Covers loading a JSON config into the static QXConfig and into a QXConfigFile instance, and
 * appending to the day's log files. QXConfig is static and shared by the whole test run, so values
 * set here, such as WORKINGFOLDER, stay visible to other tests. The log test points WORKINGFOLDER
 * at the test folder before writing, which decides where the files land.
 */
namespace NorveFen.Tests;

public class QXConfigAndLogTests
{
    [Fact]
    public void LoadsTypedValuesUpdatesAndReloads()
    {
        string file = Path.Combine(TestDb.Folder, "settings.json");
        // The file starts with a byte order mark, and in the $$ raw string the double braces
        // splice in the folder path.
        File.WriteAllText(file, "\uFEFF" + $$"""{"Name": " x ", "port": 5432, "ratio": 1.5, "flag": true, "WORKINGFOLDER": "{{TestDb.Folder}}"}""");

        Assert.True(QXConfig.LoadConfig(file));
        Assert.Equal(file, QXConfig.ConfigFileName);
        Assert.Equal(5, QXConfig.Count);
        // Keys match whatever their case, and the value keeps its spaces untrimmed.
        Assert.Equal(" x ", QXConfig.GetConfigValue("NAME"));
        Assert.Equal(5432, QXConfig.GetConfigValue<int>("port"));
        Assert.Equal(1.5, QXConfig.GetConfigValue<double>("ratio"));
        Assert.True(QXConfig.GetConfigValue<bool>("flag"));
        // Non-string values are also readable as text, as "True" and "5432".
        Assert.Equal("True", QXConfig.GetConfigValue("flag"));
        Assert.Equal("5432", QXConfig.GetConfigValue("port"));
        Assert.Null(QXConfig.GetConfigValue("missing"));

        // UpdateConfigValue changes the value in memory only: ReloadConfig reads the file again
        // and port is back to 5432.
        QXConfig.UpdateConfigValue("port", 99);
        Assert.Equal(99, QXConfig.GetConfigValue<int>("PORT"));
        Assert.True(QXConfig.ReloadConfig());
        Assert.Equal(5432, QXConfig.GetConfigValue<int>("port"));

        var own = new QXConfigFile();
        Assert.True(own.LoadConfig(file));
        Assert.Equal(" x ", own.GetConfigValue("name"));

        string notJson = Path.Combine(TestDb.Folder, "settings.txt");
        File.WriteAllText(notJson, "{}");
        // A file without the .json ending throws rather than returning false.
        Assert.Throws<Exception>(() => new QXConfigFile().LoadConfig(notJson));

        // A file that does not load, or loads only in part, is reported.
        string bad = Path.Combine(TestDb.Folder, "bad.json");
        // The test expects false both for keys that clash by case or trailing space and, below,
        // for cut-off JSON.
        File.WriteAllText(bad, """{"name": 1, "a": 2, "NAME ": 3}""");
        Assert.False(new QXConfigFile().LoadConfig(bad));
        File.WriteAllText(bad, """{"name": """);
        Assert.False(new QXConfigFile().LoadConfig(bad));
    }

    [Fact]
    public async Task WritesWholeLinesToTheDayLogAndErrorLog()
    {
        QXConfig.UpdateConfigValue("WORKINGFOLDER", TestDb.Folder);
        string marker = Guid.NewGuid().ToString("N");

        await QXLog.AddLog("plain " + marker);
        QXLog.AddErrLog("error " + marker);
        // Forty parallel writers plus the one earlier line give 41 matching lines per file, and
        // the pattern checks each line is whole, stamp first, then its message.
        Parallel.For(0, 40, i =>
        {
            QXLog.AddLogAsync($"line {i} {marker}").Wait();
            QXLog.AddErrLogAsync($"line {i} {marker}").Wait();
        });

        foreach (string fileEnding in new[] { ".log", "_err.log" })
        {
            string[] lines = TestDb.ReadLog(fileEnding).Split(Environment.NewLine).Where(x => x.Contains(marker)).ToArray();
            Assert.Equal(41, lines.Length);
            Assert.All(lines, x => Assert.Matches(@$"^\d{{4}}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{{3}} (plain|error|line \d+) {marker}$", x));
        }
        Assert.Contains("plain " + marker, TestDb.ReadLog(".log"));
        Assert.Contains("error " + marker, TestDb.ReadLog("_err.log"));
    }
}
