/// <summary>
/// Request shapes for sync checks, diagnostic consent and per-folder sync reports.
/// </summary>
internal sealed record SyncCheckStartRequest(string[] FolderIds, bool? Deep, string? Purpose = null);
internal sealed record DiagnosticConsentRequest(string Scope, bool Granted, string[] Capabilities);
internal sealed record SyncCheckReportRequest(SyncCheckFolderReport[] PerFolder, SyncCheckFolderReport[]? Folders = null);
