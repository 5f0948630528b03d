using System;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross.Services
{
    /// <summary>
    ///     Single-consumer coalescer for avoidable startup work behind an
    ///     already-serialized protocol queue.  It performs at most one dispatch
    ///     at a time; requests queued during that dispatch collapse into one
    ///     explicit consumer-owned request, whose merge operation decides
    ///     whether a stronger request replaces a weaker one. This dependency-free type is
    ///     deliberately non-erroring: callers keep their existing bounded,
    ///     fire-and-forget retry and timeout semantics.
    /// </summary>
    internal sealed class CoalescedStartupDispatch<TRequest, TResult>
    {
        /// <summary>
        /// Not thread-safe: Enqueue and the drain loop touch _pending and _draining without locks,
        /// so all calls must come from one context.
        /// </summary>
        private readonly Func<TRequest, Task<TResult>> _execute;
        private readonly Func<TRequest, TRequest, TRequest> _merge;
        private Slot? _pending;
        private bool _draining;

        public CoalescedStartupDispatch(
            Func<TRequest, Task<TResult>> execute,
            Func<TRequest, TRequest, TRequest> merge)
        {
            _execute = execute;
            _merge = merge;
        }

        internal Task Running { get; private set; }

        internal Task<TResult> Enqueue(TRequest request)
        {
            var pending = _pending;
            if (pending is not null)
            {
                // Merging into a queued slot shares its completion task, so every merged caller
                // gets the result of the single combined run.
                _pending = pending with { Request = _merge(pending.Request, request) };
                return pending.Completion.Task;
            }

            // Continuations run asynchronously so completing a request cannot reenter Enqueue
            // inline inside the drain loop.
            var slot = new Slot(request, new TaskCompletionSource<TResult>(
                TaskCreationOptions.RunContinuationsAsynchronously));
            _pending = slot;
            // A request arriving mid-run only refills _pending; the active loop picks it up after
            // the current execute returns.
            if (!_draining)
            {
                _draining = true;
                Running = DrainAsync();
            }
            return slot.Completion.Task;
        }

        private async Task DrainAsync()
        {
            try
            {
                while (_pending is { } pending)
                {
                    // Cleared before awaiting so requests queued during execution form a new slot
                    // rather than merging into the running one.
                    _pending = null;
                    try
                    {
                        var completion = pending.Completion;
                        var result = await _execute(pending.Request);
                        completion.TrySetResult(result);
                    }
                    catch (Exception error)
                    {
                        // An execute failure is handed only to that slot's callers; the loop
                        // continues, so Running never faults from it.
                        pending.Completion.TrySetException(error);
                    }
                }
            }
            finally
            {
                _draining = false;
            }
        }

        private sealed record Slot(
            TRequest Request,
            TaskCompletionSource<TResult> Completion);
    }
}
