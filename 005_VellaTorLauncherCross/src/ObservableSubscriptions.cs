using Avalonia.Reactive;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Subscribing to an Avalonia property observable with a plain callback (Avalonia ships the
/// observer type, not the delegate overload).
/// </summary>
internal static class ObservableSubscriptions
{
    public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext) =>
        source.Subscribe(new AnonymousObserver<T>(onNext));
}
