namespace VellaTor.Core;

/// <summary>
/// Outcome of <see cref="WindowsStoreUpdatePolicy.Evaluate"/>: whether the Microsoft Store listing
/// is offered, whether it leads over the direct installer, and the Store's live version.
/// </summary>
public sealed record WindowsStoreUpdateChoice(bool OfferStore, bool PreferStore, string? StoreVersion)
{
    public static WindowsStoreUpdateChoice None { get; } = new(false, false, null);
}
