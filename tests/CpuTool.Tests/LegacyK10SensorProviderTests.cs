/*
 * Checks how LegacyK10SensorProvider behaves when it cannot read sensors: a non-AMD processor or
 * an unsupported family is rejected, a supported family fails when the driver is absent, and
 * Update then leaves the snapshot unchanged. Every test reads IsAvailable and Errors after
 * Initialize to see the outcome.
 */
using AmdCpuSensorTest.AmdSensors;
using AmdCpuSensorTest.AmdSensors.Providers;
using Xunit;

namespace CpuTool.Tests
{
    // The provider as AmdLegacySensorEngine drives it: through IAmdSensorProvider. The PawnIO
    // stand-in's constructor throws, as on a machine without the driver.
    public class LegacyK10SensorProviderTests
    {
        [Theory]
        [InlineData(false, 0x15, "Detected processor is not AMD.")]
        [InlineData(true, 0x17, "AMD Family 17h is not supported by K10 provider.")]
        public void RejectsProcessorsOutsideFamilies10hTo16h(bool isAmd, int family, string expected)
        {
            IAmdSensorProvider provider = new LegacyK10SensorProvider();

            provider.Initialize(new AmdCpuInfo { IsAmd = isAmd, Family = family, PhysicalCoreCount = 4 });

            Assert.False(provider.IsAvailable);
            // Comparing with a one-element array also requires that no other message was recorded.
            Assert.Equal(new[] { expected }, provider.Errors);
        }

        [Fact]
        public void SupportedFamilyWithoutPawnIoDriverStaysUnavailable()
        {
            IAmdSensorProvider provider = new LegacyK10SensorProvider();

            // Family 0x15 is inside 10h–16h, so the family check passes and the driver failure is
            // what gets reported.
            provider.Initialize(new AmdCpuInfo { IsAmd = true, Family = 0x15, Model = 0x10, PhysicalCoreCount = 4 });

            Assert.False(provider.IsAvailable);
            string error = Assert.Single(provider.Errors);
            // Only the prefix is checked; the rest of the message is not.
            Assert.StartsWith("Legacy K10 initialization failed", error);
        }

        [Fact]
        public void UpdateOnUnavailableProviderLeavesSnapshotUntouched()
        {
            IAmdSensorProvider provider = new LegacyK10SensorProvider();
            provider.Initialize(new AmdCpuInfo { IsAmd = true, Family = 0x15, PhysicalCoreCount = 4 });
            // The snapshot starts with a known temperature so any write by Update would show.
            AmdCpuSensorSnapshot snapshot = new AmdCpuSensorSnapshot { PackageTemperatureC = 42f };

            provider.Update(snapshot);

            Assert.Equal(42f, snapshot.PackageTemperatureC);
            Assert.Null(snapshot.CoreVoltageV);
            Assert.Empty(snapshot.CoreClocksMHz);
            // Update adds no error of its own; the single message is the initialization failure.
            Assert.Single(provider.Errors);
        }
    }
}
