/*
 * Declares the record shapes for rename, batch-change and restage-needed responses, plus two
 * volatile flags recording whether batch changes and rename hints are supported.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using VellaTor.Core;

namespace VellaTor.Agent;

internal sealed record RenameResponse(int? Version, string? RenamedToRelativePath);

internal static class ChangesBatchCapability
{
    /// <summary>
    /// Static and volatile, so one process-wide value is shared by every thread, and a write is
    /// seen by other threads without a lock; it starts true.
    /// </summary>
    public static volatile bool Supported = true;
}

internal sealed class RenameHintCapability
{
    /// <summary>
    /// An instance field, unlike the static batch flag, so each holder of this object keeps its own
    /// setting.
    /// </summary>
    public volatile bool Supported = true;
}

internal sealed record ChangesBatchResult(
    string Op, bool Ok, string Status, string RelativePath,
    string? OldRelativePath, string? NewRelativePath, int? Version);

internal sealed record ChangesBatchResponse(List<ChangesBatchResult> Results);

/// <summary>
/// The trailing parameters default to null and zero, so a response can be built from Count and
/// Items alone.
/// </summary>
internal sealed record RestageNeededResponse(
    int Count,
    List<RestageNeededEntry> Items,
    string? DonorEvidence = null,
    int SourcesChecked = 0,
    int SourcesTotal = 0);

internal sealed record RestageNeededEntry(
    string RelativePath,
    string ContentHash,
    long Size,
    int Version,
    string OriginDeviceId,
    string OriginDeviceName,
    bool OriginHasFolderAccess);

internal sealed record RestageDonorSnapshot(
    IReadOnlyList<string> DeviceNames,
    bool KnownDonorNeedsAccess,
    int SourcesChecked,
    int SourcesTotal,
    bool CheckedSourcesMissing)
{
    /// <summary>
    /// A single shared instance with no device names, zero counts and both flags false, created
    /// once by the property initializer.
    /// </summary>
    public static RestageDonorSnapshot Empty { get; } = new([], false, 0, 0, false);
}
