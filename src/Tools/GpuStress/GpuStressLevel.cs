namespace CpuTool.Tools.GpuStress
{
    /// <summary>
    /// How much math each pixel of the load does. GpuLoadRenderer maps it to a loop count.
    /// </summary>
    public enum GpuStressLevel
    {
        Low,
        Medium,
        Extreme
    }
}
