using System;
using System.Threading;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross.Services
{
    /// <summary>
    /// Contract for the clipboard sync service, so the UI layer can switch
    /// implementations without caring about the underlying polling mechanism.
    /// </summary>
    public interface IClipboardSync
    {
        /// <summary>
        /// Read by callers deciding whether sync is on; the interface gives no default, so every
        /// implementation must report its own state.
        /// </summary>
        bool IsEnabled { get; }
        event EventHandler? StateChanged;
        /// <summary>
        /// Enable and Disable are the only shown ways to change state; StateChanged lets the UI
        /// follow them without polling.
        /// </summary>
        void Enable();
        void Disable();

        /// <summary>
        /// Stops watching and confirms, with a timeout, that no tick
        /// left over from the old account is still able to enqueue a
        /// send. Platform implementations that can race should override
        /// this; the default confirms nothing and returns false.
        /// </summary>
        Task<bool> QuiesceForCustodyAsync(CancellationToken cancellationToken) => Task.FromResult(false);
    }
}
