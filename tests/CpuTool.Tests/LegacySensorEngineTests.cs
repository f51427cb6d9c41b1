using CpuTool.Hardware.AmdLegacy;
using CpuTool.Hardware.IntelLegacy;
using Xunit;

namespace CpuTool.Tests
{
    // This machine has neither the PawnIO nor the WinRing0 driver, so both engines must refuse to
    // start, whatever the processor (Intel, AMD or Arm).
    public class LegacySensorEngineTests
    {
        [Fact]
        public void AmdEngineWithoutDriverDoesNotStartAndHasNoSnapshot()
        {
            AmdLegacySensorEngine engine = new AmdLegacySensorEngine();

            Assert.False(engine.Start());
            Assert.False(engine.TryGetSnapshot(out var snapshot));
            Assert.Null(snapshot);

            engine.Dispose();
            engine.Dispose();
        }

        [Fact]
        public void IntelEngineWithoutWinRing0DoesNotStartAndHasNoSnapshot()
        {
            IntelLegacySensorEngine engine = new IntelLegacySensorEngine(Environment.ProcessorCount);

            Assert.False(engine.Start());
            Assert.False(engine.TryGetLatestSnapshot(out var snapshot));
            Assert.Null(snapshot);

            engine.Dispose();
            engine.Dispose();
        }
    }
}
