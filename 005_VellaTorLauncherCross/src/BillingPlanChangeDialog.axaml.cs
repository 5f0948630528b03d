/*
 * Shows an explanation and records in Confirmed whether Confirm was clicked; any other way of
 * closing leaves it false.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace VellaTor.Launcher.Cross;

// Modal confirmation for an immediate plan change.
public partial class BillingPlanChangeDialog : Window
{
    public bool Confirmed { get; private set; }

    public BillingPlanChangeDialog() { InitializeComponent(); }

    public BillingPlanChangeDialog(string explanation) : this()
    {
        ExplanationText.Text = explanation;
        CancelButton.Click  += (_, _) => Close();
        Helpers.EscapeDismiss.Bind(this, CancelButton);
        // Set before Close so the flag is already true when the caller resumes.
        ConfirmButton.Click += (_, _) => { Confirmed = true; Close(); };
    }
}
