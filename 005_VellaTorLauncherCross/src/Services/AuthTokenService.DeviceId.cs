namespace VellaTor.Launcher.Cross.Services;

public sealed partial class AuthTokenService
{
    /// <summary>
    /// This launcher's device id: the one in settings, or else the stored account session's; null
    /// when both are blank or the reserved placeholder.
    /// </summary>
    public string? DeviceId
    {
        get
        {
            var configured = _settings.Current.DeviceId?.Trim();
            if (!IsPlaceholderDeviceId(configured)) return configured;
            var session = ReadAccountSession()?.DeviceId?.Trim();
            return IsPlaceholderDeviceId(session) ? null : session;
        }
    }
}
