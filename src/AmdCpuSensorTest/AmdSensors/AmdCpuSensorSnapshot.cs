using System.Collections.Generic;

namespace AmdCpuSensorTest.AmdSensors
{
    /// <summary>
    /// One reading of the AMD CPU sensors. Null means the provider had no value for the field.
    /// </summary>
    public sealed class AmdCpuSensorSnapshot
    {
        // Where each field came from, keyed by field name. Providers record it for diagnostics;
        // nothing in the program reads it back yet.
        private readonly Dictionary<string, string> _sources = new Dictionary<string, string>();

        public float? PackageTemperatureC { get; set; }
        public float? TctlTemperatureC { get; set; }
        public float? TdieTemperatureC { get; set; }
        public float? CcdMaxTemperatureC { get; set; }
        public float? PackagePowerW { get; set; }
        public float? TotalLoadPercent { get; set; }
        public float? PeakClockMHz { get; set; }
        public float? AverageCoreClockMHz { get; set; }
        public float? EffectiveClockMHz { get; set; }
        public float? BusClockMHz { get; set; }
        public float? CoreVoltageV { get; set; }
        public float? CoreVidV { get; set; }
        public float? SocVoltageV { get; set; }
        public float? NorthbridgeVoltageV { get; set; }

        // Providers resize these lists in place, so they are never replaced.
        public List<float?> CoreClocksMHz { get; } = new List<float?>();
        public List<float?> CoreVidsV { get; } = new List<float?>();
        public List<float?> CoreTemperaturesC { get; } = new List<float?>();

        public void SetSource(string field, string source)
        {
            _sources[field] = source;
        }
    }
}
