/*
 * Immutable request records for the key-envelope and clipboard endpoints; each envelope entry
 * pairs a target device with its ephemeral public key, ciphertext and nonce, grouped under a key
 * version.
 */
using System.Text.Json.Serialization;

namespace VellaTor.Server;

internal sealed record AccountKeyEnvelopeEntry(
    string TargetDeviceId,
    string EphemeralPublicKey,
    string Ciphertext,
    string Nonce);

internal sealed record PutAccountKeyEnvelopesRequest(
    int KeyVersion,
    AccountKeyEnvelopeEntry[] Envelopes);

/// <summary>
/// One recipient device's folder-key envelope.
/// </summary>
internal sealed record FolderKeyEnvelopeEntry(
    string TargetDeviceId,
    string EphemeralPublicKey,
    string Ciphertext,
    string Nonce,
    string? RecipientPublicKeyFingerprint = null);

internal sealed record AckFolderKeyEnvelopeRequest(
    string FolderId,
    int KeyVersion,
    string? EnvelopeFingerprint = null);

internal sealed record RearmFolderKeyEnvelopeRequest(
    string FolderId,
    int KeyVersion);

internal sealed record PutFolderKeyEnvelopesRequest(
    string FolderId,
    int KeyVersion,
    FolderKeyEnvelopeEntry[] Envelopes);

/// <summary>
/// Nullable, so a body lacking "enabled" yields null rather than false; the attribute pins the JSON
/// name whatever naming policy is set.
/// </summary>
internal sealed record ClipboardE2eToggleRequest(
    [property: JsonPropertyName("enabled")] bool? Enabled);
