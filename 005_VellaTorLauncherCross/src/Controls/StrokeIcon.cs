using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// Line icon: strokes its <see cref="Data"/> geometry (drawn on a 24x24 grid) with the control's
/// Foreground, scaled uniformly to fit the control and centred in it.
/// </summary>
public class StrokeIcon : TemplatedControl
{
    /// <summary>Side of the square grid the icon geometries are drawn on.</summary>
    private const double GridSize = 24;

    public static readonly StyledProperty<Geometry?> DataProperty =
        AvaloniaProperty.Register<StrokeIcon, Geometry?>(nameof(Data));

    /// <summary>Line width in grid units (the icon's 24x24 grid), scaled with the icon.</summary>
    public static readonly StyledProperty<double> StrokeThicknessProperty =
        AvaloniaProperty.Register<StrokeIcon, double>(nameof(StrokeThickness), 1.75);

    static StrokeIcon()
    {
        AffectsRender<StrokeIcon>(DataProperty, ForegroundProperty, StrokeThicknessProperty);
    }

    public double StrokeThickness
    {
        get => GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }

    public Geometry? Data
    {
        get => GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);
        var data = Data;
        var size = Bounds.Size;
        if (data is null || size.Width <= 0 || size.Height <= 0)
            return;
        // The pen is scaled with the geometry, so the line keeps its weight relative to the icon.
        double scale = Math.Min(size.Width, size.Height) / GridSize;
        double offsetX = (size.Width - GridSize * scale) / 2;
        double offsetY = (size.Height - GridSize * scale) / 2;
        var pen = new Pen(Foreground ?? Brushes.Black, StrokeThickness,
            lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round);
        using (context.PushTransform(Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(offsetX, offsetY)))
        {
            context.DrawGeometry(null, pen, data);
        }
    }
}
