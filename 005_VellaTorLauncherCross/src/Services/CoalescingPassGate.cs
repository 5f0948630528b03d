namespace VellaTor.Launcher.Cross.Services
{
    /// <summary>
    /// Lock-free, single-thread-owned gate for passes. A request arriving during
    /// a pass with queueing enabled becomes a single subsequent pass; other busy
    /// requests are dropped.
    /// </summary>
    internal sealed class CoalescingPassGate
    {
        private bool _running;
        private bool _pending;

        internal bool Running => _running;
        /// <summary>
        /// Returns true only when the caller now owns the pass and must call Exit; busy calls
        /// without queueing are simply dropped.
        /// </summary>
        internal bool TryEnter(bool queueIfBusy)
        {
            if (!_running)
            {
                return _running = true;
            }
            if (queueIfBusy)
            {
                _pending = true;
            }
            return false;
        }
        /// <summary>
        /// A true result means one more pass was requested; the caller must TryEnter again to run
        /// it, since Exit leaves the gate open.
        /// </summary>
        internal bool Exit()
        {
            _running = false;
            var hadPending = _pending;
            _pending = false;
            return hadPending;
        }
    }
}
