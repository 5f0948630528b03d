using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace VellaTor.Server.Tests;

/// <summary>
/// The real server started as its own process (dotnet VellaTor.Server.dll) on 127.0.0.1 with a
/// free port and a fresh data folder; its console log is kept for the tests to read.
/// </summary>
internal sealed class RunningServer : IAsyncDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _log = new();

    private RunningServer(Process process, string storageRoot, int port)
    {
        _process = process;
        StorageRoot = storageRoot;
        Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}"), Timeout = TimeSpan.FromSeconds(30) };
    }

    public string StorageRoot { get; }
    public HttpClient Client { get; }

    public string Log
    {
        get { lock (_log) return _log.ToString(); }
    }

    /// <summary>Starts the server and waits until it answers HTTP (at most 60 s).</summary>
    public static Task<RunningServer> StartAsync(params string[] extraArgs) =>
        StartAsync(new Dictionary<string, string>(), extraArgs);

    /// <summary>Starts the server with these environment variables set (after the test run's own are removed).</summary>
    public static async Task<RunningServer> StartAsync(IReadOnlyDictionary<string, string> environment, params string[] extraArgs)
    {
        var storageRoot = Path.Combine(Path.GetTempPath(), "vellator-server-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(storageRoot);
        var port = FreePort();
        var serverDll = typeof(ServerOptions).Assembly.Location;
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(serverDll)!
        };
        start.ArgumentList.Add(serverDll);
        start.ArgumentList.Add("--port");
        start.ArgumentList.Add(port.ToString());
        start.ArgumentList.Add("--storage");
        start.ArgumentList.Add(storageRoot);
        // "{port}" in an argument stands for the port picked here (e.g. a public URL of this server).
        foreach (var arg in extraArgs) start.ArgumentList.Add(arg.Replace("{port}", port.ToString()));
        // The test run's own settings must not leak into the server's.
        foreach (var key in start.Environment.Keys.Where(k => k.StartsWith("VELLATOR_", StringComparison.Ordinal)).ToList())
            start.Environment.Remove(key);
        foreach (var (key, value) in environment) start.Environment[key] = value;

        var process = Process.Start(start)!;
        var server = new RunningServer(process, storageRoot, port);
        process.OutputDataReceived += (_, e) => server.Append(e.Data);
        process.ErrorDataReceived += (_, e) => server.Append(e.Data);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < deadline)
        {
            if (process.HasExited)
                throw new InvalidOperationException($"The server exited with {process.ExitCode}:\n{server.Log}");
            try
            {
                using var probe = await server.Client.GetAsync("/");
                return server;
            }
            catch (HttpRequestException)
            {
                await Task.Delay(200);
            }
        }

        await server.DisposeAsync();
        throw new TimeoutException("The server did not answer within 60 s:\n" + server.Log);
    }

    private void Append(string? line)
    {
        if (line is null) return;
        lock (_log) _log.AppendLine(line);
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        if (!_process.HasExited)
        {
            _process.Kill(entireProcessTree: true);
            await _process.WaitForExitAsync();
        }
        _process.Dispose();
        try { Directory.Delete(StorageRoot, recursive: true); } catch (IOException) { }
    }
}
