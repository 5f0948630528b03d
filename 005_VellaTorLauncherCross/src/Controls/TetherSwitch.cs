/*
 * Draws an on/off switch directly in Render rather than from a template, at a fixed 34 by 20 size.
 * The pointer-release and key handlers flip IsOn. Because IsOn, IsSignal and IsEnabled affect
 * rendering, each change redraws the track colour and the thumb position. Colours come from theme
 * resources, with fixed fallbacks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// On/off switch drawn as a rounded track with a round thumb. A click or Space/Enter flips
/// <see cref="IsOn"/>, which binds two-way by default. <see cref="IsSignal"/> draws the "on" track
/// in the signal colour used for per-device rows instead of the accent colour.
/// </summary>
public class TetherSwitch : Control
{
    private const double TrackWidth = 34;
    private const double TrackHeight = 20;
    private const double ThumbInset = 3;

    public static readonly StyledProperty<bool> IsOnProperty =
        AvaloniaProperty.Register<TetherSwitch, bool>(nameof(IsOn), defaultBindingMode: BindingMode.TwoWay);
    public static readonly StyledProperty<bool> IsSignalProperty =
        AvaloniaProperty.Register<TetherSwitch, bool>(nameof(IsSignal));

    static TetherSwitch()
    {
        // Without AffectsRender, the control would not redraw when toggled; it must be focusable
        // for the key handler to receive Space and Enter.
        AffectsRender<TetherSwitch>(IsOnProperty, IsSignalProperty, IsEnabledProperty);
        FocusableProperty.OverrideDefaultValue<TetherSwitch>(true);
        CursorProperty.OverrideDefaultValue<TetherSwitch>(new Cursor(StandardCursorType.Hand));
    }

    public bool IsOn
    {
        get => GetValue(IsOnProperty);
        set => SetValue(IsOnProperty, value);
    }

    public bool IsSignal
    {
        get => GetValue(IsSignalProperty);
        set => SetValue(IsSignalProperty, value);
    }

    /// <summary>
    /// Always asks for the track size, whatever space is offered; Render centres the track
    /// vertically when it is given more height.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => new(TrackWidth, TrackHeight);

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Only a press that began with the left button counts, and a disabled switch ignores it.
        if (e.InitialPressMouseButton != MouseButton.Left || !IsEnabled)
            return;
        // Only a release over the switch counts, like a button click.
        if (new Rect(Bounds.Size).Contains(e.GetPosition(this)))
        {
            IsOn = !IsOn;
            e.Handled = true;
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (IsEnabled && e.Key is Key.Space or Key.Enter)
        {
            IsOn = !IsOn;
            e.Handled = true;
        }
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // For a height of 28, top is (28 - 20) / 2 = 4.
        double top = (Bounds.Height - TrackHeight) / 2;
        var track = new Rect(0, top, TrackWidth, TrackHeight);
        IBrush onBrush = Brush(IsSignal ? "SignalBrush" : "TetherBrush", Brushes.MediumPurple);
        IBrush offBrush = Brush("Ink3Brush", Brushes.Gray);
        IBrush thumbBrush = Brush("Fg1Brush", Brushes.White);
        double opacity = IsEnabled ? 1.0 : 0.5;
        using (context.PushOpacity(opacity))
        {
            context.DrawRectangle(IsOn ? onBrush : offBrush, null, track, TrackHeight / 2, TrackHeight / 2);
            double diameter = TrackHeight - 2 * ThumbInset;
            // The thumb is 20 - 2 * 3 = 14 wide, so it starts at x = 3 when off and at 34 - 3 - 14
            // = 17 when on, leaving a 3-pixel gap at either end.
            double x = IsOn ? TrackWidth - ThumbInset - diameter : ThumbInset;
            var thumbCenter = new Point(x + diameter / 2, top + TrackHeight / 2);
            context.DrawEllipse(thumbBrush, null, thumbCenter, diameter / 2, diameter / 2);
        }
    }

    /// <summary>
    /// Falls back to the given brush when the key is missing or does not hold a brush.
    /// </summary>
    private IBrush Brush(string key, IBrush fallback) =>
        this.TryFindResource(key, ActualThemeVariant, out var value) && value is IBrush brush ? brush : fallback;
}
