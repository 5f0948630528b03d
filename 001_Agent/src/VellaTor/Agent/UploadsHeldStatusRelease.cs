namespace VellaTor.Agent;

/// <summary>The release of the uploads-held status line (SyncSession.uploadsHeldStatusRelease). Nothing reads it yet.</summary>
internal sealed class UploadsHeldStatusRelease;
