/*
 * xUnit tests of JsonNode's CSV-to-JSON conversion: single files, heading paths rebuilt as
 * nesting, delimiter and encoding detection, zips of CSV files, xlsx workbooks and the messages
 * for inputs that are not CSV. Each test writes its inputs into fresh folders from TestFiles and
 * reads the results back, comparing JSON after compacting it so that layout does not matter.
 */
using System.IO.Compression;
using System.Text.Json;
using ClosedXML.Excel;
using Xunit;

public class CsvToJsonTests
{
    private static string Compact(string json)
    {
        return JsonSerializer.Serialize(JsonDocument.Parse(json));
    }

    /// <summary>
    /// A new folder and default settings whose output path is that folder, so each test writes its
    /// results apart from the others.
    /// </summary>
    private static (string Folder, SettingValues Settings) Output()
    {
        var folder = TestFiles.NewFolder();
        var settings = new SettingValues();
        settings.SetOutputPath(folder);
        return (folder, settings);
    }

    [Fact]
    public void CSVFileBecomesJSONFile()
    {
        var (folder, settings) = Output();
        var csv = TestFiles.Write(TestFiles.NewFolder(), "people.csv", "name,age,ok\nAnn,30,true\nBob,007,false\n");

        var response = JsonNode.CSVToJSONUnzipped(csv, folder, settings);

        Assert.Null(response.Error);
        // Values are typed: 30 becomes a number and true a boolean, but 007 stays the string
        // "007", as its leading zeros would be lost as a number.
        Assert.Equal("[{\"name\":\"Ann\",\"age\":30,\"ok\":true},{\"name\":\"Bob\",\"age\":\"007\",\"ok\":false}]", Compact(File.ReadAllText(folder + "people.json")));
    }

    [Fact]
    public void HeadingPathsAreRebuiltAsNesting()
    {
        var lines = JsonNode.CSVStringToLines("id,addr__city,x__001,x__002,,id\n1,Oslo,a,b,c,9\n2,Rome,d,,e,8\n");

        // __ separates path segments and numbered segments 001, 002 become array items; an empty
        // heading becomes #untitled and a repeated id becomes id--2. Bob's empty x__002 cell is
        // left out, so his x is ["d"].
        Assert.Equal(
            "[{\"id\":1,\"addr\":{\"city\":\"Oslo\"},\"x\":[\"a\",\"b\"],\"#untitled\":\"c\",\"id--2\":9},{\"id\":2,\"addr\":{\"city\":\"Rome\"},\"x\":[\"d\"],\"#untitled\":\"e\",\"id--2\":8}]",
            Compact(JsonNode.CSVToJSON(lines, new SettingValues())));
        // An input with no lines gives {} exactly, so no compacting is needed.
        Assert.Equal("{}", JsonNode.CSVToJSON(JsonNode.CSVStringToLines(""), new SettingValues()));
        lines = JsonNode.CSVStringToLines("p__ab__x__001,p__ab__x__002,p__abc__x__001,p__abc__x__002\n1,2,3,4\n5,6,7,8\n");
        // p__ab and p__abc share a prefix but stay separate keys, each holding one array item per
        // data row.
        Assert.Equal("{\"p\":{\"ab\":[{\"x\":[1,2]},{\"x\":[5,6]}],\"abc\":[{\"x\":[3,4]},{\"x\":[7,8]}]}}", Compact(JsonNode.CSVToJSON(lines, new SettingValues())));
    }

    [Fact]
    public void KeysOnRowsBecomeObjectKeys()
    {
        // A | segment marks the column whose values become object keys: id1 and id2 key the users'
        // objects.
        var lines = JsonNode.CSVStringToLines("users__|,users__|__name,users__|__age\nid1,Ann,3\nid2,Bob,4\n");

        Assert.Equal("{\"users\":{\"id1\":{\"name\":\"Ann\",\"age\":3},\"id2\":{\"name\":\"Bob\",\"age\":4}}}", Compact(JsonNode.CSVToJSON(lines, new SettingValues())));
    }

    [Fact]
    public void QuotedFieldsKeepTheirDelimitersAndLineBreaks()
    {
        var lines = JsonNode.CSVStringToLines("a,b\n\"x,y\",\"line1\nline2\"\n");

        // Inside quotes a comma stays in the value and a line break does not end the row.
        Assert.Equal(new[] { "x,y", "line1\nline2" }, lines[1]);
    }

    [Fact]
    public void DelimiterIsGuessedFromTheHeader()
    {
        var (folder, settings) = Output();
        var path = TestFiles.Write(folder, "semi.txt", "a;b\n1;\"2;3\"\n");

        // The semicolon in the header is taken as the delimiter; the quoted 2;3 stays one value,
        // and a single data row gives an object rather than an array.
        Assert.Equal("{\"a\":1,\"b\":\"2;3\"}", Compact(JsonNode.CSVToJSON(path, settings).Json));
        Assert.Equal('\t', JsonNode.GuessDelimeter("a\tb\t\"c;d;e\""));
        // With one comma, one semicolon and one pipe, a semicolon is expected.
        Assert.Equal(';', JsonNode.GuessDelimeter("a,b;c|d"));
    }

