// Stand-in for LibreHardwareMonitorLib (LibreHardwareMonitor.Hardware), which no package
// registry here serves. The real library reads sensors through kernel drivers; this one holds
// only the members the program calls, and its Computer finds no hardware.
namespace LibreHardwareMonitor.Hardware
{
    public enum SensorType { Voltage, Current, Power, Clock, Temperature, Load, Fan, Control, Factor, Data, SmallData, Throughput }

    public enum HardwareType { Motherboard, Cpu, GpuNvidia, GpuAmd, GpuIntel, Storage }

    public interface IVisitor
    {
        void VisitComputer(IComputer computer);
        void VisitHardware(IHardware hardware);
        void VisitSensor(ISensor sensor);
        void VisitParameter(IParameter parameter);
    }

    public interface IComputer
    {
        void Traverse(IVisitor visitor);
    }

    public interface IParameter
    {
    }

    public interface IControl
    {
        void SetSoftware(float value);
        void SetDefault();
    }

    /// <summary>A path such as /lpc/nct6798d/control/0: stable and unique per hardware or sensor.</summary>
    public sealed class Identifier
    {
        private readonly string _path;

        public Identifier(params string[] parts)
        {
            _path = "/" + string.Join("/", parts);
        }

        public override string ToString() => _path;
    }

    public interface IHardware
    {
        string Name { get; }
        HardwareType HardwareType { get; }
        Identifier Identifier { get; }
        ISensor[] Sensors { get; }
        IHardware[] SubHardware { get; }
        void Update();
    }

    public interface ISensor
    {
        string Name { get; }
        SensorType SensorType { get; }
        int Index { get; }
        Identifier Identifier { get; }
        float? Value { get; }
        float? Min { get; }
        float? Max { get; }
        IControl? Control { get; }
    }

    public class Computer : IComputer
    {
        private readonly List<IHardware> _hardware = new();

        public bool IsCpuEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public bool IsMemoryEnabled { get; set; }
        public bool IsGpuEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }
        public bool IsControllerEnabled { get; set; }
        public bool IsNetworkEnabled { get; set; }
        public bool IsPowerMonitorEnabled { get; set; }

        public IHardware[] Hardware => _hardware.ToArray();

        // No kernel driver in this build, so no hardware is found.
        public void Open()
        {
            _hardware.Clear();
        }

        public void Accept(IVisitor visitor)
        {
            visitor.VisitComputer(this);
        }

        public void Traverse(IVisitor visitor)
        {
            foreach (IHardware hardware in _hardware)
            {
                visitor.VisitHardware(hardware);
            }
        }
    }
}
