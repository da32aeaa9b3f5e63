using System.Diagnostics;
using System.Net;
using System.Runtime.CompilerServices;
using WebPilot.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebPilot.Tests;

/// <summary>
/// Every test shares the app's real data folders: they are set aside before the first test and put
/// back, as they were, after the last.
/// </summary>
[CollectionDefinition(Name)]
public sealed class AppDataCollection : ICollectionFixture<AppDataFolders>
{
    public const string Name = "App data";
}

public sealed class AppDataFolders : IDisposable
{
    private readonly string[] _folders =
    [
        ApplicationEnvironment.BaseDataFolder,
        ShortcutIconService.OutputFolder
    ];

    public AppDataFolders()
    {
        // A killed run leaves its backup behind: put it back first.
        foreach (var folder in _folders.Where(f => Directory.Exists(f + ".tests-backup")))
            PutBack(folder);
        foreach (var folder in _folders.Where(Directory.Exists))
            Directory.Move(folder, folder + ".tests-backup");
    }

    public void Dispose()
    {
        foreach (var folder in _folders)
            PutBack(folder);
    }

    private static void PutBack(string folder)
    {
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
        if (Directory.Exists(folder + ".tests-backup"))
            Directory.Move(folder + ".tests-backup", folder);
    }

    /// <summary>Empties the data folders between tests.</summary>
    public static void Reset()
    {
        foreach (var folder in new[] { ApplicationEnvironment.BaseDataFolder, ShortcutCatalogService.CacheFolder })
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
    }
}

public static class Scratch
{
    /// <summary>
    /// Points LocalApplicationData (XDG_DATA_HOME) at a scratch folder before any app type is touched.
    /// </summary>
    [ModuleInitializer]
    internal static void UseScratchLocalApplicationData() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder());

    public static string NewFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "webpilot-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Writes an executable shell script standing in for an outside program.
    /// </summary>
    public static string WriteScript(string folder, string name, string body)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    /// <summary>
    /// A folder of stand-in programs put first on PATH for the rest of the test run.
    /// </summary>
    public static string ProgramsOnPath { get; } = CreateProgramsOnPath();

    private static string CreateProgramsOnPath()
    {
        var folder = NewFolder();
        Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        return folder;
    }

    public static async Task<string> WaitForFileAsync(string path)
    {
        var watch = Stopwatch.StartNew();
        while (!File.Exists(path) || new FileInfo(path).Length == 0)
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), $"{path} was never written");
            await Task.Delay(50);
        }
        return File.ReadAllText(path).Trim();
    }
}

/// <summary>
/// Serves in-memory files on 127.0.0.1; any other path answers 404.
/// </summary>
public sealed class LocalServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public Dictionary<string, byte[]> Files { get; } = new();
    public string BaseUrl { get; }

    public LocalServer()
    {
        var port = FreePort();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Add(string name, string content) => Files[name] = System.Text.Encoding.UTF8.GetBytes(content);

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            var name = context.Request.Url!.AbsolutePath.TrimStart('/');
            if (Files.TryGetValue(name, out var body))
            {
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }
    }

    private static int FreePort()
    {
        var socket = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        var port = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}
