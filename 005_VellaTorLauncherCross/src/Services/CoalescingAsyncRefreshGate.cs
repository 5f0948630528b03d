/*
 * RunAsync either starts a drain loop or, while one runs, stores the operation as the single
 * pending follow-up and returns the running drain task. All callers of one chain therefore await
 * the same task. Only the last operation queued during a pass runs; earlier ones are overwritten
 * without being invoked.
 */
using System;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross.Services
{
    /// <summary>
    /// Serializes one async refresh chain at a time and retains the most recent
    /// follow-up request. The already-running operation is never replaced.
    /// </summary>
    internal sealed class CoalescingAsyncRefreshGate
    {
        private readonly object _gate = new();
        private Task _drainTask = Task.CompletedTask;
        private bool _running;
        private Func<Task>? _pendingOperation;

        public Task RunAsync(Func<Task> operation)
        {
            lock (_gate)
            {
                if (_running)
                {
                    _pendingOperation = operation;
                    return _drainTask;
                }

                _running = true;
                _drainTask = DrainAsync(operation);
                return _drainTask;
            }
        }

        private async Task DrainAsync(Func<Task> operation)
        {
            try
            {
                while (true)
                {
                    await operation();
                    // The follow-up check and the clearing of _running happen under the same lock
                    // as RunAsync, so a request arriving now is either picked up here or starts a
                    // new drain.
                    lock (_gate)
                    {
                        if (_pendingOperation is not null)
                        {
                            operation = _pendingOperation;
                            _pendingOperation = null;
                            continue;
                        }

                        _running = false;
                        return;
                    }
                }
            }
            catch
            {
                // A failure drops any queued follow-up and reaches every caller awaiting this
                // drain task.
                lock (_gate)
                {
                    _running = false;
                    _pendingOperation = null;
                }
                throw;
            }
        }
    }
}
