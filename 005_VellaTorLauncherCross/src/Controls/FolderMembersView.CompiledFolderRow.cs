/*
 * Builds the visual tree for one folder row of FolderMembersView in code: a bordered card with a
 * four-column header (folder button, info column, avatar list, action buttons) above a strip of
 * inline actions. Each element gets BeginInit, is attached to its parent, is pushed on the
 * context's parent stack while its properties are set, and is then popped and given EndInit, so
 * the stack follows the nesting. Values come from dynamic resources, static resources, TrExtension
 * translation keys and compiled bindings against the row's data context. Clicks and pointer
 * presses go to handler methods on context.RootObject. The inline strip's visibility follows the
 * checked state of a named toggle in the header.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using VellaTor.Launcher.Cross.Localization;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.Controls;

public partial class FolderMembersView : UserControl
{
    private partial class XamlClosure_8
    {
        /// <summary>
        /// Builds the whole row and returns its root Border as object. The method is unsafe because
        /// it takes function pointers to Build_3 and Build_4 for the avatar templates. All local
        /// functions below capture the same context and change its ProvideTargetProperty, so they
        /// run one after another and reset it before returning.
        /// </summary>
        public static unsafe object Build_2(global::System.IServiceProvider provider)
        {
            // Every handler added in this method uses Direct plus Bubble routing, and each
            // AddHandler call passes false for handledEventsToo, so an event a child has already
            // marked handled does not reach these handlers.
            const RoutingStrategies DefaultRoutes = RoutingStrategies.Direct | RoutingStrategies.Bubble;

            // The context holds the parent stack, the name scope, RootObject and
            // ProvideTargetProperty. Each helper below reads or changes this shared state.
            var context = CreateContext(provider);

            // Binds a property to a dynamic resource, so the value follows later changes to that
            // resource instead of being read once. ProvideTargetProperty is set only around
            // ProvideValue so the extension sees the right target, then cleared so no later call
            // sees a stale property.
            void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
            {
                context.ProvideTargetProperty = property;
                IBinding binding = new DynamicResourceExtension(key).ProvideValue(context);
                context.ProvideTargetProperty = null;
                target.Bind(property, binding);
            }

            // Wraps a built path in a compiled binding and applies the optional StringFormat. For
            // example, format "FolderName_{0}" with a source value of 42 gives "FolderName_42". A
            // null format leaves StringFormat untouched, so the raw value flows through.
            void BindCompiled(AvaloniaObject target, AvaloniaProperty property, CompiledBindingPathBuilder pathBuilder, string? format = null)
            {
                var extension = new CompiledBindingExtension(pathBuilder.Build());
                if (format != null)
                {
                    extension.StringFormat = format;
                }
                context.ProvideTargetProperty = property;
                var binding = extension.ProvideValue(context);
                context.ProvideTargetProperty = null;
                target.Bind(property, binding);
            }

            // Shortcut for a one-step path over a single property, read through the
            // INotifyPropertyChanged accessor. The target updates when the source object raises
            // PropertyChanged for that property. The path starts at the element's data context.
            void BindPath(AvaloniaObject target, AvaloniaProperty property, IPropertyInfo source, string? format = null)
            {
                BindCompiled(target, property,
                    new CompiledBindingPathBuilder(1).Property(source, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor),
                    format);
            }

            // Markup extensions here can return either a binding or a plain value. A binding is
            // attached with Bind so it keeps updating. Anything else, including null, is stored
            // once with SetValue.
            void Apply(AvaloniaObject target, AvaloniaProperty property, object? value)
            {
                if (value is IBinding binding)
                {
                    target.Bind(property, binding);
                }
                else
                {
                    target.SetValue(property, value);
                }
            }

            // Unlike BindResource, a static resource is resolved once, at build time, and the
            // result goes through Apply. A later change to the resource does not reach the target.
            void SetStaticResource(AvaloniaObject target, AvaloniaProperty property, string key)
            {
                context.ProvideTargetProperty = property;
                object value = new StaticResourceExtension(key).ProvideValue(context);
                context.ProvideTargetProperty = null;
                Apply(target, property, value);
            }

            // Resolves a translation key through TrExtension for the given target property. Apply
            // decides whether the result is bound or set directly, so this works whether the
            // extension returns a binding or a fixed string.
            void SetTranslated(AvaloniaObject target, AvaloniaProperty property, string key)
            {
                context.ProvideTargetProperty = property;
                object value = new TrExtension(key).ProvideValue(context);
                context.ProvideTargetProperty = null;
                Apply(target, property, value);
            }

            // Registers a Click handler with the shared routing. Clicks another handler has
            // already marked handled are not delivered.
            void AddClick(Button button, EventHandler<RoutedEventArgs> handler)
            {
                button.AddHandler(Button.ClickEvent, handler, DefaultRoutes, false);
            }

            // The root Border is created first and stored as the context's IntermediateRoot.
            // result keeps the same object so it can be returned after the whole tree is built.
            context.IntermediateRoot = new Border();
            object result = context.IntermediateRoot;
            var row = (Border)result;
            // The row's BeginInit is matched by the EndInit just before the return, so the root
            // stays in its initializing state while every descendant is built.
            row.BeginInit();
            context.PushParent(row);
            // The folderRow class lets styles target this card.
            row.Classes.Add("folderRow");
            // A pointer press anywhere in the card that bubbles up unhandled reaches
            // FolderCardPointerPressed. A press that a child marks handled does not reach it.
            row.AddHandler(InputElement.PointerPressedEvent, new EventHandler<PointerPressedEventArgs>(context.RootObject.FolderCardPointerPressed), DefaultRoutes, false);

            // The body stacks the header grid on top and the inline actions border below it.
            var body = new StackPanel();
            body.BeginInit();
            row.Child = body;
            context.PushParent(body);

            var header = new Grid();
            header.BeginInit();
            body.Children.Add(header);
            context.PushParent(header);
            // Column 0 (Auto) holds the folder button, column 1 (*) the info column, column 2
            // (Auto) the avatars and column 3 (Auto) the actions. The info column takes whatever
            // width the three Auto columns leave.
            header.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto");
            header.ColumnSpacing = 14d;

            // A 38 by 38 square button with zero padding and no border, so only its resource
            // background and rounded corners show around the icon.
            var folderButton = new Button();
            folderButton.BeginInit();
            header.Children.Add(folderButton);
            context.PushParent(folderButton);
            folderButton.Width = 38d;
            folderButton.Height = 38d;
            folderButton.Padding = new Thickness(0d);
            BindResource(folderButton, TemplatedControl.BackgroundProperty, "TetherSurfaceBrush");
            folderButton.BorderThickness = new Thickness(0d);
            folderButton.CornerRadius = new CornerRadius(10d);
            folderButton.VerticalAlignment = VerticalAlignment.Center;
            // The tooltip reads the property returned by agjh. pathText also uses this path for
            // its tooltip, so both show the same value.
            BindPath(folderButton, ToolTip.TipProperty, CompiledAvaloniaXaml.XamlIlHelpers.agjh());
            // Clicking the folder button calls OpenFolderClicked on the root object.
            AddClick(folderButton, context.RootObject.OpenFolderClicked);

            // The icon's geometry is a static resource, fixed at build time. Its brush is a
            // dynamic resource, so it follows later changes to TetherBrush.
            var folderIcon = new StrokeIcon();
            folderIcon.BeginInit();
            folderButton.Content = folderIcon;
            context.PushParent(folderIcon);
            SetStaticResource(folderIcon, StrokeIcon.DataProperty, "IconFolder");
            folderIcon.Width = 18d;
            folderIcon.Height = 18d;
            BindResource(folderIcon, TemplatedControl.ForegroundProperty, "TetherBrush");
            // Pops happen in the reverse order of pushes, before EndInit. This keeps the parent
            // stack matched to the element being finished.
            context.PopParent();
            folderIcon.EndInit();
            context.PopParent();
            folderButton.EndInit();

            // The info column sits in grid column 1. MinWidth 0 lets it shrink below its content
            // width when the row is narrow.
            var info = new StackPanel();
            info.BeginInit();
            header.Children.Add(info);
            context.PushParent(info);
            Grid.SetColumn(info, 1);
            info.VerticalAlignment = VerticalAlignment.Center;
            info.Spacing = 0d;
            info.MinWidth = 0d;

            // Text and tooltip bind to the same agjk path, so hovering shows the same text the
            // block displays.
            var nameText = new TextBlock();
            nameText.BeginInit();
            info.Children.Add(nameText);
            context.PushParent(nameText);
            nameText.Classes.Add("folderName");
            BindPath(nameText, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.agjk());
            BindPath(nameText, ToolTip.TipProperty, CompiledAvaloniaXaml.XamlIlHelpers.agjk());
            // Many elements here take their AutomationId from the agjn path with a different
            // prefix. For example, a value of 42 gives FolderName_42 here and FolderStarterNote_42
            // on the next block. IDs differ between rows only when their agjn values differ.
            BindPath(nameText, AutomationProperties.AutomationIdProperty, CompiledAvaloniaXaml.XamlIlHelpers.agjn(), "FolderName_{0}");
            context.PopParent();
            nameText.EndInit();

            var starterNote = new TextBlock();
            starterNote.BeginInit();
            info.Children.Add(starterNote);
            context.PushParent(starterNote);
            // The note text is a fixed translation. Whether it shows depends on the agjq binding.
            SetTranslated(starterNote, TextBlock.TextProperty, "Folders_StarterFolderNote");
            BindPath(starterNote, Visual.IsVisibleProperty, CompiledAvaloniaXaml.XamlIlHelpers.agjq());
            BindPath(starterNote, AutomationProperties.AutomationIdProperty, CompiledAvaloniaXaml.XamlIlHelpers.agjn(), "FolderStarterNote_{0}");
            starterNote.FontSize = 11d;
            starterNote.TextWrapping = TextWrapping.Wrap;
            BindResource(starterNote, TextBlock.ForegroundProperty, "Fg3Brush");
            context.PopParent();
            starterNote.EndInit();

            // The meta row uses a WrapPanel, so the direction badges, status chip, counts and
            // pending badge move onto further lines when the info column is narrow.
            var meta = new WrapPanel();
            meta.BeginInit();
            info.Children.Add(meta);
            context.PushParent(meta);
            meta.Margin = new Thickness(0d, 3d, 0d, 0d);
            meta.VerticalAlignment = VerticalAlignment.Center;

            // The outgoing badge gets both dirBadge and dirOut classes so styles can share a base
            // look and vary per direction.
            var outBadge = new Border();
            outBadge.BeginInit();
            meta.Children.Add(outBadge);
            context.PushParent(outBadge);
            outBadge.Classes.Add("dirBadge");
            outBadge.Classes.Add("dirOut");
            outBadge.Margin = new Thickness(0d, 2d, 8d, 0d);
            // Visibility comes from agjt. The incoming badge uses agjx, so the two badges are
            // independent and both can be shown at once. The tooltip path agjv is shared by both
            // badges.
            BindPath(outBadge, Visual.IsVisibleProperty, CompiledAvaloniaXaml.XamlIlHelpers.agjt());
            BindPath(outBadge, ToolTip.TipProperty, CompiledAvaloniaXaml.XamlIlHelpers.agjv());
            BindPath(outBadge, AutomationProperties.AutomationIdProperty, CompiledAvaloniaXaml.XamlIlHelpers.agjn(), "FolderDirection_Out_{0}");

            var outContent = new StackPanel();
            outContent.BeginInit();
            outBadge.Child = outContent;
            context.PushParent(outContent);
            outContent.Orientation = Orientation.Horizontal;
            outContent.Spacing = 5d;

            var outIcon = new StrokeIcon();
            outIcon.BeginInit();
            outContent.Children.Add(outIcon);
            context.PushParent(outIcon);
            // The outgoing badge uses an up arrow in TetherBrush. The incoming badge below mirrors
            // it with a down arrow in SignalBrush.
            SetStaticResource(outIcon, StrokeIcon.DataProperty, "IconArrowUp");
            outIcon.Width = 11d;
            outIcon.Height = 11d;
            BindResource(outIcon, TemplatedControl.ForegroundProperty, "TetherBrush");
            context.PopParent();
            outIcon.EndInit();

            var outLabel = new TextBlock();
            outLabel.BeginInit();
            outContent.Children.Add(outLabel);
            context.PushParent(outLabel);
            SetTranslated(outLabel, TextBlock.TextProperty, "Dash_Out");
            BindResource(outLabel, TextBlock.ForegroundProperty, "TetherBrush");
            context.PopParent();
            outLabel.EndInit();

            context.PopParent();
            outContent.EndInit();
            context.PopParent();
            outBadge.EndInit();

            // Same structure as the outgoing badge, with the dirIn class, its own visibility path
            // agjx and the same agjv tooltip.
            var inBadge = new Border();
            inBadge.BeginInit();
            meta.Children.Add(inBadge);
            context.PushParent(inBadge);
            inBadge.Classes.Add("dirBadge");
            inBadge.Classes.Add("dirIn");
            inBadge.Margin = new Thickness(0d, 2d, 8d, 0d);
            BindPath(inBadge, Visual.IsVisibleProperty, CompiledAvaloniaXaml.XamlIlHelpers.agjx());
            BindPath(inBadge, ToolTip.TipProperty, CompiledAvaloniaXaml.XamlIlHelpers.agjv());
            BindPath(inBadge, AutomationProperties.AutomationIdProperty, CompiledAvaloniaXaml.XamlIlHelpers.agjn(), "FolderDirection_In_{0}");

            var inContent = new StackPanel();
            inContent.BeginInit();
            inBadge.Child = inContent;
            context.PushParent(inContent);
            inContent.Orientation = Orientation.Horizontal;
            inContent.Spacing = 5d;

            var inIcon = new StrokeIcon();
            inIcon.BeginInit();
            inContent.Children.Add(inIcon);
            context.PushParent(inIcon);
            SetStaticResource(inIcon, StrokeIcon.DataProperty, "IconArrowDown");
            inIcon.Width = 11d;
            inIcon.Height = 11d;
            BindResource(inIcon, TemplatedControl.ForegroundProperty, "SignalBrush");
            context.PopParent();
            inIcon.EndInit();

            var inLabel = new TextBlock();
            inLabel.BeginInit();
            inContent.Children.Add(inLabel);
            context.PushParent(inLabel);
            SetTranslated(inLabel, TextBlock.TextProperty, "Dash_In");
            BindResource(inLabel, TextBlock.ForegroundProperty, "SignalBrush");
            context.PopParent();
            inLabel.EndInit();

            context.PopParent();
            inContent.EndInit();
            context.PopParent();
            inBadge.EndInit();

            // The status chip is a Button, so it is clickable and calls FolderDetailsClicked. Its
            // border brush and the dot's fill both bind to agka, so the ring and the dot always
            // share a colour.
            var statusChip = new Button();
            statusChip.BeginInit();
            meta.Children.Add(statusChip);
            context.PushParent(statusChip);
            statusChip.Classes.Add("statusChip");
            statusChip.Margin = new Thickness(0d, 0d, 8d, 0d);
            BindPath(statusChip, TemplatedControl.BorderBrushProperty, CompiledAvaloniaXaml.XamlIlHelpers.agka());
            BindPath(statusChip, ToolTip.TipProperty, CompiledAvaloniaXaml.XamlIlHelpers.agkd());
            BindPath(statusChip, AutomationProperties.AutomationIdProperty, CompiledAvaloniaXaml.XamlIlHelpers.agjn(), "FolderDetails_{0}");
            // AutomationProperties.Name is bound to agkf, so assistive tools get a name even
            // though the visible content is a panel of dot, bar and text.
            BindPath(statusChip, AutomationProperties.NameProperty, CompiledAvaloniaXaml.XamlIlHelpers.agkf());
            AddClick(statusChip, context.RootObject.FolderDetailsClicked);

            var statusContent = new StackPanel();
            statusContent.BeginInit();
            statusChip.Content = statusContent;
            context.PushParent(statusContent);
            statusContent.Orientation = Orientation.Horizontal;
            statusContent.Spacing = 6d;

            var statusDot = new Ellipse();
            statusDot.BeginInit();
            statusContent.Children.Add(statusDot);
            context.PushParent(statusDot);
            statusDot.Width = 6d;
            statusDot.Height = 6d;
            BindPath(statusDot, Shape.FillProperty, CompiledAvaloniaXaml.XamlIlHelpers.agka());
            statusDot.VerticalAlignment = VerticalAlignment.Center;
            context.PopParent();
            statusDot.EndInit();

            // An 18 by 3 indeterminate bar runs continuously whenever agkh makes it visible. It
            // never shows a real fraction.
            var statusBusy = new ProgressBar();
            statusBusy.BeginInit();
            statusContent.Children.Add(statusBusy);
            context.PushParent(statusBusy);
            statusBusy.Width = 18d;
            statusBusy.Height = 3d;
            statusBusy.IsIndeterminate = true;
            BindPath(statusBusy, Visual.IsVisibleProperty, CompiledAvaloniaXaml.XamlIlHelpers.agkh());
            context.PopParent();
            statusBusy.EndInit();

            // The status text binds to agkk and uses the Fg1Brush resource instead of the chip's
            // agka colour.
            var statusText = new TextBlock();
            statusText.BeginInit();
            statusContent.Children.Add(statusText);
            context.PushParent(statusText);
            BindPath(statusText, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.agkk());
            statusText.FontSize = 11.5d;
            BindResource(statusText, TextBlock.ForegroundProperty, "Fg1Brush");
            context.PopParent();
            statusText.EndInit();

            context.PopParent();
            statusContent.EndInit();
            context.PopParent();
            statusChip.EndInit();

            // The devices text has no visibility binding, so it appears whenever the row is shown.
            // People and role text are each gated by their own paths, agkq and agku.
            var devicesText = new TextBlock();
            devicesText.BeginInit();
            meta.Children.Add(devicesText);
            context.PushParent(devicesText);
            devicesText.Classes.Add("colValue");
            BindPath(devicesText, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.agkm());
            devicesText.Margin = new Thickness(0d, 4d, 8d, 0d);
            BindPath(devicesText, AutomationProperties.AutomationIdProperty, CompiledAvaloniaXaml.XamlIlHelpers.agjn(), "FolderDevices_{0}");
            context.PopParent();
            devicesText.EndInit();

            var peopleText = new TextBlock();
            peopleText.BeginInit();
            meta.Children.Add(peopleText);
            context.PushParent(peopleText);
            peopleText.Classes.Add("colValue");
            BindPath(peopleText, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.agko());
            BindPath(peopleText, Visual.IsVisibleProperty, CompiledAvaloniaXaml.XamlIlHelpers.agkq());
            peopleText.Margin = new Thickness(0d, 4d, 8d, 0d);
            BindPath(peopleText, AutomationProperties.AutomationIdProperty, CompiledAvaloniaXaml.XamlIlHelpers.agjn(), "FolderPeople_{0}");
            context.PopParent();
            peopleText.EndInit();

            var roleText = new TextBlock();
            roleText.BeginInit();
            meta.Children.Add(roleText);
            context.PushParent(roleText);
            roleText.Classes.Add("colValue");
            BindPath(roleText, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.agks());
            BindPath(roleText, Visual.IsVisibleProperty, CompiledAvaloniaXaml.XamlIlHelpers.agku());
            roleText.Margin = new Thickness(0d, 4d, 8d, 0d);
            BindPath(roleText, AutomationProperties.AutomationIdProperty, CompiledAvaloniaXaml.XamlIlHelpers.agjn(), "FolderMyRole_{0}");
            context.PopParent();
            roleText.EndInit();

            // The pending badge is shown only as agkw allows. A CornerRadius of 999 is larger than
            // half of any realistic height, which gives it fully rounded ends.
            var pendingBadge = new Border();
            pendingBadge.BeginInit();
            meta.Children.Add(pendingBadge);
            context.PushParent(pendingBadge);
            BindPath(pendingBadge, Visual.IsVisibleProperty, CompiledAvaloniaXaml.XamlIlHelpers.agkw());
            BindResource(pendingBadge, Border.BackgroundProperty, "WaitingSurfaceBrush");
            BindResource(pendingBadge, Border.BorderBrushProperty, "WaitingBrush");
            pendingBadge.BorderThickness = new Thickness(1d);
            pendingBadge.CornerRadius = new CornerRadius(999d);
            pendingBadge.Padding = new Thickness(8d, 3d, 8d, 3d);
            pendingBadge.Margin = new Thickness(0d, 0d, 8d, 0d);

            // Text longer than 360 units is cut with an ellipsis. The tooltip binds the same agky
            // path so the full text can still be read on hover.
            var pendingText = new TextBlock();
            pendingText.BeginInit();
            pendingBadge.Child = pendingText;
            context.PushParent(pendingText);
            BindPath(pendingText, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.agky());
            pendingText.FontSize = 11.5d;
            pendingText.MaxWidth = 360d;
            pendingText.TextTrimming = TextTrimming.CharacterEllipsis;
            BindPath(pendingText, ToolTip.TipProperty, CompiledAvaloniaXaml.XamlIlHelpers.agky());
            BindResource(pendingText, TextBlock.ForegroundProperty, "WaitingBrush");
            BindPath(pendingText, AutomationProperties.AutomationIdProperty, CompiledAvaloniaXaml.XamlIlHelpers.agjn(), "FolderPending_{0}");
            context.PopParent();
            pendingText.EndInit();
            context.PopParent();
            pendingBadge.EndInit();

            context.PopParent();
            meta.EndInit();

            // The path line sits below the meta row. Its text comes from agla, while its tooltip
            // reuses agjh, the same path as the folder button's tooltip.
            var pathText = new TextBlock();
            pathText.BeginInit();
            info.Children.Add(pathText);
            context.PushParent(pathText);
            pathText.Classes.Add("folderPath");
            BindPath(pathText, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.agla());
            pathText.Margin = new Thickness(0d, 3d, 0d, 0d);
            BindPath(pathText, ToolTip.TipProperty, CompiledAvaloniaXaml.XamlIlHelpers.agjh());
            context.PopParent();
            pathText.EndInit();

            // Text, visibility and tooltip come from three separate paths (agld, aglf, agli), so
            // the hover text can differ from the note shown.
            var excludedNote = new TextBlock();
            excludedNote.BeginInit();
            info.Children.Add(excludedNote);
            context.PushParent(excludedNote);
            BindPath(excludedNote, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.agld());
            BindPath(excludedNote, Visual.IsVisibleProperty, CompiledAvaloniaXaml.XamlIlHelpers.aglf());
            BindPath(excludedNote, ToolTip.TipProperty, CompiledAvaloniaXaml.XamlIlHelpers.agli());
            BindPath(excludedNote, AutomationProperties.AutomationIdProperty, CompiledAvaloniaXaml.XamlIlHelpers.agjn(), "FolderExcludedNote_{0}");
            excludedNote.FontSize = 11d;
            excludedNote.TextWrapping = TextWrapping.Wrap;
            excludedNote.Margin = new Thickness(0d, 2d, 0d, 0d);
            BindResource(excludedNote, TextBlock.ForegroundProperty, "Fg3Brush");
            context.PopParent();
            excludedNote.EndInit();

            // The whole progress block, bar and caption, is hidden or shown together through aglk.
            var progressPanel = new StackPanel();
            progressPanel.BeginInit();
            info.Children.Add(progressPanel);
            context.PushParent(progressPanel);
            progressPanel.Margin = new Thickness(0d, 7d, 0d, 0d);
            BindPath(progressPanel, Visual.IsVisibleProperty, CompiledAvaloniaXaml.XamlIlHelpers.aglk());

            // Minimum and Maximum are set before the Value binding is attached, so the bound agln
            // value is read on a 0 to 100 scale from the start. RangeBase keeps Value within that
            // range, so a source value of 150 shows as a full bar.
            var progressBar = new ProgressBar();
            progressBar.BeginInit();
            progressPanel.Children.Add(progressBar);
            context.PushParent(progressBar);
            progressBar.Height = 3d;
            progressBar.Minimum = 0d;
            progressBar.Maximum = 100d;
            BindPath(progressBar, RangeBase.ValueProperty, CompiledAvaloniaXaml.XamlIlHelpers.agln());
            BindResource(progressBar, TemplatedControl.ForegroundProperty, "TetherBrush");
            BindResource(progressBar, TemplatedControl.BackgroundProperty, "Ink3Brush");
            context.PopParent();
            progressBar.EndInit();

            // The caption text comes from aglq, separate from the bar value, so the two can show
            // different figures.
            var progressText = new TextBlock();
            progressText.BeginInit();
            progressPanel.Children.Add(progressText);
            context.PushParent(progressText);
            BindPath(progressText, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.aglq());
            progressText.Classes.Add("colValue");
            progressText.FontSize = 10.5d;
            progressText.Margin = new Thickness(0d, 3d, 0d, 0d);
            context.PopParent();
            progressText.EndInit();

            context.PopParent();
            progressPanel.EndInit();
            context.PopParent();
            info.EndInit();

            // The avatar list sits in grid column 2 and takes its items from agls.
            var avatars = new ItemsControl();
            avatars.BeginInit();
            header.Children.Add(avatars);
            context.PushParent(avatars);
            Grid.SetColumn(avatars, 2);
            BindPath(avatars, ItemsControl.ItemsSourceProperty, CompiledAvaloniaXaml.XamlIlHelpers.agls());
            avatars.VerticalAlignment = VerticalAlignment.Center;
            avatars.Margin = new Thickness(6d, 0d, 4d, 0d);
            // The items panel and the item template do not build their content here. Each gets a
            // deferred factory pointing at Build_3 or Build_4 with the same context, and that
            // function runs when the template is used.
            var avatarsPanel = new ItemsPanelTemplate();
            avatarsPanel.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>(
                (nint)(delegate*<global::System.IServiceProvider, object>)(&Build_3), context);
            avatars.ItemsPanel = avatarsPanel;
            var avatarTemplate = new DataTemplate();
            // The template is pushed as a parent while it is configured. DataType
            // FolderStackAvatarViewModel limits it to items of that type.
            context.PushParent(avatarTemplate);
            avatarTemplate.DataType = typeof(FolderStackAvatarViewModel);
            avatarTemplate.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>(
                (nint)(delegate*<global::System.IServiceProvider, object>)(&Build_4), context);
            context.PopParent();
            avatars.ItemTemplate = avatarTemplate;
            context.PopParent();
            avatars.EndInit();

            // The actions area is a horizontal stack in grid column 3, vertically centred like the
            // other header columns.
            var actions = new StackPanel();
            actions.BeginInit();
            header.Children.Add(actions);
            context.PushParent(actions);
            Grid.SetColumn(actions, 3);
            actions.Orientation = Orientation.Horizontal;
            actions.Spacing = 5d;
            actions.VerticalAlignment = VerticalAlignment.Center;

            // The manage button's content binds to agma instead of a translation key. Its
            // visibility path agmd is shared with the Manage access inline action, and both
            // buttons call ManageMembersClicked.
            var manageButton = new Button();
            manageButton.BeginInit();
            actions.Children.Add(manageButton);
            context.PushParent(manageButton);
            manageButton.Classes.Add("rowAction");
            BindPath(manageButton, ContentControl.ContentProperty, CompiledAvaloniaXaml.XamlIlHelpers.agma());
            BindPath(manageButton, Visual.IsVisibleProperty, CompiledAvaloniaXaml.XamlIlHelpers.agmd());
            BindPath(manageButton, AutomationProperties.AutomationIdProperty, CompiledAvaloniaXaml.XamlIlHelpers.agjn(), "ManageMembers_{0}");
            // agmf is the IsEnabled source for this button, the actions toggle and every inline
            // action except Open, so changing it affects all of them together.
            BindPath(manageButton, InputElement.IsEnabledProperty, CompiledAvaloniaXaml.XamlIlHelpers.agmf());
            AddClick(manageButton, context.RootObject.ManageMembersClicked);
            context.PopParent();
            manageButton.EndInit();

            var actionsToggle = new ToggleButton();
            actionsToggle.BeginInit();
            actions.Children.Add(actionsToggle);
            context.PushParent(actionsToggle);
            // The toggle is named and registered in the context's name scope. The ElementName
            // binding on inlineActions looks it up there by this exact string, so renaming it in
            // only one place would stop the inline strip from following the toggle.
            actionsToggle.Name = "FolderActionsToggle";
            context.AvaloniaNameScope.Register("FolderActionsToggle", actionsToggle);
            BindPath(actionsToggle, InputElement.IsEnabledProperty, CompiledAvaloniaXaml.XamlIlHelpers.agmf());
            actionsToggle.Classes.Add("kebab");
            BindPath(actionsToggle, AutomationProperties.AutomationIdProperty, CompiledAvaloniaXaml.XamlIlHelpers.agjn(), "FolderMoreActions_{0}");
            SetTranslated(actionsToggle, AutomationProperties.NameProperty, "Members_More");
            // Checked and Unchecked call InlineActionsOpened and InlineActionsClosed. These run
            // alongside the visibility binding, which reads IsChecked directly.
            actionsToggle.AddHandler(ToggleButton.CheckedEvent, new EventHandler<RoutedEventArgs>(context.RootObject.InlineActionsOpened), DefaultRoutes, false);
            actionsToggle.AddHandler(ToggleButton.UncheckedEvent, new EventHandler<RoutedEventArgs>(context.RootObject.InlineActionsClosed), DefaultRoutes, false);

            var toggleGlyph = new TextBlock();
            toggleGlyph.BeginInit();
            actionsToggle.Content = toggleGlyph;
            context.PushParent(toggleGlyph);
            // The kebab glyph is a literal string, not a translation. The accessible name comes
            // from the Members_More translation set above.
            toggleGlyph.Text = "•••";
            toggleGlyph.FontSize = 13d;
            toggleGlyph.FontWeight = FontWeight.Bold;
            BindResource(toggleGlyph, TextBlock.ForegroundProperty, "Fg2Brush");
            toggleGlyph.HorizontalAlignment = HorizontalAlignment.Center;
            toggleGlyph.VerticalAlignment = VerticalAlignment.Center;
            context.PopParent();
            toggleGlyph.EndInit();
            context.PopParent();
            actionsToggle.EndInit();

            context.PopParent();
            actions.EndInit();
            context.PopParent();
            header.EndInit();

            // The inline actions border sits below the header in the body, not inside the grid, so
            // when it appears it spans the full row width.
            var inlineActions = new Border();
            inlineActions.BeginInit();
            body.Children.Add(inlineActions);
            context.PushParent(inlineActions);
            inlineActions.Classes.Add("inlineActions");
            // Visibility binds to the FolderActionsToggle element's IsChecked through the
            // Avalonia-property accessor, not the data context. Checking the toggle shows the
            // strip and unchecking hides it.
            BindCompiled(inlineActions, Visual.IsVisibleProperty,
                new CompiledBindingPathBuilder(1)
                    .ElementName(context.AvaloniaNameScope, "FolderActionsToggle")
                    .Property(ToggleButton.IsCheckedProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor));
            // The AutomationId still comes from the data context's agjn value, even though
            // visibility comes from the toggle.
            BindPath(inlineActions, AutomationProperties.AutomationIdProperty, CompiledAvaloniaXaml.XamlIlHelpers.agjn(), "FolderInlineActions_{0}");

            var inlinePanel = new WrapPanel();
            inlinePanel.BeginInit();
            inlineActions.Child = inlinePanel;
            context.PushParent(inlinePanel);

            // Open is the only inline action with no IsEnabled binding, so it stays usable
            // whatever agmf says. It calls MenuOpenClicked.
            var openButton = new Button();
            openButton.BeginInit();
            inlinePanel.Children.Add(openButton);
            context.PushParent(openButton);
            openButton.Classes.Add("inlineAction");
            SetTranslated(openButton, ContentControl.ContentProperty, "Folders_Menu_Open");
            BindPath(openButton, AutomationProperties.AutomationIdProperty, CompiledAvaloniaXaml.XamlIlHelpers.agjn(), "FolderMenuOpen_{0}");
            AddClick(openButton, context.RootObject.MenuOpenClicked);
            context.PopParent();
            openButton.EndInit();

            // Visible only as agmh allows, and calls EnableHereClicked.
            var enableHereButton = new Button();
            enableHereButton.BeginInit();
            inlinePanel.Children.Add(enableHereButton);
            context.PushParent(enableHereButton);
            enableHereButton.Classes.Add("inlineAction");
            SetTranslated(enableHereButton, ContentControl.ContentProperty, "FolderDiagnosis_Action_EnableOnThisDevice");
            BindPath(enableHereButton, AutomationProperties.AutomationIdProperty, CompiledAvaloniaXaml.XamlIlHelpers.agjn(), "FolderMenuEnableHere_{0}");
            BindPath(enableHereButton, Visual.IsVisibleProperty, CompiledAvaloniaXaml.XamlIlHelpers.agmh());
            BindPath(enableHereButton, InputElement.IsEnabledProperty, CompiledAvaloniaXaml.XamlIlHelpers.agmf());
            AddClick(enableHereButton, context.RootObject.EnableHereClicked);
            context.PopParent();
            enableHereButton.EndInit();

            // Visible only as agmj allows, and calls ReselectFolderClicked.
            var reselectButton = new Button();
            reselectButton.BeginInit();
            inlinePanel.Children.Add(reselectButton);
            context.PushParent(reselectButton);
            reselectButton.Classes.Add("inlineAction");
            SetTranslated(reselectButton, ContentControl.ContentProperty, "FolderDiagnosis_Action_ReselectFolder");
            BindPath(reselectButton, AutomationProperties.AutomationIdProperty, CompiledAvaloniaXaml.XamlIlHelpers.agjn(), "FolderMenuReselect_{0}");
            BindPath(reselectButton, Visual.IsVisibleProperty, CompiledAvaloniaXaml.XamlIlHelpers.agmj());
            BindPath(reselectButton, InputElement.IsEnabledProperty, CompiledAvaloniaXaml.XamlIlHelpers.agmf());
            AddClick(reselectButton, context.RootObject.ReselectFolderClicked);
            context.PopParent();
            reselectButton.EndInit();

            // Configure devices has no visibility binding, so it is always listed. It calls
            // ScopeClicked.
            var devicesButton = new Button();
            devicesButton.BeginInit();
            inlinePanel.Children.Add(devicesButton);
            context.PushParent(devicesButton);
            devicesButton.Classes.Add("inlineAction");
            SetTranslated(devicesButton, ContentControl.ContentProperty, "Folders_Menu_ConfigureDevices");
            BindPath(devicesButton, InputElement.IsEnabledProperty, CompiledAvaloniaXaml.XamlIlHelpers.agmf());
            BindPath(devicesButton, AutomationProperties.AutomationIdProperty, CompiledAvaloniaXaml.XamlIlHelpers.agjn(), "FolderMenuDevices_{0}");
            AddClick(devicesButton, context.RootObject.ScopeClicked);
            context.PopParent();
            devicesButton.EndInit();

            // Share with people is gated by agmm and calls ShareFolderClicked.
            var shareButton = new Button();
            shareButton.BeginInit();
            inlinePanel.Children.Add(shareButton);
            context.PushParent(shareButton);
            shareButton.Classes.Add("inlineAction");
            SetTranslated(shareButton, ContentControl.ContentProperty, "Folders_Menu_ShareWithPeople");
            BindPath(shareButton, Visual.IsVisibleProperty, CompiledAvaloniaXaml.XamlIlHelpers.agmm());
            BindPath(shareButton, InputElement.IsEnabledProperty, CompiledAvaloniaXaml.XamlIlHelpers.agmf());
            BindPath(shareButton, AutomationProperties.AutomationIdProperty, CompiledAvaloniaXaml.XamlIlHelpers.agjn(), "FolderMenuShare_{0}");
            AddClick(shareButton, context.RootObject.ShareFolderClicked);
            context.PopParent();
            shareButton.EndInit();

            // Manage access uses agmd for visibility and ManageMembersClicked for clicks, the same
            // pair as the header's manage button.
            var accessButton = new Button();
            accessButton.BeginInit();
            inlinePanel.Children.Add(accessButton);
            context.PushParent(accessButton);
            accessButton.Classes.Add("inlineAction");
            SetTranslated(accessButton, ContentControl.ContentProperty, "Folders_Menu_ManageAccess");
            BindPath(accessButton, Visual.IsVisibleProperty, CompiledAvaloniaXaml.XamlIlHelpers.agmd());
            BindPath(accessButton, InputElement.IsEnabledProperty, CompiledAvaloniaXaml.XamlIlHelpers.agmf());
            BindPath(accessButton, AutomationProperties.AutomationIdProperty, CompiledAvaloniaXaml.XamlIlHelpers.agjn(), "FolderMenuAccess_{0}");
            AddClick(accessButton, context.RootObject.ManageMembersClicked);
            context.PopParent();
            accessButton.EndInit();

            // Rename is gated by agmo and calls RenameFolderClicked.
            var renameButton = new Button();
            renameButton.BeginInit();
            inlinePanel.Children.Add(renameButton);
            context.PushParent(renameButton);
            renameButton.Classes.Add("inlineAction");
            SetTranslated(renameButton, ContentControl.ContentProperty, "Folders_Menu_Rename");
            BindPath(renameButton, Visual.IsVisibleProperty, CompiledAvaloniaXaml.XamlIlHelpers.agmo());
            BindPath(renameButton, InputElement.IsEnabledProperty, CompiledAvaloniaXaml.XamlIlHelpers.agmf());
            BindPath(renameButton, AutomationProperties.AutomationIdProperty, CompiledAvaloniaXaml.XamlIlHelpers.agjn(), "FolderMenuRename_{0}");
            AddClick(renameButton, context.RootObject.RenameFolderClicked);
            context.PopParent();
            renameButton.EndInit();

            // Stop sync adds the dangerAction class on top of inlineAction so styles can mark it
            // apart. It calls RemoveFolderClicked and has no visibility binding.
            var stopButton = new Button();
            stopButton.BeginInit();
            inlinePanel.Children.Add(stopButton);
            context.PushParent(stopButton);
            stopButton.Classes.Add("inlineAction");
            stopButton.Classes.Add("dangerAction");
            SetTranslated(stopButton, ContentControl.ContentProperty, "Folders_Menu_StopSync");
            BindPath(stopButton, InputElement.IsEnabledProperty, CompiledAvaloniaXaml.XamlIlHelpers.agmf());
            BindPath(stopButton, AutomationProperties.AutomationIdProperty, CompiledAvaloniaXaml.XamlIlHelpers.agjn(), "FolderMenuStop_{0}");
            AddClick(stopButton, context.RootObject.RemoveFolderClicked);
            context.PopParent();
            stopButton.EndInit();

            // The final pops unwind the stack: panel, strip, body, then row, each followed by its
            // EndInit. Every pop must match an earlier push, or later lookups would see the wrong
            // parent.
            context.PopParent();
            inlinePanel.EndInit();
            context.PopParent();
            inlineActions.EndInit();
            context.PopParent();
            body.EndInit();
            context.PopParent();
            row.EndInit();
            // Returns the same Border that was stored as IntermediateRoot at the start, now fully
            // built and out of its initializing state.
            return result;
        }
    }
}
