/*
 * Reads package temperature, per-core clocks and core and northbridge voltages for AMD families
 * 10h, 11h, 12h, 14h, 15h and 16h into a sensor snapshot. Initialize first resets state through
 * Dispose, then rejects non-AMD or unlisted families, opens the module and, on family 10h only,
 * WinRing0 PCI access. It also sets the SVI2 and SMU-temperature flags and captures a TSC-based
 * multiplier when clocks will come from the module. Update runs temperature and then clocks and
 * voltages; each prefers the WinRing0 route on family 10h and otherwise uses module reads, with
 * decoding helpers turning register fields into degrees, multipliers and volts. Failures are
 * collected in Errors instead of thrown: Initialize clears the list and Update appends to it.
 */
using System;
using System.Collections.Generic;
using AmdCpuSensorTest.AmdSensors.LowLevel;
using LibreHardwareMonitor.PawnIo;

namespace AmdCpuSensorTest.AmdSensors.Providers
{
    public sealed class LegacyK10SensorProvider : IAmdSensorProvider, IDisposable
    {
        private const ushort REPORTED_TEMPERATURE_CONTROL_REGISTER = 0xA4;
        private const uint CLOCK_POWER_TIMING_CONTROL_0_REGISTER = 0xD4;
        /// <summary>
        /// MSR read on every core; its low 32 bits carry the frequency ID, divisor ID and core and
        /// northbridge VID fields decoded below.
        /// </summary>
        private const uint COFVID_STATUS = 0xC0010071;
        // SMU address of the reported temperature control register.
        private const uint SMU_REPORTED_TEMP_CTRL_OFFSET = 0xD8200CA4;

        /// <summary>
        /// Null until Initialize gets past the family checks, and again after Dispose; Update and
        /// the helpers return early while it or the module is null.
        /// </summary>
        private AmdCpuInfo _cpuInfo;
        private AmdFamily10 _pawnModule;

        /// <summary>
        /// Non-null only on family 10h with the driver available, and its presence alone selects
        /// UpdateFamily10WinRing0 for clocks and voltages.
        /// </summary>
        private WinRing0PciAccess _pciAccess;
        private PciReader _pciReader;
        /// <summary>
        /// Null when no device was found at 18h function 3, which sends temperature to the module
        /// read.
        /// </summary>
        private PciDeviceInfo _miscControlDevice;

        private readonly List<string> _errors = new List<string>();

        /// <summary>
        /// True only for family 15h models 60h–7Fh, and selects the SMU read instead of the misc
        /// control register for temperature.
        /// </summary>
        private bool _hasSmuTemperatureRegister;
        /// <summary>
        /// Selects 8-bit VIDs in 6.25 mV steps instead of 7-bit VIDs in 12.5 mV steps for the
        /// module path's voltages.
        /// </summary>
        private bool _isSvi2;

        // COFVID multiplier captured when the TSC was measured;
        // TSC frequency divided by it gives the bus clock.
        private double? _tscMultiplier;

        public string Name => "Legacy AMD K10 / Family 10h-16h";
        public bool IsAvailable { get; private set; }
        public IReadOnlyList<string> Errors => _errors;

