/*
 * Exercises matrix steps after conversion: joining or subtracting columns into a new one,
 * reversing the data rows, and finding values and nodes by heading suffix and by row. It also
 * checks that the CSV file name comes from the output folder, the matrix ID and the current
 * extension setting. Rows are compared through TestFiles.Rows, which writes the heading row first.
 */
using Xunit;

public class MatrixStepTests
{
    [Fact]
    public void ConcatenateColumnsJoinsOrSubtracts()
    {
        var matrix = TestFiles.ToMatrix(new SettingValues(), "[{\"a\":1,\"b\":\"x\",\"c\":4},{\"a\":2,\"b\":\"y\",\"c\":7.5}]");

        // With join set to true, the named columns and the quoted constant are joined as text: 1,
        // '-' and x give 1-x. The columns a and b are replaced by ab.
        matrix.ConcatenateColumns(new List<string> { "a", "'-'", "b" }, "ab", true);
        Assert.Equal("ab,c/1-x,4/2-y,7.5", TestFiles.Rows(matrix));

        // With join set to false the second item is subtracted from the first: 4 - 3 = 1 and 7.5 -
        // 3 = 4.5.
        matrix.ConcatenateColumns(new List<string> { "c", "3" }, "d", false);
        Assert.Equal("ab,d/1-x,1/2-y,4.5", TestFiles.Rows(matrix));
        // With subtraction, a list of one name is rejected with this message.
        Assert.Equal("only simple subtraction currently support", Assert.Throws<Exception>(() => matrix.ConcatenateColumns(new List<string> { "ab" }, "e", false)).Message);

        // A constant named first, and a later column named first: the new column stands where
        // the first named column stood among the columns that stay.
        matrix = TestFiles.ToMatrix(new SettingValues(), "[{\"a\":1,\"b\":\"x\",\"c\":4}]");
        matrix.ConcatenateColumns(new List<string> { "'#'", "b" }, "hb", true);
        Assert.Equal("a,hb,c/1,#x,4", TestFiles.Rows(matrix));
        matrix.ConcatenateColumns(new List<string> { "c", "a" }, "ca", false);
        Assert.Equal("hb,ca/#x,3", TestFiles.Rows(matrix));
    }

    [Fact]
    public void ReverseRowsKeepsTheHeadingRowOnTop()
    {
        var matrix = TestFiles.ToMatrix(new SettingValues(), "[{\"a\":1,\"b\":2},{\"a\":3,\"b\":4},{\"a\":5,\"b\":6}]");

        matrix.ReverseRows();

        // The data rows come in reverse order under the heading row, which is not moved.
        Assert.Equal("a,b/5,6/3,4/1,2", TestFiles.Rows(matrix));
    }

    [Fact]
    public void RowValuesAndNodesAreFoundByTitleAndLine()
    {
        var matrix = TestFiles.ToMatrix(new SettingValues(), "[{\"addr\":{\"city\":\"Oslo\"},\"city\":\"Bergen\",\"n\":1},{\"addr\":{\"city\":\"Rome\"},\"city\":\"Pisa\",\"n\":2}]");

        // The match ignores case, and both addr__city and city end with it. Values are given row
        // by row, in column order.
        Assert.Equal(new[] { "Oslo", "Bergen", "Rome", "Pisa" }, matrix.AllValuesWithTitleEndingWith("CITY"));
        Assert.Equal(new object[] { "Rome", "Pisa", 2 }, matrix.AllNodesInLine(1).Select(n => n.PrimitiveValue));
    }

    [Fact]
    public void CSVFileNameIsInTheOutputFolderWithTheDelimitersExtension()
    {
        var folder = TestFiles.NewFolder();
        var settings = new SettingValues { Delimeter = "\t" };
        var matrix = new Matrix(settings, new JsonNode(settings, "[{\"a\":1,\"b\":2}]", false), " | ", true, folder, true, true);

        // A tab delimiter gives .tsv.
        Assert.Equal(folder + matrix.ID + ".tsv", matrix.CSVFileName);
        settings.Extension = ".txt";
        // A later change to Extension shows at once, so the name is built on each read.
        Assert.Equal(folder + matrix.ID + ".txt", matrix.CSVFileName);
    }
}
