/*
 * Declares positional records for key-custody journal data: a mutation record with revisions and
 * an after-state SHA-256 hash, an activation record with profile, fence and directory identities,
 * and a prepared generation that pairs an activation journal with its profile root and device.
 */
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using VellaTor.DesktopUpdate;

namespace VellaTor.Launcher.Cross.Services;

internal sealed record MacOwnKeyMutationJournal(
    int SchemaVersion,
    string Generation,
    string BeforeRevision,
    string AfterRevision,
    string AfterStateSha256);

/// <summary>
/// Initiator defaults to null, so it may be left out when no process identity is recorded.
/// </summary>
internal sealed record MacOwnKeyActivationJournal(
    int SchemaVersion,
    string Generation,
    ProfileEpochLeaseIdentity ProfileIdentity,
    ProfileFenceSnapshot BeforeFence,
    string StateSha256,
    string SealSha256,
    MacCustodyDirectoryIdentity GenerationIdentity,
    string Phase,
    MacCustodyProcessIdentity? Initiator = null);

internal sealed record MacOwnKeyPreparedGeneration(
    string ProfileRoot,
    string DeviceId,
    MacOwnKeyActivationJournal Journal,
    MacCustodyDirectoryIdentity ControlIdentity);
