using Avalonia;
using Avalonia.Media;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// The line icon of a device's platform: a laptop for macOS, a monitor for Windows, a terminal
/// window for Linux and a phone for iOS and Android, stroked like every <see cref="StrokeIcon"/>.
/// </summary>
public class PlatformIcon : StrokeIcon
{
    public static readonly StyledProperty<Platform> PlatformKindProperty =
        AvaloniaProperty.Register<PlatformIcon, Platform>(nameof(PlatformKind), Platform.Linux);

    // Outlines on the 24x24 icon grid.
    private const string Laptop = "M5 6 H19 V15 H5 Z M3 18 H21";
    private const string Monitor = "M3 4 H21 V15 H3 Z M9 20 H15 M12 15 V20";
    private const string Terminal = "M3 5 H21 V19 H3 Z M7 10 L10 12.5 L7 15 M12 15 H16";
    private const string Phone = "M7 3 H17 V21 H7 Z M11 18 H13";

    static PlatformIcon()
    {
        PlatformKindProperty.Changed.AddClassHandler<PlatformIcon>((icon, _) => icon.UpdateGeometry());
    }

    public PlatformIcon()
    {
        UpdateGeometry();
    }

    public Platform PlatformKind
    {
        get => GetValue(PlatformKindProperty);
        set => SetValue(PlatformKindProperty, value);
    }

    private void UpdateGeometry()
    {
        Data = StreamGeometry.Parse(PlatformKind switch
        {
            Platform.Mac => Laptop,
            Platform.Win => Monitor,
            Platform.Ios or Platform.Android => Phone,
            _ => Terminal,
        });
    }
}
