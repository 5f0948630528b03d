using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross.Services
{
    /// <summary>
    /// Contract for the folder runner, so the UI layer can switch runners
    /// without caring about the underlying implementation.
    /// </summary>
    public interface IFolderRunner
    {
        /// <summary>
        /// IsRunning and IsTesting are separate: a test can be in progress alongside or without
        /// sync.
        /// </summary>
        bool IsRunning { get; }
        bool IsTesting { get; }
        event EventHandler? StateChanged;
        /// <summary>
        /// Each control method is async, so callers must await before reading IsRunning or
        /// IsTesting again.
        /// </summary>
        Task StartAsync();
        Task StopAsync();
        /// <summary>
        /// RunTestAsync pairs with CancelTestAsync; cancelling is a separate call rather than a
        /// token parameter.
        /// </summary>
        Task RunTestAsync();
        Task CancelTestAsync();

        /// <summary>
        /// Stops sync, bounded test, and every guarded mutation before this
        /// device may be signed out, and says whether that was confirmed.
        /// Callers must check the result before revoking the relay session.
        ///
        /// <paramref name="additionalFolderPaths"/> lets the caller also quiesce
        /// library folder roots that live outside the current per-account
        /// layout. The default confirms nothing and returns false.
        /// </summary>
        Task<bool> QuiesceForCustodyAsync(
            CancellationToken cancellationToken,
            IReadOnlyCollection<string>? additionalFolderPaths = null) => Task.FromResult(false);
    }
}
