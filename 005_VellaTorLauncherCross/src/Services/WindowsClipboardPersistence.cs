/*
 * On Windows, flushes clipboard data that this process still owns through OleFlushClipboard, so
 * the data outlives the process. It first checks whether flushing applies at all. RegisterBackend
 * records each Application's windowing subsystem name in a weak table. TryPersistOwnedClipboard
 * classifies the subsystem and platform handle, and only the native OLE case reaches TryPersist.
 * TryPersist checks that the owner window belongs to this process and that the in-process data
 * source stays the same object, then flushes, retrying only the cannot-open result.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Input.Platform;
using Avalonia.Platform;
using Avalonia.Threading;

namespace VellaTor.Launcher.Cross.Services;

internal static class WindowsClipboardPersistence
{
    /// <summary>
    /// The only flush result that is retried. Any other nonzero result ends the loop at once.
    /// </summary>
    internal const int ClipboardCannotOpen = unchecked((int)0x800401D0);
    /// <summary>
    /// Three attempts allow at most two delays between flushes.
    /// </summary>
    internal const int MaximumAttempts = 3;
    /// <summary>
    /// The table is keyed weakly by Application, so an entry goes away with its Application
    /// instance.
    /// </summary>
    private static readonly ConditionalWeakTable<Application, BackendRegistration> BackendRegistrations =
        new();

    [DllImport("user32.dll")]
    private static extern nint GetClipboardOwner();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    [DllImport("ole32.dll")]
    private static extern int OleFlushClipboard();

    /// <summary>
    /// The first call for an application stores its subsystem name, and repeat calls with the same
    /// name do nothing. A builder without an Instance records nothing.
    /// </summary>
    internal static void RegisterBackend(AppBuilder builder)
    {
        var application = builder.Instance;
        if (application is null)
        {
            return;
        }

        var subsystem = builder.WindowingSubsystemName;
        // The factory runs only when no entry exists, so an existing entry keeps the name it was
        // first given.
        var registration = BackendRegistrations.GetValue(
            application,
            _ => new BackendRegistration(subsystem));
        // For example, an application first registered as "Win32" and then registered as
        // "Headless" throws here.
        if (registration.Name != subsystem)
        {
            throw new InvalidOperationException("The registered clipboard backend changed.");
        }
    }

    /// <summary>
    /// Returns null for a null application or one that was never registered.
    /// </summary>
    internal static string? GetRegisteredBackend(Application? application)
    {
        return application is not null && BackendRegistrations.TryGetValue(
            application,
            out var registration)
            ? registration.Name
            : null;
    }

    /// <summary>
    /// Matching is exact. Headless requires a "STUB" descriptor with a zero handle, and Win32
    /// requires "HWND" with a nonzero handle. For example, "Win32" with a zero handle is Unknown.
    /// </summary>
    internal static ClipboardPersistenceBackend ClassifyBackend(
        string subsystem,
        string? handleDescriptor,
        nint handle)
    {
        if (subsystem == "Headless" &&
            handleDescriptor == "STUB" &&
            handle == 0)
        {
            return ClipboardPersistenceBackend.ManagedHeadless;
        }

        return subsystem == "Win32" &&
               handleDescriptor == "HWND" &&
               handle != 0
            ? ClipboardPersistenceBackend.NativeOle
            : ClipboardPersistenceBackend.Unknown;
    }

    /// <summary>
    /// The native delegate is invoked only for NativeOle, so no Win32 call happens for any other
    /// backend.
    /// </summary>
    internal static ClipboardPersistenceResult SelectBackend(
        ClipboardPersistenceBackend backend,
        Func<ClipboardPersistenceResult> native)
    {
        return backend switch
        {
            ClipboardPersistenceBackend.NativeOle => native(),
            ClipboardPersistenceBackend.ManagedHeadless =>
                ClipboardPersistenceResult.ManagedBackend,
            _ => ClipboardPersistenceResult.OwnershipUnknown
        };
    }

    /// <summary>
    /// A null handle classifies as Unknown and yields OwnershipUnknown. A null clipboard makes the
    /// source probe unknown, which TryPersist also reports as OwnershipUnknown.
    /// </summary>
    internal static ClipboardPersistenceResult TryPersistOwnedClipboard(
        IClipboard? clipboard,
        string subsystem,
        IPlatformHandle? handle)
    {
        return OperatingSystem.IsWindows()
            ? SelectBackend(
                handle is null ? ClipboardPersistenceBackend.Unknown : ClassifyBackend(
                    subsystem,
                    handle.HandleDescriptor,
                    handle.Handle),
                () => TryPersist(
                    true,
                    Dispatcher.UIThread.CheckAccess() &&
                        Thread.CurrentThread.GetApartmentState() == ApartmentState.STA,
                    unchecked((uint)Environment.ProcessId),
                    ReadOwner,
                    static () => true,
                    OleFlushClipboard,
                    readSource: () => clipboard is null
                        ? default
                        : ReadCompletedSource(clipboard.TryGetInProcessDataAsync())))
            : ClipboardPersistenceResult.NotWindows;
    }

    /// <summary>
    /// Never blocks. Only a task that has already completed successfully yields a known snapshot. A
    /// pending or faulted task gives the default, which means unknown.
    /// </summary>
    internal static ClipboardSourceSnapshot ReadCompletedSource<T>(Task<T> probe)
        where T : class
    {
        if (!probe.IsCompletedSuccessfully)
        {
            // Attaches an observer so a later failure of the probe is caught and not left
            // unobserved.
            _ = ObserveProbeAsync(probe);
            return default;
        }

        return new(true, probe.GetAwaiter().GetResult());
    }

    /// <summary>
    /// Waits for the probe and discards both its result and any exception.
    /// </summary>
    private static async Task ObserveProbeAsync<T>(Task<T> probe)
        where T : class
    {
        try
        {
            await probe;
        }
        catch
        {
        }
    }

    private sealed record BackendRegistration(string Name);

    /// <summary>
    /// Every Windows interaction arrives as a parameter. Checks run in a fixed order, and the first
    /// failing one decides the result.
    /// </summary>
    internal static ClipboardPersistenceResult TryPersist(
        bool isWindows,
        bool onUiStaThread,
        uint processId,
        Func<ClipboardOwnerSnapshot> readOwner,
        Func<bool?> ownsOleObject,
        Func<int> flush,
        Action? retryDelay = null,
        Func<ClipboardSourceSnapshot>? readSource = null)
    {
        // A null reader or one that throws counts as an unknown source.
        static ClipboardSourceSnapshot ProbeSource(Func<ClipboardSourceSnapshot>? reader)
        {
            try
            {
                return reader?.Invoke() ?? default;
            }
            catch
            {
                return default;
            }
        }

        if (!isWindows)
        {
            return ClipboardPersistenceResult.NotWindows;
        }

        if (!onUiStaThread)
        {
            return ClipboardPersistenceResult.WrongThread;
        }

        try
        {
            // This baseline snapshot is compared against later owner snapshots with !=.
            var before = readOwner();
            // A null result means the clipboard is still owned by this process and equal to the
            // baseline. Otherwise it reports, in priority order, unknown, no owner, foreign owner,
            // or changed.
            static ClipboardPersistenceResult? Changed(
                ClipboardOwnerSnapshot current,
                ClipboardOwnerSnapshot previous,
                uint ourProcess)
            {
                if (!current.IsKnown)
                {
                    return ClipboardPersistenceResult.OwnershipUnknown;
                }

                if (current.ProcessId == 0)
                {
                    return ClipboardPersistenceResult.NoOwner;
                }

                if (current.ProcessId != ourProcess)
                {
                    return ClipboardPersistenceResult.ForeignOwner;
                }

                return current != previous ? ClipboardPersistenceResult.OwnershipChanged : null;
            }

            if (!before.IsKnown)
            {
                return ClipboardPersistenceResult.OwnershipUnknown;
            }

            if (before.ProcessId == 0)
            {
                return ClipboardPersistenceResult.NoOwner;
            }

            // An unknown own process id of zero cannot be matched, so it is treated as a foreign
            // owner.
            if (processId == 0 || before.ProcessId != processId)
            {
                return ClipboardPersistenceResult.ForeignOwner;
            }

            // Holds the first source object seen. Every later probe must return that same
            // reference.
            object? initialSource = null;
            for (var attempt = 0; attempt < MaximumAttempts; attempt++)
            {
                // Attempt 0 skips this check because the baseline was just read. Retries confirm
                // ownership before probing again.
                if (attempt > 0 &&
                    Changed(readOwner(), before, processId) is { } changed)
                {
                    return changed;
                }

                if (readSource is null)
                {
                    // Without a source reader, only an explicit true from ownsOleObject lets the
                    // attempt continue.
                    if (ownsOleObject() != true)
                    {
                        return ClipboardPersistenceResult.OwnershipUnknown;
                    }
                }
                else
                {
                    var source = ProbeSource(readSource);
                    if (!source.IsKnown || source.Source is null)
                    {
                        return ClipboardPersistenceResult.OwnershipUnknown;
                    }

                    initialSource ??= source.Source;
                    if (!ReferenceEquals(initialSource, source.Source))
                    {
                        return ClipboardPersistenceResult.OwnershipChanged;
                    }
                }

                // Owner is re-read between the source probe and the flush to narrow the window in
                // which another owner could take over.
                if (Changed(readOwner(), before, processId) is { } sourceChanged)
                {
                    return sourceChanged;
                }

                var result = flush();
                // Zero means the flush succeeded.
                if (result == 0)
                {
                    var after = readOwner();
                    if (!after.IsKnown)
                    {
                        return ClipboardPersistenceResult.OwnershipUnknown;
                    }

                    // Once the owner is gone or belongs to another process after a successful
                    // flush, the flush counts as done.
                    if (after.ProcessId == 0 || after.ProcessId != processId)
                    {
                        return ClipboardPersistenceResult.Flushed;
                    }

                    if (readSource is null)
                    {
                        return ClipboardPersistenceResult.Flushed;
                    }

                    // If this process still owns the clipboard, the source is probed again. A null
                    // source or the same reference means Flushed, and a different object means
                    // OwnershipChanged.
                    var finalSource = ProbeSource(readSource);
                    return !finalSource.IsKnown
                        ? ClipboardPersistenceResult.OwnershipUnknown
                        : finalSource.Source is null || ReferenceEquals(initialSource, finalSource.Source)
                            ? ClipboardPersistenceResult.Flushed
                            : ClipboardPersistenceResult.OwnershipChanged;
                }

                // For a non-retryable error or the third cannot-open result, an ownership change
                // takes precedence over FlushFailed.
                if (result != ClipboardCannotOpen || attempt == MaximumAttempts - 1)
                {
                    return Changed(readOwner(), before, processId) ??
                        ClipboardPersistenceResult.FlushFailed;
                }

                if (retryDelay is null)
                {
                    // The default delay is 10 ms, taken on the calling UI thread.
                    Thread.Sleep(10);
                }
                else
                {
                    retryDelay();
                }
            }

            return ClipboardPersistenceResult.FlushFailed;
        }
        catch
        {
            // An exception from any delegate or native call is reported as FlushFailed.
            return ClipboardPersistenceResult.FlushFailed;
        }
    }

    /// <summary>
    /// With no owner window, returns a known snapshot with process id 0, which TryPersist reports
    /// as NoOwner. A failed process lookup or a zero sequence number gives the default, which means
    /// unknown.
    /// </summary>
    private static ClipboardOwnerSnapshot ReadOwner()
    {
        var window = GetClipboardOwner();
        if (window == 0)
        {
            return new(0, 0, true);
        }

        if (GetWindowThreadProcessId(window, out var processId) == 0 || processId == 0)
        {
            return default;
        }

        var sequence = GetClipboardSequenceNumber();
        return sequence == 0 ? default : new(processId, sequence, true);
    }
}
