/*
 * Declares private positional records nested in ClipboardSyncService, usable only inside that
 * class; they carry data and hold no logic.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using SkiaSharp;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService : IClipboardSync, IDisposable
{
    private sealed partial record AccountKeyEnvelopeDto;

    private sealed record PendingGrantsDto(
        int KeyVersion,
        List<PendingGrantDeviceDto> Devices);

    /// <summary>
    /// The fingerprint defaults to null and the revision to 0 when a caller omits them.
    /// </summary>
    private sealed record PendingGrantDeviceDto(
        string DeviceId,
        string E2ePublicKey,
        string? RecipientPublicKeyFingerprint = null,
        long RecipientPublicKeyRevision = 0);

    private sealed record MeQuotaDto(string UserId);
    private sealed record MeDevicesDto(List<MeDeviceDto> Devices);
    /// <summary>
    /// JsonPropertyName binds the JSON keys "id" and "revoked" to DeviceId and IsRevoked;
    /// ClipboardE2eSupported is nullable, so a missing value stays distinct from false.
    /// </summary>
    private sealed record MeDeviceDto(
        [property: System.Text.Json.Serialization.JsonPropertyName("id")] string DeviceId,
        bool ClipboardEnabled,
        bool ClipboardE2eReady,
        [property: System.Text.Json.Serialization.JsonPropertyName("revoked")] bool IsRevoked,
        string? Platform = null,
        bool? ClipboardE2eSupported = null);

    private sealed record TargetedClipboardPublishDto(long EventId);

    /// <summary>
    /// Only Applied and AppliedAtUtc are required; the other values default to null or false.
    /// </summary>
    private sealed record TargetedClipboardDeliveryStatusDto(
        bool Applied,
        DateTimeOffset? AppliedAtUtc,
        string? AppliedFormat = null,
        bool Skipped = false,
        DateTimeOffset? SkippedAtUtc = null,
        bool Expired = false,
        DateTimeOffset? DeliverableUntilUtc = null);
}
