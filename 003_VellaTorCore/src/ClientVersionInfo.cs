using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;

namespace VellaTor.Core;

/// <summary>
/// Identity of the running client build (version, source commit, platform) and the headers that
/// carry it on every relay request, so the relay's compatibility gate and version observer see it.
/// </summary>
public static class ClientVersionInfo
{
    public const string VersionHeader = "X-VellaTor-Client-Version";
    public const string ProtocolHeader = "X-VellaTor-Protocol";
    public const string PlatformHeader = "X-VellaTor-Platform";

    /// <summary>Relay protocol this client speaks; the relay reports the same number as protocolCurrent.</summary>
    public const int Protocol = 2;

    private const string UnknownSha = "unknown";

    private static readonly Lazy<(string Version, string GitSha)> Identity = new(ReadIdentity);

    /// <summary>One connection pool, shared by every strict relay client, behind the version guard.</summary>
    private static readonly Lazy<HttpMessageHandler> StrictPooledHandler = new(() =>
        new ClientVersionGuardHandler(NewRelayHandler()));

    /// <summary>Three-part version of the entry assembly, for example "1.4.2".</summary>
    public static string Version => Identity.Value.Version;

    /// <summary>Source commit stamped into the informational version ("1.4.2+abc123"), or "unknown".</summary>
    public static string GitSha => Identity.Value.GitSha;

    /// <summary>Runtime identifier of this build's platform, for example "win-x64" or "osx-arm64".</summary>
    public static string Platform { get; } = ReadPlatform();

    /// <summary>Adds the client identity headers to every request the client sends.</summary>
    public static void Stamp(HttpClient client)
    {
        ArgumentNullException.ThrowIfNull(client);
        var headers = client.DefaultRequestHeaders;
        // Existing values are replaced so a client stamped twice still sends one value per header.
        headers.Remove(VersionHeader);
        headers.Remove(ProtocolHeader);
        headers.Remove(PlatformHeader);
        headers.TryAddWithoutValidation(VersionHeader, Version);
        headers.TryAddWithoutValidation(ProtocolHeader, Protocol.ToString(System.Globalization.CultureInfo.InvariantCulture));
        headers.TryAddWithoutValidation(PlatformHeader, Platform);
    }

    /// <summary>Adds the client identity headers to one request.</summary>
    public static void Stamp(HttpRequestMessage request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var headers = request.Headers;
        headers.Remove(VersionHeader);
        headers.Remove(ProtocolHeader);
        headers.Remove(PlatformHeader);
        headers.TryAddWithoutValidation(VersionHeader, Version);
        headers.TryAddWithoutValidation(ProtocolHeader, Protocol.ToString(System.Globalization.CultureInfo.InvariantCulture));
        headers.TryAddWithoutValidation(PlatformHeader, Platform);
    }

    /// <summary>
    /// A client whose requests carry this build's identity and whose 426 answers latch
    /// <see cref="ClientBlockState"/>. It sends through <paramref name="handler"/> when given
    /// (owned and disposed with the client), otherwise through its own connection pool that does not
    /// follow redirects.
    /// </summary>
    public static HttpClient CreateGuardedClient(HttpMessageHandler? handler = null) =>
        new(new ClientVersionGuardHandler(handler ?? NewRelayHandler()), disposeHandler: true);

    /// <summary>
    /// A guarded client over one process-wide connection pool that never follows redirects, so a
    /// relay answer cannot forward a bearer token to another host. Disposing the client leaves the
    /// shared pool open.
    /// </summary>
    public static HttpClient CreateStrictPooledRelayClient() =>
        new(StrictPooledHandler.Value, disposeHandler: false);

    private static SocketsHttpHandler NewRelayHandler() => new()
    {
        AllowAutoRedirect = false,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
    };

    /// <summary>
    /// Answers <c>--version</c> (or <c>-v</c>) as the only argument by printing
    /// "name version (commit, platform)" and returns true; any other arguments return false.
    /// </summary>
    public static bool TryHandleVersionArgument(string[] args, string programName)
    {
        if (args is not { Length: 1 } || args[0] is not ("--version" or "-v")) return false;
        Console.WriteLine($"{programName} {Version} ({GitSha}, {Platform})");
        return true;
    }

    private static (string Version, string GitSha) ReadIdentity()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(ClientVersionInfo).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var numeric = assembly.GetName().Version ?? new System.Version(0, 0, 0);
        var version = $"{numeric.Major}.{numeric.Minor}.{Math.Max(0, numeric.Build)}";
        var sha = UnknownSha;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            // The SDK appends "+<commit>" when a source revision is known.
            var plus = informational.IndexOf('+');
            var head = plus < 0 ? informational : informational[..plus];
            if (plus >= 0 && plus + 1 < informational.Length) sha = informational[(plus + 1)..].Trim();
            // A prerelease label ("1.4.2-beta.1") is kept; build metadata is not part of the version.
            if (System.Version.TryParse(head.Split('-')[0], out _)) version = head.Trim();
        }
        return (version, sha);
    }

    private static string ReadPlatform()
    {
        var os = OperatingSystem.IsWindows() ? "win"
            : OperatingSystem.IsMacOS() ? "osx"
            : OperatingSystem.IsLinux() ? "linux"
            : "unknown";
        var arch = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "arm64",
            Architecture.X86 => "x86",
            Architecture.Arm => "arm",
            var other => other.ToString().ToLowerInvariant(),
        };
        return os + "-" + arch;
    }
}
