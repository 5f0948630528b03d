using System.Collections.Concurrent;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The launcher's few app-wide services, for view models that XAML creates through their
/// parameterless constructors. <see cref="Bootstrap"/> registers them once at startup; each is
/// created on first use and then shared.
/// </summary>
public static class ServiceLocator
{
    private static readonly ConcurrentDictionary<Type, Lazy<object>> Services = new();

    /// <summary>Registers the catalog, contact book, settings and UI-state services. Calling it again
    /// keeps the instances already created.</summary>
    public static void Bootstrap()
    {
        Register<IFolderCatalog>(() => new FolderCatalogStub());
        Register<IContactBook>(() => new ContactBookStub());
        Register<ISettingsService>(() => new SettingsService());
        Register<IUiStateService>(() => new UiStateService());
    }

    /// <summary>Registers a factory for <typeparamref name="T"/> unless one is registered already.</summary>
    public static void Register<T>(Func<T> factory) where T : class
    {
        ArgumentNullException.ThrowIfNull(factory);
        Services.TryAdd(typeof(T), new Lazy<object>(() => factory(), LazyThreadSafetyMode.ExecutionAndPublication));
    }

    /// <summary>The shared instance; throws when nothing registered <typeparamref name="T"/>.</summary>
    public static T Get<T>() where T : class =>
        GetOptional<T>() ?? throw new InvalidOperationException($"No service registered for {typeof(T).Name}.");

    /// <summary>The shared instance, or null when nothing registered <typeparamref name="T"/>.</summary>
    public static T? GetOptional<T>() where T : class =>
        Services.TryGetValue(typeof(T), out var service) ? (T)service.Value : null;
}
