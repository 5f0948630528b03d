/*
 * Shows a fixed-width dialog with a contact-key code and can let the user pick which of their own
 * devices should supply the key. Callers pass delegates for the device name, the candidate list,
 * the code per source device, and optional check and repair actions. The window calls these
 * delegates each time it rebuilds its text. Candidate refreshes, language changes and picks in the
 * list all go through RefreshSourceCandidatesCore and UpdateSelectedSourceSteps. These share the
 * remembered source device id and a flag that mutes selection events during rebuilds. A Closed
 * handler sets _closed, and the refresh paths check it first, so work that arrives after the
 * window closes is dropped.
 */
namespace VellaTor.Launcher.Cross;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using VellaTor.Core.Localization;

/// <summary>
/// One of the user's own devices that can be offered as the source for a
/// contact key transfer.
/// </summary>
internal sealed record OwnDeviceKeySourceCandidate(
       string DeviceId,
       string DeviceName,
       string Platform,
       bool IsOnline,
       bool? HasContactKeyCustody = null)
{
       /// <summary>Presentation-only mapping. Identity remains the returned device_id.</summary>
       internal static string FormatPlatform(string platform)
              => (platform ?? string.Empty).Trim().ToLowerInvariant() switch
              {
                     "android" => "Android",
                     "ios" => "iPhone / iPad",
                     "osx" or "mac" or "macos" => "macOS",
                     "windows" or "win" => "Windows",
                     "linux" => "Linux",
                     _ => string.IsNullOrWhiteSpace(platform) ? Loc.T("Devices_Platform_Unknown") : platform.Trim(),
              };

       /// <summary>
       /// Joins the name, the display platform and the localized online status with middle dots.
       /// Only an explicit false for HasContactKeyCustody adds the folder-keys-only note, so null
       /// (unknown) gives the same label as true. Example: an online Windows device with custody
       /// false gives "Laptop · Windows · &lt;online text&gt; · &lt;folder-keys-only text&gt;".
       /// </summary>
       internal string FormatOptionLabel()
              => HasContactKeyCustody == false
                     ? $"{DeviceName} · {FormatPlatform(Platform)} · {Loc.T(IsOnline ? "Devices_Status_Online" : "Devices_Status_Offline")} · {Loc.T("OwnDeviceKey_SourceFolderKeysOnly")}"
                     : $"{DeviceName} · {FormatPlatform(Platform)} · {Loc.T(IsOnline ? "Devices_Status_Online" : "Devices_Status_Offline")}";
}

