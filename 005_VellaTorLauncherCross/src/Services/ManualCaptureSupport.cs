/*
 * A manual clipboard capture: which backend read it, how it ended, and at which stage.
 * NativeAppKit, NativeWin32, AvaloniaX11 and TextOrImage alias earlier members rather than adding
 * new values.
 */
namespace VellaTor.Launcher.Cross.Services;

internal enum ManualCaptureBackend
{
    Unknown,
    Isolated,
    MacNative,
    WindowsProvider,
    OtherProvider,
    OwnPublication,
    NativeAppKit = MacNative,
    NativeWin32 = WindowsProvider,
    AvaloniaX11 = OtherProvider,
}

internal enum ManualCaptureOutcome
{
    Pending,
    Success,
    Empty,
    Unavailable,
    Refused,
    Canceled,
    Error,
}

internal enum ManualCaptureStage
{
    Provider,
    IsolatedRead,
    NativeCapture,
    ProviderRead,
    ItemValidate,
    ImageRead,
    TextPrepare,
    NativeRevision,
    SnapshotValidate,
    BundleSelect,
    UiCommit,
    TextOrImage = TextPrepare,
}
