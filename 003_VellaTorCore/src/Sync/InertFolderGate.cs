namespace VellaTor.Core.Sync;

/// <summary>
/// Debounces the inert-exchange notification across reconcile cycles.
///
/// A single inert cycle is normal: a device with nothing to send can
/// finish a pass before a catching-up peer has delivered its changes.
/// The notification is meant for a folder that has been silent for a
/// consecutive run. A cycle that moves packets in either direction resets
/// the run.
///
/// Pure decision logic with no process, network, or clock dependency.
/// </summary>
public sealed class InertFolderGate
{
    private readonly int _threshold;
    private int _consecutiveInertCycles;
    /// <summary>
    /// Never cleared, not even by a productive cycle, so one gate instance notifies at most once
    /// over its whole life.
    /// </summary>
    private bool _notified;

    /// <summary>The number of consecutive silent cycles that earns the
    /// notification. Values below one are treated as one.</summary>
    public InertFolderGate(int threshold)
    {
        // A threshold of zero or less becomes one, so the first inert cycle notifies.
        _threshold = threshold < 1 ? 1 : threshold;
    }

    /// <summary>
    /// True when a cycle was genuinely inert: nothing arrived from the
    /// server and nothing is pending locally. A cycle that verified the
    /// tree already in sync is explicitly excluded - "nothing to do" and
    /// "exchange silence" are different conditions, and only the second
    /// is worth reporting.
    /// </summary>
    public static bool IsInertCycle(int serverDeliveredCount, int localFileCount, bool verifiedInSync)
    {
        // Verified-in-sync takes precedence: zero counts with this flag set still count as a
        // productive cycle.
        if (verifiedInSync)
        {
            return false;
        }
        return serverDeliveredCount == 0 && localFileCount == 0;
    }

    /// <summary>Current length of the unbroken inert run.</summary>
    public int ConsecutiveInertCycles => _consecutiveInertCycles;

    /// <summary>True once the run has reached the threshold.</summary>
    public bool IsInertNow => _consecutiveInertCycles >= _threshold;

    /// <summary>
    /// Records one cycle's outcome. Returns true at most once: the first
    /// time an inert run reaches the threshold. A productive cycle resets
    /// the run.
    /// </summary>
    public bool RecordCycle(bool inert)
    {
        if (!inert)
        {
            _consecutiveInertCycles = 0;
            return false;
        }

        _consecutiveInertCycles++;
        // With a threshold of 3, the third consecutive inert cycle returns true and the fourth and
        // later return false.
        if (_consecutiveInertCycles >= _threshold && !_notified)
        {
            _notified = true;
            return true;
        }
        return false;
    }
}
