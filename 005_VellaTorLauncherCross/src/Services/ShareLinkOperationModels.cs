namespace VellaTor.Launcher.Cross.Services;

/// <param name="OwnerUserId">Authenticated VellaTor account that may list, recover, or revoke uploads.</param>
internal sealed record ShareLinkAccountSession(string OwnerUserId, string BearerToken)
{
    /// <summary>
    /// Overrides the record's generated ToString member list so the bearer token never appears in
    /// logs or debugger output; only the owner id is printed.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("OwnerUserId = ");
        builder.Append(OwnerUserId);
        // The token is masked with a fixed string, so its length is not revealed either.
        builder.Append(", BearerToken = ***");
        return true;
    }
}

/// <summary>
/// Device-local recovery material for a share link that was already created.
/// Recipient access keys are intentionally absent.
/// </summary>
internal sealed record ShareLinkLocalRecovery(
    string LinkId,
    string Url,
    string SourcePath,
    string OriginalFileName,
    long PlainSizeBytes,
    string? AccountScope = null,
    string? ServerUrl = null,
    string? OperationId = null,
    string? NoteText = null);
