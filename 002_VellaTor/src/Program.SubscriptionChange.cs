/*
 * Handles a signed-in user's request to move their Paddle subscription to another plan or billing
 * period. The gates run in order: authentication, no active account deletion, a payments mode that
 * allows external mutations, configured Paddle credentials, and a supported target price. Team
 * plans are refused with a conflict, whether requested or currently held. Downgrades are stored
 * for the end of the current period, while other changes go through a coordinator that calls the
 * Paddle API. Each path holds its own per-subscription operation lease, and the handler maps the
 * outcome to an HTTP response.
 */
using System.Linq;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using VellaTor.Core.Data;
using VellaTor.Core.Diagnostics;
using VellaTor.Server;
using VellaTor.Server.Contacts;

internal partial class Program
{
static async Task<IResult> HandleChangePaddleSubscriptionAsync(
  HttpRequest request,
  PaddleSubscriptionChangeRequest payload,
  CancellationToken cancellationToken)
{
  var (session, authFailure) = await RequireSignedInUserAsync(request, metadataDbPath);
  if (authFailure != null)
  {
    return authFailure;
  }

  // A change is refused while a deletion job for this user is active, before any subscription
  // state is read.
  if (await new AccountDeletionJobStore(metadataDbPath).IsActiveAsync(session.UserId))
  {
    return Results.Conflict(new { error = "account_deletion_in_progress" });
  }

  if (!PaymentsModeConfiguration.AllowsExternalMutations(options.PaymentsMode))
  {
    return Results.Problem(
      statusCode: StatusCodes.Status503ServiceUnavailable,
      title: "Paddle subscription changes are disabled",
      extensions: new Dictionary<string, object?> { ["reasonCode"] = "payments_disabled" });
  }

  if (string.IsNullOrWhiteSpace(paddleEnvironment) || string.IsNullOrWhiteSpace(paddleApiKey))
  {
    return Results.Problem(
      statusCode: StatusCodes.Status503ServiceUnavailable,
      title: "Paddle subscription management is not configured");
  }

  // Both inputs are trimmed and lower-cased before comparison, so " Annual " becomes "annual"; a
  // null value is treated as empty and will fail the checks below.
  var plan = (payload.Plan ?? string.Empty).Trim().ToLowerInvariant();
  var billingPeriod = (payload.BillingPeriod ?? string.Empty).Trim().ToLowerInvariant();
  if (plan.StartsWith("team_", StringComparison.Ordinal))
  {
    return Results.Conflict(new { error = "team_checkout_required" });
  }

  var price = paddleCatalog.Resolve(plan, billingPeriod);
  // Team plans were already rejected above, so only "pro" with "monthly" or "annual" can pass
  // here, and the catalog must also resolve a price for it.
  if (price is null
      || plan is not ("pro" or "team_10" or "team_20" or "team_30")
      || billingPeriod is not ("monthly" or "annual"))
  {
    return Results.BadRequest(new { error = "unsupported_subscription_change" });
  }

  var billing = new PaddleBillingStore(metadataDbPath, paddleCatalog, options.FounderLifetimeCap, null);
  var subscription = await billing.ResolveActiveSubscriptionForUserAsync(session.UserId);
  if (subscription?.PlanId is null)
  {
    return Results.NotFound(new { error = "active_subscription_not_found" });
  }

  if (subscription.PlanId.StartsWith("team_", StringComparison.Ordinal))
  {
    return Results.Conflict(new { error = "team_checkout_required" });
  }

  // When the target matches the current plan and period, the store is still asked to finalize a
  // matching immediate authorization for this price before the no-op conflict is returned.
  if (subscription.PlanId == plan && subscription.BillingPeriod == billingPeriod)
  {
    await new PaddlePlanChangeStore(metadataDbPath).FinalizeMatchingImmediateAuthorizationAsync(
      session.UserId, subscription.SubscriptionId, plan, billingPeriod, price.PriceId, DateTimeOffset.UtcNow);
    return Results.Conflict(new { error = "subscription_change_is_noop" });
  }

  var team = await LoadTeamWorkspaceSummaryAsync(metadataDbPath, session.UserId, paddleCatalog, options.FounderLifetimeCap, cancellationToken, false);
  // Without a team workspace, the count is the owner plus collaborators, for example 1 + 3 = 4.
  // With a workspace, it is the used seats plus reserved seats. The conflict reports both numbers
  // when the count exceeds the target plan's capacity.
  var participants = team is null
    ? 1 + await CollaboratorCapacity.CountAsync(metadataDbPath, session.UserId, cancellationToken)
    : team.Usage + team.Reserved;
  var capacity = PaddleSubscriptionChangePolicy.ParticipantCapacity(plan);
  if (participants > capacity)
  {
    return Results.Conflict(new { error = "team_capacity_exceeded", participants, capacity });
  }

  if (PaddleSubscriptionChangePolicy.IsDowngrade(subscription.PlanId, subscription.BillingPeriod, plan, billingPeriod))
  {
    var now = DateTimeOffset.UtcNow;
    // A downgrade needs a parseable period end that is at least the store's initial lead time
    // away. An unparseable value gets the same conflict as an end that is too close.
    if (!DateTimeOffset.TryParse(subscription.PeriodEndsAt, out var periodEndsAt)
        || periodEndsAt - now < PaddlePlanChangeStore.InitialAttemptLeadTime)
    {
      return Results.Conflict(new { error = "subscription_period_end_too_close" });
    }

    var scheduleOperations = new PaddleSubscriptionOperationStore(metadataDbPath);
    // The lease is keyed by subscription ID and operation name. A null lease means another holder
    // has it, and the finally block releases the lease even if scheduling throws.
    var scheduleLease = await scheduleOperations.TryAcquireAsync(subscription.SubscriptionId, "schedule_plan_change", now);
    if (scheduleLease is null)
    {
      return Results.Conflict(new { error = "subscription_change_in_progress" });
    }

    try
    {
      var scheduled = await new PaddlePlanChangeStore(metadataDbPath).ScheduleAsync(
        session.UserId, subscription.SubscriptionId, subscription.PlanId, plan, billingPeriod, price.PriceId, periodEndsAt, now);
      return Results.Accepted(null, new
      {
        status = "downgrade_scheduled",
        changeId = scheduled.Id,
        targetPlan = scheduled.TargetPlanId,
        targetBillingPeriod = scheduled.TargetBillingPeriod,
        effectiveAt = scheduled.EffectiveAt.UtcDateTime.ToString("O")
      });
    }
    finally
    {
      await scheduleOperations.ReleaseAsync(scheduleLease);
    }
  }

  var operations = new PaddleSubscriptionOperationStore(metadataDbPath);
  // Changes not classed as downgrades take effect immediately, under a lease with a different
  // operation name from the scheduling path.
  var lease = await operations.TryAcquireAsync(subscription.SubscriptionId, "immediate_plan_change", DateTimeOffset.UtcNow);
  if (lease is null)
  {
    return Results.Conflict(new { error = "subscription_change_in_progress" });
  }

  try
  {
    var coordinator = new PaddleImmediatePlanChangeCoordinator(
      metadataDbPath,
      paddleCatalog,
      new PaddleApiClient(paddleHttpClient, paddleEnvironment, paddleApiKey),
      null);
    var change = await coordinator.ExecuteAsync(session.UserId, subscription, plan, billingPeriod, price.PriceId, cancellationToken);
    // A Failed outcome is logged here. It has no arm of its own in the switch below, so it falls
    // to the default 502 response.
    if (change.Outcome == PaddleImmediatePlanChangeOutcome.Failed)
    {
      app.Logger.LogError(change.Error, "Failed to apply Paddle subscription change for user {UserId}", session.UserId);
    }

    return change.Outcome switch
    {
      PaddleImmediatePlanChangeOutcome.ProviderOwnerMismatch => Results.Conflict(new { error = "subscription_owner_mismatch" }),
      PaddleImmediatePlanChangeOutcome.Recovered => Results.Ok(new
      {
        status = "subscription_change_recovered",
        plan,
        billingPeriod,
        subscription = change.ProviderSnapshot
      }),
      PaddleImmediatePlanChangeOutcome.PendingProviderConfirmation => Results.Accepted(null, new
      {
        status = "subscription_change_pending_provider_confirmation",
        plan,
        billingPeriod
      }),
      PaddleImmediatePlanChangeOutcome.Applied => Results.Ok(new
      {
        plan,
        billingPeriod,
        prorationBillingMode = "prorated_immediately",
        onPaymentFailure = "prevent_change",
        subscription = change.UpdatedSubscription
      }),
      _ => Results.Problem(statusCode: StatusCodes.Status502BadGateway, title: "Could not apply subscription change")
    };
  }
  finally
  {
    // Released on every exit from the try block, including exceptions thrown by the coordinator.
    await operations.ReleaseAsync(lease);
  }
}

/// <summary>
/// Builds a predicate that keeps subscriptions whose status is not "canceled" and whose ID is not
/// in the given leased set.
/// </summary>
Func<PaddleSubscriptionSnapshot, bool> UnleasedLiveSubscriptionFilter(HashSet<string> leasedIds)
{
  return subscription => subscription.Status != "canceled" && !leasedIds.Contains(subscription.Id);
}

}
