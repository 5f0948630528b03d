/*
 * Keeps one taskbar object alive across calls and runs the create, bind and initialize steps only
 * when none is held. TryApply records which step is running, so any failure is reported under that
 * step name and then tears the object down through Reset. Notices are captured once per stage
 * until a successful apply clears them.
 */
using System;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Owns one failure boundary around the activation, interface, initialization, and overlay. If any
/// stage throws, the live object is released exactly once and later work can acquire another instance.</summary>
internal sealed class TaskbarOverlayLifetime<T> where T : class
{
    private readonly Func<object> _create;
    private readonly Func<object, T> _bind;
    private readonly Action<T> _initialize;
    private readonly Action<object> _release;
    private readonly Action<string, Exception> _report;
    private readonly DiagNoticeSet _notices = new();
    private object? _owner;
    private T? _bound;

    internal TaskbarOverlayLifetime(
        Func<object> create, Func<object, T> bind, Action<T> initialize, Action<object> release,
        Action<string, Exception> report)
    {
        _create = create; _bind = bind; _initialize = initialize; _release = release; _report = report;
    }

    internal bool TryApply(Action<T> apply)
    {
        // Updated before each step so the catch knows which step threw.
        string stage = "activation";
        try
        {
            // Creation, binding and initialization run only when no object is held, so a
            // successful call leaves them in place for later applies.
            if (_owner is null)
            {
                _owner = _create() ?? throw new InvalidOperationException("The taskbar object was unavailable.");
                stage = "interface";
                _bound = _bind(_owner) ?? throw new InvalidCastException("The taskbar interface was unavailable.");
                stage = "initialization";
                _initialize(_bound);
            }
            stage = "overlay";
            apply(_bound!);
            // Clearing the notices after a success lets the same stage be reported again if it
            // fails later.
            _notices.Clear();
            return true;
        }
        catch (Exception exception)
        {
            // Reset is in a finally, so the object is dropped even when reporting throws.
            try { Report(stage, exception); }
            finally { Reset(); }
            return false;
        }
    }

    internal void Reset()
    {
        var owner = _owner;
        // The fields are cleared before release, so a release that throws cannot leave a stale
        // object to be reused or released again.
        _owner = null; _bound = null;
        if (owner is null) return;
        try { _release(owner); }
        catch (Exception exception) { Report("release", exception); }
    }

    /// <summary>
    /// Routes each report through the notice set, so repeated failures at the same stage call
    /// _report once until the set is cleared.
    /// </summary>
    private void Report(string stage, Exception exception) => _notices.CaptureOnce(stage, () => _report(stage, exception));
}
