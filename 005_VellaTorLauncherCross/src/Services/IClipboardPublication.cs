/*
 * A clipboard publication's ownership format and token, with calls to release it and to report
 * unconfirmed ownership.
 */
using Avalonia.Input;

namespace VellaTor.Launcher.Cross.Services;

internal interface IClipboardPublication
{
    DataFormat<byte[]> OwnershipFormat { get; }
    byte[] OwnershipToken { get; }
    void ReleasePublisher();
    void ReportOwnershipUnconfirmed();
}
