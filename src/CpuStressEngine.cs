using System.Numerics;
using System.Runtime.InteropServices;

namespace CpuTool
{
    /// <summary>
    /// Loads the CPU from background worker threads until stopped. It is driven from the UI
    /// thread only, so its state needs no lock.
    /// </summary>
    public sealed class CpuStressEngine
    {
        // 256 MB in all, split among the workers: twice the 128 MB L3 of the largest desktop
        // parts, so the extreme loop streams from RAM and loads the memory controller as well,
        // while the memory taken stays the same whatever the thread count.
        private const int ExtremeWorkingSetBytes = 256 * 1024 * 1024;

        private Thread[] _workers = Array.Empty<Thread>();
        private CancellationTokenSource? _cancellation;

        // Written once per worker when it ends, so the JIT cannot drop the scalar loop as dead.
        private static double s_result;

        public bool IsRunning => _workers.Length > 0;

        // Lets the tests see which threads a start made and whether they have ended.
        internal IReadOnlyList<Thread> Workers => _workers;

        public void StartStandard(int threads)
        {
            Start(threads, RunStandard);
        }

        public void StartExtreme(int threads)
        {
            int workerFloats = ExtremeWorkingSetBytes / sizeof(float) / threads;
            Start(threads, token => RunExtreme(workerFloats, token));
        }

        public void Stop()
        {
            if (_cancellation == null)
                return;

            _cancellation.Cancel();

            // Every loop checks the token at least every few milliseconds, so the joins return
            // quickly even on the UI thread.
            foreach (var worker in _workers)
                worker.Join();

            _cancellation.Dispose();
            _cancellation = null;
            _workers = Array.Empty<Thread>();
        }

        private void Start(int threads, Action<CancellationToken> work)
        {
            Stop();

            _cancellation = new CancellationTokenSource();
            var token = _cancellation.Token;
            _workers = new Thread[threads];

            for (int i = 0; i < threads; i++)
            {
                // Below normal priority still takes every idle cycle, but leaves the UI thread
                // free to update the timer and answer the Stop button.
                _workers[i] = new Thread(() => work(token))
                {
                    IsBackground = true,
                    Priority = ThreadPriority.BelowNormal,
                    Name = "CPU stress worker"
                };
                _workers[i].Start();
            }
        }

        private static void RunStandard(CancellationToken token)
        {
            // Four independent chains keep several floating-point units busy; a single chain
            // would mostly wait on its own latency. Each converges to a normal value, so no
            // denormals slow it down.
            double a = 0.0, b = 1.0, c = 2.0, d = 3.0;

            while (!token.IsCancellationRequested)
            {
                for (int i = 0; i < 1_000_000; i++)
                {
                    a = a * 0.999999 + 0.000001;
                    b = b * 0.999998 + 0.000004;
                    c = c * 0.999997 + 0.000009;
                    d = d * 0.999996 + 0.000016;
                }
            }

            s_result = a + b + c + d;
        }

        private static void RunExtreme(int workerFloats, CancellationToken token)
        {
            // Allocated on the worker itself, so the first touch places its pages near the core
            // that uses them.
            var buffer = new float[workerFloats];
            var vectors = MemoryMarshal.Cast<float, Vector<float>>(buffer.AsSpan());

            // Each element converges to 1.0 and stays a normal float.
            var multiplier = new Vector<float>(0.999f);
            var addend = new Vector<float>(0.001f);

            while (true)
            {
                for (int i = 0; i < vectors.Length; i++)
                {
                    // A whole pass over one worker's share can take a tenth of a second, so the
                    // token is checked every 64K vectors (2 MB with AVX) to keep Stop short.
                    if ((i & 0xFFFF) == 0 && token.IsCancellationRequested)
                        return;

                    // Several multiply-adds per loaded vector keep the FMA units busy as well as
                    // the memory bus. MultiplyAddEstimate is one fused instruction where the CPU
                    // has FMA, and a multiply and an add where it has not.
                    var value = vectors[i];
                    for (int k = 0; k < 8; k++)
                        value = Vector.MultiplyAddEstimate(value, multiplier, addend);
                    vectors[i] = value;
                }
            }
        }
    }
}
