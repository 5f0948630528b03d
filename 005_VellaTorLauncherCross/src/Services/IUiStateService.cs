/*
 * UI preferences with asynchronous load and save; TransfersSeenUtc is an optional string.
 */
namespace VellaTor.Launcher.Cross.Services;

public interface IUiStateService
{
    bool SidebarCollapsed { get; set; }
    bool LogsExpanded { get; set; }
    string Theme { get; set; }
    string? TransfersSeenUtc { get; set; }

    Task LoadAsync();
    Task SaveAsync();
}
