using System.Threading.Tasks;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Whether each half of an immediate setting change took effect.
///
/// This is deliberately not "saved and applied". The OS half and the durable
/// write fail independently, and which one failed decides what the caller
/// tells the user:
/// <c>Restored</c> false is the state to repair — the switch may show a
/// setting the device is not acting on.
/// </summary>
internal readonly record struct ImmediateSettingResult(bool Saved, bool Restored);

/// <summary>
/// Holds the ordering rules for immediate setting changes so callers never hand-roll
/// apply-then-save.
/// </summary>
internal static class ImmediateSettingChange
{
    /// <summary>
    /// Applies the requested value to the device and, if that succeeds and
    /// the change is still current, persists it. When either half fails the
    /// previous value is applied again, and <c>Restored</c> says whether that
    /// worked.
    ///
    /// <paramref name="isCurrent"/> is checked before anything is applied and
    /// again between the apply and the save. A change still running when the
    /// user switches accounts would otherwise rewrite the other account's
    /// settings. The save is skipped and <c>Saved</c> comes back false; the
    /// restore still runs.
    /// </summary>
    internal static async Task<ImmediateSettingResult> ApplyAsync(
        bool previous,
        bool requested,
        System.Func<bool, Task<bool>> apply,
        System.Func<Task<bool>> persist,
        System.Func<bool> isCurrent)
    {
        // A stale change does nothing at all, so reporting Restored true is accurate: the device
        // was never touched.
        if (!isCurrent())
        {
            return new ImmediateSettingResult(Saved: false, Restored: true);
        }

        bool saved;

        try
        {
            // The short-circuit skips the currency check when apply failed; either way persist is
            // not called.
            saved = await apply(requested) && isCurrent();
            if (saved)
            {
                saved = await persist();
            }

            // Any other path, a false result or an exception, falls through to the restore.
            if (saved)
            {
                return new ImmediateSettingResult(Saved: true, Restored: true);
            }
        }
        catch
        {
            // Fall through to the restore below.
        }

        try
        {
            // The failure may have come after part of the OS write succeeded,
            // so the previous value is applied rather than assumed to hold.
            var restored = await apply(previous);

            // Saved is always false here, even if persist had written before a later failure
            // threw.
            return new ImmediateSettingResult(Saved: false, Restored: restored);
        }
        catch
        {
            // Both halves failed; neither the save nor the restore is confirmed.
            return new ImmediateSettingResult(Saved: false, Restored: false);
        }
    }

    /// <summary>
    /// What may pass to a whole-settings save after immediate changes.
    ///
    /// The two fields an immediate change writes straight to the device and
    /// the store are taken from <paramref name="durable"/>, so the stale copy
    /// in <paramref name="draft"/> cannot overwrite them; everything else is
    /// the draft's.
    ///
    /// Nothing stored yet is the whole draft, because there is no record to
    /// preserve.
    /// </summary>
    internal static LauncherSettings PreserveCommitted(LauncherSettings draft, LauncherSettings? durable)
        => durable is null
            ? draft
            : draft with
            {
                ErrorReportingEnabled = durable.ErrorReportingEnabled,
                StartAtLoginEnabled = durable.StartAtLoginEnabled
            };
}
