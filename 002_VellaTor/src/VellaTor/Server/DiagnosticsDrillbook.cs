namespace VellaTor.Server;

/// <summary>
/// Names of the operator drills a telemetry notice points at, so a notice says which procedure
/// resolves it.
/// </summary>
internal static class DiagnosticsDrillbook
{
    /// <summary>Upload chunks left in storage after their folder or session went: list and delete them.</summary>
    internal const string OrphanUploadChunks = "drill-orphan-upload-chunks";
}
