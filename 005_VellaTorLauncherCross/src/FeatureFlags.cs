/*
 * Holds fixed feature switches, plus two batch-send switches that are re-read from environment
 * variables on every access.
 */
namespace VellaTor.Launcher.Cross;

internal static class FeatureFlags
{
    internal const bool ContactClipboard = true;

    internal static bool DesktopBatchOwnSend =>
        AdmissionEnabled("VELLATOR_DESKTOP_BATCH_OWN_SEND");

    internal static bool DesktopBatchContactSend =>
        AdmissionEnabled("VELLATOR_DESKTOP_BATCH_CONTACT_SEND");

    private static bool AdmissionEnabled(string name)
    {
        string? value = Environment.GetEnvironmentVariable(name)?.Trim().ToLowerInvariant();
        // An unset variable gives null, which passes, so the flag defaults on. Only off, false or
        // 0, after trimming and lowercasing, turn it off.
        return value is not ("off" or "false" or "0");
    }

    internal static readonly bool Contacts = true;

    internal static readonly bool Monetization = true;

    internal static readonly bool AttentionModel = true;

    internal static readonly bool Payments = false;
}
