using System.Reflection;
using CpuTool.Overclock.FanControl;
using Xunit;

namespace CpuTool.Tests;

// The tests save to the user's real state file, as no setting moves it on Windows; its bytes are
// put back afterwards, or the file removed when there was none. Both tests are in one class, so
// they never run at the same time.
public sealed class FanControlStateTests : IDisposable
{
    private readonly string _file = (string)typeof(FanControlState)
        .GetProperty("FilePath", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
    private readonly byte[]? _previous;

    public FanControlStateTests()
    {
        _previous = File.Exists(_file) ? File.ReadAllBytes(_file) : null;
    }

    public void Dispose()
    {
        if (_previous != null)
            File.WriteAllBytes(_file, _previous);
        else
            File.Delete(_file);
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
        File.WriteAllText(_file, "{ not json");

        var loaded = FanControlState.Load();

        Assert.Equal("Auto", loaded.Mode);
        Assert.Equal(100, loaded.ManualSpeedPercent);
        Assert.Null(loaded.CurveSpeeds);
    }
}
