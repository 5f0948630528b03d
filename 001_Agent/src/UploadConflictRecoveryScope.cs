/// <summary>
/// Holds the four identifiers of an upload conflict recovery scope, reports whether all four are
/// non-blank, and hashes them into one key.
/// </summary>
internal sealed class UploadConflictRecoveryScope
{
    internal bool HeadReadReported;

    public UploadConflictRecoveryScope(string serverOrigin, string folderId, string accountId, string deviceId)
    {
        ServerOrigin = serverOrigin;
        FolderId = folderId;
        AccountId = accountId;
        DeviceId = deviceId;
    }

    public string ServerOrigin { get; }
    public string FolderId { get; }
    public string AccountId { get; }
    public string DeviceId { get; }

    public bool IsComplete => !string.IsNullOrWhiteSpace(ServerOrigin) && !string.IsNullOrWhiteSpace(FolderId)
        && !string.IsNullOrWhiteSpace(AccountId) && !string.IsNullOrWhiteSpace(DeviceId);
    /// <summary>
    /// Serializing as a JSON array keeps the field boundaries, so ("ab","c") and ("a","bc") hash
    /// differently; the key is 64 uppercase hex characters.
    /// </summary>
    public string StorageKey => System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new[] { ServerOrigin, FolderId, AccountId, DeviceId })));
}
