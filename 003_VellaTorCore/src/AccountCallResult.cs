namespace VellaTor.Core;

/// <summary>How an account call to the relay ended; Error names the failure when Ok is false.</summary>
public sealed record AccountCallResult(bool Ok, string? Error)
{
    public static AccountCallResult Success { get; } = new(true, null);

    public static AccountCallResult Fail(string error) => new(false, error);
}
