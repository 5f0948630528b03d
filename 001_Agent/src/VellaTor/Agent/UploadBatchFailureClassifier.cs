namespace VellaTor.Agent;

/// <summary>
/// Separates a per-file local read failure from a whole-batch upload failure. One locked file
/// must not reject the batch that carries other files, but a cancelled batch must still stop.
/// </summary>
internal static class UploadBatchFailureClassifier
{
    /// <summary>
    /// True when the folder pass should stop and retry on the next interval: the failure is a
    /// cancellation or an HTTP request failure of the whole batch.
    /// </summary>
    public static bool ShouldDeferFolderPass(Exception ex)
        => ex is OperationCanceledException or System.Net.Http.HttpRequestException;
}
