namespace AmdCpuSensorTest.AmdSensors.LowLevel
{
    /// <summary>
    /// PCI configuration reads addressed by bus, device and function.
    /// </summary>
    public sealed class PciReader
    {
        private readonly WinRing0PciAccess _access;

        public PciReader(WinRing0PciAccess access)
        {
            _access = access;
        }

        public bool TryReadDword(int bus, int device, int function, ushort offset, out uint value)
        {
            // The same packing as WinRing0's PciBusDevFunc macro.
            uint pciAddress =
                ((uint)(bus & 0xFF) << 8) |
                ((uint)(device & 0x1F) << 3) |
                (uint)(function & 0x07);

            return _access.TryReadPciConfigDword(pciAddress, offset, out value);
        }
    }
}
