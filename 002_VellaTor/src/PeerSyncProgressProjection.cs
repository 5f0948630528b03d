/*
 * Immutable record types that describe peer sync progress. One record holds a single device's
 * freshness, pending uploads and syncable inventory. An aggregate projection carries peer-level
 * flags and counts alongside the list of those device states. Two slimmer per-device records carry
 * reporting and contribution fields only.
 */
using System;
using System.Collections.Generic;

internal sealed record EligibleSyncDevice(
    string DeviceId,
    string? UserId = null);

internal sealed record PeerSyncProgressState(
    string DeviceId,
    string Freshness,
    DateTimeOffset? ReportedAtUtc,
    int PendingUploads,
    int SyncableCount,
    long SyncableBytes,
    bool SyncableInventoryKnown,
    int ExcludedItems);

internal sealed record PeerSyncProgressProjection(
    bool PeerStateKnown,
    bool PeerSyncing,
    int PeerPendingUploads,
    bool PeerInventoryKnown,
    int PeerSyncableCount,
    long PeerSyncableBytes,
    int PeerExcludedItems,
    IReadOnlyList<PeerSyncProgressState> PeerReporters,
    int OwnerPendingDecisions = 0);

internal sealed record PublicPeerSyncProgressReporter(
    string DeviceId,
    string Freshness,
    DateTimeOffset? ReportedAtUtc);

internal sealed record PublicPeerSyncProgressContributor(
    string DeviceId,
    int PendingUploads,
    int SyncableCount,
    long SyncableBytes,
    DateTimeOffset? ReportedAtUtc);
