using System.IO;
using System.IO.Pipes;
using System.Text;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services.ShellActions;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// One launcher per profile: the first start holds a named mutex and listens on a named pipe of
/// the same name; a later start forwards its URL, shell action or activation request over that
/// pipe and exits. A mutex left by a killed instance is taken over and reported as recovered.
/// One message is one line: "url &lt;url&gt;", "activate", or a shell-action line.
/// </summary>
internal sealed class SingleInstanceGuard : IDisposable
{
    private const string UrlPrefix = "url ";
    private const string ActivateMessage = "activate";
    private const string Acknowledgement = "ok";
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);
    private const int MaximumMessageChars = 1024 * 1024;

    private readonly Mutex _mutex;
    private readonly string _pipeName;
    private readonly CancellationTokenSource _stop = new();
    private Task? _listener;
    private bool _disposed;

    private SingleInstanceGuard(Mutex mutex, string name, bool recovered)
    {
        _mutex = mutex;
        _pipeName = PipeName(name);
        RecoveredFromStaleMutex = recovered;
    }

    /// <summary>True when the mutex was abandoned by an instance that ended without releasing it.</summary>
    internal bool RecoveredFromStaleMutex { get; }

    internal event Action<string>? UrlReceived;
    internal event Action? ActivationRequested;
    internal event Action<string>? ShellActionReceived;

    /// <summary>The guard when this process is the first instance; null when another holds it.</summary>
    internal static SingleInstanceGuard? TryAcquire(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var mutex = new Mutex(false, name);
        try
        {
            if (mutex.WaitOne(0)) return new SingleInstanceGuard(mutex, name, recovered: false);
        }
        catch (AbandonedMutexException)
        {
            // The previous holder ended without releasing: this process now holds the mutex.
            return new SingleInstanceGuard(mutex, name, recovered: true);
        }
        mutex.Dispose();
        return null;
    }

    /// <summary>Hands a URL to the running instance; true once it acknowledged it.</summary>
    internal static bool TryForwardUrl(string url, string name)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        // Shell-action lines travel as they are; anything else is a URL.
        var line = url.StartsWith(ShellActionRequest.PipePrefix, StringComparison.Ordinal) ? url : UrlPrefix + url;
        return TrySend(line, name);
    }

    /// <summary>Asks the running instance to bring its window forward.</summary>
    internal static bool TryRequestActivation(string name) => TrySend(ActivateMessage, name);

    /// <summary>Starts taking messages; handlers must be attached before, so none is lost.</summary>
    internal void StartListening()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _listener ??= Task.Run(() => ListenAsync(_stop.Token));
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _stop.Cancel();
        try { _listener?.Wait(TimeSpan.FromSeconds(1)); }
        catch (AggregateException) { }
        try { _mutex.ReleaseMutex(); }
        catch (ApplicationException) { }
        _mutex.Dispose();
        _stop.Dispose();
    }

    private static bool TrySend(string line, string name)
    {
        if (line.Length > MaximumMessageChars || line.Contains('\n')) return false;
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName(name), PipeDirection.InOut);
            client.Connect(ConnectTimeout);
            using var writer = new StreamWriter(client, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
            using var reader = new StreamReader(client, Encoding.UTF8, false, 1024, leaveOpen: true);
            writer.WriteLine(line);
            var readTask = reader.ReadLineAsync();
            return readTask.Wait(ConnectTimeout) && string.Equals(readTask.Result, Acknowledgement, StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or UnauthorizedAccessException or AggregateException)
        {
            DiagLog.Fail("STARTUP", "forward to running instance", ex.GetType().Name);
            return false;
        }
    }

    private async Task ListenAsync(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await server.WaitForConnectionAsync(stop).ConfigureAwait(false);
                using var reader = new StreamReader(server, Encoding.UTF8, false, 1024, leaveOpen: true);
                using var writer = new StreamWriter(server, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
                var line = await reader.ReadLineAsync(stop).ConfigureAwait(false);
                if (line is null || line.Length > MaximumMessageChars) continue;
                var handled = Dispatch(line);
                await writer.WriteLineAsync(handled ? Acknowledgement : "refused").ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                DiagLog.Fail("STARTUP", "single-instance pipe", ex.GetType().Name);
                try { await Task.Delay(TimeSpan.FromMilliseconds(250), stop).ConfigureAwait(false); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    private bool Dispatch(string line)
    {
        if (line.StartsWith(ShellActionRequest.PipePrefix, StringComparison.Ordinal))
        {
            ShellActionReceived?.Invoke(line);
            return true;
        }
        if (string.Equals(line, ActivateMessage, StringComparison.Ordinal))
        {
            ActivationRequested?.Invoke();
            return true;
        }
        if (line.StartsWith(UrlPrefix, StringComparison.Ordinal) && line.Length > UrlPrefix.Length)
        {
            UrlReceived?.Invoke(line[UrlPrefix.Length..]);
            return true;
        }
        return false;
    }

    // Pipe names are file names on Linux and macOS; the mutex name is already plain.
    private static string PipeName(string name) => name + ".pipe";
}
