/*
 * Tests the JsonNode helpers that stand apart from building the tree: validity and bracket checks,
 * gzip and zip detection and extraction, unicode unescaping and a timeout wrapper. It also covers
 * how a node joins its primitive values into one string and sums their sizes. The last test checks
 * that a settings deep clone gets its own lists, filters and proxy list.
 */
using System.IO.Compression;
using System.Text;
using Xunit;

public class JsonNodeHelperTests
{
    [Fact]
    public void IsValidJSONNeedsAStructureWithData()
    {
        var node = new JsonNode(new SettingValues(), "{\"a\":1,\"b\":2}", false);

        // Only the array with a populated object passes; an empty object, a bare number and
        // truncated text all fail.
        Assert.True(node.IsValidJSON("[{\"x\":1}]", false, true));
        Assert.False(node.IsValidJSON("{}", false, true));
        Assert.False(node.IsValidJSON("42", false, true));
        Assert.False(node.IsValidJSON("{\"x\":", false, true));
    }

    [Theory]
    [InlineData("{\"a\":[1,(2)]}", true)]
    [InlineData("{\"a\":\"}\"}", true)]
    [InlineData("{\"a\":[1}", false)]
    [InlineData("]{[", false)]
    public void CheckForBalancedBracketingCountsOutsideQuotes(string text, bool balanced)
    {
        Assert.Equal(balanced, JsonNode.CheckForBalancedBracketing(text));
    }

    [Fact]
    public void GzipFileIsRecognisedAndUnzipped()
    {
        var folder = TestFiles.NewFolder();
        // The using block closes the gzip stream before the file is read, so the compressed data
        // is complete on disk.
        using (var gzip = new GZipStream(File.Create(folder + "a.gz"), CompressionMode.Compress))
            gzip.Write(Encoding.UTF8.GetBytes("{\"a\":1}"));

        Assert.True(JsonNode.IsGZipHeader(folder + "a.gz"));
        Assert.False(JsonNode.IsGZipHeader(TestFiles.Write(folder, "plain.json", "{\"a\":1}")));
        // With no output path the unzipped text is returned.
        Assert.Equal("{\"a\":1}", JsonNode.GzipUnzip(folder + "a.gz"));
        // With an output path the text goes to that file and null is returned.
        Assert.Null(JsonNode.GzipUnzip(folder + "a.gz", folder + "out.json"));
        Assert.Equal("{\"a\":1}", File.ReadAllText(folder + "out.json"));
    }

    [Fact]
    public void ZippedFilesAreReadBackEntryByEntry()
    {
        var folder = TestFiles.NewFolder();
        var files = new List<string> { TestFiles.Write(folder, "a.csv", "1"), TestFiles.Write(folder, "b.csv", "22") };
        // The second list gives the entry names inside the archive, matched to the files by
        // position.
        JsonNode.ZipFiles(folder + "z.zip", files, new List<string> { "first.csv", "second.csv" });

        Assert.True(JsonNode.IsPKZipHeader(folder + "z.zip"));
        var entries = JsonNode.UnzipFile(TestFiles.NewFolder(), folder + "z.zip");
        // Each entry gives the name it had in the archive and the path it was extracted to, in
        // archive order.
        Assert.Equal(new[] { "first.csv", "second.csv" }, entries.Select(e => e.originalFilename));
        Assert.Equal(new[] { "1", "22" }, entries.Select(e => File.ReadAllText(e.extractedPath)));
    }

    [Fact]
    public void UnescapeUnicodeCharactersDecodesEscapedCharacters()
    {
        // The surrogate pair becomes one character. The escape after a doubled backslash is left
        // as it was, because that backslash is escaped text and not an escape.
        Assert.Equal("Aé中😀 and \\\\u0041", JsonNode.UnescapeUnicodeCharacters("\\u0041\\u00e9\\u4e2d\\ud83d\\ude00 and \\\\u0041"));
    }

    [Fact]
    public void WithTimeoutGivesTheResultOrThrowsTimeoutException()
    {
        Assert.Equal(3, JsonNode.WithTimeout(() => 3, 1000));
        // The work runs for 2000 ms against a 100 ms limit, so the call fails with a timeout.
        Assert.Throws<TimeoutException>(() => JsonNode.WithTimeout(() => { Thread.Sleep(2000); return 0; }, 100));
        // An exception thrown by the work comes out with its own type and message, not wrapped.
        Assert.Equal("inner", Assert.Throws<InvalidOperationException>(() => JsonNode.WithTimeout<int>(() => throw new InvalidOperationException("inner"), 1000)).Message);
    }

    [Fact]
    public void ConcatenatedValueAndSizeOfPrimitives()
    {
        var node = new JsonNode(new SettingValues(), "{\"a\":{\"b\":12,\"c\":[true,\"x\"]},\"d\":\"y\"}", false);

        // Nested objects and arrays are put in parentheses, and items are joined by " | ".
        // Booleans appear as True.
        Assert.Equal("a: (b: 12 | c: (True | x)) | d: y", node.GetConcatenatedValue(true));
        // This is the summed text length of each primitive: "12" is 2, "True" is 4, "x" is 1 and
        // "y" is 1.
        Assert.Equal(2 + 4 + 1 + 1, node.SizeOfAllPrimitiveChildren);
    }

    [Fact]
    public void DeepCloneCopiesSettingsWithoutSharingLists()
    {
        var settings = new SettingValues { ColumnOrderPriority = { "id" }, Delimeter = ";" };
        settings.Filters.ColumnHeadings.Add(new SettingValues.ColumnHeadingFilter("a", true));
        // The proxy list is set through its own method and read back decrypted, so the clone must
        // carry the stored list as well.
        settings.SetProxyList("p1");

        var clone = settings.DeepClone();

        Assert.Equal(settings.ColumnOrderPriority, clone.ColumnOrderPriority);
        Assert.NotSame(settings.ColumnOrderPriority, clone.ColumnOrderPriority);
        Assert.Equal("a", clone.Filters.ColumnHeadings.Single().HeadingName);
        Assert.NotSame(settings.Filters.ColumnHeadings[0], clone.Filters.ColumnHeadings[0]);
        Assert.Equal("p1", clone.GetProxyListDecrypted());
        Assert.Equal(";", clone.Delimeter);
    }
}
