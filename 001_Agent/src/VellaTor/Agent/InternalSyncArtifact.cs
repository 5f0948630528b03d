namespace VellaTor.Agent;

/// <summary>Single classifier for VellaTor's own reader-owned internal artifacts.</summary>
internal static class InternalSyncArtifact
{
    /// <summary>An Office owner file is a few hundred bytes; anything larger is real user data.</summary>
    internal const long OfficeOwnerFileMaxBytes = 1024;

    /// <summary>
    /// Office owner file `~$…` for a document suite. Office holds one open against every
    /// document it has open; the reader's startup scan files them as watcher loss and
    /// uploads a phantom rename under a second identity, which a second Mac then copies
    /// back as a user file — a message arriving as an untitled copy of itself. The stray
    /// is Office's own artifact, filed where VellaTor's own write probes go: never synced.
    /// </summary>
    internal static bool IsOfficeOwnerFile(string relativePath)
    {
        var name = Path.GetFileName(relativePath.Replace('\\', '/'));
        // Requires the literal "~$" prefix and one of the listed extensions, compared without
        // regard to case, so "~$Report.DOCX" matches but "~$notes.txt" does not.
        return name.StartsWith("~$", StringComparison.Ordinal) &&
            Path.GetExtension(name).ToLowerInvariant() is
                ".xls" or ".doc" or ".ppt" or ".xlsx" or ".docx" or ".pptx" or
                ".xlsm" or ".docm" or ".pptm" or ".xlsb";
    }

    /// <summary>
    /// The owner file also by what we see: it is a few hundred bytes of identity, never
    /// the document Office opens beneath it. The extension names what we came for; the
    /// size is what it turns out to be. A file whose size we cannot read is curated.
    /// </summary>
    internal static bool IsOfficeOwnerFileAt(string relativePath, string fullPath)
    {
        if (!IsOfficeOwnerFile(relativePath)) return false;
        try
        {
            // A directory with an owner-file name is not an owner file.
            if (Directory.Exists(fullPath)) return false;
            var info = new FileInfo(fullPath);
            // A missing file still counts as an owner file, so a lock file already gone is not
            // synced; 1024 bytes or less qualifies, 1025 does not.
            return !info.Exists || info.Length <= OfficeOwnerFileMaxBytes;
        }
        catch (IOException) { return true; }
        catch (UnauthorizedAccessException) { return true; }
    }

    internal static bool IsWriteProbe(string relativePath)
    {
        var names = relativePath.Replace('\\', '/').Split('/');
        var name = names[^1];
        const string prefix = ".vellator-write-probe-";
        // The suffix must be exactly 32 hex digits of a GUID in "N" form; any other length or text
        // after the prefix is user data.
        return name.Length == prefix.Length + 32 && name.StartsWith(prefix, StringComparison.Ordinal) &&
            Guid.TryParseExact(name[prefix.Length..], "N", out _);
    }
}
