namespace VellaTor.Server;

/// <summary>
/// One row of the <c>folders</c> table as the handlers read it. <see cref="DefaultScope"/> is the
/// folder's device access policy ("all_devices" unless set); <see cref="SourceDeviceRecorded"/>
/// tells a folder created without a source device apart from one whose device was recorded.
/// </summary>
internal sealed record FolderRecord(
    string FolderId,
    string UserId,
    string DisplayName,
    DateTimeOffset CreatedAtUtc,
    string DefaultScope,
    bool E2eEnabled,
    string? SourceDeviceId,
    bool SourceDeviceRecorded);
