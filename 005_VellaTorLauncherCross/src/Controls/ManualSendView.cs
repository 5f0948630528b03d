using Avalonia.Controls;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// Adds no members of its own; all behaviour comes from SendView.
/// </summary>
public sealed class ManualSendView : SendView
{
    public ManualSendView()
    {
    }
}
