using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Result of POST /v1/auth/email/verify: the user id, the access and refresh
/// tokens with their expiry times, and the bound <see cref="DeviceId"/>.
/// <see cref="FolderProfileSelectionRequired"/> + <see cref="ServerUrl"/> are
/// set when the server holds this sign-in for folder consent; on that deferred
/// path the folder-profile screen takes over.
///
/// <para><c>Email</c>: carried in from the gate's email-entry step, since the
/// verify reply does not have to echo it.</para>
///
/// <para>Step-up replies do not carry <c>device_id</c>, so
/// <see cref="DeviceId"/> is an empty string on that path and the caller
/// keeps its existing local <see cref="DeviceId"/>.</para>
///
/// <para><see cref="DeviceRowCreated"/>: whether this sign-in created a new
/// device entry.</para>
/// </summary>
public sealed record EmailVerifyOutcome(
    string UserId,
    string AccessToken,
    DateTimeOffset AccessTokenExpiresAtUtc,
    string RefreshToken,
    DateTimeOffset RefreshTokenExpiresAtUtc,
    string DeviceId,
    string? Email = null,
    bool FolderProfileSelectionRequired = false,
    string? ServerUrl = null,
    string? LinkedFromUserId = null,
    System.Collections.Generic.IReadOnlyList<VellaTor.Core.Auth.RetiredFolderMapping>? RetiredFolders = null,
    bool DeviceRowCreated = false);

/// <summary>
/// Device binding payload emitted alongside the verify/step-up tokens: the
/// device id/name/platform/public key the server has on file.
/// </summary>
public sealed record EmailVerifyDeviceInfo(
    string DeviceId,
    string DeviceName,
    string Platform,
    string PublicKey,
    // Ids of folders the server offered this sign-in for rebind.
    System.Collections.Generic.IReadOnlyList<string>? RebindableEmptyFolderIds = null);
