/*
 * Runs the raw source states through the settled memory for the given context, then reduces the
 * adjusted states together with the row count.
 */
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.State
{
    internal static class TransferScreenComposition
    {
        public static TransfersState Compose(
            TransferSourceSettledMemory settled,
            TransferSourceSettledMemory.TransferOperationContextKey context,
            TransferRefreshSources sources,
            int rowCount)
            => TransferRefreshStateReducer.Reduce(settled.Apply(context, sources), rowCount);
    }
}
