using System;
using System.Threading;

namespace CpuTool.Hardware
{
    /// <summary>
    /// Runs a sensor read about once a second on a background thread and keeps the latest result.
    /// Latest stays null until the first read ends.
    /// </summary>
    internal sealed class SensorPoller<TSnapshot> : IDisposable where TSnapshot : class
    {
        private const int POLL_INTERVAL_MS = 1000;

        private readonly object _sync = new object();
        private readonly Func<TSnapshot> _read;
        private readonly Thread _thread;
        private TSnapshot? _latest;
        private bool _stopping;

        public SensorPoller(string name, Func<TSnapshot> read)
        {
            _read = read;
            _thread = new Thread(Run) { IsBackground = true, Name = name };
            _thread.Start();
        }

        public TSnapshot? Latest
        {
            get
            {
                lock (_sync)
                {
                    return _latest;
                }
            }
        }

        private void Run()
        {
            while (true)
            {
                TSnapshot snapshot = _read();

                // The wait is on the same lock Dispose pulses, so a stop never waits out a full
                // interval.
                lock (_sync)
                {
                    _latest = snapshot;
                    if (!_stopping)
                        Monitor.Wait(_sync, POLL_INTERVAL_MS);
                    if (_stopping)
                        return;
                }
            }
        }

        /// <summary>
        /// Returns once the thread has ended, so the caller may then release what the read uses.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                _stopping = true;
                Monitor.PulseAll(_sync);
            }

            _thread.Join();
        }
    }
}
