namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>
/// The email line shown with a contact's name. The address is shown only when it adds something: an
/// empty address, or one that is the same as the name shown (ignoring case and spaces), gives "".
/// </summary>
public static class ContactEmailLine
{
    /// <summary>The line under the name; "" when there is nothing to add.</summary>
    public static string For(string? email, string? displayName)
    {
        var address = (email ?? string.Empty).Trim();
        if (address.Length == 0)
            return string.Empty;
        var name = (displayName ?? string.Empty).Trim();
        return string.Equals(address, name, StringComparison.OrdinalIgnoreCase) ? string.Empty : address;
    }

    /// <summary>True when <see cref="For"/> gives a line to show.</summary>
    public static bool Has(string? email, string? displayName) => For(email, displayName).Length > 0;

    /// <summary>The address for use beside the name on one line ("Name · address"); "" when it adds
    /// nothing.</summary>
    public static string Inline(string? email, string? displayName) => For(email, displayName);
}
