/*
 * Covers the whole JSON to CSV path through TestFiles.ToCSV. That covers flattening nested records
 * into columns and rows, repairing loose JSON first, and the errors for text that cannot be
 * repaired. It also covers the settings that shape the output: filters, rename rules, column
 * priority, formula cells, extra columns, date conversion and concatenated columns. ToCSV reads
 * the file back as text, which drops a UTF-8 byte order mark. The one test that checks the mark
 * reads raw bytes.
 */
using Xunit;

public class JsonToCsvTests
{
    /// <summary>
    /// The records mix primitive arrays, an object, a boolean, a null, number text that must keep
    /// its form, and an array of objects.
    /// </summary>
    private const string Records = "[{\"name\":\"Ann\",\"tags\":[\"a\",\"b\"],\"addr\":{\"city\":\"Oslo\"},\"ok\":true,\"none\":null,\"score\":1.50,\"kids\":[{\"n\":\"x\"},{\"n\":\"y\"}]}," +
        "{\"name\":\"Bob\",\"tags\":[\"c\"],\"addr\":{\"city\":\"Rome\"},\"ok\":false,\"none\":null,\"score\":12345678901234567890123,\"kids\":[{\"n\":\"z\"}]}]";

    [Fact]
    public void NestedRecordsBecomeColumnsAndRows()
    {
        Assert.Equal(
            "\"name\",\"tags__001\",\"tags__002\",\"addr__city\",\"ok\",\"none\",\"score\",\"kids__n\"\r\n" +
            "\"Ann\",\"a\",\"b\",\"Oslo\",\"True\",\"null\",\"1.50\",\"x\"\r\n" +
            "\"Ann\",\"a\",\"b\",\"Oslo\",\"True\",\"null\",\"1.50\",\"y\"\r\n" +
            "\"Bob\",\"c\",\"\",\"Rome\",\"False\",\"null\",\"12345678901234567890123\",\"z\"\r\n",
            TestFiles.ToCSV(new SettingValues(), Records));
    }

    [Theory]
    [InlineData("// the records\n{\"a\":1,\"b\":2}\n", "\"a\",\"b\"\r\n\"1\",\"2\"\r\n")]
    [InlineData("{\"a\":1}{\"a\":2}", "\"a\"\r\n\"1\"\r\n\"2\"\r\n")]
    [InlineData("var data = {\"a\":1,\"b\":2};", "\"a\",\"b\"\r\n\"1\",\"2\"\r\n")]
    [InlineData("{\"a\":1, /* note */\n\"b\":2}", "\"a\",\"b\"\r\n\"1\",\"2\"\r\n")]
    public void LooseJSONIsRepairedBeforeConversion(string json, string csv)
    {
        Assert.Equal(csv, TestFiles.ToCSV(new SettingValues(), json));
    }

    [Theory]
    [InlineData("no brackets here", "No JSON data found")]
    [InlineData("{}", "No data found")]
    [InlineData("{\"a\":: 1}", null)]
    public void TextThatCannotBeRepairedThrowsConversionException(string json, string error)
    {
        var e = Assert.Throws<JsonNode.ConversionException>(() => new JsonNode(new SettingValues(), json, false));
        Assert.False(string.IsNullOrEmpty(e.ConversionErrorDetail.Error));
        if (error != null)
            Assert.Equal(error, e.ConversionErrorDetail.Error);
    }

    [Fact]
    public void OutputFormatSettingsShapeTheFile()
    {
        var settings = new SettingValues { Delimeter = ";", PlaceQuotesAroundEachField = false, WriteUTF8ByteOrderMarkAtTopOfFile = false, IncludeCarriageReturn = false, LowerCaseBooleans = true };
        var matrix = TestFiles.ToMatrix(settings, "[{\"a\":\"x\\\"y\",\"b\":true}]");
        matrix.WriteToCSV(matrix.CSVFileName, false);
        // Without quoting, the embedded double quote is written as it is. There is no byte order
        // mark, the lines end in a bare newline, and the boolean is lower case.
        Assert.Equal("a;b\nx\"y;true\n", System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(matrix.CSVFileName)));

