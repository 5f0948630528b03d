namespace VellaTor.Launcher.Cross.Services.ShellActions;

/// <summary>
/// Narrow boundary over the per-user Windows shell registry.
/// Every subkey passed in is relative to HKEY_CURRENT_USER.
/// </summary>
internal interface IShellRegistry
{
    /// <param name="subKey">Relative HKCU subkey.</param>
    /// <param name="name">Value name; null or empty means the key's default value.</param>
    string? GetValue(string subKey, string? name);

    /// <summary>Creates the subkey (and any missing parents) if needed and writes the value.</summary>
    void SetValue(string subKey, string? name, string value);

    /// <summary>Removes a subkey and all of its subkeys and values.</summary>
    void DeleteTree(string subKey);
}
