/*
 * Immutable records hold recent lifecycle events and one paged result of them, with availability,
 * freshness and coverage status beside the page position.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace VellaTor.Server;

internal sealed record LifecycleRecentEvent(
    string SupportAlias,
    string DeviceSupportAlias,
    string EventType,
    DateTimeOffset OccurredAtUtc,
    string Platform,
    string ClientVersion,
    string TrafficType,
    string Outcome);

/// <summary>
/// CoverageStartUtc and NextPage are nullable, so readers must handle a missing start or next page.
/// </summary>
internal sealed record LifecycleRecentEventsSnapshot(
    bool Available,
    string UnavailableReason,
    string Freshness,
    string CoverageStatus,
    DateTimeOffset? CoverageStartUtc,
    int Page,
    int Limit,
    bool HasNext,
    int? NextPage,
    IReadOnlyList<LifecycleRecentEvent> Items);
