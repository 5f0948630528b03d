using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// Scenarios a QA run arms for contact clipboard offers through the QA control port, and the
/// shifted clock the clipboard lifecycle reads. Armed scenarios belong to the transfer context that
/// armed them, so a scenario never leaks into another account, relay or device session.
/// </summary>
internal sealed class ContactClipboardQaScenarios
{
    /// <summary>
    /// The clock can be moved forward at most 31 days, the same cap as the start-up offset.
    /// </summary>
    internal const long MaxClockOffsetMs = 31L * 24 * 60 * 60 * 1000;

    private readonly object _gate = new();
    private readonly Dictionary<Guid, string> _armed = new();
    private TransferOperationContext? _armedContext;
    private long _clockOffsetMs;

    /// <summary>
    /// The wall clock in Unix milliseconds, moved forward by the QA clock offset.
    /// </summary>
    internal long NowUnixMs =>
        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + Interlocked.Read(ref _clockOffsetMs);

    /// <summary>
    /// Arms an action for one offer. A blank action is refused. Arming under a different context
    /// first drops the scenarios armed under the old one.
    /// </summary>
    internal bool Arm(TransferOperationContext context, Guid offerId, string action)
    {
        if (offerId == Guid.Empty || string.IsNullOrWhiteSpace(action)) return false;
        lock (_gate)
        {
            if (_armedContext is not { } armedContext || !armedContext.Matches(context))
            {
                _armed.Clear();
                _armedContext = context;
            }
            _armed[offerId] = action.Trim();
            return true;
        }
    }

    /// <summary>
    /// Drops every scenario armed under this context. False when nothing was armed for it.
    /// </summary>
    internal bool Release(TransferOperationContext context)
    {
        lock (_gate)
        {
            if (_armedContext is not { } armedContext || !armedContext.Matches(context) ||
                _armed.Count == 0)
                return false;
            _armed.Clear();
            _armedContext = null;
            return true;
        }
    }

    /// <summary>
    /// Moves the clock forward. Only a QA run with isolated storage and a control port may move
    /// it, and never beyond the cap.
    /// </summary>
    internal bool SetClockOffset(long offsetMs)
    {
        if (offsetMs < 0 || offsetMs > MaxClockOffsetMs ||
            !LauncherRuntimeOptions.HasIsolatedQaStorage ||
            LauncherRuntimeOptions.QaControlPort is null)
            return false;
        Interlocked.Exchange(ref _clockOffsetMs, offsetMs);
        return true;
    }

    /// <summary>
    /// The clock offset and the scenarios armed under this context; another context sees none.
    /// </summary>
    internal object Snapshot(TransferOperationContext context)
    {
        lock (_gate)
        {
            var current = _armedContext is { } armedContext && armedContext.Matches(context);
            return new
            {
                clockOffsetMs = Interlocked.Read(ref _clockOffsetMs),
                armed = current
                    ? _armed.OrderBy(pair => pair.Key)
                        .Select(pair => new { offerId = pair.Key.ToString("D"), action = pair.Value })
                        .ToArray()
                    : []
            };
        }
    }

    /// <summary>
    /// Drops every armed scenario, as when the clipboard lifecycle ends. The clock offset belongs
    /// to the QA run, not the lifecycle, and stays.
    /// </summary>
    internal void Reset()
    {
        lock (_gate)
        {
            _armed.Clear();
            _armedContext = null;
        }
    }
}
