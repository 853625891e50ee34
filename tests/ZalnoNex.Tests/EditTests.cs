/*
 * Checks editing through Matrix and JsonNode: cells changed by EditAll come back through GetJSON
 * while other values keep their JSON type and text, whatever the current culture. It also checks
 * that Find refuses a column whose nested data is concatenated and that Edit refuses a node that
 * is not a primitive.
 */
using System.Globalization;
using System.Text.Json;
using Xunit;

public class EditTests
{
    [Fact]
    public void EditedValuesComeBackThroughGetJSON()
    {
        var settings = new SettingValues { CacheValues = true };
        var node = new JsonNode(settings, "{\"name\":\"Ann\",\"ok\":true,\"off\":false,\"none\":null,\"zip\":\"0150\",\"score\":1.50,\"tags\":[\"a\",\"b\"]}", false);
        var matrix = new Matrix(settings, node, settings.ConcatenatedColumnsDelimiter, true, TestFiles.NewFolder(), true, true);

        // Keys are heading@@@index: name@@@0 sets the name to Bob and tags@@@1 replaces the second
        // tag, b, with c.
        matrix.EditAll(new Dictionary<string, string> { ["name@@@0"] = "Bob", ["tags@@@1"] = "c" });

        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // numbers are still written with a point
        var json = JsonDocument.Parse(node.GetJSON()).RootElement;
        // The culture is restored before the asserts, so a failure cannot leave it set to de-DE.
        CultureInfo.CurrentCulture = culture;
        Assert.Equal("Bob", json.GetProperty("name").GetString());
        Assert.Equal(new[] { "a", "c" }, json.GetProperty("tags").EnumerateArray().Select(t => t.GetString()));
        Assert.True(json.GetProperty("ok").GetBoolean());
        Assert.False(json.GetProperty("off").GetBoolean());
        Assert.Equal(JsonValueKind.Null, json.GetProperty("none").ValueKind);
        Assert.Equal("0150", json.GetProperty("zip").GetString());
        // The raw text is compared, so 1.50 must not come back as 1.5, and the string "0150" must
        // stay a string.
        Assert.Equal("1.50", json.GetProperty("score").GetRawText());
    }

    [Fact]
    public void FindRefusesCellsOfSeveralNodesAndEditRefusesStructures()
    {
        var settings = new SettingValues { CacheValues = true, ConcatenatedColumns = { "kids" } };
        var node = new JsonNode(settings, "[{\"name\":\"Ann\",\"kids\":[{\"n\":\"x\"},{\"n\":\"y\"}]}]", false);
        var matrix = new Matrix(settings, node, settings.ConcatenatedColumnsDelimiter, true, TestFiles.NewFolder(), true, true);

        // kids is listed in ConcatenatedColumns, so its cell stands for several nodes and Find
        // throws.
        Assert.Equal("Cannot retrieve node when nested data is set to concatenate", Assert.Throws<Exception>(() => matrix.Find("kids", 0)).Message);
        // The node holds the whole array, not a primitive value, so Edit throws.
        Assert.Equal("Not primitive", Assert.Throws<Exception>(() => node.Edit("z")).Message);
    }
}
