namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// What a device E2E key publication is bound to: the account generation it was captured in, the
/// account principal and this device. Keys the publication writes (settled acknowledgements, the
/// known-enabled folders) are scoped by the binding, so work settled under one account, principal
/// or device is never taken as settled under another.
/// </summary>
internal sealed record DeviceE2ePublicationBinding(long Generation, string Principal, string DeviceId)
{
    private const char Separator = '\u001F';

    public static DeviceE2ePublicationBinding Create(long generation, string? principal, string? deviceId)
        => new(generation, (principal ?? string.Empty).Trim(), (deviceId ?? string.Empty).Trim());

    /// <summary>True while the live generation, principal and device are still the bound ones.</summary>
    public bool Matches(long generation, string? principal, string? deviceId)
        => Generation == generation
            && string.Equals(Principal, (principal ?? string.Empty).Trim(), StringComparison.Ordinal)
            && string.Equals(DeviceId, (deviceId ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary><paramref name="key"/> scoped to this binding.</summary>
    public string Scope(string key)
        => string.Join(Separator, Generation.ToString(System.Globalization.CultureInfo.InvariantCulture), Principal, DeviceId, key);

    /// <summary>The key under which a folder counts as E2E-enabled for this binding.</summary>
    public string EnabledStateKey(string folderId) => Scope("enabled:" + folderId);
}
