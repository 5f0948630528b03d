/// <summary>
/// Whether a sync progress request is allowed, or which check refused it.
/// </summary>
internal enum SyncProgressAccessDecision
{
    Allow,
    Unauthenticated,
    Revoked,
    FolderAccessDenied,
    DeviceIneligible
}
