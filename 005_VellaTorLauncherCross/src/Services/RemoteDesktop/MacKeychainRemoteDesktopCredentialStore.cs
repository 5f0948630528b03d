namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

/// <summary>
/// Remote Desktop backend secrets as generic passwords in the login keychain, one item per
/// scope, read and written without any keychain prompt.
/// </summary>
internal sealed class MacKeychainRemoteDesktopCredentialStore : IRemoteDesktopCredentialStore
{
    internal const string Service = "VellaTor.RemoteDesktop.Backend";

    private readonly IMacGenericPasswordApi _api;

    public MacKeychainRemoteDesktopCredentialStore()
        : this(new NativeMacNoPromptGenericPasswordApi())
    {
    }

    internal MacKeychainRemoteDesktopCredentialStore(IMacGenericPasswordApi api)
    {
        _api = api;
    }

    public RemoteDesktopCredentialProtection Protection => RemoteDesktopCredentialProtection.MacKeychain;

    public RemoteDesktopCredentialRead ReadCredential(RemoteDesktopCredentialScope scope)
    {
        if (!scope.IsValid) return RemoteDesktopCredentialRead.Missing;
        var read = _api.Read(Service, scope.StorageKey());
        return read.Status switch
        {
            MacKeychainStatus.Success when !string.IsNullOrEmpty(read.Value) =>
                RemoteDesktopCredentialRead.Found(read.Value),
            MacKeychainStatus.Success or MacKeychainStatus.NotFound => RemoteDesktopCredentialRead.Missing,
            MacKeychainStatus.Corrupt => RemoteDesktopCredentialRead.Corrupt,
            _ => RemoteDesktopCredentialRead.Unavailable,
        };
    }

    public string? Read(RemoteDesktopCredentialScope scope) => ReadCredential(scope).Value;

    /// <summary>
    /// Adds the item, or updates it when one exists. An empty secret clears the slot; a slot whose
    /// state is not known is never overwritten.
    /// </summary>
    public bool Write(RemoteDesktopCredentialScope scope, string credential)
    {
        if (!scope.IsValid) return false;
        if (string.IsNullOrEmpty(credential)) return Clear(scope);
        var current = ReadCredential(scope);
        if (current.IsCustodyFailure) return false;
        var account = scope.StorageKey();
        var status = current.Status == RemoteDesktopCredentialReadStatus.Found
            ? _api.Update(Service, account, credential)
            : _api.Add(Service, account, credential);
        // An item that appeared between the read and the add is updated instead.
        if (status == MacKeychainStatus.Duplicate)
            status = _api.Update(Service, account, credential);
        return status == MacKeychainStatus.Success;
    }

    /// <summary>Deleting an item that is not there counts as cleared.</summary>
    public bool Clear(RemoteDesktopCredentialScope scope)
    {
        if (!scope.IsValid) return false;
        var status = _api.Delete(Service, scope.StorageKey());
        return status is MacKeychainStatus.Success or MacKeychainStatus.NotFound;
    }
}
