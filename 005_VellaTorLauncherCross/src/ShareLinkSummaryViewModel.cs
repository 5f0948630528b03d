namespace VellaTor.Launcher.Cross;

/// <summary>
/// Plain settable row with no derived properties; MetaText is a preformatted display string.
/// </summary>
internal sealed class ShareLinkItemViewModel
{
    public string Id { get; set; } = "";
    public string FileName { get; set; } = "";
    public string MetaText { get; set; } = "";
    public long SizeBytes { get; set; }
}

/// <summary>One row in the A8 own share-link list.</summary>
public sealed class ShareLinkSummaryViewModel
{
    public string Id { get; set; } = "";
    public string FileName { get; set; } = "";
    public string RecipientLabel { get; set; } = "";
    public string StatsText { get; set; } = "";
    public string MetaText { get; set; } = "";
    public long SizeBytes { get; set; }
    public bool IsActive { get; set; }
    public bool IsRevoked { get; set; }
    public bool IsExpired { get; set; }
    /// <summary>
    /// Only IsActive enables revoke; IsRevoked and IsExpired are not consulted here.
    /// </summary>
    public bool CanRevoke => IsActive;
    /// <summary>
    /// Gives each row's revoke control a distinct automation id built from the link Id.
    /// </summary>
    public string RevokeAutomationId => "ShareLinkRevoke_" + Id;
    /// <summary>Raw share URL for Copy link.</summary>
    public string? Url { get; set; }
    /// <summary>Local source path for Show in folder.</summary>
    public string? SourcePath { get; set; }
    /// <summary>
    /// Copy link and Show in folder are enabled only when there is a non-blank URL or path.
    /// </summary>
    public bool CanCopyLink => !string.IsNullOrWhiteSpace(Url);
    public bool CanRevealFile => !string.IsNullOrWhiteSpace(SourcePath);
    /// <summary>"Created ... ago" line.</summary>
    public string CreatedText { get; set; } = "";
    /// <summary>"Expires in ..." line.</summary>
    public string ExpiresText { get; set; } = "";
    /// <summary>Active, expired or revoked, as shown to the user.</summary>
    public string StatusText { get; set; } = "";
    /// <summary>Downloads used of the allowed number.</summary>
    public string DownloadText { get; set; } = "";
    /// <summary>Whether the row's actions (copy, revoke, reveal) accept clicks.</summary>
    public bool ActionsEnabled { get; set; } = true;
    /// <summary>The link URL without its fixed link prefix, for display.</summary>
    public string? ShortUrl { get; set; }
    /// <summary>Whether the file name line is shown (hidden for content that is shown in full).</summary>
    public bool FileNameVisible { get; set; } = true;
}
