/*
 * Immutable record describing one item in a batch send: its source file and stamp, optional
 * prepared payload and wire details, a JSON envelope, and remote status fields.
 */
using System.Text.Json;

namespace VellaTor.Launcher.Cross.State;

/// <summary>
/// Only the first seven values are required; the rest default, so a new item starts with
/// UploadState "missing", SlotState "reserved", DeliveryEvidence "none" and RemoteStateRevision 0.
/// </summary>
internal sealed record BatchSendItem(
    int Index,
    string ClientTransferId,
    string LogicalFileName,
    long LogicalLength,
    string SourceIdentity,
    string SourcePath,
    long SourceStamp,
    string? LogicalHash = null,
    string? PreparedPayloadRef = null,
    string? EnvelopeDigest = null,
    long? WireLength = null,
    string? WireHash = null,
    JsonElement? Envelope = null,
    string? RemoteTransferId = null,
    string UploadState = "missing",
    string SlotState = "reserved",
    string DeliveryEvidence = "none",
    string? LastErrorCode = null,
    long RemoteStateRevision = 0);
