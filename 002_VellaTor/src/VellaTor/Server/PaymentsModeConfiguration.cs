namespace VellaTor.Server;

/// <summary>
/// The relay's payments mode (<see cref="ServerOptions.PaymentsMode"/>): "off" (the default: no
/// billing calls at all), "sandbox" (Paddle's test environment) or "live". Anything else counts
/// as off, so a typo can never start charging.
/// </summary>
internal static class PaymentsModeConfiguration
{
    internal const string Off = "off";
    internal const string Sandbox = "sandbox";
    internal const string Live = "live";

    internal static string Normalize(string? paymentsMode) =>
        paymentsMode?.Trim().ToLowerInvariant() switch
        {
            Sandbox => Sandbox,
            Live => Live,
            _ => Off
        };

    /// <summary>True when the relay may change anything at the billing provider (sandbox or live).</summary>
    internal static bool AllowsExternalMutations(string? paymentsMode) => Normalize(paymentsMode) != Off;
}
