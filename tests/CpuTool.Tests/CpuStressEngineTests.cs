/*
 * Checks CpuStressEngine's worker lifecycle: a start creates live threads that use processor time,
 * a later start ends them and installs new ones, and Stop ends every worker and clears IsRunning.
 * Each test copies Workers with ToArray before the next call, so the earlier threads can still be
 * checked after the engine replaces them.
 */
using System.Diagnostics;
using CpuTool;
using Xunit;

namespace CpuTool.Tests;

public class CpuStressEngineTests
{
    [Fact]
    public void StartRunsTheWorkersAndAnotherStartReplacesThem()
    {
        var engine = new CpuStressEngine();
        try
        {
            var stopwatch = Stopwatch.StartNew();
            TimeSpan cpuBefore = Process.GetCurrentProcess().TotalProcessorTime;
            engine.StartStandard(2);
            var first = engine.Workers.ToArray();
            Assert.True(engine.IsRunning);
            Assert.Equal(2, first.Count(w => w.IsAlive));

            // Idle workers would pass the checks above: the two must also take processor time,
            // here at least a quarter of the elapsed time each.
            Thread.Sleep(500);
            double cpuMs = (Process.GetCurrentProcess().TotalProcessorTime - cpuBefore).TotalMilliseconds;
            // After about 500 ms with two workers the process needs at least 0.25 × 500 × 2 = 250
            // ms of processor time.
            Assert.True(cpuMs >= 0.25 * stopwatch.Elapsed.TotalMilliseconds * 2, $"{cpuMs:0} ms of processor time in {stopwatch.ElapsedMilliseconds} ms");

            engine.StartExtreme(3);
            Assert.All(first, w => Assert.False(w.IsAlive));
            Assert.Equal(3, engine.Workers.Count(w => w.IsAlive));
        }
        finally
        {
            // Stop sits in finally so workers end even when an assertion above fails.
            engine.Stop();
        }
    }

    [Fact]
    public void StopEndsTheWorkers()
    {
        var engine = new CpuStressEngine();
        engine.StartExtreme(2);
        var workers = engine.Workers.ToArray();

        engine.Stop();

        Assert.False(engine.IsRunning);
        Assert.All(workers, w => Assert.False(w.IsAlive));
    }
}
