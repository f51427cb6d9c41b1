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
            engine.StartStandard(2);
            var first = engine.Workers.ToArray();
            Assert.True(engine.IsRunning);
            Assert.Equal(2, first.Count(w => w.IsAlive));

            engine.StartExtreme(3);
            Assert.All(first, w => Assert.False(w.IsAlive));
            Assert.Equal(3, engine.Workers.Count(w => w.IsAlive));
        }
        finally
        {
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
