namespace NorveFen;

/// <summary>
/// Appends one time-stamped line to the day's SQL log or error log. Both files lie in a log folder
/// under the config's WORKINGFOLDER, else under the library's folder, as RunScriptAsync's scripts
/// folder does. One lock keeps lines from several threads whole.
/// </summary>
public static class QXLog
{
    private static readonly object WriteLock = new();

    public static Task AddLog(string message)
    {
        WriteLine(message, ".log");
        return Task.CompletedTask;
    }

    public static Task AddLogAsync(string message) => AddLog(message);

    public static void AddErrLog(string message)
    {
        WriteLine(message, "_err.log");
    }

    public static Task AddErrLogAsync(string message)
    {
        AddErrLog(message);
        return Task.CompletedTask;
    }

    private static void WriteLine(string message, string fileEnding)
    {
        string? workingFolder = QXConfig.GetConfigValue("WORKINGFOLDER");

        if (string.IsNullOrEmpty(workingFolder))
        {
            workingFolder = QXTool.GetDllFolder();
        }

        string folder = Path.Combine(workingFolder, "log");
        DateTime now = DateTime.Now;

        lock (WriteLock)
        {
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, now.ToString("yyyyMMdd") + fileEnding),
                now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + message + Environment.NewLine);
        }
    }
}
