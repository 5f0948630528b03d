/*
 * Builds in code the visual tree for one info row: a three-column grid whose label, description
 * and value text blocks bind to the data context's Label, Description and Value properties. The
 * static Build method ignores the service provider it is given and returns the grid as a plain
 * object. Brushes and the monospace font are dynamic resources, so later resource changes also
 * reach rows that are already built.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window
{
    /// <summary>
    /// Info row: label, trimmed muted description and a monospace value in an
    /// Auto / * / Auto grid.
    /// </summary>
    private class InfoRowTemplate
    {
        public static object Build(IServiceProvider services)
        {
            // The two Auto columns size to the label and the value, and the star column gets
            // whatever width is left, so only the description gives way when space runs short.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto),
                },
                ColumnSpacing = 10,
                Margin = new Thickness(0, 2, 0, 2),
            };

            var label = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Label"),
                FontSize = 12,
                FontWeight = FontWeight.Medium,
                [!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Fg0Brush"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(label, 0);
            grid.Children.Add(label);

            // Character-ellipsis trimming only takes effect because the star column limits this
            // block's width, so a long description ends in an ellipsis instead of pushing the
            // value out of view.
            var description = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Description"),
                FontSize = 11,
                Classes = { "muted" },
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(description, 1);
            grid.Children.Add(description);

            var value = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Value"),
                [!TextBlock.FontFamilyProperty] = new DynamicResourceExtension("FontMono"),
                FontSize = 10,
                Classes = { "muted" },
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(value, 2);
            grid.Children.Add(value);

            return grid;
        }
    }
}
