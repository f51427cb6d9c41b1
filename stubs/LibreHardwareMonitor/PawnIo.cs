// Stand-in for LibreHardwareMonitorLib's PawnIO module for AMD Family 10h-16h
// (LibreHardwareMonitor.PawnIo.AmdFamily10). The real one loads a module into the PawnIO kernel
// driver; there is no such driver in this build, so the constructor throws.
namespace LibreHardwareMonitor.PawnIo
{
    public sealed class AmdFamily10
    {
        public AmdFamily10()
        {
            throw new InvalidOperationException("The PawnIO driver is not installed.");
        }

        public uint ReadMiscCtl(uint index, uint register) => 0;

        public uint ReadSmu(uint address) => 0;

        public bool ReadMsr(uint index, ref uint eax, ref uint edx) => false;

        public void MeasureTscMultiplier(out long ctrPerTick, out long cofVid)
        {
            ctrPerTick = 0;
            cofVid = 0;
        }

        public void Close()
        {
        }
    }
}
