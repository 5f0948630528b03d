namespace VellaTor.Launcher.Cross.Services;

/// <summary>The name the send panel reads on a batch's foreground release (its text, whether it was cancelled).</summary>
internal static class BatchForegroundReleaseNames
{
    extension((string Text, bool Cancelled) release)
    {
        /// <summary>
        /// A cancelled release stops the panel and keeps its line as the stopped text; any other release
        /// leaves the panel waiting.
        /// </summary>
        public bool RemembersText => release.Cancelled;
    }
}
