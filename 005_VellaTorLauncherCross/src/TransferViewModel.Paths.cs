namespace VellaTor.Launcher.Cross;

public sealed partial class TransferViewModel
{
    /// <summary>The transfer's file on this device (empty when it has none).</summary>
    public string FilePath
    {
        get => LocalPath ?? string.Empty;
        set => LocalPath = string.IsNullOrEmpty(value) ? null : value;
    }

    /// <summary>Where a received item was saved: the same path as <see cref="LocalPath"/>.</summary>
    public string? SaveLocation
    {
        get => LocalPath;
        set => LocalPath = value;
    }

    /// <summary>The folder to open for the transfer: its batch folder, else the folder holding its file.</summary>
    public string TransferDirectory
        => !string.IsNullOrWhiteSpace(BatchFolderPath)
            ? BatchFolderPath!
            : string.IsNullOrWhiteSpace(LocalPath) ? string.Empty : Path.GetDirectoryName(LocalPath) ?? string.Empty;
}
