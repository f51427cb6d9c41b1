using CpuTool.Overclock.FanControl;
using Xunit;

namespace CpuTool.Tests;

// The state file lives under LocalApplicationData, which .NET takes from XDG_DATA_HOME on Linux;
// the tests point it at a temporary folder. Both tests are in one class, so they never run at
// the same time and share the variable safely.
public sealed class FanControlStateTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public FanControlStateTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void SaveThenLoadKeepsTheValues()
    {
        new FanControlState { Mode = "Curve", ManualSpeedPercent = 42, CurveSpeeds = new[] { 10, 50, 90 } }.Save();

        var loaded = FanControlState.Load();

        Assert.Equal("Curve", loaded.Mode);
        Assert.Equal(42, loaded.ManualSpeedPercent);
        Assert.Equal(new[] { 10, 50, 90 }, loaded.CurveSpeeds);
    }

    [Fact]
    public void CorruptFileGivesTheDefaults()
    {
        new FanControlState { Mode = "Manual" }.Save();
        var file = Assert.Single(Directory.GetFiles(_folder, "*.json", SearchOption.AllDirectories));
        File.WriteAllText(file, "{ not json");

        var loaded = FanControlState.Load();

        Assert.Equal("Auto", loaded.Mode);
        Assert.Equal(100, loaded.ManualSpeedPercent);
        Assert.Null(loaded.CurveSpeeds);
    }
}
