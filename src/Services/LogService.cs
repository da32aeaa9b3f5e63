namespace WebPilot.Services;

/// <summary>
/// Journal de l'application : une ligne par message, dans un fichier par jour sous
/// ApplicationEnvironment.LogsFolder. Une écriture impossible est ignorée, pour que le journal ne
/// fasse jamais échouer l'appelant.
/// </summary>
public static class LogService
{
    private static readonly object _lock = new();

    public static void Info(string message, string? source = null) => Write("INFO", message, source);

    public static void Warning(string message, string source) => Write("WARN", message, source);

    public static void Error(string message, string source) => Write("ERROR", message, source);

    public static void Exception(Exception ex, string context) => Write("ERROR", ex.ToString(), context);

    private static void Write(string level, string message, string? source)
    {
        var line = source is null
            ? $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}"
            : $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{source}] {message}";
        System.Diagnostics.Debug.WriteLine(line);
        try
        {
            lock (_lock)
            {
                Directory.CreateDirectory(ApplicationEnvironment.LogsFolder);
                File.AppendAllText(Path.Combine(ApplicationEnvironment.LogsFolder, $"webpilot_{DateTime.Now:yyyyMMdd}.log"), line + Environment.NewLine);
            }
        }
        catch
        {
        }
    }
}
