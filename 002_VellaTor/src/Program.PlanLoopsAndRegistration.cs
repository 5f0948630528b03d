/*
 * Runs two background Paddle billing sweeps and wraps device registration and the monetization
 * checks. The plan-change loop first pushes due scheduled downgrades to Paddle, then applies local
 * entitlements for changes Paddle has already taken. Each change is guarded by a per-subscription
 * operation lease plus a claim carrying a lease token that later status updates must present. The
 * reconciliation loop matches Paddle's subscription list against locally linked customers. Both
 * loops run until the application begins stopping, log errors through Telemetry instead of
 * exiting, and sleep a clamped interval between sweeps.
 */
using System.Collections.Concurrent;
using System.Buffers;
using System.Buffers.Binary;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Net.WebSockets;
using System.Data.Common;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using FastRsync.Signature;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.Sqlite;
using Npgsql;
using Serilog;
using Serilog.Events;
using VellaTor.Core.Auth;
using VellaTor.Core.Diagnostics;
using VellaTor.Server;
using VellaTor.Server.ContactClipboard;
using VellaTor.Server.Contacts;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.FileProviders;

internal partial class Program
{
  private sealed partial class ServerHostContext
  {
    /// <summary>
    /// Loops until application shutdown, sweeping scheduled plan changes every interval.
    /// </summary>
    internal async Task RunScheduledPlanChangeLoopAsync()
    {
      var stoppingToken = app.Lifetime.ApplicationStopping;
      // A missing or non-numeric variable gives 5 minutes, and the clamp keeps the result within 1
      // to 5, so 30 becomes 5 and 0 becomes 1.
      var configuredMinutes = int.TryParse(
        Environment.GetEnvironmentVariable("VELLATOR_PADDLE_PLAN_CHANGE_INTERVAL_MINUTES"),
        out var parsedMinutes)
        ? parsedMinutes
        : 5;
      var interval = TimeSpan.FromMinutes(Math.Clamp(configuredMinutes, 1, 5));

      while (!stoppingToken.IsCancellationRequested)
      {
        try
        {
          // The client and the stores are built anew on each sweep and are not kept between
          // iterations.
          var api = new PaddleApiClient(paddleHttpClient, paddleEnvironment, paddleApiKey);
          var planChangeStore = new PaddlePlanChangeStore(metadataDbPath);
          var operationStore = new PaddleSubscriptionOperationStore(metadataDbPath);

          foreach (var change in await planChangeStore.GetDueAsync(DateTimeOffset.UtcNow))
          {
            // The lease serializes work per subscription; null means another operation holds it,
            // so the change is skipped untouched until a later sweep.
            var operationLease = await operationStore.TryAcquireAsync(
              change.SubscriptionId,
              "scheduled_plan_change",
              DateTimeOffset.UtcNow);
            if (operationLease is null)
            {
              continue;
            }

            // Declared outside the try so the catch can tell whether the claim succeeded before it
            // records a failure.
            ScheduledPaddlePlanChange claimed = null;
            try
            {
              // A null claim means this worker did not win the change, so nothing more is done
              // with it.
              claimed = await planChangeStore.TryClaimAsync(change, DateTimeOffset.UtcNow);
              if (claimed is null)
              {
                continue;
              }

              var now = DateTimeOffset.UtcNow;
              // The change must be sent to Paddle before EffectiveAt minus
              // LatestSafeAttemptLeadTime. With EffectiveAt at 12:00 and a one-hour lead time, any
              // attempt after 11:00 is marked missed and is not sent.
              if (now > claimed.EffectiveAt.Subtract(PaddlePlanChangeStore.LatestSafeAttemptLeadTime))
              {
                await planChangeStore.MarkLockWindowMissedAsync(claimed.Id, claimed.LeaseToken, now);
                Telemetry.CaptureNotice(
                  "Scheduled Paddle downgrade was stopped because its safe pre-renewal update window was missed.",
                  "billing",
                  new[] { "paddle.plan_change.lock_window_missed" });
                continue;
              }

              var entitlement = await new PaddleBillingStore(metadataDbPath, paddleCatalog, options.FounderLifetimeCap, null)
                .ResolveEntitlementAsync(claimed.UserId, DateTimeOffset.UtcNow);
              var workspace = await ResolveTeamWorkspaceSummaryAsync(
                metadataDbPath,
                claimed.UserId,
                entitlement,
                stoppingToken,
                false);

              // With no team workspace, the owner counts as one plus collaborators, so 3
              // collaborators gives 4. Otherwise used and reserved seats are summed.
              var currentParticipants = workspace is null
                ? 1 + await CollaboratorCapacity.CountAsync(metadataDbPath, claimed.UserId, stoppingToken)
                : workspace.Usage + workspace.Reserved;
              var targetCapacity = PaddleSubscriptionChangePolicy.ParticipantCapacity(claimed.TargetPlanId);
              // The comparison is strict, so usage exactly equal to the target capacity still
              // allows the downgrade.
              if (currentParticipants > targetCapacity)
              {
                await planChangeStore.MarkCapacityExceededAsync(
                  claimed.Id,
                  claimed.LeaseToken,
                  currentParticipants,
                  targetCapacity,
                  DateTimeOffset.UtcNow);
                Telemetry.CaptureNotice(
                  "Scheduled Paddle downgrade was canceled because current participant usage exceeds the target plan capacity.",
                  "billing",
                  new[] { "paddle.plan_change.capacity_exceeded" });
                continue;
              }

              // The "do_not_bill" proration mode changes the price at Paddle without charging or
              // crediting the difference now.
              await api.ApplySubscriptionChangeAsync(claimed.SubscriptionId, claimed.TargetPriceId, "do_not_bill", stoppingToken);
              // Only Paddle's side is recorded here; the local entitlement is switched by the
              // second pass below.
              await planChangeStore.MarkPaddleAppliedAsync(claimed.Id, claimed.LeaseToken, DateTimeOffset.UtcNow);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
              // This break leaves only the foreach. The cancelled delay at the bottom then ends
              // the outer loop.
              break;
            }
            catch (Exception ex)
            {
              // A failure is recorded only for a claimed change. RecordFailureAsync decides from
              // the attempt count and EffectiveAt whether another attempt is allowed, and the
              // message reflects that.
              var willRetry = claimed is not null && await planChangeStore.RecordFailureAsync(
                claimed.Id,
                claimed.LeaseToken,
                claimed.AttemptCount,
                ex.Message,
                claimed.EffectiveAt,
                DateTimeOffset.UtcNow);
              Telemetry.CaptureError(
                willRetry
                  ? "Scheduled Paddle downgrade failed and will be retried before the Paddle lock window."
                  : "Scheduled Paddle downgrade failed and was stopped before the Paddle lock window.",
                ex);
            }
            finally
            {
              // Runs on every path, including each continue, so a skipped or failed change never
              // keeps the subscription lease.
              await operationStore.ReleaseAsync(operationLease);
            }
          }

          // Second phase: changes already applied at Paddle whose local entitlement switch is now
          // due.
          foreach (var change in await planChangeStore.GetAppliedEntitlementsDueAsync(DateTimeOffset.UtcNow))
          {
            var operationLease = await operationStore.TryAcquireAsync(
              change.SubscriptionId,
              "scheduled_entitlement_change",
              DateTimeOffset.UtcNow);
            if (operationLease is null)
            {
              continue;
            }

            // There is no catch here, so an exception aborts the rest of this sweep and reaches
            // the outer handler.
            try
            {
              var claimed = await planChangeStore.TryClaimAppliedEntitlementAsync(change, DateTimeOffset.UtcNow);
              if (claimed is null)
              {
                continue;
              }

              var applied = await new PaddleBillingStore(metadataDbPath, paddleCatalog, options.FounderLifetimeCap, null)
                .ApplyScheduledPlanEntitlementAsync(claimed, DateTimeOffset.UtcNow);
              // A false result means the claimed proof does not match provider state yet, so the
              // entitlement is deferred rather than completed.
              if (applied)
              {
                await planChangeStore.CompleteEntitlementAsync(claimed.Id, claimed.LeaseToken, DateTimeOffset.UtcNow);
              }
              else
              {
                await planChangeStore.DeferEntitlementProofAsync(claimed.Id, claimed.LeaseToken, DateTimeOffset.UtcNow);
                Telemetry.CaptureNotice(
                  "Scheduled Paddle entitlement was deferred because its claimed proof does not yet match provider state.",
                  "billing",
                  new[] { "paddle.plan_change.entitlement_proof_deferred" });
              }
            }
            finally
            {
              await operationStore.ReleaseAsync(operationLease);
            }
          }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
          break;
        }
        catch (Exception ex)
        {
          // A failed sweep is logged and the loop still waits and runs again.
          Telemetry.CaptureError("Scheduled Paddle plan-change sweep failed.", ex);
        }

        try
        {
          await Task.Delay(interval, stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
          break;
        }
      }
    }

    /// <summary>
    /// Loops until application shutdown, reconciling local subscription records with Paddle every
    /// interval.
    /// </summary>
    internal async Task RunSubscriptionReconciliationLoopAsync()
    {
      var stoppingToken = app.Lifetime.ApplicationStopping;
      var configuredMinutes = int.TryParse(
        Environment.GetEnvironmentVariable("VELLATOR_PADDLE_RECONCILE_INTERVAL_MINUTES"),
        out var parsedMinutes)
        ? parsedMinutes
        : 360;
      // The default is 360 minutes, clamped to between 15 minutes and 1440 minutes (one day).
      var interval = TimeSpan.FromMinutes(Math.Clamp(configuredMinutes, 15, 1440));

      while (!stoppingToken.IsCancellationRequested)
      {
        try
        {
          var store = new PaddleBillingStore(metadataDbPath, paddleCatalog, null, null);
          var api = new PaddleApiClient(paddleHttpClient, paddleEnvironment, paddleApiKey);
          // The observation is captured before Paddle is listed and is passed to every
          // per-customer reconcile in this sweep.
          var observation = await store.CaptureSubscriptionObservationAsync(stoppingToken);
          var subscriptions = await api.ListSubscriptionsAsync(stoppingToken);
          // Customer ids are grouped with ordinal comparison, so ids differing only in case stay
          // separate.
          var subscriptionsByCustomer = subscriptions
            .GroupBy(subscription => subscription.CustomerId, StringComparer.Ordinal)
            .ToDictionary(
              group => group.Key,
              group => (IReadOnlyList<PaddleSubscriptionSnapshot>)group.ToList(),
              StringComparer.Ordinal);
          var linkedCustomerIds = await store.GetLinkedCustomerIdsAsync();
          // Linked customers absent from Paddle's list are still visited, and the lookup below
          // hands them an empty list.
          var customerIds = linkedCustomerIds
            .Concat(subscriptionsByCustomer.Keys)
            .Distinct(StringComparer.Ordinal)
            .ToList();

          foreach (var customerId in customerIds)
          {
            try
            {
              var reconciled = await store.ReconcileSubscriptionsAsync(
                customerId,
                subscriptionsByCustomer.GetValueOrDefault(customerId) ?? Array.Empty<PaddleSubscriptionSnapshot>(),
                DateTimeOffset.UtcNow,
                observation,
                stoppingToken);
              // When the bulk snapshot cannot settle a customer, that customer's subscriptions are
              // fetched fresh from Paddle.
              if (!reconciled)
              {
                await store.ReconcileFreshSubscriptionsAsync(customerId, api, stoppingToken);
              }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
              break;
            }
            catch (Exception ex)
            {
              // A failure for one customer is logged and the sweep moves on to the next.
              Telemetry.CaptureError("Paddle subscription reconciliation failed for a linked customer.", ex);
            }
          }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
          break;
        }
        catch (Exception ex)
        {
          Telemetry.CaptureError("Paddle subscription reconciliation sweep failed.", ex);
        }

        try
        {
          await Task.Delay(interval, stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
          break;
        }
      }
    }

    /// <summary>
    /// Forwards to UpsertDeviceAsync, passing IsMonetizationEnabled as the eligibility check.
    /// </summary>
    internal Task<DeviceRegistrationRecord> RegisterDeviceAsync(
      string dbPath,
      string deviceId,
      string userId,
      string deviceName,
      string platform,
      string publicKey,
      DateTimeOffset nowUtc,
      bool allowUnrevoke = true,
      bool? e2eSupported = null,
      string e2ePublicKey = null,
      bool? clipboardE2eSupported = null,
      bool? isServerAgent = null,
      bool? fullFolderSyncSupported = null,
      string trafficType = "real",
      LifecycleLedgerService lifecycleLedger = null,
      string clientVersion = "unknown",
      EmailDeviceBindingProof emailBindingProof = null)
    {
      return UpsertDeviceAsync(
        dbPath,
        deviceId,
        userId,
        deviceName,
        platform,
        publicKey,
        nowUtc,
        allowUnrevoke,
        e2eSupported,
        e2ePublicKey,
        clipboardE2eSupported,
        isServerAgent,
        fullFolderSyncSupported,
        trafficType,
        lifecycleLedger,
        clientVersion,
        emailBindingProof,
        IsMonetizationEnabled);
    }

    /// <summary>
    /// Same forwarding as RegisterDeviceAsync but inside the caller's connection and transaction,
    /// with an optional trusted key replacement for contact clipboard keys.
    /// </summary>
    internal Task<DeviceRegistrationRecord> RegisterDeviceInTransactionAsync(
      DbConnection connection,
      DbTransaction transaction,
      string deviceId,
      string userId,
      string deviceName,
      string platform,
      string publicKey,
      DateTimeOffset nowUtc,
      bool allowUnrevoke = true,
      bool? e2eSupported = null,
      string e2ePublicKey = null,
      bool? clipboardE2eSupported = null,
      bool? isServerAgent = null,
      bool? fullFolderSyncSupported = null,
      string trafficType = "real",
      LifecycleLedgerService lifecycleLedger = null,
      string clientVersion = "unknown",
      CancellationToken cancellationToken = default,
      EmailDeviceBindingProof emailBindingProof = null,
      ContactClipboardKeysetStore.TrustedDeviceKeyReplacement trustedReplacement = null)
    {
      return UpsertDeviceRegistrationInTransactionAsync(
        connection,
        transaction,
        deviceId,
        userId,
        deviceName,
        platform,
        publicKey,
        nowUtc,
        allowUnrevoke,
        e2eSupported,
        e2ePublicKey,
        clipboardE2eSupported,
        isServerAgent,
        fullFolderSyncSupported,
        trafficType,
        lifecycleLedger,
        clientVersion,
        cancellationToken,
        emailBindingProof,
        trustedReplacement,
        IsMonetizationEnabled);
    }

    internal async Task<LifecycleAggregateSnapshot> GetLifecycleAggregatesAsync(string dbPath)
    {
      // Aggregates are computed as of the current UTC time.
      return await lifecycleLedger.GetAggregatesAsync(dbPath, DateTimeOffset.UtcNow);
    }

    internal bool IsUserMonetizationEnabled(UserRecord user)
    {
      // A null user is never monetized.
      return user is not null && IsMonetizationEnabled(user.MonetizationEligible);
    }

    internal bool IsMonetizationEnabled(bool accountEligible)
    {
      // Both the Paddle catalog must be configured and the payments mode must allow the account's
      // eligibility.
      return paddleCatalog.IsConfigured
        && MonetizationEligibility.IsAccountEnabled(options.PaymentsMode, accountEligible);
    }
  }
}
