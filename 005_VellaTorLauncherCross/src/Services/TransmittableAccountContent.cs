namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The account content a collection send carries into its durable record: the contact list and
/// the contact display names as they stood when the send started, each serialized (UTF-8 JSON);
/// a part is null when the account has nothing of it (or the capture was no longer current).
/// </summary>
internal sealed record TransmittableAccountContent(
    byte[]? ContactsBytes,
    byte[]? DisplayNamesBytes)
{
    /// <summary>Nothing to carry.</summary>
    public static TransmittableAccountContent None { get; } = new(null, null);
}
