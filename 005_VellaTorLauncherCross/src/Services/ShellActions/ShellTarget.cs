using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross.Services.ShellActions;

/// <summary>
/// How a file manager's menu entry names a recipient: a device id or a
/// favourite contact id. The prefix is what the launcher reads at run time
/// to tell the two apart.
/// </summary>
internal static class ShellTarget
{
    private const string DevicePrefix = "device:";
    private const string ContactPrefix = "contact:";

    public static string Token(ManualSendTarget target) =>
        (target.IsContact ? ContactPrefix : DevicePrefix) + target.Id;

    public static bool TryParse(string? token, out ManualSendTargetKind kind, out string id)
    {
        kind = ManualSendTargetKind.None;
        id = string.Empty;
        if (string.IsNullOrWhiteSpace(token))
            return false;

        if (token.StartsWith(DevicePrefix, StringComparison.Ordinal))
            kind = ManualSendTargetKind.Device;
        else if (token.StartsWith(ContactPrefix, StringComparison.Ordinal))
            kind = ManualSendTargetKind.Contact;
        else
            return false;

        id = token[(kind == ManualSendTargetKind.Device ? DevicePrefix : ContactPrefix).Length..];
        return !string.IsNullOrWhiteSpace(id);
    }

    /// <summary>
    /// The named target among <paramref name="available"/>, or null when it
    /// is no longer there (unpaired, deleted contact).
    /// </summary>
    public static ManualSendTarget? Find(string? token, IEnumerable<ManualSendTarget> available)
    {
        if (!TryParse(token, out var kind, out var id))
            return null;

        foreach (var target in available)
        {
            if (target.Kind == kind && string.Equals(target.Id, id, StringComparison.Ordinal))
                return target;
        }

        return null;
    }
}
