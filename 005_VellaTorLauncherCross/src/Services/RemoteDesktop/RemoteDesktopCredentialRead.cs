namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

/// <summary>
/// One read of the protected store. Missing means the store answered and holds nothing;
/// Unavailable and Corrupt are custody failures, where the state of the secret is not known.
/// </summary>
internal sealed record RemoteDesktopCredentialRead(
    RemoteDesktopCredentialReadStatus Status,
    string? Value = null)
{
    public static RemoteDesktopCredentialRead Missing { get; } =
        new(RemoteDesktopCredentialReadStatus.Missing);

    public static RemoteDesktopCredentialRead Unavailable { get; } =
        new(RemoteDesktopCredentialReadStatus.Unavailable);

    public static RemoteDesktopCredentialRead Corrupt { get; } =
        new(RemoteDesktopCredentialReadStatus.Corrupt);

    /// <summary>
    /// An empty value reads as Missing, so a found credential always carries text.
    /// </summary>
    public static RemoteDesktopCredentialRead Found(string value) =>
        string.IsNullOrEmpty(value)
            ? Missing
            : new(RemoteDesktopCredentialReadStatus.Found, value);

    public bool HasCredential =>
        Status == RemoteDesktopCredentialReadStatus.Found && !string.IsNullOrEmpty(Value);

    public bool IsCustodyFailure =>
        Status is RemoteDesktopCredentialReadStatus.Unavailable
            or RemoteDesktopCredentialReadStatus.Corrupt;

    /// <summary>The value is never printed.</summary>
    public override string ToString() => $"RemoteDesktopCredentialRead {{ Status = {Status} }}";
}