        public void Initialize(AmdCpuInfo cpuInfo)
        {
            _errors.Clear();

            // State is reset before the checks, closing the previous module and WinRing0 access,
            // so a rejected call leaves the provider unavailable instead of keeping the previous
            // processor and module.
            Dispose();
            // Dispose does not touch the multiplier, so it is cleared here; otherwise a failed
            // measurement would leave the previous processor's value in use.
            _tscMultiplier = null;

            if (!cpuInfo.IsAmd)
            {
                _errors.Add("Detected processor is not AMD.");
                return;
            }

            if (!IsSupportedFamily(cpuInfo.Family))
            {
                _errors.Add(
                    $"AMD Family {cpuInfo.Family:X}h is not supported by K10 provider.");

                return;
            }

            try
            {
                _cpuInfo = cpuInfo;
                _pawnModule = new AmdFamily10();

                // Only Family 10h opens WinRing0 and looks for the device at 18h function 3. If
                // that device is not found, _miscControlDevice stays null and temperature falls
                // back to the module read. Without the driver the access is dropped, so clocks and
                // voltages take the module path as well.
                if (cpuInfo.Family == 0x10)
                {
                    _pciAccess = new WinRing0PciAccess();
                    if (_pciAccess.IsAvailable)
                    {
                        _pciReader = new PciReader(_pciAccess);
                        PciDeviceEnumerator devices = new PciDeviceEnumerator(_pciReader);
                        if (devices.TryFindAmdDevice(0x18, 3, out PciDeviceInfo deviceInfo))
                            _miscControlDevice = deviceInfo;
                    }
                    else
                    {
                        _pciAccess = null;
                    }
                }

                // Example: family 15h model 02h gives false, model 30h gives true, and every
                // family 16h model gives true.
                _isSvi2 =
                    cpuInfo.Family == 0x15 && cpuInfo.Model >= 0x10 ||
                    cpuInfo.Family == 0x16;

                // Masking with F0h keeps only the upper nibble, so model 65h becomes 60h and
                // matches, while model 30h does not.
                _hasSmuTemperatureRegister =
                    cpuInfo.Family == 0x15 &&
                    ((cpuInfo.Model & 0xF0) == 0x60 ||
                     (cpuInfo.Model & 0xF0) == 0x70);

                Console.WriteLine();
                Console.WriteLine("[K10-DIAG] Initialization");

                Console.WriteLine(
                    $"[K10-DIAG] Family=0x{cpuInfo.Family:X}, " +
                    $"Model=0x{cpuInfo.Model:X}, " +
                    $"Stepping=0x{cpuInfo.Stepping:X}");

                Console.WriteLine(
                    $"[K10-DIAG] Physical cores={cpuInfo.PhysicalCoreCount}, " +
                    $"Logical processors={cpuInfo.LogicalProcessorCount}");

                Console.WriteLine(
                    $"[K10-DIAG] SVI2={_isSvi2}, " +
                    $"SMU temperature path={_hasSmuTemperatureRegister}");

                // Family 10h with WinRing0 computes clocks from a fixed 100 MHz reference, so only
                // the module path needs the TSC-based multiplier.
                if (cpuInfo.Family != 0x10 || _pciAccess == null)
                {
                    TryInitializeTscMultiplier();
                }

                // Reached only when nothing in the block threw; any exception leaves the provider
                // unavailable with an error entry instead.
                IsAvailable = true;
            }
            catch (Exception exception)
            {
                _errors.Add(
                    $"Legacy K10 initialization failed: {exception.Message}");
            }
        }

        public void Update(AmdCpuSensorSnapshot snapshot)
        {
            // Does nothing until Initialize has succeeded. An exception from either step adds an
            // error and leaves the snapshot partly filled, so fields written before the failure
            // remain.
            if (!IsAvailable ||
                _cpuInfo == null ||
                _pawnModule == null)
            {
                return;
            }

            try
            {
                Console.WriteLine();
                Console.WriteLine("[K10-DIAG] ===== UPDATE BEGIN =====");

                UpdateTemperature(snapshot);
                UpdateClocksAndVoltages(snapshot);

                Console.WriteLine("[K10-DIAG] ===== UPDATE END =====");
                Console.WriteLine();
            }
            catch (Exception exception)
            {
                _errors.Add(
                    $"Legacy K10 update failed: {exception.Message}");
            }
        }

        // =================================================
        // Temperature
        // =================================================

