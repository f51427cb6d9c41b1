using System.Collections.Generic;

namespace CpuTool.Hardware.IntelLegacy
{
    /// <summary>
    /// One reading of the Intel MSRs. Null means the value could not be read this poll.
    /// </summary>
    public sealed class IntelLegacySensorSnapshot
    {
        public double? PackageTemperatureC { get; set; }
        public double? CoreMaxTemperatureC { get; set; }
        public double? PackagePowerW { get; set; }
        public double? MaxCoreClockMHz { get; set; }

        /// <summary>
        /// Entry k covers logical processors 2k and 2k+1, the pair the dashboard shows against
        /// core k (MainWindow.SystemInfo.cs), which are the two threads of one core under
        /// hyper-threading.
        /// </summary>
        public List<double?> PhysicalCoreTemperaturesC { get; } = new List<double?>();
    }
}
