using Avalonia.Controls;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// One overlay Escape can reach: its host control and what Escape does when it is the topmost
/// visible layer. A layer without <see cref="Dismiss"/> still counts as topmost, so Escape stops
/// there instead of closing something beneath it.
/// </summary>
internal readonly record struct EscapeLayer(Control Host, Action? Dismiss = null);