        private void UpdateTemperature(
            AmdCpuSensorSnapshot snapshot)
        {
            if (_cpuInfo == null ||
                _pawnModule == null)
            {
                return;
            }

            // The WinRing0 result overwrites both temperatures and records its source. A failed
            // read, an all-zero register or an out-of-range value falls through to the module
            // read. Example: bits 21–31 holding 480 give 480 / 8 = 60.0 °C.
            if (_cpuInfo.Family == 0x10 &&
                _pciReader != null &&
                _miscControlDevice != null &&
                _pciReader.TryReadDword(
                    _miscControlDevice.Bus,
                    _miscControlDevice.Device,
                    _miscControlDevice.Function,
                    REPORTED_TEMPERATURE_CONTROL_REGISTER,
                    out uint pciValue))
            {
                float pciTemperature = ((pciValue >> 21) & 0x7FF) / 8.0f;
                if (pciValue != 0 && IsReasonableTemperature(pciTemperature))
                {
                    snapshot.PackageTemperatureC = pciTemperature;
                    snapshot.TctlTemperatureC = pciTemperature;
                    snapshot.SetSource("PackageTemperatureC", "WinRing0 PCI F3xA4");
                    snapshot.SetSource("TctlTemperatureC", "WinRing0 PCI F3xA4");
                    return;
                }
            }

            uint value;

            // A module read that throws is swallowed and temperature simply stays unset for this
            // update.
            try
            {
                if (_hasSmuTemperatureRegister)
                {
                    value = _pawnModule.ReadSmu(
                        SMU_REPORTED_TEMP_CTRL_OFFSET);
                }
                else
                {
                    value = _pawnModule.ReadMiscCtl(
                        0,
                        REPORTED_TEMPERATURE_CONTROL_REGISTER);
                }
            }
            catch
            {
                return;
            }

            // An all-zero register is taken as no reading rather than 0 °C.
            if (value == 0)
            {
                return;
            }

            float temperature = DecodeTemperature(
                value,
                _cpuInfo.Family,
                _cpuInfo.Model);

            if (!IsReasonableTemperature(temperature))
            {
                return;
            }

            // Module values only fill fields that are still null, so values already in the
            // snapshot are kept, and no source is recorded for this path.
            if (snapshot.PackageTemperatureC == null)
            {
                snapshot.PackageTemperatureC = temperature;
            }

            if (snapshot.TctlTemperatureC == null)
            {
                snapshot.TctlTemperatureC = temperature;
            }
        }

        // =================================================
        // Clocks / voltages
        // =================================================

