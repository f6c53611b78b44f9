using System;
using System.Collections.Generic;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Calls onTimedout every interval until disposed. Each Failed() after the first doubles the
    /// interval, up to backoffMaximum seconds; Start sets the interval afresh. Every live polling
    /// belongs to a scope, so its owner can release them all at once.
    /// </summary>
    public class SOLNOTECPolling : IDisposable {
        private static readonly object __live = new object();
        private static readonly List<SOLNOTECPolling> _live = new List<SOLNOTECPolling>();

        /// <summary>
        /// The scope a new polling takes when none is set.
        /// </summary>
        public static object ambient;

        private readonly object _gate = new object();
        private SOLNOTECTimer _timer;
        private double _seconds;
        private int _failures;
        private bool _disposed;

        public object scope;
        public Action onTimedout;
        public Action<string, Exception> onException;
        /// <summary>
        /// The longest interval, in seconds.
        /// </summary>
        public double backoffMaximum = 300;

        public SOLNOTECPolling() {
            scope = ambient;
            lock (__live) {
                _live.Add(this);
            }
        }

        public void Start(double seconds) {
            lock (_gate) {
                _seconds = seconds;
                _failures = 0;
                arm();
            }
        }

        public void Failed() {
            lock (_gate) {
                _failures++;
                arm();
            }
        }

        /// <summary>
        /// Seconds between calls: the started interval, doubled for each failure after the first.
        /// </summary>
        public double interval {
            get {
                lock (_gate) {
                    return _failures < 2 ? _seconds : Math.Min(_seconds * Math.Pow(2, _failures - 1), backoffMaximum);
                }
            }
        }

        private void arm() {
            _timer?.Dispose();
            _timer = null;
            if (!_disposed && _seconds > 0) {
                int milliseconds = (int)(interval * 1000);
                _timer = new SOLNOTECTimer(tick, milliseconds, repeat: true, immediateFirstCall: true);
            }
        }

        private void tick() {
            try {
                onTimedout?.Invoke();
            }
            catch (Exception e) {
                onException?.Invoke("SOLNOTECPolling.onTimedout", e);
            }
        }

        public void Dispose() {
            lock (_gate) {
                _disposed = true;
                arm();
            }
            lock (__live) {
                _live.Remove(this);
            }
        }

        /// <summary>
        /// Disposes every live polling of the scope, and clears ambient if it is that scope.
        /// </summary>
        public static void release(object scope) {
            List<SOLNOTECPolling> released;
            lock (__live) {
                released = _live.FindAll(polling => polling.scope == scope);
                if (ambient == scope) {
                    ambient = null;
                }
            }
            foreach (SOLNOTECPolling polling in released) {
                polling.Dispose();
            }
        }
    }
}
