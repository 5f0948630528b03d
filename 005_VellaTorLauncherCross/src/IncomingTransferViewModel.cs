namespace VellaTor.Launcher.Cross;

/// <summary>Jedan primljeni prijenos u dijaloku Primljeno u vožnji.</summary>
internal sealed class IncomingTransferViewModel
{
    /// <summary>
    /// Plain settable bag for the dialog; SizeText and TimeAgo are display strings set alongside
    /// SizeBytes, not computed from it here.
    /// </summary>
    public string Id { get; set; } = "";
    /// <summary>The relay transfer id (the row's <see cref="Id"/>).</summary>
    public string TransferId => Id;
    public string FileName { get; set; } = "";
    public long SizeBytes { get; set; }
    public string SenderDeviceName { get; set; } = "";
    public string ContentHash { get; set; } = "";
    public string SizeText { get; set; } = "";
    public string TimeAgo { get; set; } = "";
    public string? NoteText { get; set; }
}
