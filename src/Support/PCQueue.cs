using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Producer-consumer queue: one worker thread hands each item to the consumer, in order.
    /// Dispose stops the worker, and items still queued are dropped.
    /// </summary>
    public class PCQueue<T> : IDisposable
    {
        readonly BlockingCollection<T> _items = new BlockingCollection<T>();
        readonly CancellationTokenSource _stop = new CancellationTokenSource();
        readonly Action<T> _consumer;
        readonly string _name;
        public Action<string> onConsole;

        public PCQueue(string name, Action<T> consumer)
        {
            _name = name;
            _consumer = consumer;
            new Thread(work) { IsBackground = true, Name = name }.Start();
        }

        /// <summary>
        /// Returns false once the queue has been disposed.
        /// </summary>
        public bool TryEnqueue(T item)
        {
            try
            {
                return _items.TryAdd(item);
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            onConsole?.Invoke("PCQueue.Dispose " + _name);
            _items.CompleteAdding();
            _stop.Cancel();
        }

        private void work()
        {
            try
            {
                foreach (T item in _items.GetConsumingEnumerable(_stop.Token))
                {
                    _consumer(item);
                }
            }
            catch (OperationCanceledException)
            {
                onConsole?.Invoke("PCQueue stopped " + _name);
            }
        }
    }
}
