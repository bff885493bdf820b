using System.Collections.Concurrent;
using System.Windows.Threading;

namespace LogCastle.Services;

/// <summary>
/// Single-dispatcher scheduler that multiplexes periodic work in the app onto one
/// DispatcherTimer wakeup per <see cref="HeartbeatInterval"/>. Each sub-system
/// registers a callback with its own positive interval; callbacks fire only when due.
///
/// Callbacks always run on the WPF dispatcher thread, so subscribers don't need
/// Dispatcher.Invoke around UI updates.
///
/// Subscribers obtain a disposable handle from <see cref="Register"/>; dispose it to unregister.
/// </summary>
public sealed class TickCoordinator : IDisposable
{
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMilliseconds(100);

    private readonly DispatcherTimer _heartbeat;
    private readonly ConcurrentDictionary<long, Subscription> _subscriptions = new();
    private long _nextSubscriptionId;
    private bool _disposed;

    public TickCoordinator()
    {
        _heartbeat = new DispatcherTimer { Interval = HeartbeatInterval };
        _heartbeat.Tick += OnHeartbeat;
        _heartbeat.Start();
    }

    /// <summary>
    /// Register a periodic callback. The first invocation occurs one <paramref name="interval"/>
    /// from now (not immediately). Returns an <see cref="IDisposable"/> that unregisters the
    /// subscription.
    /// </summary>
    /// <param name="name">Diagnostic label.</param>
    public IDisposable Register(TimeSpan interval, Action callback, string name = "")
    {
        // Registering after Dispose throws, because the heartbeat has stopped and the callback
        // could never run.
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentNullException.ThrowIfNull(callback);
        if (interval <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(interval), "Interval must be positive.");

        // Ids only increase and are never reused, so disposing an old handle cannot remove a newer
        // subscription.
        long id = Interlocked.Increment(ref _nextSubscriptionId);
        var sub = new Subscription(id, interval, callback, name, this);
        // TickCount64 is a monotonic millisecond counter, so wall-clock changes do not shift
        // schedules. Due times are only checked every 100 ms, so a 1 s interval fires roughly 1.0
        // to 1.1 s after registration.
        sub.NextDue = Environment.TickCount64 + (long)interval.TotalMilliseconds;
        _subscriptions[id] = sub;
        return sub;
    }

    private void OnHeartbeat(object? sender, EventArgs e)
    {
        long now = Environment.TickCount64;
        // ToArray snapshot so a callback that registers/unregisters a subscriber
        // doesn't trip "Collection was modified" on the dictionary enumeration.
        foreach (var sub in _subscriptions.Values.ToArray())
        {
            // A subscription disposed by an earlier callback in the same pass is still in the
            // snapshot, so this flag is what stops it from firing.
            if (sub.Disposed) continue;
            if (now < sub.NextDue) continue;
            // Reschedule before invoking — a slow callback shouldn't snowball and
            // starve the next tick.
            sub.NextDue = now + (long)sub.Interval.TotalMilliseconds;
            // Catching here stops one failing callback from skipping the others in this pass or
            // from reaching the dispatcher.
            try { sub.Callback(); }
            catch (Exception)
            {
                // TickCoordinator has no Log dependency — callbacks own their own
                // error reporting.
            }
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _heartbeat.Stop();
        // Handles that are still held stay safe to dispose; their TryRemove simply finds nothing.
        _subscriptions.Clear();
    }

    private sealed class Subscription : IDisposable
    {
        public long Id { get; }
        public TimeSpan Interval { get; }
        public Action Callback { get; }
        public string Name { get; }
        public long NextDue;
        public bool Disposed;
        private readonly TickCoordinator _owner;

        public Subscription(long id, TimeSpan interval, Action callback, string name, TickCoordinator owner)
        {
            Id = id;
            Interval = interval;
            Callback = callback;
            Name = name;
            _owner = owner;
        }

        public void Dispose()
        {
            if (Disposed) return;
            // Setting the flag before removing the entry keeps Dispose idempotent. It also hides
            // the callback from a heartbeat pass already holding a snapshot.
            Disposed = true;
            _owner._subscriptions.TryRemove(Id, out _);
        }
    }
}
