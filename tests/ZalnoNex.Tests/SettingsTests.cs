/*
 * Tests settings persistence under a temporary working directory, because LoadSettings takes a
 * file name relative to it. It checks that saved settings round-trip with their lists stored
 * encrypted, and that files under other names are renamed with their fields moved to the current
 * ones. It also checks that missing or unreadable text gives defaults with WasLoaded false, along
 * with proxy rotation and output path handling. The constructor switches the directory and Dispose
 * puts it back.
 */
using System.Text.Json;
using Xunit;

public class SettingsTests : IDisposable
{
    private readonly string workingDirectory = Directory.GetCurrentDirectory();
    private readonly string folder = TestFiles.NewFolder();

    public SettingsTests()
    {
        Directory.SetCurrentDirectory(folder);
    }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(workingDirectory);
    }

    [Fact]
    public void SavedSettingsReadBackWithEncryptedListsAndPassword()
    {
        var settings = new SettingValues { Delimeter = ";", CredentialsPassword = "s3cret" };
        settings.SetProxyList("proxy-one:8080\nproxy-two:8080");
        settings.SetLastUserURLList("http://site.example/a");
        File.WriteAllText("settings.zalnonex", JsonSerializer.Serialize(settings));
        // With both files present the load still reads settings.zalnonex, as the delimiter read
        // back shows.
        File.WriteAllText("settings.jsoncsv", "{}");

        var loaded = SettingValues.LoadSettings("settings.zalnonex");

        Assert.Equal("proxy-one:8080\nproxy-two:8080", loaded.GetProxyListDecrypted());
        Assert.Equal("http://site.example/a", loaded.GetLastUserURLListDecrypted());
        Assert.Equal("s3cret", loaded.CredentialsPassword);
        Assert.Equal(";", loaded.Delimeter);
        var text = File.ReadAllText("settings.zalnonex");
        // The saved file does not hold the proxy or URL text in plain form.
        Assert.DoesNotContain("proxy-one", text);
        Assert.DoesNotContain("site.example", text);
    }

    [Fact]
    public void GetNextProxyCyclesAndSkipsLinesWithBrackets()
    {
        var settings = new SettingValues();
        settings.SetProxyList(string.Join(Environment.NewLine, "p1", "[user:pass]", "p2"));

        // Bracketed lines are skipped. The first call gives p2, then the rotation wraps to p1 and
        // back to p2.
        Assert.Equal(new[] { "p2", "p1", "p2" }, new[] { settings.GetNextProxy(), settings.GetNextProxy(), settings.GetNextProxy() });
        settings.SetProxyList("[only]");
        // With no usable line the result is null.
        Assert.Null(settings.GetNextProxy());
    }

    [Fact]
    public void OldFilesAreRenamedAndOldValuesUpgraded()
    {
        File.WriteAllText("settings.jsoncsv", "{\"ConcatenatedColumns\":[\"a\"],\"IncludeEmptyValuesInCSVResult\":true,\"MultipleFileMerge\":true,\"MultipleURLMerge\":false,\"SecondsBetweenURLRequests\":5,\"SecondsBetweenURLRequestsTo\":2}");
        File.WriteAllText("jsoncsv-filters.xml", "filters");

        // Asking for settings.zalnonex when only settings.jsoncsv exists moves both files to the
        // current names.
        var settings = SettingValues.LoadSettings("settings.zalnonex");

        Assert.True(File.Exists("settings.zalnonex") && File.Exists("filters.zalnonex"));
        Assert.False(File.Exists("settings.jsoncsv") || File.Exists("jsoncsv-filters.xml"));
        // The presence of a ConcatenatedColumns list sets SingleColumn nesting.
        Assert.Equal(SettingValues.ConcatenatedColumnNestingTypeEnum.SingleColumn, settings.ConcatenatedNestingType);
        Assert.True(settings.IncludeEmptyValuesInJSONResult);
        // The boolean merge flags become MultipleItems values: true gives a merged file and false
        // gives separate files. The boolean is then cleared.
        Assert.Equal(SettingValues.MultipleItems.MergedCSVFile, settings.MultipleFileMergeType);
        Assert.Equal(SettingValues.MultipleItems.SeparateCSVFiles, settings.MultipleURLMergeType);
        Assert.Null(settings.MultipleFileMerge);
        // The upper limit of 2 was below the lower one of 5, so it is raised to 5.
        Assert.Equal(5, settings.SecondsBetweenURLRequestsTo);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("{ not json")]
    public void MissingEmptyOrBrokenFileGivesDefaults(string text)
    {
        if (text != null)
            File.WriteAllText("settings.zalnonex", text);

        var settings = SettingValues.LoadSettings("settings.zalnonex");

        Assert.False(settings.WasLoaded);
        Assert.Equal(",", settings.Delimeter);
        Assert.Equal(".csv", settings.Extension);
    }

    [Fact]
    public void LoadSettingsFromJSONReadsTextOrGivesDefaults()
    {
        // The lower-case key is still read, and a tab delimiter sets the extension to .tsv.
        var settings = SettingValues.LoadSettingsFromJSON("{\"delimeter\":\"\\t\"}");
        Assert.True(settings.WasLoaded);
        Assert.Equal(".tsv", settings.Extension);

        settings = SettingValues.LoadSettingsFromJSON("{ not json");
        Assert.False(settings.WasLoaded);
        Assert.Equal(",", settings.Delimeter);
    }

    [Fact]
    public void OutputPathEndsWithASeparatorAndExists()
    {
        var settings = new SettingValues();
        settings.SetOutputPath(Path.Combine(folder, "out"));

        // The path is stored with a trailing separator, and the folder is created.
        Assert.Equal(Path.Combine(folder, "out") + Path.DirectorySeparatorChar, settings.GetOutputPath());
        Assert.True(Directory.Exists(Path.Combine(folder, "out")));
        settings.ResetOutputPath();
        // Reset points to a folder under the user's Documents, again with a trailing separator.
        Assert.EndsWith(Path.Combine("Documents", "ZalnoNex Hub") + Path.DirectorySeparatorChar, settings.outputPath);
    }
}
