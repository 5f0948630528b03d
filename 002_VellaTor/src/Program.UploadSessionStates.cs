using VellaTor.Server;

internal partial class Program
{
    /// <summary>
    /// The state of an <c>upload_sessions</c> row: stored as the lower-case member name ("open",
    /// "completed", "aborted"), read back in any letter case. Any other text is a corrupt row and
    /// throws rather than guessing a state.
    /// </summary>
    internal static UploadSessionState ParseUploadSessionState(string value) =>
        value?.Trim().ToLowerInvariant() switch
        {
            "open" => UploadSessionState.Open,
            "completed" => UploadSessionState.Completed,
            "aborted" => UploadSessionState.Aborted,
            _ => throw new InvalidDataException($"Unknown upload session state '{value}'.")
        };

    /// <summary>The same reading as <see cref="ParseUploadSessionState"/>, under the name older readers use.</summary>
    internal static UploadSessionState MapUploadSessionState(string value) => ParseUploadSessionState(value);
}
