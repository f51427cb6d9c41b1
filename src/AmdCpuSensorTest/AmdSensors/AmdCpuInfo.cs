namespace AmdCpuSensorTest.AmdSensors
{
    /// <summary>
    /// The processor as CPUID reports it. Family and Model already include their extended parts,
    /// so Family 15h reads 0x15 here.
    /// </summary>
    public sealed class AmdCpuInfo
    {
        public bool IsAmd { get; set; }
        public int Family { get; set; }
        public int Model { get; set; }
        public int Stepping { get; set; }
        public int PhysicalCoreCount { get; set; }
        public int LogicalProcessorCount { get; set; }
    }
}
