using System;
using System.Runtime.Intrinsics.X86;
using System.Text;
using AmdCpuSensorTest.AmdSensors;
using AmdCpuSensorTest.AmdSensors.Providers;

namespace CpuTool.Hardware.AmdLegacy
{
    /// <summary>
    /// Polls the legacy AMD provider (Family 10h-16h) on a background thread and keeps the latest
    /// reading. Nothing is published before the first poll ends, so the first calls after Start
    /// may yield nothing.
    /// </summary>
    public sealed class AmdLegacySensorEngine : IDisposable
    {
        private IAmdSensorProvider? _provider;
        private SensorPoller<AmdCpuSensorSnapshot>? _poller;

        /// <summary>
        /// Returns false when the provider rejects this processor or cannot reach its driver.
        /// </summary>
        public bool Start()
        {
            IAmdSensorProvider provider = new LegacyK10SensorProvider();
            provider.Initialize(DetectCpu());
            if (!provider.IsAvailable)
            {
                (provider as IDisposable)?.Dispose();
                return false;
            }

            _provider = provider;
            _poller = new SensorPoller<AmdCpuSensorSnapshot>("AMD legacy sensors", () =>
            {
                // A fresh snapshot each time: the provider fills some fields only while they are
                // null, so a reused one would keep its first values.
                AmdCpuSensorSnapshot snapshot = new AmdCpuSensorSnapshot();
                provider.Update(snapshot);
                return snapshot;
            });
            return true;
        }

        public bool TryGetSnapshot(out AmdCpuSensorSnapshot? snapshot)
        {
            snapshot = _poller?.Latest;
            return snapshot != null;
        }

        private static AmdCpuInfo DetectCpu()
        {
            AmdCpuInfo info = new AmdCpuInfo { LogicalProcessorCount = Environment.ProcessorCount };
            if (!X86Base.IsSupported)
                return info;

            // The vendor string is spelled out in EBX, EDX, ECX, in that order.
            (_, int ebx, int ecx, int edx) = X86Base.CpuId(0, 0);
            byte[] vendor = new byte[12];
            BitConverter.TryWriteBytes(vendor.AsSpan(0), ebx);
            BitConverter.TryWriteBytes(vendor.AsSpan(4), edx);
            BitConverter.TryWriteBytes(vendor.AsSpan(8), ecx);
            info.IsAmd = Encoding.ASCII.GetString(vendor) == "AuthenticAMD";
            if (!info.IsAmd)
                return info;

            // AMD adds the extended family and model only when the base family is Fh, so Family
            // 15h is Fh + 6h.
            int signature = X86Base.CpuId(1, 0).Eax;
            int baseFamily = (signature >> 8) & 0xF;
            info.Stepping = signature & 0xF;
            info.Family = baseFamily;
            info.Model = (signature >> 4) & 0xF;
            if (baseFamily == 0xF)
            {
                info.Family += (signature >> 20) & 0xFF;
                info.Model |= ((signature >> 16) & 0xF) << 4;
            }

            // Leaf 8000_0008h ECX bits 0-7 hold the core count less one. These families have no
            // SMT, so without the leaf every logical processor is a core.
            info.PhysicalCoreCount = info.LogicalProcessorCount;
            if ((uint)X86Base.CpuId(unchecked((int)0x80000000), 0).Eax >= 0x80000008)
                info.PhysicalCoreCount = (X86Base.CpuId(unchecked((int)0x80000008), 0).Ecx & 0xFF) + 1;

            return info;
        }

        public void Dispose()
        {
            // The provider is released only after the poll thread is gone, so no Update runs on a
            // disposed provider.
            _poller?.Dispose();
            _poller = null;
            (_provider as IDisposable)?.Dispose();
            _provider = null;
        }
    }
}
