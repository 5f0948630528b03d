/*
 * Keeps only an enabled flag for IClipboardSync and raises StateChanged when Enable or Disable
 * actually flips it; repeated calls in the same direction do nothing and raise nothing.
 */
using System;
using System.Text.Json;
using VellaTor.Core.Clipboard;

namespace VellaTor.Launcher.Cross.Services
{
    public sealed class ClipboardSyncStub : IClipboardSync
    {
        public event EventHandler? StateChanged;
        public bool IsEnabled { get; private set; }

        public void Enable()
        {
            if (IsEnabled) return;
            IsEnabled = true;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Disable()
        {
            if (!IsEnabled) return;
            IsEnabled = false;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
