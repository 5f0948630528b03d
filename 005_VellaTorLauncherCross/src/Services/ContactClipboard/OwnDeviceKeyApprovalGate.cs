namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// The gate for own-device-key approvals: one check at a time, and no check
/// while the confirm dialog (or an in-flight check) is open.
/// </summary>
internal sealed class OwnDeviceKeyApprovalGate
{
    /// <summary>
    /// At most one window is tracked; ShowCode replaces it, and CloseCode clears it before closing
    /// it.
    /// </summary>
    private IOwnDeviceKeyCodeWindow? _codeWindow;

    public bool InFlight { get; private set; }
    public bool ConfirmOpen { get; private set; }

    /// <summary>True while a check is running or its confirm dialog is open.</summary>
    public bool Busy => InFlight || ConfirmOpen;

    /// <summary>True while the shown window is actually open.</summary>
    public bool CodeWindowOpen => _codeWindow?.IsOpen == true;

    /// <summary>
    /// The shown window while it is still open, or null.
    /// </summary>
    internal IOwnDeviceKeyCodeWindow? ActiveCodeWindow
    {
        get
        {
            if (_codeWindow?.IsOpen != true) return null;
            return _codeWindow;
        }
    }

    /// <summary>Runs a check under the gate: refused while one is running or a
    /// confirm dialog is open, and the flag clears however the check ends.
    /// Returns false when refused, so nothing is reported about a check that never
    /// ran.</summary>
    public async Task<bool> TryRunAsync(Func<Task> check)
    {
        // The check and the flag change happen with no await between them, so two calls on the
        // same thread cannot both get through.
        if (Busy) return false;
        InFlight = true;
        try { await check(); }
        finally { InFlight = false; }
        return true;
    }

    /// <summary>Shows the approval code window, replacing a stale one.</summary>
    public void ShowCode(IOwnDeviceKeyCodeWindow window)
    {
        // The old window is closed and dropped before the new one is stored, so a stale window is
        // never left open and tracked.
        CloseCode();
        _codeWindow = window;
        window.Show();
    }

    /// <summary>Closes the shown window when it is still the gate's. Returns
    /// whether it was the gate's and has been closed.</summary>
    public bool CloseCodeIfShowing(IOwnDeviceKeyCodeWindow window)
    {
        // Reference equality stops a late watch from closing a newer window shown for another
        // grant.
        if (!ReferenceEquals(_codeWindow, window)) return false;
        CloseCode();
        return true;
    }

    /// <summary>Closes the shown window, if any.</summary>
    public void CloseCode()
    {
        IOwnDeviceKeyCodeWindow? window = _codeWindow;
        // The field is cleared before Close, so a close handler that reads the gate already sees
        // no window.
        _codeWindow = null;
        if (window is { IsOpen: true }) window.Close();
    }

    /// <summary>Asks under the gate: the code window closes for the question,
    /// and the gate stays busy while the question is open.</summary>
    public async Task<bool> ConfirmAsync(Func<Task<bool>> showConfirmation)
    {
        // The code window closes before the question, so the two are never open together.
        CloseCode();
        ConfirmOpen = true;
        try
        {
            return await showConfirmation();
        }
        finally
        {
            ConfirmOpen = false;
        }
    }
}
