/*
 * Records describe one share-link retry request and a loaded list of such requests together with
 * an availability flag.
 */
namespace VellaTor.Launcher.Cross.Services;

internal sealed record ShareLinkRetryIntent(
    string AccountScope,
    string ServerUrl,
    string FilePath,
    string RecipientEmail,
    int ExpiresInHours,
    string OperationId,
    string ContentHash = "",
    bool IsLegacy = false,
    string? NoteText = null)
{
    /// <summary>
    /// JsonIgnore keeps the derived value out of serialized data; it requires a non-legacy intent
    /// with non-blank account scope and content hash.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    internal bool IsComplete => !IsLegacy && !string.IsNullOrWhiteSpace(AccountScope) && !string.IsNullOrWhiteSpace(ContentHash);
}

internal sealed record ShareLinkRetryIntentLoad(
    bool IsAvailable,
    IReadOnlyList<ShareLinkRetryIntent> Intents);
