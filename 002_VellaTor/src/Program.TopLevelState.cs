using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using VellaTor;
using VellaTor.Core.Email;
using VellaTor.Core.Push;
using VellaTor.Core.Storage;
using VellaTor.Server;
using VellaTor.Server.Concurrency;
using VellaTor.Server.Services;
using VellaTor.Server.Storage;

/// <summary>
/// The server's shared state. The start sets these once before the first request; the handlers,
/// jobs and loops in the other Program pieces read them.
/// </summary>
internal partial class Program
{
    // Configuration and host.
    internal static ServerOptions options = null!;
    internal static WebApplication app = null!;
    internal static string storageRoot = null!;
    /// <summary>The metadata database: meta.db under the storage root.</summary>
    internal static string metadataDbPath = null!;
    internal static string uploadStagingRoot = null!;
    internal static DateTime serverStartTime = DateTime.UtcNow;

    // Stores and services.
    internal static WriteLockManager locker = null!;
    internal static IBlobStorage stagedBlobStorage = null!;
    internal static StagedCapReservationLedger stagedCapLedger = null!;
    internal static QuotaReservationLedger uploadQuotaLedger = null!;
    internal static LifecycleLedgerService lifecycleLedger = null!;
    internal static DeviceKeyChallengeStore deviceKeyChallenges = null!;
    internal static IEmailSender? emailSender;
    internal static IPushSender pushSender = null!;
    internal static TunnelBroker? tunnelBroker;
    internal static string contactClipboardRelayDomain = null!;

    // Billing (Paddle); the catalog is unconfigured unless billing is set up.
    internal static PaddleCatalog? paddleCatalog;
    internal static HttpClient paddleHttpClient = null!;
    internal static string? paddleEnvironment;
    internal static string? paddleApiKey;
    internal static string? paddleWebhookSecret;
    internal static PaddleWebhookSourceAllowlist paddleWebhookSources = null!;

    // In-memory relays between devices.
    internal static readonly ConcurrentDictionary<string, BrowseRelayRequest> browseRequests = new(StringComparer.Ordinal);
    internal static readonly ConcurrentDictionary<string, AgentCommandRequest> agentCommands = new(StringComparer.Ordinal);
    internal static readonly ConcurrentDictionary<string, SyncCheckRound> syncCheckRounds = new(StringComparer.Ordinal);
    /// <summary>When each device last took part in a sync check.</summary>
    internal static readonly ConcurrentDictionary<string, DateTimeOffset> syncCheckParticipation = new(StringComparer.Ordinal);
    /// <summary>Sync progress reported by each device, per folder.</summary>
    internal static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, DeviceSyncProgress>> folderSyncProgress = new(StringComparer.Ordinal);
    internal static TimeSpan syncProgressFreshness = TimeSpan.FromMinutes(2);
    internal static TimeSpan syncProgressTestDelay = TimeSpan.Zero;
    internal static TimeSpan browseFetchRequestTtl = TimeSpan.FromMinutes(5);

    // Retention and readiness.
    internal static int accountDeletionEvidenceRetentionDays;
    /// <summary>Busy write-lock timeouts within the window above which /health/ready fails; 0 turns the check off.</summary>
    internal static int readyMaxBusyTimeouts;
    internal static int readyBusyWindowSeconds;

    // Request barriers that tests set to hold racing requests together; null in normal runs.
    internal static TestOnlyRequestBarrier? membershipTestBarrier;
    internal static TestOnlyRequestBarrier? deferredConsumeRaceTestBarrier;
    internal static TestOnlyRequestBarrier? consumeBeforeInsertTestBarrier;
    internal static TestOnlyRequestBarrier? consumeAfterRevokeTestBarrier;
    internal static TestOnlyRequestBarrier? inviteCreateTestBarrier;
    internal static TestOnlyRequestBarrier? inviteCreateAfterRemoveTestBarrier;

    // Counters for /metrics and /stats (changed with Interlocked).
    internal static long uploadsCounter;
    internal static long downloadsCounter;
    internal static long deletesCounter;
    internal static long renamesCounter;
    internal static long writesCounter;
    internal static long errorsCounter;
    internal static readonly StrongBox<long> activeConnections = new();
    internal static long uploadBytesTotalCounter;
    internal static long downloadBytesTotalCounter;
    internal static long drainedBlobDownloadsCounter;
    internal static long packageCorruptionsCounter;
    internal static long stagedRepairRequestsCounter;
    internal static long stagedRepairItemsCounter;
    internal static long stagedBlobMissingDownloadsCounter;
    internal static long stagedBlobsExpiredTtlCounter;
    internal static long stagedBlobsExpiredQuotaCounter;
    internal static long stagedBlobsExpiredRepairCounter;
    internal static long evictionsTtlCounter;
    internal static long evictionsQuotaCounter;
    internal static long evictionsSweepCounter;
    internal static long evictionsManualCounter;
    internal static long ttlExpiredTotalCounter;
    internal static long ttlLatestUndeliveredExpiredCounter;
    internal static long cleanupFailuresTotalCounter;
    internal static long maintenanceSweepRunsCounter;
    internal static long maintenanceSweepFailuresCounter;
    internal static long maintenanceSweepAckedInspectedCounter;
    internal static long maintenanceSweepAckedDeletedCounter;
    internal static readonly RestageTreadmillCounter restageTreadmillCounter = new();

    // Maintenance sweep status.
    internal static DateTime? lastSweepUtc;
    internal static int lastSweepEvicted;
    internal static int lastSweepErrors;
    internal static DateTimeOffset? lastMaintenanceSweepAtUtc;
    internal static DateTimeOffset? lastMaintenanceSweepFailureAtUtc;
    internal static string? lastMaintenanceSweepError;
    internal static DateTimeOffset? lastStagedRepairAtUtc;

    // Startup audit status.
    internal static DateTimeOffset? startupAuditAtUtc;
    internal static bool startupAuditCompleted;
    internal static bool startupAuditFailed;
    internal static string? startupAuditError;
    internal static StagedRepairResult startupAuditRepair = new(0, 0);
    internal static AckedBlobCleanupResult startupAuditAckedCleanup = new(0, 0);
    internal static int startupAuditOrphanDeleted;
}
