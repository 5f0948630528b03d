/*
 * Hands out increasing generation numbers atomically, so an operation started with Begin can later
 * ask IsCurrent whether a newer Begin has superseded it.
 */
namespace VellaTor.Launcher.Cross.State
{
    public sealed class TargetedClipboardOperationGeneration
    {
        private long _latestGeneration;

        public long Begin()
        {
            return System.Threading.Interlocked.Increment(ref _latestGeneration);
        }

        public bool IsCurrent(long generation)
        {
            return System.Threading.Volatile.Read(ref _latestGeneration) == generation;
        }
    }
}
