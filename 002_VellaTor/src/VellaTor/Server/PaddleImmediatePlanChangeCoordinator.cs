/*
 * Carries out an immediate, prorated Paddle plan change for a user's active subscription. It first
 * records an authorization in the plan-change store. It then reads the subscription from Paddle
 * and checks the owner, whether the target price is already in place, and whether Paddle still
 * shows the plan and period the caller expects. Only after those checks does it ask Paddle to
 * change the price and mark the authorization applied. Progress flags let the failure handler
 * decide whether to mark the authorization failed.
 */
using System.Net.Http;
using System.Text.Json;

namespace VellaTor.Server;

internal sealed record PaddleImmediatePlanChangeResult(
    PaddleImmediatePlanChangeOutcome Outcome,
    JsonElement? UpdatedSubscription = null,
    PaddleSubscriptionSnapshot? ProviderSnapshot = null,
    Exception? Error = null);

internal sealed class PaddleImmediatePlanChangeCoordinator(
    string databasePath,
    PaddleCatalog catalog,
    PaddleApiClient paddleApi,
    Func<DateTimeOffset>? clock = null)
{
    private readonly Func<DateTimeOffset> _clock = clock ?? (() => DateTimeOffset.UtcNow);

    internal async Task<PaddleImmediatePlanChangeResult> ExecuteAsync(
        string userId,
        PaddleActiveSubscription active,
        string targetPlanId,
        string targetBillingPeriod,
        string targetPriceId,
        CancellationToken cancellationToken)
    {
        // These flags record how far the steps got, for use in the catch block.
        ScheduledPaddlePlanChange? immediateAuthorization = null;
        var immediateAuthorizationCreated = false;
        var providerApplied = false;
        var providerMutationStarted = false;
        try
        {
            var changeStore = new PaddlePlanChangeStore(databasePath);
            var authorization = await changeStore.AuthorizeImmediateAsync(
                userId,
                active.SubscriptionId,
                active.PlanId,
                targetPlanId,
                targetBillingPeriod,
                targetPriceId,
                _clock());
            immediateAuthorization = authorization.Change;
            immediateAuthorizationCreated = authorization.Created;
            var providerSnapshot = await paddleApi.GetSubscriptionAsync(
                active.SubscriptionId,
                cancellationToken);
            // Stops before any change call when Paddle's customer differs from the linked one.
            if (!string.Equals(providerSnapshot.CustomerId, active.CustomerId, StringComparison.Ordinal))
            {
                await changeStore.MarkImmediateFailedAsync(
                    immediateAuthorization.Id,
                    "Paddle subscription owner did not match the linked customer.",
                    _clock());
                return new(PaddleImmediatePlanChangeOutcome.SubscriptionOwnerMismatch, ProviderSnapshot: providerSnapshot);
            }
            // A target price already active on Paddle is recorded as applied with no second change
            // call.
            if (providerSnapshot.Status is "active" or "trialing" &&
                string.Equals(providerSnapshot.PriceId, targetPriceId, StringComparison.Ordinal))
            {
                await changeStore.MarkImmediateAppliedAsync(
                    immediateAuthorization.Id,
                    userId,
                    active.SubscriptionId,
                    _clock());
                return new(PaddleImmediatePlanChangeOutcome.AlreadyApplied, ProviderSnapshot: providerSnapshot);
            }
            // Null for a price ID outside the catalog, which makes the plan comparison below fail.
            var providerCatalog = catalog.Resolve(providerSnapshot.PriceId);
            // Resolve the complete provider identity before failing closed.
            if (providerSnapshot.Status is not ("active" or "trialing") ||
                !string.Equals(providerCatalog?.PlanId, active.PlanId, StringComparison.Ordinal) ||
                !string.Equals(providerCatalog?.BillingPeriod, active.BillingPeriod, StringComparison.Ordinal))
            {
                // Leaves the authorization unmarked and reports that local subscription state must
                // be refreshed.
                return new(
                    PaddleImmediatePlanChangeOutcome.RequiresSubscriptionRefresh,
                    ProviderSnapshot: providerSnapshot);
            }
            // Set before the call so that an exception thrown by it is treated as possibly having
            // reached Paddle.
            providerMutationStarted = true;
            var updated = await paddleApi.ApplySubscriptionChangeAsync(
                active.SubscriptionId, targetPriceId, "prorated_immediately", cancellationToken);
            // Set only after Paddle succeeded, so a failure while marking applied never marks the
            // authorization failed.
            providerApplied = true;
            await changeStore.MarkImmediateAppliedAsync(
                immediateAuthorization.Id,
                userId,
                active.SubscriptionId,
                _clock());
            return new(PaddleImmediatePlanChangeOutcome.Applied, UpdatedSubscription: updated);
        }
        catch (Exception ex) when (ex is HttpRequestException
            or InvalidOperationException or InvalidDataException)
        {
            if (immediateAuthorization is not null &&
                !providerApplied &&
                PaddleApiClient.ShouldCancelImmediateAuthorization(
                    immediateAuthorizationCreated,
                    providerMutationStarted,
                    ex))
            {
                // A new store is needed because changeStore is scoped to the try block.
                await new PaddlePlanChangeStore(databasePath).MarkImmediateFailedAsync(
                    immediateAuthorization.Id, ex.Message, _clock());
            }
            return new(PaddleImmediatePlanChangeOutcome.Failed, Error: ex);
        }
    }
}
