using System.Collections.Generic;

namespace AmdCpuSensorTest.AmdSensors
{
    /// <summary>
    /// A source of AMD CPU readings. Initialize decides IsAvailable; Update fills the fields it can
    /// on the snapshot it is given and records failures in Errors instead of throwing.
    /// </summary>
    public interface IAmdSensorProvider
    {
        string Name { get; }
        bool IsAvailable { get; }
        IReadOnlyList<string> Errors { get; }

        void Initialize(AmdCpuInfo cpuInfo);
        void Update(AmdCpuSensorSnapshot snapshot);
    }
}
