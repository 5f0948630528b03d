namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

/// <summary>
/// Remote Desktop backend secrets in the Linux Secret Service, one item per scope. Items carry
/// their own application attribute, so the token store's listing of VellaTor items never sees
/// them.
/// </summary>
internal sealed class LinuxSecretServiceRemoteDesktopCredentialStore : IRemoteDesktopCredentialStore
{
    internal const string Application = "VellaTor.RemoteDesktop";
    private const string Label = "VellaTor Remote Desktop backend";
    private const string ProbeAccount = "remote-desktop-availability-probe";

    private readonly ILinuxSecretServiceApi _api;

    public LinuxSecretServiceRemoteDesktopCredentialStore()
        : this(new NativeLinuxSecretServiceApi())
    {
    }

    internal LinuxSecretServiceRemoteDesktopCredentialStore(ILinuxSecretServiceApi api)
    {
        _api = api;
    }

    public RemoteDesktopCredentialProtection Protection => RemoteDesktopCredentialProtection.LinuxSecretService;

    /// <summary>
    /// True on Linux when the Secret Service answers a lookup (found or not found); a missing
    /// library, bus or locked-out service answers Unavailable.
    /// </summary>
    public static bool IsUsable() => IsUsable(new NativeLinuxSecretServiceApi());

    internal static bool IsUsable(ILinuxSecretServiceApi api) =>
        OperatingSystem.IsLinux() && !api.Read(Attributes(ProbeAccount)).IsFailure;

    public RemoteDesktopCredentialRead ReadCredential(RemoteDesktopCredentialScope scope)
    {
        if (!scope.IsValid) return RemoteDesktopCredentialRead.Missing;
        var read = _api.Read(Attributes(scope.StorageKey()));
        return read.State switch
        {
            SecureStoreState.Found => RemoteDesktopCredentialRead.Found(read.Value!),
            SecureStoreState.NotFound => RemoteDesktopCredentialRead.Missing,
            SecureStoreState.Corrupt => RemoteDesktopCredentialRead.Corrupt,
            _ => RemoteDesktopCredentialRead.Unavailable,
        };
    }

    public string? Read(RemoteDesktopCredentialScope scope) => ReadCredential(scope).Value;

    /// <summary>
    /// An empty secret clears the slot. A slot whose state is not known is never overwritten.
    /// </summary>
    public bool Write(RemoteDesktopCredentialScope scope, string credential)
    {
        if (!scope.IsValid) return false;
        if (string.IsNullOrEmpty(credential)) return Clear(scope);
        if (ReadCredential(scope).IsCustodyFailure) return false;
        return _api.Write(Attributes(scope.StorageKey()), Label, credential, createOnly: false);
    }

    public bool Clear(RemoteDesktopCredentialScope scope) =>
        scope.IsValid && _api.Clear(Attributes(scope.StorageKey()));

    private static IReadOnlyDictionary<string, string> Attributes(string account) =>
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["application"] = Application,
            ["account"] = account,
        };
}
