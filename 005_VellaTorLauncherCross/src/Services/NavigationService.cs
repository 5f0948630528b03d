/*
 * The app routes, and a navigation contract that exposes the current route and raises
 * RouteChanged.
 */
namespace VellaTor.Launcher.Cross.Services;

public enum AppRoute
{
    Home,
    Send,
    Transfers,
    Folders,
    Contacts,
    Devices,
    Settings,
}

public interface INavigationService
{
    AppRoute CurrentRoute { get; }
    event EventHandler<AppRoute>? RouteChanged;
    void NavigateTo(AppRoute route);
}
