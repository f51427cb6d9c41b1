using System.Diagnostics.CodeAnalysis;

namespace AmdCpuSensorTest.AmdSensors.LowLevel
{
    /// <summary>
    /// Finds AMD devices on the PCI buses, such as the processor's northbridge functions.
    /// </summary>
    public sealed class PciDeviceEnumerator
    {
        private const uint AMD_VENDOR_ID = 0x1022;
        private const ushort VENDOR_ID_REGISTER = 0x00;

        private readonly PciReader _reader;

        public PciDeviceEnumerator(PciReader reader)
        {
            _reader = reader;
        }

        /// <summary>
        /// Returns the first bus, in ascending order, that has an AMD device at the given device and
        /// function. An empty slot reads as FFFFFFFFh, which never matches.
        /// </summary>
        public bool TryFindAmdDevice(int device, int function, [MaybeNullWhen(false)] out PciDeviceInfo info)
        {
            for (int bus = 0; bus <= 0xFF; bus++)
            {
                if (_reader.TryReadDword(bus, device, function, VENDOR_ID_REGISTER, out uint value) &&
                    (value & 0xFFFF) == AMD_VENDOR_ID)
                {
                    info = new PciDeviceInfo { Bus = bus, Device = device, Function = function };
                    return true;
                }
            }

            info = null;
            return false;
        }
    }
}
