namespace VellaTor.Launcher.Cross;

using Avalonia.Controls;

/// <summary>The buttons of the contact-key code window: close always, check-now and repair only
/// when the caller passes their callbacks.</summary>
internal sealed partial class OwnDeviceKeyCodeWindow
{
       private readonly Button _close;
       private readonly Button? _checkNow;
       private readonly Button? _repair;
}
