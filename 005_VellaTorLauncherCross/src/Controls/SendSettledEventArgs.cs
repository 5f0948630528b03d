using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// Arguments raised when a manual send has settled.
/// </summary>
/// <param name="Sent">True when the send succeeded.</param>
/// <param name="Message">Human-readable status text for a toast or inline status.</param>
/// <param name="Target">The target the send was made to.</param>
/// <param name="Kind">The operation kind of the send.</param>
/// <param name="Toast">False when the sender already reports the outcome elsewhere and wants no toast.</param>
internal sealed record SendSettledEventArgs(
    bool Sent,
    string Message,
    ManualSendTarget Target,
    ManualSendOperationKind Kind,
    bool Toast = true);
