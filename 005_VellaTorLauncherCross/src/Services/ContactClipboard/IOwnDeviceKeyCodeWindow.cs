/*
 * A window for the own-device key code, which callers show, close and query.
 */
namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

internal interface IOwnDeviceKeyCodeWindow
{
    bool IsOpen { get; }
    void Show();
    void Close();
}
