// Namespaces of VellaTor.Core whose types the launcher's files name without a using line of their own.
global using VellaTor.Core.Folders;
// The shell-menu services, named ShellActions.X by the MainWindow pieces.
global using ShellActions = VellaTor.Launcher.Cross.Services.ShellActions;
// The clipboard pieces name the Core clipboard bundle by its rich-content role.
global using ClipboardRichBundle = VellaTor.Core.Clipboard.ClipboardBundle;
global using ClipboardRichContentBundle = VellaTor.Core.Clipboard.ClipboardBundle;
// The MainWindow pieces name the launcher settings record and the owed-enrollment classification
// of a mac key partition by their older names.
global using AppSettings = VellaTor.Launcher.Cross.LauncherSettings;
global using MacOwnKeyEnrollment = VellaTor.Launcher.Cross.Services.MacOwnKeyRetirement.OwedEnrollment;
// The folder discovery piece names the transfer owner context by its older name.
global using TransferOwnerContext = VellaTor.Launcher.Cross.Services.TransferOperationContext;
// The contact clipboard accept flow names the operation status by its apply role.
global using ContactClipboardApplyStatus = VellaTor.Launcher.Cross.Services.ContactClipboard.ContactClipboardOperationStatus;
// MainWindow's manual-transfer client names the device-key publication record by its short name.
global using DeviceKeyPublication = VellaTor.Launcher.Cross.Services.ManualTransferDeviceKeyPublication;