        matrix = TestFiles.ToMatrix(new SettingValues(), "[{\"a\":\"x\\\"y\",\"b\":true}]");
        matrix.WriteToCSV(matrix.CSVFileName, false);
        // The defaults are a byte order mark, quoted fields with an inner quote doubled, CRLF line
        // ends and True with a capital.
        Assert.Equal("\uFEFF\"a\",\"b\"\r\n\"x\"\"y\",\"True\"\r\n", System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(matrix.CSVFileName)));
    }

    [Fact]
    public void HeadingAndValueFiltersRenameRulesAndPriorityApply()
    {
        var settings = new SettingValues
        {
            ColumnRenameRules = { new SettingValues.ColumnRenameRule("user_", "u.") },
            ColumnOrderPriority = { "name", "id" },
        };
        // Here false drops the note column.
        settings.Filters.ColumnHeadings.Add(new SettingValues.ColumnHeadingFilter("note", false));
        // Here false drops every row whose name is Bob.
        settings.Filters.ColumnValues.Add(new SettingValues.ColumnValueFilter("name", "Bob", false));
        var json = "[{\"id\":1,\"note\":\"n\",\"name\":\"Ann\",\"user_id\":7},{\"id\":2,\"note\":\"m\",\"name\":\"Bob\",\"user_id\":8}]";
        // The note column is gone and Bob's row is gone. The user_ prefix is renamed to u. and the
        // priority list puts name, then id, first.
        Assert.Equal("\"name\",\"id\",\"u.id\"\r\n\"Ann\",\"1\",\"7\"\r\n", TestFiles.ToCSV(settings, json));
    }

    [Fact]
    public void FormulaCellsAndExtraColumnsAddColumns()
    {
        var settings = new SettingValues
        {
            FormulaCells =
            {
                new SettingValues.FormulaCell { Heading = "copy", HeadingType = SettingValues.FormulaType.Literal, Value = "name", ValueType = SettingValues.FormulaType.ColumnNameOfRowValue },
                new SettingValues.FormulaCell { Heading = "name", HeadingType = SettingValues.FormulaType.ColumnNameOfRowValue, Value = "fixed", ValueType = SettingValues.FormulaType.Literal },
            },
        };
        // Each extra pair becomes a column named zalnonex_reference_ plus its key, with the same
        // value in every row.
        var csv = TestFiles.ToCSV(settings, "[{\"name\":\"Ann\"},{\"name\":\"Bob\"}]", new List<KeyValuePair<string, string>> { new("src", "file.json") });
        Assert.Equal(
            "\"name\",\"zalnonex_reference_src\",\"copy\",\"Bob\",\"Ann\"\r\n" +
            "\"Ann\",\"file.json\",\"Ann\",\"\",\"fixed\"\r\n" +
            "\"Bob\",\"file.json\",\"Bob\",\"fixed\",\"\"\r\n", csv);
    }

    [Fact]
    public void DateSettingsConvertDateColumns()
    {
        var json = "[{\"when\":1700000000,\"id\":5},{\"when\":1700003600,\"id\":6}]";
        // Epoch seconds become date and time text; the 3600-second gap shows as one hour later.
        Assert.Equal("\"when\",\"id\"\r\n\"20231114 22:13:20\",\"5\"\r\n\"20231114 23:13:20\",\"6\"\r\n", TestFiles.ToCSV(new SettingValues { ConvertEpochDates = true }, json));

        json = "[{\"at\":\"2023-11-14T22:13:20Z\",\"id\":5}]";
        // The custom format is split at "|||" into two columns, the second named at__2.
        Assert.Equal("\"at\",\"at__2\",\"id\"\r\n\"2023-11-14\",\"22:13\",\"5\"\r\n", TestFiles.ToCSV(new SettingValues { DateToCustomFormat = "yyyy-MM-dd|||HH:mm" }, json));
        // The epoch setting also reformats an ISO date string into the same layout.
        Assert.Equal("\"at\",\"id\"\r\n\"20231114 22:13:20\",\"5\"\r\n", TestFiles.ToCSV(new SettingValues { ConvertEpochDates = true }, json));
    }

    [Theory]
    [InlineData(SettingValues.ConcatenatedColumnNestingTypeEnum.SeparateColumns, "\"name\",\"kids\"\r\n\"Ann\",\"x | y\"\r\n")]
    [InlineData(SettingValues.ConcatenatedColumnNestingTypeEnum.SingleColumn, "\"name\",\"kids\"\r\n\"Ann\",\"n: x | n: y\"\r\n")]
    public void ConcatenatedColumnsJoinNestedValues(SettingValues.ConcatenatedColumnNestingTypeEnum nesting, string csv)
    {
        var settings = new SettingValues { ConcatenatedColumns = { "kids" }, ConcatenatedNestingType = nesting };
        Assert.Equal(csv, TestFiles.ToCSV(settings, "[{\"name\":\"Ann\",\"kids\":[{\"n\":\"x\"},{\"n\":\"y\"}]}]"));
    }
}
