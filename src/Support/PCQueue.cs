using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Producer/consumer queue: its own named thread runs onDequeued for each item, in order, one at
    /// a time.
    /// </summary>
    public class PCQueue<T> : IDisposable {
        private readonly object _gate = new object();
        private readonly Queue<T> _items = new Queue<T>();
        private readonly int _capacity;
        private readonly Thread _thread;
        private bool _disposed;

        public Action<T> onDequeued;

        public PCQueue(string name, ThreadPriority priority, int capacity) {
            _capacity = capacity;
            _thread = new Thread(run) { Name = name, Priority = priority, IsBackground = true };
            _thread.Start();
        }

        /// <summary>
        /// False when the queue is full or disposed.
        /// </summary>
        public bool TryEnqueue(T item) {
            lock (_gate) {
                if (_disposed || _items.Count >= _capacity) {
                    return false;
                }
                _items.Enqueue(item);
                Monitor.Pulse(_gate);
                return true;
            }
        }

        /// <summary>
        /// Drops what is still waiting.
        /// </summary>
        public void Clear() {
            lock (_gate) {
                _items.Clear();
            }
        }

        private void run() {
            while (true) {
                T item;
                lock (_gate) {
                    while (!_disposed && _items.Count == 0) {
                        Monitor.Wait(_gate);
                    }
                    if (_disposed) {
                        return;
                    }
                    item = _items.Dequeue();
                }
                onDequeued?.Invoke(item);
            }
        }

        /// <summary>
        /// Stops the thread; an item already handed to onDequeued finishes first.
        /// </summary>
        public void Dispose() {
            lock (_gate) {
                _disposed = true;
                _items.Clear();
                Monitor.Pulse(_gate);
            }
            if (Thread.CurrentThread != _thread) {
                _thread.Join();
            }
        }
    }
}