/// <summary>Contact-key code window with an explicit close button.</summary>
internal sealed partial class OwnDeviceKeyCodeWindow
       : VellaTor.Launcher.Cross.Services.ContactClipboard.IOwnDeviceKeyCodeWindow
{
       /// <summary>
       /// The width is fixed; the constructor takes the height from SizeToContent.Height and turns
       /// off resizing.
       /// </summary>
       public const double WindowWidth = 480;   // DIPs

       private readonly Window _owner;
       /// <summary>
       /// Set only by the Window.Closed handler. It makes later refreshes, activation and button
       /// re-enabling do nothing.
       /// </summary>
       private bool _closed;
       private readonly global::Avalonia.Controls.TextBlock _body;
       private readonly global::Avalonia.Controls.StackPanel _sourcePanel;
       private readonly global::Avalonia.Controls.TextBlock _sourcePrompt;
       private readonly global::Avalonia.Controls.ComboBox _sourceCombo;
       private readonly global::Avalonia.Controls.TextBlock _sourceSteps;
       private readonly global::Avalonia.Controls.TextBlock _footnote;
       /// <summary>
       /// A non-null value marks a window built through the contact-key constructor. The
       /// source-picker methods and the language refresh return early when it is null, so the plain
       /// constructor alone never shows the picker.
       /// </summary>
       private Func<string>? _deviceName;
       private Func<IReadOnlyList<OwnDeviceKeySourceCandidate>>? _sourceCandidates;
       private Func<string, string?>? _sourceCode;
       /// <summary>
       /// The code passed in at construction. CodeText falls back to it when no per-source code is
       /// known, and MatchesCode compares against it even after CodeText has changed.
       /// </summary>
       private readonly string _code;
       /// <summary>
       /// The list the combo items were built from. A combo index is looked up in this list, so it
       /// must be replaced in the same pass as ItemsSource.
       /// </summary>
       private IReadOnlyList<OwnDeviceKeySourceCandidate> _currentCandidates = Array.Empty<OwnDeviceKeySourceCandidate>();
       /// <summary>
       /// Remembered by device id, not by index, so the choice stays the same when the list is
       /// reordered or rebuilt.
       /// </summary>
       private string? _selectedSourceDeviceId;
       /// <summary>
       /// True while the combo is filled in code, so those selection events are not taken as user
       /// picks.
       /// </summary>
       private bool _suppressSelectionChange;

       /// <summary>
       /// Chains to the plain constructor with localized text, then adds the optional buttons and
       /// the source picker.
       /// </summary>
       public OwnDeviceKeyCodeWindow(Window owner, string code, Func<string>? deviceName,
                                                           Action? recover = null,
                                                           Func<IReadOnlyList<OwnDeviceKeySourceCandidate>>? sourceCandidates = null,
                                                           Func<Task>? checkStatus = null,
                                                           Func<string, string?>? sourceCode = null)
              : this(owner, Loc.T("OwnDeviceKey_RequestTitle"),
                        Loc.TF("OwnDeviceKey_Body", deviceName!()), code,
                     Loc.T("OwnDeviceKey_NoOtherDevice"), Loc.T("Main_Close"))
              {
                     _deviceName = deviceName;
                     _sourceCandidates = sourceCandidates;
                     _sourceCode = sourceCode;
                     // _close sits in the right-aligned action row, so this is that row, not the
                     // outer layout stack.
                     var stack = (StackPanel)((Panel)_close.Parent);
                     if (checkStatus is not null)
                     {
                            _checkNow = new Button { Name = "OwnDeviceKeyCheckNowButton", Content = Loc.T("OwnDeviceKey_CheckNow") };
                            AutomationProperties.SetAutomationId(_checkNow, "OwnDeviceKeyCheckNowButton");
                            _checkNow.Click += async (_, _) =>
                            {
                                   // Ignores clicks after close, or while a check is still
                                   // running, so checkStatus never runs twice at once.
                                   if (_closed || !_checkNow.IsEnabled) return;
                                   _checkNow.IsEnabled = false;
                                   try
                                   {
                                          await checkStatus();
                                   }
                                   finally
                                   {
                                          // A closed window keeps the button disabled.
                                          if (!_closed) _checkNow.IsEnabled = true;
                                   }
                            };
                            // The check button goes first, before the close button.
                            stack.Children.Insert(0, _checkNow);
                     }
                     if (recover is not null)
                     {
                            _repair = new Button { Name = "OwnDeviceKeyRepairButton", Content = Loc.T("KeyRecovery_Repair") };
                            AutomationProperties.SetAutomationId(_repair, "OwnDeviceKeyRepairButton");
                            _repair.Click += (_, _) =>
                            {
                                   // The window closes before recover runs, so the repair flow
                                   // does not start with this dialog still open.
                                   Close();
                                   recover();
                            };
                            // Keeps the order check, repair, close whichever buttons exist.
                            stack.Children.Insert(_checkNow is null ? 0 : 1, _repair);
                     }
                     // Fills the picker before the window is shown, so it opens at full height.
                     RefreshSourceCandidatesCore();

                     Window.Opened += (_, _) =>
                     {
                            // Removing the handler before adding it means an Opened event that
                            // fires again adds no second handler. The refresh right after it
                            // catches a language change made before the window opened.
                            Loc.Instance.CultureChanged -= RefreshLocalizedText;
                            Loc.Instance.CultureChanged += RefreshLocalizedText;
                            RefreshLocalizedText();
                     };
                     Window.Closed += (_, _) => Loc.Instance.CultureChanged -= RefreshLocalizedText;
              }

       /// <summary>
       /// Compares the code the window was opened for (the shown code follows the chosen source
       /// device). Ordinal comparison, so codes must match exactly, including case.
       /// </summary>
       internal bool MatchesCode(string code)
              => string.Equals(_code, code, StringComparison.Ordinal);


       /// <summary>
       /// Null until the first populate finds at least one candidate.
       /// </summary>
       internal string? SelectedSourceDeviceId => _selectedSourceDeviceId;

       internal void BringToFront()
       {
              if (_closed) return;
              Window.Activate();
       }

       internal void RefreshSources()
       {
              if (_closed) return;
              // Calls from other threads are posted back to this method on the UI thread, where
              // the _closed check runs again.
              if (!Dispatcher.UIThread.CheckAccess())
              {
                     Dispatcher.UIThread.Post(RefreshSources);
                     return;
              }
              RefreshSourceCandidatesCore();
       }

       private void RefreshLocalizedText()
       {
              // Applies only to contact-key windows. It re-reads the device name because the body
              // text includes it.
              if (_closed || _deviceName is null) return;
              if (!Dispatcher.UIThread.CheckAccess())
              {
                     Dispatcher.UIThread.Post(RefreshLocalizedText);
                     return;
              }
              Window.Title = Loc.T("OwnDeviceKey_RequestTitle");
              _body.Text = Loc.TF("OwnDeviceKey_Body", _deviceName());
              _footnote.Text = Loc.T("OwnDeviceKey_NoOtherDevice");
              _close.Content = Loc.T("Main_Close");
              if (_checkNow is not null) _checkNow.Content = Loc.T("OwnDeviceKey_CheckNow");
              if (_repair is not null) _repair.Content = Loc.T("KeyRecovery_Repair");
              // Rebuilds the combo labels too, since online status and platform fallback text are
              // localized.
              RefreshSourceCandidatesCore();
       }

       private void RefreshSourceCandidatesCore()
       {
              // With no candidate source, or on a plain window, the whole picker section stays
              // hidden.
              if (_sourceCandidates is null || _deviceName is null)
              {
                     _sourcePanel.IsVisible = false;
                     return;
              }
              // A null list counts as empty and hides the picker. The list is stored even when
              // empty, so later selection events find no entries.
              var candidates = _sourceCandidates() ?? Array.Empty<OwnDeviceKeySourceCandidate>();
              _currentCandidates = candidates;
              if (candidates.Count == 0)
              {
                     _sourcePanel.IsVisible = false;
                     return;
              }

              _sourcePrompt.Text = Loc.T("OwnDeviceKey_SourceDevicePrompt");

              // Preserve the chosen source across labels/status refreshes.
              int selectedIndex = -1;
              // First looks for the remembered device id in the new list, with an exact ordinal
              // match.
              if (!string.IsNullOrWhiteSpace(_selectedSourceDeviceId))
                     for (int i = 0; i < candidates.Count; i++)
                            if (string.Equals(candidates[i].DeviceId, _selectedSourceDeviceId, StringComparison.Ordinal)) { selectedIndex = i; break; }
              // If the id is missing, the first online device is chosen, and index 0 if none is
              // online. Example: [A offline, B online, C online] with no choice gives B. If C was
              // chosen earlier and is still listed, C stays.
              if (selectedIndex < 0)
              {
                     selectedIndex = 0;
                     for (int i = 0; i < candidates.Count; i++)
                            if (candidates[i].IsOnline) { selectedIndex = i; break; }
                     _selectedSourceDeviceId = candidates[selectedIndex].DeviceId;
              }

              // Replacing ItemsSource and setting SelectedIndex can raise SelectionChanged. The
              // flag keeps those events from changing the remembered id or refreshing the steps a
              // second time.
              _suppressSelectionChange = true;
              try
              {
                     _sourceCombo.ItemsSource = candidates.Select(c => c.FormatOptionLabel()).ToList();
                     _sourceCombo.SelectedIndex = selectedIndex;
              }
              finally
              {
                     _suppressSelectionChange = false;
              }

              // The steps and the code follow the chosen candidate even though the event handler
              // was muted.
              UpdateSelectedSourceSteps(candidates[selectedIndex]);
              _sourcePanel.IsVisible = true;
       }

       private void OnSourceSelectionChanged(object? sender, SelectionChangedEventArgs e)
       {
              // Handles only picks made by the user on a contact-key window.
              if (_suppressSelectionChange || _deviceName is null) return;
              var index = _sourceCombo.SelectedIndex;
              // SelectedIndex can be -1 or out of step with the list while items are being
              // replaced, so those events are ignored.
              if (index < 0 || index >= _currentCandidates.Count) return;
              var selected = _currentCandidates[index];
              _selectedSourceDeviceId = selected.DeviceId;
              UpdateSelectedSourceSteps(selected);
       }

       /// <summary>
       /// Fills in the steps text with the source device's name and platform and this device's
       /// name.
       /// </summary>
       private void UpdateSelectedSourceSteps(OwnDeviceKeySourceCandidate selected)
       {
              if (_deviceName is null) return;
              _sourceSteps.Text = Loc.TF("OwnDeviceKey_SourceDeviceSteps",
                     selected.DeviceName,
                     OwnDeviceKeySourceCandidate.FormatPlatform(selected.Platform),
                     _deviceName());
              // The code the chosen device will show for this request, where it can be worked out.
              if (_sourceCode is not null) CodeText.Text = _sourceCode(selected.DeviceId) ?? _code;
       }

       /// <summary>
       /// Plain constructor: builds the layout and the close button with the given text. Callers of
       /// this constructor alone get no source picker.
       /// </summary>
       public OwnDeviceKeyCodeWindow(Window owner, string title, string body,
                                                           string code, string footnote, string closeLabel)
       {
              _owner = owner;
              _code = code;
              Window = new Window { Title = title, Width = WindowWidth,
                     SizeToContent = SizeToContent.Height, CanResize = false,
                     WindowStartupLocation = WindowStartupLocation.CenterOwner };

              _close = new Button { Name = "OwnDeviceKeyCodeCloseButton", Content = closeLabel };
              // Closing goes through Window.Close, so the Closed handlers below and in the
              // contact-key constructor both run.
              _close.Click += (_, _) => Window.Close();

              var stack = new StackPanel { Margin = new Thickness(24), Spacing = 14 };
              _body = new TextBlock
              {
                     Name = "OwnDeviceKeyBodyText",
                     Text = body,
                     TextWrapping = TextWrapping.Wrap,
              };
              stack.Children.Add(_body);

              _sourcePrompt = new TextBlock
              {
                     Name = "OwnDeviceKeySourcePrompt",
                     FontWeight = global::Avalonia.Media.FontWeight.Medium,
                     TextWrapping = TextWrapping.Wrap,
              };
              _sourceCombo = new ComboBox
              {
                     Name = "OwnDeviceKeySourceCombo",
                     HorizontalAlignment = HorizontalAlignment.Stretch,
              };
              AutomationProperties.SetAutomationId(_sourceCombo, "OwnDeviceKeySourceCombo");
              _sourceCombo.SelectionChanged += OnSourceSelectionChanged;
              _sourceSteps = new TextBlock
              {
                     Name = "OwnDeviceKeySourceSteps",
                     TextWrapping = TextWrapping.Wrap,
              };
              AutomationProperties.SetAutomationId(_sourceSteps, "OwnDeviceKeySourceSteps");
              _sourcePanel = new StackPanel
              {
                     Name = "OwnDeviceKeySourcePanel",
                     Spacing = 8,
                     IsVisible = false,
              };
              _sourcePanel.Children.Add(_sourcePrompt);
              _sourcePanel.Children.Add(_sourceCombo);
              _sourcePanel.Children.Add(_sourceSteps);
              stack.Children.Add(_sourcePanel);

              // The code is shown large and centered in monospace. UpdateSelectedSourceSteps may
              // later replace the text with the chosen source's code.
              CodeText = new TextBlock
              {
                     Name = "OwnDeviceKeyCodeText",
                     Text = code,
                     FontFamily = new FontFamily("monospace"),
                     FontSize = 18,
                     FontWeight = global::Avalonia.Media.FontWeight.SemiBold,
                     TextWrapping = TextWrapping.Wrap,
                     TextAlignment = TextAlignment.Center,
              };
              stack.Children.Add(CodeText);

              _footnote = new TextBlock { Text = footnote, TextWrapping = TextWrapping.Wrap, Opacity = 0.8 };
              // An empty footnote is built but left out of the layout, so the window shows no
              // blank line.
              if (footnote.Length > 0) stack.Children.Add(_footnote);

              var actions = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal,
                     HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
              actions.Children.Add(_close);
              stack.Children.Add(actions);

              Window.Content = stack;
              // The only place _closed is set. It happens on every close path, including the user
              // closing the window frame.
              Window.Closed += (_, _) => _closed = true;
       }

       /// <summary>
       /// Makes the window follow the app language while it is open: the event
       /// may arrive off the UI thread, so re-dispatch, and unsubscribe once the
       /// window is gone.
       /// </summary>
       internal void FollowLanguage(string titleKey, Func<string> message)
       {
              // Runs on the UI thread, skips closed windows, and refreshes only the title, body
              // and close label from the given key and message.
              void Refresh()
              {
                     if (_closed) return;
                     if (!Dispatcher.UIThread.CheckAccess())
                     {
                            Dispatcher.UIThread.Post(Refresh);
                            return;
                     }
                     Window.Title = Loc.T(titleKey);
                     _body.Text = message();
                     _close.Content = Loc.T("Main_Close");
              }

              // Each call adds a separate handler, and each one is removed when the window closes.
              Loc.Instance.CultureChanged += Refresh;
              Window.Closed += (_, _) => Loc.Instance.CultureChanged -= Refresh;
       }

       public Window Window { get; }
       public TextBlock CodeText { get; }

       /// <summary>
       /// Becomes false once the window has closed and never turns true again.
       /// </summary>
       public bool IsOpen => !_closed;

       /// <summary>
       /// Shows the window without blocking, with _owner as its owner; the window starts centered
       /// on the owner.
       /// </summary>
       public void Show() => Window.Show(_owner);

       public void Close() => Window.Close();
}
