/*
 * Wraps one contact as a selectable row in a send-target list. A row is built from a
 * ContactListItem, filtered by a case-insensitive substring query over four text fields, and
 * flagged as selected or unreachable. Changing IsSelectedTarget also raises change notifications
 * for the three display properties derived from it, so bound views refresh the glyph, background
 * and automation status together.
 */
using System.ComponentModel;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.ViewModels;

public sealed class SendContactTargetViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Created once and shared by every selected row rather than allocated on each toggle.
    /// </summary>
    private static readonly IBrush SelectedTargetBrush = new ImmutableSolidColorBrush(
        Color.Parse("#3355E49A"),
        transform: null);

    private bool _isSelectedTarget;
    private bool _isUnreachable;

    public required string ContactUserId { get; init; }

    public required string DisplayName { get; init; }

    /// <summary>
    /// DisplayName comes from the list item's DisplayLabel, so it can differ from RealName.
    /// Nickname and DisplayName are trimmed, and null values become empty strings so Matches can
    /// call Contains on them.
    /// </summary>
    public static SendContactTargetViewModel ForContact(ContactListItem contact)
    {
        return new SendContactTargetViewModel
        {
            ContactUserId = contact.ContactUserId,
            DisplayName = contact.DisplayLabel,
            Alias = contact.Nickname?.Trim() ?? string.Empty,
            RealName = contact.DisplayName?.Trim() ?? string.Empty,
            Email = contact.Email ?? string.Empty
        };
    }

    /// <summary>
    /// The query must not be null. An empty query matches every row, because Contains returns true
    /// for an empty string.
    /// </summary>
    public bool Matches(string query)
    {
        return DisplayName.Contains(query, StringComparison.OrdinalIgnoreCase)
            || Alias.Contains(query, StringComparison.OrdinalIgnoreCase)
            || RealName.Contains(query, StringComparison.OrdinalIgnoreCase)
            || Email.Contains(query, StringComparison.OrdinalIgnoreCase);
    }

    public string Alias { get; init; } = string.Empty;

    public string RealName { get; init; } = string.Empty;

    // The contact's email, shown as the listing's secondary line. Empty when unknown.
    public string Email { get; init; } = string.Empty;

    /// <summary>The email's secondary line (no leading separator), or empty when there is none to show.</summary>
    public string Subtitle => ContactEmailLine.For(Email, DisplayName);

    /// <summary>Whether this contact carries an email worth showing as a secondary line.</summary>
    public bool HasSubtitle => ContactEmailLine.Has(Email, DisplayName);

    public bool IsSelectedTarget
    {
        get => _isSelectedTarget;
        set
        {
            // Returning early on an unchanged value avoids raising notifications when the same
            // selection is reapplied.
            if (_isSelectedTarget == value) return;
            _isSelectedTarget = value;
            OnPropertyChanged(nameof(IsSelectedTarget));
            // These three getters read _isSelectedTarget, so they must be re-announced here or
            // bindings to them would go stale.
            OnPropertyChanged(nameof(AutomationItemStatus));
            OnPropertyChanged(nameof(SelectionGlyph));
            OnPropertyChanged(nameof(SelectionBackground));
        }
    }

    public string AutomationItemStatus => _isSelectedTarget ? "selected" : "not-selected";

    public string SelectionGlyph => _isSelectedTarget ? "✓" : string.Empty;

    public IBrush SelectionBackground => _isSelectedTarget ? SelectedTargetBrush : Brushes.Transparent;

    public bool IsUnreachable
    {
        get => _isUnreachable;
        set
        {
            if (_isUnreachable == value) return;
            _isUnreachable = value;
            OnPropertyChanged(nameof(IsUnreachable));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