        private void UpdateClocksAndVoltages(
            AmdCpuSensorSnapshot snapshot)
        {
            if (_cpuInfo == null ||
                _pawnModule == null)
            {
                return;
            }

            // Family 10h with WinRing0 takes its own routine and returns; that routine is the only
            // one that fills CoreVidsV, the average and peak clocks and source labels.
            if (_cpuInfo.Family == 0x10 && _pciAccess != null)
            {
                UpdateFamily10WinRing0(snapshot);
                return;
            }

            // At least one entry, so a reported count of zero still reads core 0.
            int coreCount = Math.Max(
                1,
                _cpuInfo.PhysicalCoreCount);

            // Resizing keeps existing entries up to the count, so a core whose clock is not
            // computed this update keeps the value already in its slot.
            EnsureListSize(
                snapshot.CoreClocksMHz,
                coreCount);

            // Maxima start at zero, so a VID decoding to 0 V never raises them, and a zero maximum
            // leaves the snapshot's voltage fields untouched.
            float maximumCoreVoltage = 0.0f;
            float maximumNorthbridgeVoltage = 0.0f;

            double? actualTscFrequencyMHz;
            // TSC frequency is read on every update. Divided by the multiplier stored at
            // initialization it gives the bus clock, e.g. 3000 MHz / 15 = 200 MHz.
            if (TscClockReader.TryGetTscFrequencyMHz(
                out double freqMHz))
            {
                actualTscFrequencyMHz =
                    freqMHz;

                Console.WriteLine(
                    $"[K10-DIAG] TSC frequency=" +
                    $"{freqMHz:F3} MHz");
            }
            else
            {
                actualTscFrequencyMHz = null;

                Console.WriteLine(
                    "[K10-DIAG] TSC frequency unavailable.");
            }

            if (_tscMultiplier.HasValue)
            {
                Console.WriteLine(
                    $"[K10-DIAG] Stored TSC multiplier=" +
                    $"{_tscMultiplier.Value:F6}");
            }
            else
            {
                Console.WriteLine(
                    "[K10-DIAG] Stored TSC multiplier unavailable.");
            }

            if (actualTscFrequencyMHz.HasValue &&
                _tscMultiplier.HasValue &&
                _tscMultiplier.Value > 0.0)
            {
                // Diagnostic output only; the same bus clock is computed again inside the loop for
                // each core.
                double busClockMHz =
                    actualTscFrequencyMHz.Value /
                    _tscMultiplier.Value;

                Console.WriteLine(
                    $"[K10-DIAG] Calculated bus clock=" +
                    $"{busClockMHz:F3} MHz");
            }

            for (int logicalCore = 0;
                 logicalCore < coreCount;
                 logicalCore++)
            {
                uint eax = 0;
                uint edx = 0;
                bool readSuccess = false;

                // The MSR belongs to the processor that executes the read, so the delegate is
                // pinned to that logical processor. readSuccess is set through the closure and
                // means nothing when the switch failed.
                bool switched =
                    ThreadAffinityHelper
                        .TryRunOnLogicalProcessor(
                            logicalCore,
                            delegate
                            {
                                readSuccess =
                                    _pawnModule.ReadMsr(
                                        COFVID_STATUS,
                                        ref eax,
                                        ref edx);
                            });

                Console.WriteLine();
                Console.WriteLine(
                    $"[K10-DIAG] Core #{logicalCore}");

                Console.WriteLine(
                    $"[K10-DIAG]   Affinity success=" +
                    $"{switched}");

                Console.WriteLine(
                    $"[K10-DIAG]   COFVID read success=" +
                    $"{readSuccess}");

                // A core that could not be read gets a null clock and adds nothing to the voltage
                // maxima.
                if (!switched || !readSuccess)
                {
                    snapshot.CoreClocksMHz[logicalCore] = null;
                    continue;
                }

                Console.WriteLine(
                    $"[K10-DIAG]   COFVID EAX=0x{eax:X8}");

                Console.WriteLine(
                    $"[K10-DIAG]   COFVID EDX=0x{edx:X8}");

                uint cpuFid =
                    eax & 0x1F;

                uint cpuDid =
                    (eax >> 6) & 0x07;

                uint cpuVid =
                    (eax >> 9) & 0x7F;

                uint nbVid =
                    (eax >> 25) & 0x7F;

                Console.WriteLine(
                    $"[K10-DIAG]   CpuFid=" +
                    $"{cpuFid} " +
                    $"(0x{cpuFid:X})");

                Console.WriteLine(
                    $"[K10-DIAG]   CpuDid=" +
                    $"{cpuDid} " +
                    $"(0x{cpuDid:X})");

                Console.WriteLine(
                    $"[K10-DIAG]   CpuVid=" +
                    $"{cpuVid} " +
                    $"(0x{cpuVid:X})");

                Console.WriteLine(
                    $"[K10-DIAG]   NbVid=" +
                    $"{nbVid} " +
                    $"(0x{nbVid:X})");

                // Example for family 15h: FID 0Eh and DID 1 give 0.5 × 30 / 2 = 7.5, and with a
                // 200 MHz bus clock the core reads 1500 MHz.
                double multiplier =
                    GetCoreMultiplier(
                        eax,
                        _cpuInfo.Family);

                Console.WriteLine(
                    $"[K10-DIAG]   Calculated multiplier=" +
                    $"{multiplier:F6}");

                // All inputs must be present; if any is missing the core's clock slot is not
                // written at all.
                if (multiplier > 0.0 &&
                    actualTscFrequencyMHz.HasValue &&
                    _tscMultiplier.HasValue &&
                    _tscMultiplier.Value > 0.0)
                {
                    double busClockMHz =
                        actualTscFrequencyMHz.Value /
                        _tscMultiplier.Value;

                    double coreClockMHz =
                        multiplier *
                        busClockMHz;

                    Console.WriteLine(
                        $"[K10-DIAG]   BusClock=" +
                        $"{busClockMHz:F3} MHz");

                    Console.WriteLine(
                        $"[K10-DIAG]   CoreClock=" +
                        $"{coreClockMHz:F3} MHz");

                    if (IsReasonableClock(coreClockMHz))
                    {
                        snapshot.CoreClocksMHz[logicalCore] =
                            (float)coreClockMHz;
                    }

                    if (IsReasonableBusClock(busClockMHz))
                    {
                        // The first core with a plausible bus clock sets it, and only when the
                        // snapshot has none yet.
                        if (snapshot.BusClockMHz == null)
                        {
                            snapshot.BusClockMHz =
                                (float)busClockMHz;
                        }
                    }
                }
                else
                {
                    Console.WriteLine(
                        "[K10-DIAG]   Clock calculation skipped.");
                }

                // ---------------------------------------------
                // Voltage decoding
                // ---------------------------------------------

                uint coreVidRaw =
                    (eax >> 9) & 0x7F;

                float coreVoltage;
                float northbridgeVoltage;

                if (_isSvi2)
                {
                    // Bit 20 of EAX is shifted into bit 7 on top of the 7-bit field at bits 9–15,
                    // forming an 8-bit VID; the northbridge VID is the whole byte at bits 24–31.
                    // Example: VID 40h gives 1.55 − 0.4 = 1.15 V.
                    uint coreVidEncoded =
                        ((eax >> 13) & 0x80) |
                        coreVidRaw;

                    uint northbridgeVidEncoded =
                        (eax >> 24) & 0xFF;

                    coreVoltage =
                        DecodeSvi2Voltage(coreVidEncoded);

                    northbridgeVoltage =
                        DecodeSvi2Voltage(
                            northbridgeVidEncoded);

                    Console.WriteLine(
                        $"[K10-DIAG]   SVI2 Core VID=" +
                        $"{coreVidEncoded}");

                    Console.WriteLine(
                        $"[K10-DIAG]   SVI2 NB VID=" +
                        $"{northbridgeVidEncoded}");
                }
                else
                {
                    // Example: 7-bit VID 40h gives 1.55 − 64 × 0.0125 = 0.75 V.
                    coreVoltage =
                        DecodeSvi1Voltage(
                            coreVidRaw);

                    uint northbridgeVidRaw =
                        (eax >> 25) & 0x7F;

                    northbridgeVoltage =
                        DecodeSvi1Voltage(
                            northbridgeVidRaw);

                    Console.WriteLine(
                        $"[K10-DIAG]   SVI1 Core VID=" +
                        $"{coreVidRaw}");

                    Console.WriteLine(
                        $"[K10-DIAG]   SVI1 NB VID raw=" +
                        $"{northbridgeVidRaw}");
                }

                Console.WriteLine(
                    $"[K10-DIAG]   Core voltage decoded=" +
                    $"{coreVoltage:F6} V");

                Console.WriteLine(
                    $"[K10-DIAG]   NB voltage decoded=" +
                    $"{northbridgeVoltage:F6} V");

                // The highest voltage across cores is what reaches the snapshot.
                if (coreVoltage > maximumCoreVoltage)
                {
                    maximumCoreVoltage =
                        coreVoltage;
                }

                if (northbridgeVoltage >
                    maximumNorthbridgeVoltage)
                {
                    maximumNorthbridgeVoltage =
                        northbridgeVoltage;
                }
            }

            Console.WriteLine();

            Console.WriteLine(
                $"[K10-DIAG] Maximum decoded core voltage=" +
                $"{maximumCoreVoltage:F6} V");

            Console.WriteLine(
                $"[K10-DIAG] Maximum decoded NB voltage=" +
                $"{maximumNorthbridgeVoltage:F6} V");

            // Only fills still-empty fields. On this path the northbridge voltage lands in
            // SocVoltageV, while the WinRing0 path writes NorthbridgeVoltageV.
            if (maximumCoreVoltage > 0.0f &&
                snapshot.CoreVoltageV == null)
            {
                snapshot.CoreVoltageV =
                    maximumCoreVoltage;
            }

            if (maximumNorthbridgeVoltage > 0.0f &&
                snapshot.SocVoltageV == null)
            {
                snapshot.SocVoltageV =
                    maximumNorthbridgeVoltage;
            }
        }

