/*
 * Resolves where a profile's custody fence file lives and, on macOS only, takes a profile epoch
 * lease when that profile is clear to migrate. It also defines the records this flow passes
 * around: share and folder operations, recipient envelopes, key slots, and an
 * account/device/server binding. The binding validates itself and derives a partition id from its
 * three fields.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using VellaTor.DesktopUpdate;

namespace VellaTor.Launcher.Cross.Services;

internal static class MacOwnKeyCompatibility
{
    internal const int ReaderVersion = 0;

    /// <summary>
    /// Blank or relative roots are rejected before normalizing, so the fence path always sits under
    /// an absolute root with a fixed relative segment.
    /// </summary>
    internal static string FencePath(string effectiveVellaTorProfileRoot)
    {
        if (string.IsNullOrWhiteSpace(effectiveVellaTorProfileRoot)
            || !Path.IsPathFullyQualified(effectiveVellaTorProfileRoot))
            throw new ArgumentException("An absolute effective profile root is required.");
        var logicalRoot = LauncherRuntimeOptions.NormalizeMacSystemRootAlias(Path.GetFullPath(effectiveVellaTorProfileRoot));
        return Path.Combine(logicalRoot,
            "mac-own-key-custody-v1/fed1f7d0ac377c6538440a9a36bf1212543b2d501970125e9b31e2c87fc5ade7.secret");
    }

    /// <summary>
    /// The lease is returned, and owned by the caller, only if the fence reads "missing" and there
    /// are no legacy inhibitions.
    /// </summary>
    internal static async Task<ProfileEpochGuard.ProfileEpochLease> AcquireMigrationReadinessAsync(
        string effectiveVellaTorProfileRoot,
        CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException(
            "macOS custody readiness requires native profile validation.");
        var lease = await ProfileEpochGuard.AcquireAsync(effectiveVellaTorProfileRoot, cancellationToken);
        try
        {
            if (lease.ReadFence().State != "missing" || lease.HasLegacyInhibitions())
                throw new InvalidDataException(
                    "Existing profile custody or legacy rollback inhibits migration.");
            return lease;
        }
        catch
        {
            // This also catches the InvalidDataException thrown above, so every failure path
            // releases the lease before rethrowing the original exception.
            lease.Dispose();
            throw;
        }
    }
}

internal sealed record MacFreshShareOperation(string OperationId, string PackedKeys);

internal sealed record MacFreshFolderOperation(string FolderId, string Key, bool Reused = false);

internal sealed record MacRecipientEnvelope(
    string Name,
    int Version,
    string EphemeralPublicKey,
    string Ciphertext,
    string Nonce,
    string EnvelopeFingerprint,
    string RecipientFingerprint = null,
    long RecipientRevision = 0);

internal sealed record MacOwnKeyBinding(string AccountId, string DeviceId, string ServerUrl)
{
    internal static MacOwnKeyBinding FromSettings(
        LauncherSettings settings,
        string accountId,
        string deviceId)
    {
        if (settings == null
            || string.IsNullOrWhiteSpace(settings.ServerUrl)
            || settings.UserId != accountId
            || settings.DeviceId != deviceId
            || settings.SignedOutDeliberately) return null;
        var binding = new MacOwnKeyBinding(
            accountId,
            deviceId,
            settings.ServerUrl.Trim().TrimEnd('/'));
        return binding.IsValid ? binding : null;
    }

    internal string RequestOrigin => RelayEndpointResolver.ResolveApiBaseUrl(ServerUrl).TrimEnd('/');

    /// <summary>
    /// Null is rejected, and either the stored server URL or the resolved API base is accepted
    /// after the same trim.
    /// </summary>
    internal bool AllowsRequestOrigin(string origin)
    {
        return origin != null
            && (origin.Trim().TrimEnd('/') == ServerUrl
                || origin.Trim().TrimEnd('/') == RequestOrigin);
    }

    /// <summary>
    /// Hashing a JSON array keeps field boundaries distinct, so ("ab","c") and ("a","bc") give
    /// different ids. The result is 64 lowercase hex characters.
    /// </summary>
    internal string PartitionId => Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes(JsonSerializer.Serialize(
        new[] { AccountId, DeviceId, ServerUrl }))))
        .ToLowerInvariant();
    internal bool IsValid => !string.IsNullOrWhiteSpace(AccountId)
        && AccountId == AccountId.Trim()
        && !string.IsNullOrWhiteSpace(DeviceId)
        && DeviceId == DeviceId.Trim()
        && Uri.TryCreate(ServerUrl, UriKind.Absolute, out var uri)
        && uri.Scheme is "https" or "http" && string.IsNullOrEmpty(uri.UserInfo)
        && string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.Fragment)
        && ServerUrl == ServerUrl.Trim().TrimEnd('/');
}

internal sealed record MacOwnKeySlot(
    string Value,
    string OwnershipProof,
    string BindingId,
    string SourceDigest,
    string EvidenceDigest);
