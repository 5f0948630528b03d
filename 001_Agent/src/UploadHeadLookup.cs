/*
 * Types for conflict-check reads of relay heads: a 503 HttpRequestException naming the route, used
 * to defer an upload when heads are unreadable; a lookup result with flags derived from its state;
 * and a confirmation result that may carry a head.
 */
using System.Net;
using System.Net.Http;
using VellaTor.Agent;

internal sealed class RelayHeadUnreadableException : HttpRequestException
{
    public RelayHeadUnreadableException(string route)
        : base($"Upload deferred: relay heads unreadable while checking an upload conflict (route={route})",
            inner: null, statusCode: HttpStatusCode.ServiceUnavailable) { }
}

/// <summary>A conflict-check head lookup outcome. Unreadable and RestageRequired defer;
/// only <see cref="RelayHeadLookupState.Holds"/> exposes a holding head.</summary>
internal readonly record struct RelayHeadLookupResult(RelayHeadLookupState State, ServerFileRecord? Head)
{
    public bool MustDefer => State is RelayHeadLookupState.Unreadable or RelayHeadLookupState.RestageRequired;
    public bool IsRestageRequired => State == RelayHeadLookupState.RestageRequired;
    /// <summary>
    /// A head paired with any state other than Holds is never exposed through this property.
    /// </summary>
    public ServerFileRecord? HoldingHead => State == RelayHeadLookupState.Holds ? Head : null;
}

internal readonly record struct RelayHeadConfirmationResult(RelayHeadConfirmationState State, ServerFileRecord? Head = null);