        // =================================================
        // Legacy Family 10h/WinRing0 sensors
        // =================================================

        private void UpdateFamily10WinRing0(AmdCpuSensorSnapshot snapshot)
        {
            if (_cpuInfo == null || _pciAccess == null)
                return;

            // Both per-core lists are sized first, so every index in the loop is valid.
            int coreCount = Math.Max(1, _cpuInfo.PhysicalCoreCount);
            EnsureListSize(snapshot.CoreClocksMHz, coreCount);
            EnsureListSize(snapshot.CoreVidsV, coreCount);

            float maximumCoreVoltage = 0.0f;
            float maximumNorthbridgeVoltage = 0.0f;
            double sumCoreClock = 0.0;
            int activeCoreCount = 0;
            float peakCoreClock = 0.0f;

            for (int logicalCore = 0; logicalCore < coreCount; logicalCore++)
            {
                // The MSR is read on the given logical processor through WinRing0; a failed read
                // nulls both the clock and the VID for that core.
                if (!_pciAccess.TryReadOnLogicalProcessor(COFVID_STATUS, logicalCore, out uint low, out uint high))
                {
                    snapshot.CoreClocksMHz[logicalCore] = null;
                    snapshot.CoreVidsV[logicalCore] = null;
                    continue;
                }

                // An all-zero 64-bit value is treated as no reading, not as FID 0 and VID 0.
                if (((ulong)high << 32 | low) == 0)
                {
                    snapshot.CoreClocksMHz[logicalCore] = null;
                    snapshot.CoreVidsV[logicalCore] = null;
                    continue;
                }

                // A 6-bit FID mask is used here, unlike the 5-bit mask in GetCoreMultiplier.
                uint cpuFid = low & 0x3F;
                uint cpuDid = (low >> 6) & 0x07;
                uint cpuVid = (low >> 9) & 0x7F;
                uint nbVid = (low >> 25) & 0x7F;

                // Clock is taken against a fixed 100 MHz reference. Example: FID 0Eh and DID 1
                // give 100 × 30 / 2 = 1500 MHz.
                double divider = 1 << (int)cpuDid;
                double coreClockMHz = 100.0 * (cpuFid + 0x10) / divider;
                float coreVoltage = DecodeFamily10Vid(cpuVid);
                float northbridgeVoltage = DecodeFamily10Vid(nbVid);

                if (IsReasonableClock(coreClockMHz))
                {
                    float clockMHz = (float)coreClockMHz;
                    snapshot.CoreClocksMHz[logicalCore] = clockMHz;
                    sumCoreClock += clockMHz;
                    activeCoreCount++;
                    if (clockMHz > peakCoreClock)
                        peakCoreClock = clockMHz;
                }
                else
                {
                    snapshot.CoreClocksMHz[logicalCore] = null;
                }

                // Voltages above 2.0 V, or 0 V from a VID of 7Ch or higher, are dropped rather
                // than reported.
                if (coreVoltage > 0.0f && coreVoltage <= 2.0f)
                {
                    snapshot.CoreVidsV[logicalCore] = coreVoltage;
                    if (coreVoltage > maximumCoreVoltage)
                        maximumCoreVoltage = coreVoltage;
                }
                else
                {
                    snapshot.CoreVidsV[logicalCore] = null;
                }

                if (northbridgeVoltage > 0.0f && northbridgeVoltage <= 2.0f &&
                    northbridgeVoltage > maximumNorthbridgeVoltage)
                {
                    maximumNorthbridgeVoltage = northbridgeVoltage;
                }
            }

            // Unlike the module path, these results overwrite the snapshot fields and record
            // sources.
            if (maximumCoreVoltage > 0.0f)
            {
                snapshot.CoreVoltageV = maximumCoreVoltage;
                snapshot.CoreVidV = maximumCoreVoltage;
                snapshot.SetSource("CoreVoltageV", "WinRing0 MSR C001_0071 CurCpuVid");
                snapshot.SetSource("CoreVidV", "WinRing0 MSR C001_0071 CurCpuVid");
            }

            if (maximumNorthbridgeVoltage > 0.0f)
            {
                snapshot.NorthbridgeVoltageV = maximumNorthbridgeVoltage;
                snapshot.SetSource("NorthbridgeVoltageV", "WinRing0 MSR C001_0071 CurNbVid");
            }

            // Average and peak cover only cores with a plausible clock. Example: cores at 3000 and
            // 1500 MHz give an average of 2250 and a peak of 3000.
            if (activeCoreCount > 0)
            {
                snapshot.AverageCoreClockMHz = (float)(sumCoreClock / activeCoreCount);
                snapshot.PeakClockMHz = peakCoreClock;
                snapshot.SetSource("AverageCoreClockMHz", "WinRing0 MSR C001_0071 CurCpuFid/CurCpuDid");
                snapshot.SetSource("PeakClockMHz", "WinRing0 MSR C001_0071 CurCpuFid/CurCpuDid");
            }

            // Family 10h has no supported package/SoC voltage telemetry in this path.
            snapshot.SocVoltageV = null;
        }

