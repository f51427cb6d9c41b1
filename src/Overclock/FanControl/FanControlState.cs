using System.IO;
using System.Text.Json;

namespace CpuTool.Overclock.FanControl
{
    /// <summary>
    /// The GPU fan panel's mode, manual speed and curve, kept between runs.
    /// </summary>
    public sealed class FanControlState
    {
        public string Mode { get; set; } = "Auto";

        public int ManualSpeedPercent { get; set; } = 100;

        public int[]? CurveSpeeds { get; set; }

        // Beside the board-fan state file (MainWindow.BoardFanStateFilePath), and built on each
        // use as that one is.
        private static string FilePath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "HDT Lite",
                "fan_control_state.json");

        /// <summary>
        /// Never throws, as it runs in a field initializer of the main window: a missing,
        /// unreadable or corrupt file gives the defaults.
        /// </summary>
        public static FanControlState Load()
        {
            try
            {
                if (!File.Exists(FilePath))
                    return new FanControlState();

                return JsonSerializer.Deserialize<FanControlState>(File.ReadAllText(FilePath))
                    ?? new FanControlState();
            }
            catch
            {
                return new FanControlState();
            }
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // The callers save from UI events and do not catch; a failed write only loses the
                // setting for the next start.
            }
        }
    }
}
