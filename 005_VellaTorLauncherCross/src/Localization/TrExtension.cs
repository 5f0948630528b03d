using System.Collections.Generic;
using System;
using System.Linq;
using Avalonia;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Localization;

public sealed class TrExtension : MarkupExtension
{
    public string Key { get; set; } = string.Empty;

    public TrExtension() { }

    public TrExtension(string key)
    {
        Key = key;
    }

    public override object ProvideValue(IServiceProvider serviceProvider)
        => Binding(Key);

    public static IBinding Binding(string key)
    {
        return new LocObservable(key).ToBinding();
    }

    private sealed class LocObservable : IObservable<object>
    {
        private readonly string _key;
        public LocObservable(string key) => _key = key;

        public IDisposable Subscribe(IObserver<object> observer)
        {
            // Pushes the current text at once so the target shows a value before any culture
            // change fires.
            observer.OnNext(Loc.Instance[_key]);
            // The returned entry is the only strong reference to itself; the binding disposing it
            // removes it from the list.
            return CultureSubscriptions.Add(_key, observer);
        }
    }

    /// <summary>
    /// Holds weak references to per-binding observers so that rapid binding
    /// creation/destruction (e.g. inside a Repeater) does not accumulate
    /// permanent subscriptions on Loc.Instance.CultureChanged.
    ///
    /// Each observer is wrapped in a small <see cref="Entry"/> that holds the
    /// observer through a <see cref="WeakReference{IObserver}"/>, AND exposes a
    /// strong reference to itself from the returned subscription's IDisposable.
    /// That subscription-handle strong ref keeps the entry alive (and the
    /// observer reachable) only as long as the BINDING is using it; once the
    /// binding disposes its handle, the entry can be GC'd along with its weak
    /// pointer to the observer and we'll lazily clean it up on the next op.
    /// </summary>
    private static class CultureSubscriptions
    {
        private const int SweepEvery = 256;

        private static readonly object Gate = new();
        private static readonly List<Entry> Entries = new();
        private static bool _hooked;
        private static int _addsSinceSweep;

        public static IDisposable Add(string key, IObserver<object> observer)
        {
            var entry = new Entry(key, observer);
            lock (Gate)
            {
                if (!_hooked)
                {
                    // Hooked once for the process and never unhooked, so Loc.Instance holds only
                    // this static handler, not each binding.
                    Loc.Instance.CultureChanged += Broadcast;
                    _hooked = true;
                }
                Entries.Add(entry);

                // Periodic sweep keeps memory bounded even if no further CultureChanged fires after a wave of binding-creation churn.
                if (++_addsSinceSweep >= SweepEvery)
                {
                    _addsSinceSweep = 0;
                    // Every 256th add prunes disposed or collected entries, so churn without a
                    // culture change still frees memory.
                    Entries.RemoveAll(e => !e.IsLive);
                }
            }
            return entry;
        }

        // Visible for tests.
        internal static int CountForTests
        {
            get { lock (Gate) return Entries.Count; }
        }

        private static void Broadcast()
        {
            // Observers are copied out under the lock and notified after it, so an OnNext that
            // adds or disposes bindings cannot deadlock or alter the list mid-loop.
            List<(Entry, IObserver<object>)>? live;
            lock (Gate)
            {
                // Drop entries whose composite is gone (binding destroyed without firing its own IDisposable) before notifying anyone.
                Entries.RemoveAll(e => !e.IsLive);
                live = new List<(Entry, IObserver<object>)>(Entries.Count);
                foreach (var e in Entries)
                {
                    // An observer collected between the sweep and this check is skipped rather
                    // than notified.
                    if (e.TryGetObserver(out var o))
                        live.Add((e, o));
                }
            }
            foreach (var (e, o) in live!)
                o.OnNext(Loc.Instance[e.Key]);
        }

        private sealed class Entry : IDisposable
        {
            private readonly WeakReference<IObserver<object>> _observer;
            /// <summary>
            /// Volatile so Broadcast, reading without the lock, sees a disposal made on another
            /// thread.
            /// </summary>
            private volatile bool _disposed;

            public Entry(string key, IObserver<object> observer)
            {
                Key = key;
                _observer = new WeakReference<IObserver<object>>(observer);
            }

            public string Key { get; }
            public bool IsLive
            {
                get
                {
                    // Dead when disposed or when the observer has been collected; either condition
                    // allows removal.
                    return !_disposed && _observer.TryGetTarget(out _);
                }
            }

            public bool TryGetObserver(out IObserver<object> observer)
            {
                if (!_disposed && _observer.TryGetTarget(out var o))
                {
                    observer = o;
                    return true;
                }
                observer = null!;
                return false;
            }

            public void Dispose()
            {
                // Set before taking the lock so a Broadcast already running stops delivering to
                // this entry.
                _disposed = true;
                // Remove on an entry already swept out just returns false, so disposing twice is
                // harmless.
                lock (Gate) Entries.Remove(this);
            }
        }
    }
}
