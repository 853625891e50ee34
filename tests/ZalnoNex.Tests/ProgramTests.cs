/*
 * Runs the console entry point with an input file and an output folder, and checks that it returns
 * 0 and writes the flattened CSV. Input with no data returns 1.
 */
using Xunit;

public class ProgramTests
{
    [Fact]
    public void StartConvertsAJSONFileToCSV()
    {
        var folder = TestFiles.NewFolder();
        var json = TestFiles.Write(folder, "in.json", "[{\"name\":\"Ann\",\"addr\":{\"city\":\"Oslo\"}}]");

        Assert.Equal(0, Program.Main(new[] { json, folder + "out" }));

        // The output folder did not exist before, so Main created it.
        Assert.Equal("\"name\",\"addr__city\"\r\n\"Ann\",\"Oslo\"\r\n", File.ReadAllText(Directory.GetFiles(folder + "out", "*.csv").Single()));
        Assert.Equal(1, Program.Main(new[] { TestFiles.Write(folder, "empty.json", "{}"), folder + "out" }));
    }
}
