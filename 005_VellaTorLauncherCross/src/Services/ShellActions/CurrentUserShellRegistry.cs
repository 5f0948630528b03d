using System.Runtime.Versioning;
using Microsoft.Win32;

namespace VellaTor.Launcher.Cross.Services.ShellActions;

/// <summary>
/// <see cref="IShellRegistry"/> over HKEY_CURRENT_USER. Windows only.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class CurrentUserShellRegistry : IShellRegistry
{
    public string? GetValue(string subKey, string? name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(subKey, writable: false);
        return key?.GetValue(string.IsNullOrEmpty(name) ? null : name) as string;
    }

    public void SetValue(string subKey, string? name, string value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(subKey, writable: true);
        key.SetValue(string.IsNullOrEmpty(name) ? null : name, value, RegistryValueKind.String);
    }

    public void DeleteTree(string subKey) =>
        Registry.CurrentUser.DeleteSubKeyTree(subKey, throwOnMissingSubKey: false);
}
