using System.Text.Json;
using Xunit;

namespace CpuTool.Tests
{
    // The files the window reads beside the executable; they reach the test output the same way.
    public class ShippedFilesTests
    {
        [Fact]
        public void GpuDatabaseHasTheShapeTheSystemInformationReads()
        {
            // LoadGpuDatabase drops the whole database on a parse failure, so a bus width or a
            // unit count written as text would blank every GPU's details.
            using JsonDocument database = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "gpu.db.json")));

            Assert.NotEmpty(database.RootElement.EnumerateObject());
            foreach (JsonProperty gpu in database.RootElement.EnumerateObject())
            {
                Assert.Equal(JsonValueKind.String, gpu.Value.GetProperty("name").ValueKind);
                Assert.Equal(JsonValueKind.Number, gpu.Value.GetProperty("memory").GetProperty("bus_width").ValueKind);
                Assert.All(gpu.Value.GetProperty("compute_units").EnumerateObject(), unit => unit.Value.GetInt32());
            }
        }

        [Fact]
        public void DreamingOfZionSkinFindsItsImages()
        {
            // BitmapImage throws on a missing file, so a saved Dreaming of Zion skin would fail
            // every start.
            string folder = Path.Combine(AppContext.BaseDirectory, "Assets", "Themes", "MaxGreen");
            foreach (string name in new[] { "background_matrix_rain", "topbar", "panel_bg", "card_bg", "row_bg", "button", "button_hover", "button_pressed", "graph_bg" })
                Assert.True(File.Exists(Path.Combine(folder, name + ".png")), name);
        }
    }
}