    [Fact]
    public void FileThatIsNotUTF8IsStillRead()
    {
        var (folder, settings) = Output();
        var path = Path.Combine(folder, "latin1.csv");
        File.WriteAllBytes(path, System.Text.Encoding.Latin1.GetBytes("name,city\ncaf\u00e9,Oslo\n"));

        var response = JsonNode.CSVToJSON(path, settings);

        Assert.Null(response.Error);
        // Only the ASCII value is checked, so the test asserts that the Latin-1 file is read
        // without error, not how é is decoded.
        Assert.Equal("Oslo", JsonDocument.Parse(response.Json).RootElement.GetProperty("city").GetString());
    }

    [Fact]
    public void ZipOfCSVFilesBecomesZipOfJSONFiles()
    {
        var (folder, settings) = Output();
        var source = TestFiles.NewFolder();
        var zip = source + "both.zip";
        JsonNode.ZipFiles(zip, new List<string> { TestFiles.Write(source, "a.csv", "k,v\n1,2\n"), TestFiles.Write(source, "b.csv", "k,v\n3,4\n") });

        var response = JsonNode.CSVToJSONUnzipped(zip, folder, settings);

        Assert.Null(response.Error);
        Assert.True(response.zipped);
        using (var archive = ZipFile.OpenRead(folder + "both.zip"))
        {
            // Each CSV entry comes back as a JSON entry with the same base name, in the zip's
            // order.
            Assert.Equal(new[] { "a.json", "b.json" }, archive.Entries.Select(e => e.FullName));
            using (var reader = new StreamReader(archive.GetEntry("b.json").Open()))
                Assert.Equal("{\"k\":3,\"v\":4}", Compact(reader.ReadToEnd()));
        }
        // A zip with one CSV is converted twice into the same folder, and the second run must also
        // succeed.
        JsonNode.ZipFiles(source + "one.zip", new List<string> { source + "a.csv" });
        JsonNode.CSVToJSONUnzipped(source + "one.zip", folder, settings);
        Assert.Null(JsonNode.CSVToJSONUnzipped(source + "one.zip", folder, settings).Error); // a second run replaces one.json
        JsonNode.ZipFiles(source + "nested.zip", new List<string> { zip });
        // A zip that holds another zip is refused with this message.
        Assert.Equal("Extracting zip file within other zip files not yet supported.  Contact us if you would like this feature.", JsonNode.CSVToJSONUnzipped(source + "nested.zip", folder, settings).Error);
    }

    [Fact]
    public void WorkbookWithOneSheetConvertsAndWithTwoIsRefused()
    {
        var (folder, settings) = Output();
        var source = TestFiles.NewFolder();
        using (var workbook = new XLWorkbook())
        {
            var sheet = workbook.AddWorksheet("People");
            sheet.Cell(1, 1).Value = "name";
            sheet.Cell(1, 2).Value = "note";
            sheet.Cell(2, 1).Value = "Ann";
            sheet.Cell(2, 2).Value = "a, \"b\"";
            workbook.SaveAs(source + "one.xlsx");
            // The second sheet is added after the first save, so one.xlsx has one sheet and
            // two.xlsx has two.
            workbook.AddWorksheet("More").Cell(1, 1).Value = "x";
            workbook.SaveAs(source + "two.xlsx");
        }

        Assert.Null(JsonNode.CSVToJSONUnzipped(source + "one.xlsx", folder, settings).Error);
        // The cell's comma and quotes survive the trip from xlsx through CSV to JSON.
        Assert.Equal("{\"name\":\"Ann\",\"note\":\"a, \\u0022b\\u0022\"}", Compact(File.ReadAllText(folder + "one.json")));
        Assert.Equal("Excel files must contain one single sheet.  Contact info@converter.example if you wish for this to be enhanced", JsonNode.CSVToJSONUnzipped(source + "two.xlsx", folder, settings).Error);
    }

    /// <summary>
    /// The cases are JSON text, a PDF header, a file whose lines hold one field each, a header with
    /// no rows, and an empty file.
    /// </summary>
    [Theory]
    [InlineData("[{\"a\":1}]", "Oops - this looks like JSON - do you wish to use our <a href=\"/\">JSON to CSV converter</a>?")]
    [InlineData("%PDF-1.4\nbinary", "Oops - this is actually a PDF file, not a CSV file - <a href=\"/contact\">contact us</a> if you would like the data to be automatically extracted from this file.")]
    [InlineData("one\nvalue\n", "Not a valid CSV file (or encoding not recognised)")]
    [InlineData("a,b\n", "Not a valid CSV file.  Cannot recognise any rows.")]
    [InlineData("", "Not a valid CSV file.  Could not find a header row.")]
    public void FilesThatAreNotCSVAreRefused(string text, string error)
    {
        var (folder, settings) = Output();

        Assert.Equal(error, JsonNode.CSVToJSON(TestFiles.Write(folder, "in.csv", text), settings).Error);
    }
}
