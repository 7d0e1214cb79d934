using Syvetra.Tools;

namespace Tests.Tools;

public class TestParameters : TTPar
{
    /// <summary>
    /// The default is 5, the lower limit 0 and the upper limit 10, as the clamping assertions below
    /// rely on.
    /// </summary>
    public NumericPar<int> Volume { get; set; } = new NumericPar<int>(5, 0, 10);
    public StringPar Name { get; set; } = new StringPar("box");

    public TestParameters() { }

    /// <summary>
    /// Loads the values from the file at path.
    /// </summary>
    public TestParameters(string path) : base(path) { }
}

public class TTParTests
{
    [Fact]
    public void SavedParametersLoadBackAndNumericValuesAreClamped()
    {
        // The file name is unique in the temp folder. The finally block deletes the file even when
        // an assertion fails.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
        try
        {
            var saved = new TestParameters();
            saved.Volume.Value = 7;
            saved.Name.SetValue("truck 2");
            saved.SaveToFile(path);

            var loaded = new TestParameters(path);
            Assert.Equal(7, loaded.Volume.Value);
            Assert.Equal("truck 2", loaded.Name.GetValue());

            // a file edited by hand beyond the limits is clamped on load
            File.WriteAllText(path, File.ReadAllText(path).Replace("<Value>7</Value>", "<Value>99</Value>"));
            loaded.LoadFromFile(path);
            Assert.Equal(10, loaded.Volume.Value);
            // Setting Value also clamps, not only loading from a file.
            loaded.Volume.Value = -3;
            Assert.Equal(0, loaded.Volume.Value);
            loaded.SetToDefault();
            Assert.Equal(5, loaded.Volume.Value);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
