using Avalonia.Controls;
using Avalonia.Interactivity;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.Localization;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Modal shown when a sign-in implies a device transfer to a different account (O8-31
/// punchlist #4 §2). The caller decides what neither answer means — this window only
/// reports the choice; <see cref="Choice"/> keeps its default value when the window is
/// closed without choosing.
/// </summary>
public partial class RehomeDeviceDialog : Window
{
	/// <summary>The answer the user gave, or the enum's default when none was given.</summary>
	public DeviceRehomeChoice Choice { get; private set; }

	/// <summary>Parameterless constructor for the XAML designer.</summary>
	public RehomeDeviceDialog()
	{
		InitializeComponent();
	}

	/// <param name="currentAccountEmail">Who this device is currently bound to (may be null/empty).</param>
	/// <param name="localFolderCount">How many *local* folders would be abandoned (stale rows excluded —
	/// see <see cref="DeviceRehomePolicy.Describe"/> for why this must not count every folder row).</param>
	public RehomeDeviceDialog(string currentAccountEmail, int localFolderCount)
		: this()
	{
		// The count passed in is shown as given; the dialog does no filtering of its own, so the
		// caller must already have excluded stale folder rows.
		ExplanationText.Text = DeviceRehomePolicy.Describe(currentAccountEmail, localFolderCount);

		// Choice is set before Close so a caller reading it after the window closes sees the
		// answer; closing any other way leaves the enum default.
		CancelButton.Click += (_, _) =>
		{
			Choice = DeviceRehomeChoice.Cancel;
			Close();
		};
		// Esc must behave exactly like CancelButton (C4-2a), or a keyboard user is
		// forced to a destructive Rehome to leave the dialog.
		EscapeDismiss.Bind(this, CancelButton);
		// Rehome is the ghost button and Cancel the primary one, so the default-looking action
		// keeps this device on its current account.
		RehomeButton.Click += (_, _) =>
		{
			Choice = DeviceRehomeChoice.Rehome;
			Close();
		};
	}
}
