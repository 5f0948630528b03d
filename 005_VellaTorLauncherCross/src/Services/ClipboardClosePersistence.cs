/*
 * Guards a persistence action with a reentrancy flag and maps its outcome to whether closing may
 * proceed. TryRun refuses a call while InProgress is set and clears the flag in finally, even if
 * the action throws.
 */
using System;

namespace VellaTor.Launcher.Cross.Services;

internal readonly record struct ClipboardOwnerSnapshot(uint ProcessId, uint Sequence, bool IsKnown = true);

internal readonly record struct ClipboardSourceSnapshot(bool IsKnown, object? Source);

internal sealed class ClipboardClosePersistence
{
    internal bool InProgress { get; private set; }

    internal bool TryRun(Action persist)
    {
        if (InProgress) return false;
        InProgress = true;
        try
        {
            persist();
            return true;
        }
        finally { InProgress = false; }
    }

    internal bool TryAdmitClose(Func<ClipboardPersistenceResult> persist)
    {
        bool admitted = false;
        try
        {
            return TryRun(() =>
            {
                // A refused run leaves admitted false. The & reads it only after TryRun returns,
                // and an exception from persist is caught below as false.
                admitted = persist() switch
                {
                    ClipboardPersistenceResult.NotWindows or
                    ClipboardPersistenceResult.ManagedBackend or
                    ClipboardPersistenceResult.NoOwner or
                    ClipboardPersistenceResult.ForeignOwner or
                    ClipboardPersistenceResult.Flushed => true,
                    _ => false,
                };
            }) & admitted;
        }
        catch { return false; }
    }
}
