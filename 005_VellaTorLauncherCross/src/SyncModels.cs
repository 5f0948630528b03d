/*
 * Data shapes for invite and share-link exchanges: a success-or-failure result wrapper, plus
 * request and response records whose property names set their JSON keys. A result pairs a value
 * with a failure reason and message, and only its two factory methods can build one.
 */
namespace VellaTor.Launcher.Cross;

public sealed class InviteResult<T>
{
    private InviteResult(T value, bool ok, InviteFailureReason reason, string errorMessage)
    {
        Value = value;
        IsSuccess = ok;
        FailureReason = reason;
        ErrorMessage = errorMessage;
    }

    public T Value { get; }
    public bool IsSuccess { get; }
    public InviteFailureReason FailureReason { get; }
    public string ErrorMessage { get; }
    /// <summary>
    /// A success always carries reason None and a null message.
    /// </summary>
    public static InviteResult<T> Ok(T value) => new(value, true, InviteFailureReason.None, null);
    /// <summary>
    /// Value becomes default(T), meaning null for reference types or zero for numbers, so read
    /// IsSuccess before Value.
    /// </summary>
    public static InviteResult<T> Fail(InviteFailureReason reason, string message = null) => new(default(T), false, reason, message);
}
internal sealed record CreateInviteRequest(string FolderId, string CreatedByDeviceId, string CreatedByDeviceName, int ExpiresInMinutes, string Email = null, string E2eFolderKeyCiphertext = null, string E2eFolderKeyNonce = null, string Scope = null, string Role = null);

/// <summary>
/// The attribute on EmailSent makes it read and write the JSON key "emailed" instead of its own
/// name.
/// </summary>
public sealed record CreateInviteResponse(
    string InviteId,
    System.DateTimeOffset ExpiresAtUtc,
    string JoinUrl,
    [property: System.Text.Json.Serialization.JsonPropertyName("emailed")] bool EmailSent = false,
    string ShortCode = null,
    bool EmailPending = false);

internal sealed record ShareLinkResponse(string Id, string Token, string OriginalFileName, long SizeBytes, string ContentHash, int? MaxDownloads, int DownloadCount, System.DateTimeOffset CreatedAtUtc, System.DateTimeOffset ExpiresAtUtc, string RecipientEmail = null, bool EmailSent = false)
{
    /// <summary>
    /// Excluded from JSON both ways, so the fragment is set with init after construction.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string E2eFragment { get; init; }
}

internal sealed record SetInviteEnvelopeRequest(string Ciphertext, string Nonce);
