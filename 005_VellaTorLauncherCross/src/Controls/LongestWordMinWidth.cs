using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// Attached behaviour for wrapping labels: keeps a TextBlock at least as wide as its longest word,
/// so a narrow column wraps between words instead of breaking one. The width follows the text,
/// font and size.
/// </summary>
public static class LongestWordMinWidth
{
    public static readonly AttachedProperty<bool> IsEnabledProperty =
        AvaloniaProperty.RegisterAttached<TextBlock, bool>("IsEnabled", typeof(LongestWordMinWidth));

    static LongestWordMinWidth()
    {
        IsEnabledProperty.Changed.AddClassHandler<TextBlock>((block, _) => Update(block));
        TextBlock.TextProperty.Changed.AddClassHandler<TextBlock>((block, _) => UpdateIfEnabled(block));
        TextBlock.FontSizeProperty.Changed.AddClassHandler<TextBlock>((block, _) => UpdateIfEnabled(block));
        TextBlock.FontFamilyProperty.Changed.AddClassHandler<TextBlock>((block, _) => UpdateIfEnabled(block));
        TextBlock.FontWeightProperty.Changed.AddClassHandler<TextBlock>((block, _) => UpdateIfEnabled(block));
    }

    public static bool GetIsEnabled(TextBlock element) => element.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(TextBlock element, bool value) => element.SetValue(IsEnabledProperty, value);

    private static void UpdateIfEnabled(TextBlock block)
    {
        if (GetIsEnabled(block))
            Update(block);
    }

    private static void Update(TextBlock block)
    {
        if (!GetIsEnabled(block))
        {
            block.ClearValue(Avalonia.Layout.Layoutable.MinWidthProperty);
            return;
        }

        var typeface = new Typeface(block.FontFamily, block.FontStyle, block.FontWeight, block.FontStretch);
        double widest = 0;
        foreach (var word in (block.Text ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            var formatted = new FormattedText(word, CultureInfo.CurrentUICulture, block.FlowDirection, typeface, block.FontSize, null);
            widest = Math.Max(widest, formatted.WidthIncludingTrailingWhitespace);
        }

        block.MinWidth = Math.Ceiling(widest + block.Padding.Left + block.Padding.Right);
    }
}
