/*
 * Helper routines for the main window that clear a sensor section and its cached row entries, pick
 * one CPU temperature for a graph, and walk a LibreHardwareMonitor hardware tree depth-first. The
 * recursive enumerators yield lazily, so each device and sensor is produced only as the caller
 * iterates.
 */
using LibreHardwareMonitor.Hardware;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CpuTool
{
    public partial class MainWindow
    {
        /// <summary>
        /// Keeps child 0 and removes every later child, then forgets the rows AddSensor keyed by
        /// the section's hash code, so the next AddSensor builds them again. A section with only
        /// one child loses no children.
        /// </summary>
        private void ClearSection(StackPanel section)
        {
            while (section.Children.Count > 1)
            {
                section.Children.RemoveAt(1);
            }

            // Keys are matched by the section's hash code followed by an underscore. ToList copies
            // the matches first, so Remove does not change the collection being enumerated.
            foreach (string key in sensorValues.Keys.Where(key => key.StartsWith(section.GetHashCode() + "_")).ToList())
            {
                sensorValues.Remove(key);
            }
        }

        /// <summary>
        /// Uses the package temperature when it is positive. Otherwise it uses the highest
        /// positive, non-NaN core temperature; for example, NaN package with cores {45, NaN, 52}
        /// gives 52. It returns 0 when neither gives a usable reading.
        /// </summary>
        private double GetBestCpuTemperatureForGraph()
        {
            if (packageTemp > 0 && !double.IsNaN(packageTemp))
                return packageTemp;

            if (coreTemps != null)
            {
                var bestCore = coreTemps
                    .Where(x => x > 0 && !double.IsNaN(x))
                    .DefaultIfEmpty(0f)
                    .Max();

                if (bestCore > 0)
                    return bestCore;
            }

            return 0;
        }
        /// <summary>
        /// Pre-order: a device comes before its sub-hardware, and each subtree finishes before the
        /// next sibling.
        /// </summary>
        private static IEnumerable<IHardware> EnumerateHardwareRecursive(IHardware hardware)
        {
            yield return hardware;

            foreach (IHardware subHardware in hardware.SubHardware)
            {
                foreach (IHardware nested in EnumerateHardwareRecursive(subHardware))
                    yield return nested;
            }
        }

        /// <summary>
        /// Sensors come out grouped by device, in the same order.
        /// </summary>
        private static IEnumerable<ISensor> EnumerateSensorsRecursive(IHardware hardware)
        {
            foreach (IHardware current in EnumerateHardwareRecursive(hardware))
            {
                foreach (ISensor sensor in current.Sensors)
                    yield return sensor;
            }
        }
    /// <summary>
    /// Does nothing until computer exists; otherwise it hands the whole tree to
    /// fullHardwareUpdateVisitor.
    /// </summary>
    private void RefreshAllHardware()
    {
        if (computer == null)
            return;

        computer.Accept(fullHardwareUpdateVisitor);
    }
    }
}
