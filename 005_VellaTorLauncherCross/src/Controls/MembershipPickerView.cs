using System.Collections.Specialized;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Automation;
using VellaTor.Core.Auth;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// The membership picker overlay: one contact against many folders, or one folder against many
/// contacts (<see cref="IMembershipPickerViewModel"/>). Each row's box stages a grant or a revoke;
/// the role choice applies to every grant; the folder picker also offers an invite by e-mail.
/// Confirm raises <see cref="SaveRequested"/> with the staged diff; all network work stays with
/// the host, which reports its save through <see cref="SetSubmitting"/> and
/// <see cref="ShowExistingMemberNotices"/>.
/// </summary>
public class MembershipPickerView : UserControl
{
    /// <summary>Card width in the compact (narrow window) layout.</summary>
    public const double CompactWidth = 480;

    /// <summary>Card width in the wide layout.</summary>
    public const double WideWidth = 620;

    private readonly Border _card;
    private readonly TextBlock _title = new()
    {
        FontSize = 18, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap,
    };
    private readonly TextBlock _subtitle = new() { TextWrapping = TextWrapping.Wrap, Opacity = 0.75 };
    private readonly Button _closeButton = new() { Classes = { "ghost" }, HorizontalAlignment = HorizontalAlignment.Right };
    private readonly StackPanel _roleChoice = new() { Orientation = Orientation.Horizontal, Spacing = 12 };
    private readonly RadioButton _readerRole = new() { GroupName = "MembershipPickerRole" };
    private readonly RadioButton _editorRole = new() { GroupName = "MembershipPickerRole" };
    private readonly TextBlock _sectionLabel = new() { FontSize = 14, LetterSpacing = 1.3, Opacity = 0.8 };
    private readonly ItemsControl _rows = new();
    private readonly TextBlock _empty = new() { TextWrapping = TextWrapping.Wrap, Opacity = 0.7, IsVisible = false };
    private readonly StackPanel _emailInvite = new() { Spacing = 6, IsVisible = false };
    private readonly TextBox _emailBox = new() { MinWidth = 220 };
    private readonly Button _emailInviteButton = new();
    private readonly StackPanel _roleNotices = new() { Spacing = 4 };
    private readonly StackPanel _existingNotices = new() { Spacing = 4 };
    private readonly TextBlock _note = new() { TextWrapping = TextWrapping.Wrap, Opacity = 0.7, FontSize = 13 };
    private readonly TextBlock _submissionStatus = new() { VerticalAlignment = VerticalAlignment.Center, IsVisible = false };
    private readonly Button _cancelButton = new();
    private readonly Button _confirmButton = new() { Classes = { "primary" } };
    private readonly StackPanel _body;

    private IReadOnlyList<ExistingMemberNotice> _existingMemberNotices = Array.Empty<ExistingMemberNotice>();
    private bool _existingMembersAllSatisfied;
    private bool _compact = true;
    private bool _applyingRole;

