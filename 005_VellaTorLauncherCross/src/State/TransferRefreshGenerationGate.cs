/*
 * Counts refresh generations with an atomic increment; a generation stays current only until the
 * next Begin.
 */
using System.Threading;

namespace VellaTor.Launcher.Cross.State
{
    public sealed class TransferRefreshGenerationGate
    {
        private long _latestGeneration;

        public long Begin() => Interlocked.Increment(ref _latestGeneration);
        public bool IsCurrent(long generation) =>
            Volatile.Read(ref _latestGeneration) == generation;
    }
}
