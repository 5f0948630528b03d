/*
 * Immutable records describing a profile fence snapshot, the device and inode identities of a
 * profile epoch lease, and a binding tying an operation to both.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace VellaTor.DesktopUpdate;

/// <summary>
/// Record equality holds only when all four values match.
/// </summary>
public sealed record ProfileFenceSnapshot(string State, string Sha256, string Generation, int MinimumReaderVersion);

/// <summary>
/// Each location is identified by a device and inode pair.
/// </summary>
public sealed record ProfileEpochLeaseIdentity(string ProfileRoot, uint OwnerUid, ulong ProfileDevice, ulong ProfileInode, ulong CoordinationDevice, ulong CoordinationInode, ulong LockDevice, ulong LockInode);

/// <summary>
/// Equality also compares the nested Fence snapshot by value.
/// </summary>
public sealed record ProfileEpochBinding(string ProfileRoot, uint OwnerUid, ulong LockDevice, ulong LockInode, Guid OperationId, string InstallationRoot, int PriorReaderVersion, int TargetReaderVersion, ProfileFenceSnapshot Fence, string InhibitionSha256);
