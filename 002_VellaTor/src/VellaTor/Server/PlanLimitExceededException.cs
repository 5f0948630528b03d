namespace VellaTor.Server;

/// <summary>
/// A plan boundary refused the request (device, share-link or collaborator count). Handlers
/// answer it with 409 and <see cref="ResponseBody"/>, which names the reason code the clients
/// switch on, the current usage against the limit, and the plan that would lift it (null when no
/// upgrade applies, for example while a scheduled plan change caps the limit).
/// </summary>
internal sealed class PlanLimitExceededException : Exception
{
    public PlanLimitExceededException(
        string reasonCode,
        string message,
        int usage,
        int limit,
        string? recommendedPlan)
        : base(message)
    {
        ReasonCode = reasonCode;
        Usage = usage;
        Limit = limit;
        RecommendedPlan = recommendedPlan;
    }

    public string ReasonCode { get; }

    public int Usage { get; }

    public int Limit { get; }

    public string? RecommendedPlan { get; }

    /// <summary>The JSON body of the 409 answer.</summary>
    public object ResponseBody => new
    {
        error = ReasonCode,
        reasonCode = ReasonCode,
        message = Message,
        usage = Usage,
        limit = Limit,
        recommendedPlan = RecommendedPlan
    };
}