    public MembershipPickerView()
    {
        IsVisible = false;
        _closeButton.Click += (_, _) => RequestClose();
        _cancelButton.Click += (_, _) => RequestClose();
        _confirmButton.Click += ConfirmClicked;
        _emailInviteButton.Click += EmailInviteClicked;
        _emailBox.TextChanged += (_, _) => ApplyActionAvailability();
        _readerRole.IsCheckedChanged += RoleChanged;
        _editorRole.IsCheckedChanged += RoleChanged;
        _rows.ItemTemplate = CreateRowTemplate();
        AutomationProperties.SetAutomationId(_confirmButton, "MembershipPickerConfirm");
        AutomationProperties.SetAutomationId(_cancelButton, "MembershipPickerCancel");
        AutomationProperties.SetAutomationId(_emailBox, "MembershipPickerEmail");

        _roleChoice.Children.Add(_readerRole);
        _roleChoice.Children.Add(_editorRole);
        var emailRow = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(_emailInviteButton, Dock.Right);
        _emailInviteButton.Margin = new Thickness(8, 0, 0, 0);
        emailRow.Children.Add(_emailInviteButton);
        emailRow.Children.Add(_emailBox);
        _emailInvite.Children.Add(emailRow);

        _body = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                _roleChoice,
                _sectionLabel,
                _empty,
                _rows,
                _emailInvite,
                _roleNotices,
                _existingNotices,
                _note,
            },
        };

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Children.Add(new StackPanel { Spacing = 4, Children = { _title, _subtitle } });
        Grid.SetColumn(_closeButton, 1);
        header.Children.Add(_closeButton);

        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { _submissionStatus, _cancelButton, _confirmButton },
        };

        var layout = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        header.Margin = new Thickness(0, 0, 0, 12);
        footer.Margin = new Thickness(0, 12, 0, 0);
        layout.Children.Add(header);
        layout.Children.Add(footer);
        layout.Children.Add(new ScrollViewer { Content = _body, MaxHeight = 460 });

        _card = new Border
        {
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(20),
            Width = CompactWidth,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = layout,
        };
        _card[!Border.BackgroundProperty] = new DynamicResourceExtension("Ink2Brush");
        _card[!Border.BorderBrushProperty] = new DynamicResourceExtension("LineBrush");

        var scrim = new Border { Child = _card };
        scrim[!Border.BackgroundProperty] = new DynamicResourceExtension("OverlayBrush");
        Content = scrim;
        RelocalizeText();
    }

    /// <summary>Raised by Confirm with the staged diff.</summary>
    public event EventHandler<MembershipChangeRequest>? SaveRequested;

    /// <summary>Raised by the e-mail invite with the folder, address and chosen role.</summary>
    public event EventHandler<EmailInviteRequest>? EmailInviteRequested;

    /// <summary>Raised by Cancel and the close button.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>Raised with (folder id, contact user id) when a row asks to open that folder's access.</summary>
    public event EventHandler<(string, string)>? FolderAccessRequested;

    /// <summary>The loaded model; null before the first load.</summary>
    public IMembershipPickerViewModel? Model { get; private set; }

    public bool IsSubmitting { get; private set; }

    /// <summary>Whether closing now would lose work: a staged row or a typed e-mail address.</summary>
    public bool HasStagedWork =>
        (Model?.Rows.Any(r => r.HasChange) ?? false)
        || (_emailInvite.IsVisible && !string.IsNullOrWhiteSpace(_emailBox.Text));

    /// <summary>Shows a picker model, replacing whatever was shown or staged before.</summary>
    public void Load(IMembershipPickerViewModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (Model is not null)
            DetachRows(Model);
        Model = model;
        _existingMemberNotices = Array.Empty<ExistingMemberNotice>();
        _existingMembersAllSatisfied = false;
        _emailBox.Text = string.Empty;
        IsSubmitting = false;
        _rows.ItemsSource = model.Rows;
        AttachRows(model);
        ApplyRoleChoice(model.SelectedRole);
        RelocalizeText();
        RelocalizeExistingMemberNotices();
        ApplyLayout();
        SetSubmitting(false);
    }

    /// <summary>Shows the host's save in progress; the picker's actions wait until it ends.</summary>
    public void SetSubmitting(bool submitting)
    {
        IsSubmitting = submitting;
        _submissionStatus.IsVisible = submitting;
        _body.IsEnabled = !submitting;
        ApplyActionAvailability();
    }

    /// <summary>Narrow windows use the <see cref="CompactWidth"/> card.</summary>
    public void SetCompact(bool compact)
    {
        _compact = compact;
        ApplyLayout();
    }

    /// <summary>Picks the role every grant (and the e-mail invite) carries.</summary>
    public void SelectRole(FolderRole role)
    {
        if (Model is null) return;
        Model.SelectedRole = role;
        ApplyRoleChoice(Model.SelectedRole);
        RefreshRoleNotices();
    }

    /// <summary>Moves focus into the picker once it has been laid out.</summary>
    public void FocusInitialControl() =>
        Dispatcher.UIThread.Post(() =>
        {
            // A hidden picker must not take focus.
            if (!IsVisible) return;
            IInputElement? target = _emailInvite.IsVisible
                ? _emailBox
                : _rows.GetVisualDescendants()
                    .OfType<CheckBox>()
                    .FirstOrDefault(box => box.IsEffectivelyVisible && box.IsEffectivelyEnabled);
            (target ?? _cancelButton).Focus(NavigationMethod.Tab);
        }, DispatcherPriority.Loaded);

    /// <summary>
    /// Shows the grants the relay found already in place. When every card was satisfied the
    /// notices stand alone; otherwise they sit beside the host's failure report.
    /// </summary>
    public void ShowExistingMemberNotices(IReadOnlyList<ExistingMemberNotice> notices, bool allSatisfied)
    {
        _existingMemberNotices = notices ?? Array.Empty<ExistingMemberNotice>();
        _existingMembersAllSatisfied = allSatisfied;
        RelocalizeExistingMemberNotices();
    }

    public void RelocalizeExistingMemberNotices()
    {
        _existingNotices.Children.Clear();
        foreach (var notice in _existingMemberNotices)
            _existingNotices.Children.Add(NoticeText(notice.Message, _existingMembersAllSatisfied ? "DeliveredBrush" : "WaitingBrush"));
        _existingNotices.IsVisible = _existingNotices.Children.Count > 0;
    }

    private void RelocalizeText()
    {
        _closeButton.Content = Loc.T("Main_Close");
        _cancelButton.Content = Loc.T("Main_Cancel");
        _submissionStatus.Text = Loc.T("FolderOperation_Saving");
        _readerRole.Content = Loc.T(ContactFolderVocabulary.RoleResourceKey(FolderRole.Reader));
        _editorRole.Content = Loc.T(ContactFolderVocabulary.RoleResourceKey(FolderRole.Editor));
        _emailInviteButton.Content = Loc.T("Access_Picker_InviteByEmail");
        _emailBox.Watermark = Loc.T("Access_Picker_EmailWatermark");
        if (Model is not { } model) return;
        _title.Text = model.Title;
        // The view model's override (an e-mail line or a folder name) wins when it has text.
        var subtitle = string.IsNullOrWhiteSpace(model.SubtitleOverride)
            ? Loc.T(model.SubtitleResourceKey)
            : model.SubtitleOverride;
        _subtitle.Text = subtitle;
        _subtitle.IsVisible = !string.IsNullOrWhiteSpace(subtitle);
        _sectionLabel.Text = Loc.T(model.SectionLabelResourceKey);
        _empty.Text = Loc.T(model.EmptyResourceKey);
        _confirmButton.Content = Loc.T(model.ConfirmResourceKey);
        _note.Text = Loc.T(model.NoteResourceKey);
        ApplyModelVisibility();
    }

    private void ApplyModelVisibility()
    {
        if (Model is not { } model) return;
        _roleChoice.IsVisible = model.ShowRoleChoice;
        _emailInvite.IsVisible = model.ShowEmailInvite && !string.IsNullOrEmpty(model.EmailInviteFolderId);
        _empty.IsVisible = model.Rows.Count == 0;
        _rows.IsVisible = model.Rows.Count > 0;
        RefreshRoleNotices();
        ApplyActionAvailability();
    }

    private void ApplyLayout() => _card.Width = _compact ? CompactWidth : WideWidth;

    private void ApplyRoleChoice(FolderRole role)
    {
        _applyingRole = true;
        try
        {
            _editorRole.IsChecked = role == FolderRole.Editor;
            _readerRole.IsChecked = role != FolderRole.Editor;
        }
        finally
        {
            _applyingRole = false;
        }
    }

    private void RoleChanged(object? sender, RoutedEventArgs e)
    {
        if (_applyingRole || Model is null || sender is not RadioButton { IsChecked: true } picked) return;
        Model.SelectedRole = picked == _editorRole ? FolderRole.Editor : FolderRole.Reader;
        RefreshRoleNotices();
    }

    private void RefreshRoleNotices()
    {
        _roleNotices.Children.Clear();
        if (Model is not { } model) return;
        foreach (var notice in model.RolesNotApplied())
            _roleNotices.Children.Add(NoticeText(notice.Message, "WaitingBrush"));
        _roleNotices.IsVisible = _roleNotices.Children.Count > 0;
    }

    private void ApplyActionAvailability()
    {
        var hasDiff = Model?.Rows.Any(r => r.HasChange) ?? false;
        _confirmButton.IsEnabled = Model is not null && !IsSubmitting && hasDiff;
        _emailInviteButton.IsEnabled = Model is not null && !IsSubmitting && EmailAuthValidation.IsValidEmail(_emailBox.Text);
        _cancelButton.IsEnabled = !IsSubmitting;
        _closeButton.IsEnabled = !IsSubmitting;
    }

    private void AttachRows(IMembershipPickerViewModel model)
    {
        model.Rows.CollectionChanged += RowsChanged;
        foreach (var row in model.Rows)
            row.PropertyChanged += RowChanged;
    }

    private void DetachRows(IMembershipPickerViewModel model)
    {
        model.Rows.CollectionChanged -= RowsChanged;
        foreach (var row in model.Rows)
            row.PropertyChanged -= RowChanged;
    }

    private void RowsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
            foreach (var row in e.OldItems.OfType<MembershipPickerRowViewModel>())
                row.PropertyChanged -= RowChanged;
        if (e.NewItems is not null)
            foreach (var row in e.NewItems.OfType<MembershipPickerRowViewModel>())
                row.PropertyChanged += RowChanged;
        ApplyModelVisibility();
    }

    private void RowChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MembershipPickerRowViewModel.IsGrantIntended))
        {
            RefreshRoleNotices();
            ApplyActionAvailability();
        }
    }

    private void RequestClose()
    {
        if (!IsSubmitting)
            CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ConfirmClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is null || IsSubmitting) return;
        var operations = Model.BuildDiff();
        if (operations.Count == 0) return;
        SaveRequested?.Invoke(this, new MembershipChangeRequest(operations));
    }

    private void EmailInviteClicked(object? sender, RoutedEventArgs e)
    {
        if (Model is not { } model || IsSubmitting || string.IsNullOrEmpty(model.EmailInviteFolderId)) return;
        var email = _emailBox.Text?.Trim();
        if (!EmailAuthValidation.IsValidEmail(email)) return;
        EmailInviteRequested?.Invoke(this, new EmailInviteRequest(model.EmailInviteFolderId, email!, model.SelectedRole));
    }

    /// <summary>The folder and contact a row stands for, whichever side the picker lists.</summary>
    private (string FolderId, string ContactUserId)? TargetOf(MembershipPickerRowViewModel row) => Model switch
    {
        ContactFolderPickerViewModel contact => (row.TargetId, contact.ContactUserId),
        FolderContactPickerViewModel folder => (folder.FolderId, row.TargetId),
        _ => null,
    };

    private IDataTemplate CreateRowTemplate() =>
        new FuncDataTemplate<MembershipPickerRowViewModel>((row, _) =>
        {
            var box = new CheckBox { VerticalAlignment = VerticalAlignment.Top };
            box[!ToggleButton.IsCheckedProperty] = new Binding(nameof(MembershipPickerRowViewModel.IsGrantIntended), BindingMode.TwoWay);
            box[!IsEnabledProperty] = new Binding(nameof(MembershipPickerRowViewModel.IsEditable));

            var name = new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
            name[!TextBlock.TextProperty] = new Binding(nameof(MembershipPickerRowViewModel.TargetDisplayName));
            var email = new TextBlock { Opacity = 0.75, FontSize = 13 };
            email[!TextBlock.TextProperty] = new Binding(nameof(MembershipPickerRowViewModel.TargetEmailLine));
            email[!IsVisibleProperty] = new Binding(nameof(MembershipPickerRowViewModel.HasTargetEmailLine));
            var detail = new TextBlock { Opacity = 0.6, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis };
            detail[!TextBlock.TextProperty] = new Binding(nameof(MembershipPickerRowViewModel.TargetDetail));
            detail[!IsVisibleProperty] = new Binding(nameof(MembershipPickerRowViewModel.HasDetail));
            var intent = new TextBlock { FontSize = 13 };
            intent[!TextBlock.TextProperty] = new Binding(nameof(MembershipPickerRowViewModel.IntentText));
            intent[!IsVisibleProperty] = new Binding(nameof(MembershipPickerRowViewModel.HasChange));
            intent[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("WaitingBrush");

            var state = new TextBlock { FontSize = 13, Opacity = 0.8, VerticalAlignment = VerticalAlignment.Top };
            state[!TextBlock.TextProperty] = new Binding(nameof(MembershipPickerRowViewModel.StateText));

            var access = new Button { Classes = { "ghost" }, FontSize = 13, Content = Loc.T("Access_Picker_OpenAccess") };
            access[!IsVisibleProperty] = new Binding(nameof(MembershipPickerRowViewModel.IsActive));
            access.Click += (s, _) =>
            {
                if (IsSubmitting || (s as Control)?.DataContext is not MembershipPickerRowViewModel current) return;
                if (TargetOf(current) is { } target)
                    FolderAccessRequested?.Invoke(this, (target.FolderId, target.ContactUserId));
            };

            var text = new StackPanel { Spacing = 2, Children = { name, email, detail, intent } };
            var side = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Right, Children = { state, access } };
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 10 };
            grid.Children.Add(box);
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
            Grid.SetColumn(side, 2);
            grid.Children.Add(side);

            var border = new Border
            {
                Padding = new Thickness(4, 8, 4, 8),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Child = grid,
            };
            border[!Border.BorderBrushProperty] = new DynamicResourceExtension("LineBrush");
            return border;
        });

    private static TextBlock NoticeText(string message, string brushKey)
    {
        var text = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, FontSize = 13 };
        text[!TextBlock.ForegroundProperty] = new DynamicResourceExtension(brushKey);
        return text;
    }
}
