namespace VellaTor.Core.Sync;

/// <summary>
/// Decides whether an upload may replace the current head of a file. An upload that names the
/// version it was edited from (its base) conflicts when the head has moved past that base and the
/// head holds different content; identical content is never a conflict, and an upload that names
/// no base is judged by the caller's older rules (accepted here).
/// </summary>
public static class UploadConcurrencyGuard
{
    public static UploadConcurrencyOutcome Evaluate(int? baseVersion, int headVersion, string incomingHash, string headHash)
    {
        if (baseVersion is null || baseVersion.Value >= headVersion)
        {
            return UploadConcurrencyOutcome.Accept;
        }

        return string.Equals(incomingHash, headHash, StringComparison.OrdinalIgnoreCase)
            ? UploadConcurrencyOutcome.Accept
            : UploadConcurrencyOutcome.ConflictConcurrentEdit;
    }
}
