/*
 * Tracks a session deadline and raises Expired from a DispatcherTimer that polls it, so the event
 * fires on the dispatcher thread up to one TickInterval after the deadline. StartSession sets the
 * deadline and starts polling, Refresh moves it, and EndSession clears it.
 */
using System;
using System.Windows.Threading;

namespace TorleVex.Services
{
    public sealed class SessionService : IDisposable
    {
        private readonly DispatcherTimer _timer;
        private DateTimeOffset? _expiresAt;

        public event EventHandler? Expired;

        public DateTimeOffset? ExpiresAt => _expiresAt;
        public TimeSpan TickInterval { get; set; } = TimeSpan.FromSeconds(5);

        public SessionService()
        {
            // A TickInterval set after construction takes effect only at the next StartSession.
            _timer = new DispatcherTimer { Interval = TickInterval };
            _timer.Tick += OnTick;
        }

        public void StartSession(TimeSpan duration)
        {
            _expiresAt = DateTimeOffset.Now + duration;
            _timer.Interval = TickInterval;
            _timer.Start();
        }

        public void Refresh(TimeSpan? extendBy = null)
        {
            if (!_expiresAt.HasValue) return;
            // The new deadline counts from now, not from the old one: extending by ten minutes
            // leaves ten minutes however much was left. The timer is not restarted here.
            _expiresAt = extendBy.HasValue
                ? DateTimeOffset.Now + extendBy.Value
                : _expiresAt; // refresh does nothing unless extending
        }

        public void EndSession()
        {
            _timer.Stop();
            _expiresAt = null;
        }

        public bool IsExpired() => _expiresAt.HasValue && DateTimeOffset.Now >= _expiresAt.Value;

        private void OnTick(object? sender, EventArgs e)
        {
            if (IsExpired())
            {
                // Stopping before raising means Expired fires once per StartSession; handler
                // exceptions are caught here instead of reaching the dispatcher.
                _timer.Stop();
                // Protect against handler exceptions on the dispatcher thread
                try
                {
                    Expired?.Invoke(this, EventArgs.Empty);
                }
                catch
                {
                    Console.WriteLine("OnTick error");
                }
            }
        }

        public void Dispose()
        {
            _timer.Stop();
            _timer.Tick -= OnTick;
        }
    }
}
