/*
 * Checks the HTML export of a converted matrix: headings become th cells, and values are
 * HTML-encoded and cut to a set length. A delimited file can go straight to HTML, with quoted
 * fields kept whole. In edit mode each cell is a text input whose name carries the heading and the
 * row index, and EditAll writes the posted values back into the JSON tree the matrix was built
 * from.
 */
using System.Text.RegularExpressions;
using Xunit;

public class HtmlTests
{
    [Fact]
    public void WriteToHTMLWritesHeadingsAndEncodedCutCells()
    {
        // The 60-character note is longer than the cell limit, so it shows as its first 50
        // characters followed by "...".
        var matrix = TestFiles.ToMatrix(new SettingValues(), "[{\"name\":\"<b>Ann</b>\",\"note\":\"" + new string('x', 60) + "\"}]");
        var path = Path.Combine(TestFiles.NewFolder(), "table.html");

        Assert.True(matrix.WriteToHTML(path));

        var html = File.ReadAllText(path);
        Assert.Contains("<tr><th>name</th><th>note</th></tr>", html);
        // The markup in the value is written as text, with angle brackets encoded, and not as
        // HTML.
        Assert.Contains("<td><div>&lt;b&gt;Ann&lt;/b&gt;</div></td>", html);
        Assert.Contains("<td><div>" + new string('x', 50) + "...</div></td>", html);
    }

    [Fact]
    public void CSVToHTMLReadsTheFileAsHeadingsAndRows()
    {
        var folder = TestFiles.NewFolder();
        var csv = TestFiles.Write(folder, "t.csv", "a,b\n\"1,5\",2\n");

        // The quoted "1,5" stays one cell because the comma is inside quotes.
        Matrix.CSVToHTML(csv, ",", folder + "t.html");

        Assert.Contains("<tr><th>a</th><th>b</th></tr><tr><td><div>1,5</div></td><td><div>2</div></td></tr>", File.ReadAllText(folder + "t.html"));
    }

    [Fact]
    public void EditModeInputsAreReadBackByEditAll()
    {
        var settings = new SettingValues { CacheValues = true };
        var node = new JsonNode(settings, "[{\"name\":\"Ann\",\"age\":3},{\"name\":\"Bob\",\"age\":4}]", false);
        var matrix = new Matrix(settings, node, settings.ConcatenatedColumnsDelimiter, true, TestFiles.NewFolder(), true, true);
        var path = Path.Combine(TestFiles.NewFolder(), "edit.html");

        matrix.WriteToHTML(path, editMode: true);

        var names = Regex.Matches(File.ReadAllText(path), "<input name=\"([^\"]+)\" type=\"Text\" value=\"([^\"]*)\"").Select(m => m.Groups[1].Value).ToList();
        // Names are heading, then @@@, then the zero-based data row, in row order then column
        // order.
        Assert.Equal(new[] { "name@@@0", "age@@@0", "name@@@1", "age@@@1" }, names);
        // Maps age@@@0 to "3", age@@@1 to "5" and both names to "Cy". The result below shows the
        // ages kept as JSON numbers, not strings.
        matrix.EditAll(names.ToDictionary(n => n, n => n.StartsWith("age") ? n == "age@@@1" ? "5" : "3" : "Cy"));
        Assert.Equal("[{\"name\":\"Cy\",\"age\":3},{\"name\":\"Cy\",\"age\":5}]", System.Text.Json.JsonSerializer.Serialize(System.Text.Json.JsonDocument.Parse(node.GetJSON())));
    }
}
