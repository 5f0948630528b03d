/*
 * Runs the server as a child `dotnet` process on a loopback port and a fresh storage folder, and
 * gathers its stdout and stderr into one log guarded by a lock. StartAsync polls /health until the
 * server answers, the process exits or 90 s pass. Tests then call the server through Client, read
 * sign-in codes out of Log, or register devices with the operator token. DisposeAsync must come
 * last: it disposes the client, kills the process tree and deletes the storage folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace VellaTor.Launcher.Tests;

/// <summary>
/// The real server (VellaTor.Server.dll from its own build output) started as its own process on
/// 127.0.0.1 with a free port and a fresh data folder; its console log is kept (sign-in codes go
/// there without SMTP). Killed at dispose.
/// </summary>
internal sealed class RunningServer : IAsyncDisposable
{
    private readonly Process _process;
    /// <summary>
    /// Written from the process's output-event threads and read through Log, so every access locks
    /// the builder itself.
    /// </summary>
    private readonly StringBuilder _log = new();

    private RunningServer(Process process, string storageRoot, int port)
    {
        _process = process;
        StorageRoot = storageRoot;
        Url = $"http://127.0.0.1:{port}";
        Client = new HttpClient { BaseAddress = new Uri(Url), Timeout = TimeSpan.FromSeconds(30) };
    }

    public string StorageRoot { get; }
    public string Url { get; }
    public HttpClient Client { get; }

    public string Log
    {
        get { lock (_log) return _log.ToString(); }
    }

    private static string ServerDll()
    {
        // Test output is expected to be {repo}/tests/{project}/bin/{configuration}/{framework}.
        // Trimming the trailing separator lets GetFileName return the framework folder. Five ".."
        // steps climb framework, configuration, bin, project and tests to reach the repository
        // root, so the server must be built with the same configuration and framework.
        var testOutput = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var framework = Path.GetFileName(testOutput);
        var configuration = Path.GetFileName(Path.GetDirectoryName(testOutput)!);
        var repoRoot = Path.GetFullPath(Path.Combine(testOutput, "..", "..", "..", "..", ".."));
        return Path.Combine(repoRoot, "002_VellaTor", "bin", configuration, framework, "VellaTor.Server.dll");
    }

    /// <summary>Starts the server and waits until it answers HTTP (at most 90 s); "{port}" in an extra
    /// argument stands for the port picked here (e.g. a public URL of this server).</summary>
    public static Task<RunningServer> StartAsync(params string[] extraArgs) => StartAsync(new Dictionary<string, string>(), extraArgs);

    /// <summary>As <see cref="StartAsync(string[])"/>, with these VELLATOR_* settings in the server's environment.</summary>
    public static async Task<RunningServer> StartAsync(IReadOnlyDictionary<string, string> environment, params string[] extraArgs)
    {
        var storageRoot = LauncherProfile.TempDir("server");
        // The OS assigns the port, which is released again so that the server can bind it.
        var port = FreePort();
        var serverDll = ServerDll();
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(serverDll)!,
        };
        foreach (var arg in new[] { serverDll, "--port", port.ToString(), "--storage", storageRoot })
            start.ArgumentList.Add(arg);
        foreach (var arg in extraArgs) start.ArgumentList.Add(arg.Replace("{port}", port.ToString()));
        // Inherited VELLATOR_* variables are removed before the caller's dictionary is applied, so
        // only those settings reach the server. ToList copies the keys first, because removing
        // entries while enumerating Keys would throw.
        foreach (var key in start.Environment.Keys.Where(k => k.StartsWith("VELLATOR_", StringComparison.Ordinal)).ToList())
            start.Environment.Remove(key);
        foreach (var (key, value) in environment) start.Environment[key] = value;

        var process = Process.Start(start)!;
        var server = new RunningServer(process, storageRoot, port);
        // Handlers are attached before BeginOutputReadLine so no line is lost; Append skips the
        // null that marks end of stream.
        process.OutputDataReceived += (_, e) => server.Append(e.Data);
        process.ErrorDataReceived += (_, e) => server.Append(e.Data);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        var deadline = DateTime.UtcNow.AddSeconds(90);
        while (DateTime.UtcNow < deadline)
        {
            if (process.HasExited)
                throw new InvalidOperationException($"The server exited with {process.ExitCode}:\n{server.Log}");
            try
            {
                // Any HTTP response counts as ready, even an error status. Only a connection
                // failure retries, after a 200 ms pause.
                using var probe = await server.Client.GetAsync("/health");
                return server;
            }
            catch (HttpRequestException)
            {
                await Task.Delay(200);
            }
        }
        // Disposing kills the process and deletes the folder, but the log text stays readable for
        // the exception message.
        await server.DisposeAsync();
        throw new TimeoutException("The server did not answer within 90 s:\n" + server.Log);
    }

    /// <summary>The six-digit sign-in code the server logged for this address (no SMTP configured).</summary>
    public async Task<string> WaitForSignInCodeAsync(string email)
    {
        // Doubled braces survive interpolation as {6}. The lazy run stops at the first six digits
        // followed by the closing quote, so a subject ending "1234567" yields "234567".
        var pattern = new Regex($@"to={Regex.Escape(email)} subject=""[^""]*?(\d{{6}})""");
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < deadline)
        {
            // Rescans the whole log every 100 ms. The first match wins, so an older code for the
            // same address comes before a newer one.
            if (pattern.Match(Log) is { Success: true } match)
                return match.Groups[1].Value;
            await Task.Delay(100);
        }
        throw new TimeoutException("No sign-in code in the server log:\n" + Log);
    }

    /// <summary>
    /// Creates the account (if new) and registers a device in it with the operator token, as the
    /// agent registers; the device's access token.
    /// </summary>
    public async Task<string> RegisterDeviceAsync(string userId, string deviceId)
    {
        // The account must exist before a device can be registered in it, hence the upsert first.
        await OperatorPostAsync("/users/upsert", new { userId, email = userId + "@local.vellator", displayName = userId });
        var registered = await OperatorPostAsync("/devices/register",
            new { deviceId, userId, deviceName = deviceId, platform = "linux", publicKey = "pk-" + deviceId });
        return JsonDocument.Parse(registered).RootElement.GetProperty("accessToken").GetString()!;

        async Task<string> OperatorPostAsync(string path, object body)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body) };
            request.Headers.Add("X-Api-Token", "dev-token");
            using var response = await Client.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            // A non-success status fails the test with the path, status code and body.
            Assert.True(response.IsSuccessStatusCode, $"POST {path}: {(int)response.StatusCode} {text}");
            return text;
        }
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
            // The whole tree is killed, so children of the `dotnet` host do not outlive the test.
            _process.Kill(entireProcessTree: true);
            await _process.WaitForExitAsync();
        }
        _process.Dispose();
        // Deletion errors are ignored, so disposal itself never fails on files still held open.
        try { Directory.Delete(StorageRoot, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
