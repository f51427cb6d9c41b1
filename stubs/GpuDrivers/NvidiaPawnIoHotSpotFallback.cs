// Stand-in for the program's PawnIO driver module reader that takes the NVIDIA GPU hot spot
// temperature when no other source has it. There is no PawnIO driver in this build, so it reads
// nothing.
namespace CpuTool.Hardware
{
    public static class NvidiaPawnIoHotSpotFallback
    {
        public static bool TryRead(string gpuName, out double celsius)
        {
            celsius = 0;
            return false;
        }
    }
}
