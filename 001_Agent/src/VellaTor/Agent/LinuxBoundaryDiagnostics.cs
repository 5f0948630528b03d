namespace VellaTor.Agent;

/// <summary>Log-safe text for failures at the file-system boundary.</summary>
internal static class LinuxBoundaryDiagnostics
{
    /// <summary>
    /// The exception's message with the sync root replaced by "&lt;root&gt;", so logs name paths
    /// relative to the folder, escaped for a single log line.
    /// </summary>
    internal static string SafeException(Exception exception, string rootFolder)
    {
        var message = exception.Message;
        if (!string.IsNullOrEmpty(rootFolder))
            message = message.Replace(Path.TrimEndingDirectorySeparator(rootFolder), "<root>", StringComparison.Ordinal);
        return LogValue.Escape(message);
    }
}