        private void TryInitializeTscMultiplier()
        {
            // The module returns a counter rate together with the COFVID value captured alongside
            // it. Only the low 32 bits are decoded, using the same layout as the per-core EAX.
            if (_pawnModule == null || _cpuInfo == null)
                return;

            try
            {
                _pawnModule.MeasureTscMultiplier(
                    out long counterPerTick,
                    out long cofVidStatus);

                Console.WriteLine(
                    $"[K10-DIAG] MeasureTscMultiplier ctrPerTick={counterPerTick}");

                Console.WriteLine(
                    $"[K10-DIAG] MeasureTscMultiplier cofVid=" +
                    $"0x{(ulong)cofVidStatus:X16}");

                // A non-positive counter rate rejects the measurement, leaving the multiplier
                // null, so clock calculation is skipped on every update.
                if (counterPerTick <= 0)
                {
                    Console.WriteLine(
                        "[K10-DIAG] MeasureTscMultiplier returned invalid ctrPerTick.");

                    return;
                }

                uint cofVidLow32 =
                    (uint)cofVidStatus;

                Console.WriteLine(
                    $"[K10-DIAG] MeasureTscMultiplier " +
                    $"COFVID low32=0x{cofVidLow32:X8}");

                double multiplier =
                    GetCoreMultiplier(
                        cofVidLow32,
                        _cpuInfo.Family);

                Console.WriteLine(
                    $"[K10-DIAG] Initial TSC multiplier decoded=" +
                    $"{multiplier:F6}");

                if (multiplier <= 0.0)
                {
                    Console.WriteLine(
                        "[K10-DIAG] Initial multiplier rejected.");

                    return;
                }

                // Stored only when the decoded multiplier is positive; this value then divides the
                // live TSC frequency in each update.
                _tscMultiplier = multiplier;
            }
            catch (Exception exception)
            {
                Console.WriteLine(
                    $"[K10-DIAG] MeasureTscMultiplier exception: " +
                    exception.Message);

                _tscMultiplier = null;
            }
        }

