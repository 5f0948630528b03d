/*
 * Holds the rows and refresh state of one transfer source for a single owning operation context,
 * with all access under one lock. Begin returns a request tagged with a generation, and TryCommit
 * accepts that request only if the owner still matches and no later Begin, Disable or Reset has
 * advanced the generation. Readers that pass any other owner get no rows and NotSupported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.State
{
    internal readonly record struct TransferSourceRequest(
        TransferOperationContext Owner,
        long Generation,
        DateTimeOffset StartedAtUtc);

    internal sealed class TransferSourceSnapshot<T>
    {
        private readonly object _gate = new();
        private readonly TransferRefreshGenerationGate _requests = new();
        private TransferOperationContext? _owner;
        private IReadOnlyList<T> _rows = Array.Empty<T>();
        private TransferSourceRefreshState _state = TransferSourceRefreshState.Loading;

        public bool Owns(TransferOperationContext owner)
        {
            lock (_gate)
                return _owner?.Matches(owner) == true;
        }

        public IReadOnlyList<T> RowsFor(TransferOperationContext owner)
        {
            lock (_gate)
                return OwnsUnsafe(owner) ? _rows : Array.Empty<T>();
        }

        public TransferSourceRefreshState StateFor(TransferOperationContext owner)
        {
            lock (_gate)
                return OwnsUnsafe(owner)
                    ? _state
                    : TransferSourceRefreshState.NotSupported;
        }

        public TransferSourceRequest Begin(TransferOperationContext owner)
        {
            lock (_gate)
            {
                // Switching owners clears the previous owner's rows; the same owner keeps its old
                // rows visible while the new fetch is loading.
                if (!OwnsUnsafe(owner))
                    ResetUnsafe();
                _owner = owner;
                _state = TransferSourceRefreshState.Loading;
                return new TransferSourceRequest(
                    owner,
                    _requests.Begin(),
                    DateTimeOffset.UtcNow);
            }
        }

        public bool IsCurrent(
            TransferSourceRequest request,
            TransferOperationContext current)
        {
            lock (_gate)
                return request.Owner.Matches(current) &&
                       OwnsUnsafe(current) &&
                       _requests.IsCurrent(request.Generation);
        }

        public bool TryCommit(
            TransferSourceRequest request,
            TransferOperationContext current,
            TransferSourceRefreshState state,
            IEnumerable<T>? rows = null)
        {
            lock (_gate)
            {
                // A Superseded result is never stored, so the state stays whatever Begin or the
                // last commit left.
                if (!request.Owner.Matches(current) ||
                    !OwnsUnsafe(current) ||
                    !_requests.IsCurrent(request.Generation) ||
                    state == TransferSourceRefreshState.Superseded)
                {
                    return false;
                }
                // Only Succeeded replaces the rows, copying them into an array; NotSupported
                // clears them, and every other state keeps the previous rows.
                if (state == TransferSourceRefreshState.Succeeded)
                    _rows = (rows ?? Array.Empty<T>()).ToArray();
                else if (state == TransferSourceRefreshState.NotSupported)
                    _rows = Array.Empty<T>();
                _state = state;
                return true;
            }
        }

        public void Disable(TransferOperationContext owner)
        {
            lock (_gate)
            {
                // Disabling an owner that is already NotSupported does nothing, so the generation
                // is not advanced a second time.
                if (OwnsUnsafe(owner) &&
                    _state == TransferSourceRefreshState.NotSupported)
                {
                    return;
                }
                if (!OwnsUnsafe(owner))
                    ResetUnsafe();
                _owner = owner;
                // Advancing the generation makes any request still in flight fail IsCurrent and
                // TryCommit.
                _requests.Begin();
                _rows = Array.Empty<T>();
                _state = TransferSourceRefreshState.NotSupported;
            }
        }

        public void Reset()
        {
            lock (_gate)
                ResetUnsafe();
        }

        /// <summary>
        /// Expects _gate to be held; every caller in this class takes it first.
        /// </summary>
        private bool OwnsUnsafe(TransferOperationContext owner) =>
            _owner?.Matches(owner) == true;

        private void ResetUnsafe()
        {
            // Advancing the generation means requests begun for the previous owner can no longer
            // commit.
            _requests.Begin();
            _owner = null;
            _state = TransferSourceRefreshState.Loading;
            _rows = Array.Empty<T>();
        }
    }
}
