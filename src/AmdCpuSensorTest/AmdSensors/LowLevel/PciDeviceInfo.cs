/*
 * Holds a PCI bus, device and function number as settable integers.
 */
namespace AmdCpuSensorTest.AmdSensors.LowLevel
{
    public sealed class PciDeviceInfo
    {
        public int Bus { get; set; }
        public int Device { get; set; }
        public int Function { get; set; }
    }
}