        // =================================================
        // Multiplier / voltage decoding
        // =================================================

        private double GetCoreMultiplier(
            uint cofVidEax,
            int family)
        {
            // Returns the core multiplier relative to the bus clock. Zero is returned for any
            // family not listed, and callers treat zero as no clock.
            switch (family)
            {
                case 0x10:
                case 0x11:
                case 0x15:
                case 0x16:
                {
                    // Formula is 0.5 × (FID + 10h) / 2^DID. Example: FID 8 and DID 0 give 0.5 × 24
                    // = 12.
                    uint fid =
                        cofVidEax & 0x1F;

                    uint did =
                        (cofVidEax >> 6) & 0x07;

                    return
                        0.5 *
                        (fid + 0x10) /
                        (1 << (int)did);
                }

                case 0x12:
                {
                    // Family 12h keeps FID in bits 4–8 and a 4-bit divisor code in bits 0–3.
                    // Example: FID 8 with code 2 gives 24 / 2.0 = 12.
                    uint fid =
                        (cofVidEax >> 4) & 0x1F;

                    uint didEncoding =
                        cofVidEax & 0x0F;

                    double divisor;

                    switch (didEncoding)
                    {
                        case 0:
                            divisor = 1.0;
                            break;

                        case 1:
                            divisor = 1.5;
                            break;

                        case 2:
                            divisor = 2.0;
                            break;

                        case 3:
                            divisor = 3.0;
                            break;

                        case 4:
                            divisor = 4.0;
                            break;

                        case 5:
                            divisor = 6.0;
                            break;

                        case 6:
                            divisor = 8.0;
                            break;

                        case 7:
                            divisor = 12.0;
                            break;

                        case 8:
                            divisor = 16.0;
                            break;

                        default:
                            // Codes 9 through 15 fall back to a divisor of 1.0, as does code 0.
                            divisor = 1.0;
                            break;
                    }

                    return
                        (fid + 0x10) / divisor;
                }

                // On Family 14h, the misc control register is read on every call, and 0 is
                // returned without the module. For example, a register field of 16 gives 32, and
                // integer divisor 3 with fraction 0 gives 32 / 4 = 8.
                case 0x14:
                {
                    uint divisorInteger =
                        (cofVidEax >> 4) & 0x1F;

                    uint divisorFraction =
                        cofVidEax & 0x0F;

                    if (_pawnModule == null)
                        return 0.0;

                    uint frequencyId =
                        (_pawnModule.ReadMiscCtl(
                            0,
                            CLOCK_POWER_TIMING_CONTROL_0_REGISTER) & 0x1F) + 0x10u;

                    return
                        frequencyId /
                        (divisorInteger + divisorFraction * 0.25 + 1.0);
                }

                default:
                    return 0.0;
            }
        }

