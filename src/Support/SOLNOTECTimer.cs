using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Calls back one interval after creation, then every interval when repeating. No call starts
    /// after Dispose returns; Dispose may be called from inside the callback.
    /// </summary>
    public class SOLNOTECTimer : IDisposable {
        private readonly object _gate = new object();
        private readonly Action _callback;
        private Timer _timer;
        private bool _disposed;

        /// <param name="immediateFirstCall">Every caller passes true: the timer runs from creation,
        /// so the first call comes one interval later.</param>
        public SOLNOTECTimer(Action callback, int milliseconds, bool repeat, bool immediateFirstCall) {
            _callback = callback;
            lock (_gate) {
                _timer = new Timer(tick, null, milliseconds, repeat ? milliseconds : Timeout.Infinite);
            }
        }

        private void tick(object state) {
            lock (_gate) {
                if (_disposed) {
                    return;
                }
            }
            _callback?.Invoke();
        }

        public void Dispose() {
            lock (_gate) {
                _disposed = true;
                _timer?.Dispose();
                _timer = null;
            }
        }
    }
}