        private static float DecodeTemperature(
            uint value,
            int family,
            int model)
        {
            // When bits 16 and 17 are both set on family 15h or 16h, 49 °C is subtracted from the
            // decoded value.
            if ((family == 0x15 || family == 0x16) &&
                ((value >> 16) & 0x03) == 0x03)
            {
                // Family 15h models 00h–0Fh mask off the two lowest bits, so steps are 0.5 °C.
                // Example: field 321h becomes 320h, giving 800 / 8 − 49 = 51 °C.
                if (family == 0x15 &&
                    (model & 0xF0) == 0x00)
                {
                    return
                        ((value >> 21) & 0x7FC) / 8.0f - 49.0f;
                }

                return
                    ((value >> 21) & 0x7FF) / 8.0f - 49.0f;
            }

            // Without the offset, the 11-bit field at bits 21–31 counts eighths of a degree.
            return
                ((value >> 21) & 0x7FF) / 8.0f;
        }

        private static float DecodeSvi1Voltage(uint vid)
        {
            // VIDs of 7Ch and above decode to 0 V, which the maxima ignore. Example: 7Bh gives
            // 1.55 − 1.5375 = 0.0125 V.
            if (vid >= 0x7C)
            {
                return 0.0f;
            }

            return 1.55f - 0.0125f * vid;
        }

        private static float DecodeFamily10Vid(uint vid)
        {
            // Same 12.5 mV scale as the SVI1 decoder; it is used only by the WinRing0 path.
            if (vid >= 0x7C)
            {
                return 0.0f;
            }

            return 1.55f - 0.0125f * vid;
        }

        private static float DecodeSvi2Voltage(uint vid)
        {
            // For 8-bit VIDs, F8h and above decode to 0 V. Example: F7h gives 1.55 − 1.54375 =
            // 0.00625 V.
            if (vid >= 0xF8)
            {
                return 0.0f;
            }

            return 1.55f - 0.00625f * vid;
        }

        // =================================================
        // Validation
        // =================================================

        private static bool IsSupportedFamily(int family)
        {
            // Family 13h and anything from 17h up are rejected here with an error in Initialize.
            return
                family == 0x10 ||
                family == 0x11 ||
                family == 0x12 ||
                family == 0x14 ||
                family == 0x15 ||
                family == 0x16;
        }

        private static bool IsReasonableTemperature(float value)
        {
            // The lower bound sits below zero because the 49 °C offset can produce small negative
            // readings.
            return
                !float.IsNaN(value) &&
                !float.IsInfinity(value) &&
                value >= -50.0f &&
                value <= 150.0f;
        }

        private static bool IsReasonableClock(double value)
        {
            // Accepts 100 to 10000 MHz inclusive; NaN and infinities from a zero divisor are
            // excluded.
            return
                !double.IsNaN(value) &&
                !double.IsInfinity(value) &&
                value >= 100.0 &&
                value <= 10000.0;
        }

        private static bool IsReasonableBusClock(double value)
        {
            // Accepts bus clocks from 25 to 500 MHz inclusive.
            return
                !double.IsNaN(value) &&
                !double.IsInfinity(value) &&
                value >= 25.0 &&
                value <= 500.0;
        }

        private static void EnsureListSize(
            List<float?> list,
            int size)
        {
            // Example: a list of 8 sized to 4 loses its last four entries, and a list of 2 sized
            // to 4 gains two nulls.
            while (list.Count < size)
            {
                list.Add(null);
            }

            if (list.Count > size)
            {
                list.RemoveRange(
                    size,
                    list.Count - size);
            }
        }

        // =================================================
        // Cleanup
        // =================================================

        public void Dispose()
        {
            // Each close is wrapped separately, so a failing module close still lets WinRing0 be
            // disposed. Fields are nulled afterward, so repeated calls, including the one at the
            // start of Initialize, do nothing further.
            try
            {
                _pawnModule?.Close();
            }
            catch
            {
            }

            _pawnModule = null;
            _cpuInfo = null;

            try
            {
                _pciAccess?.Dispose();
            }
            catch
            {
            }

            _pciReader = null;
            _miscControlDevice = null;
            _pciAccess = null;

            IsAvailable = false;
        }
    }
}
