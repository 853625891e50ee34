// Stand-in for the ZipStorer library, which the package registry does not serve. It keeps only the
// members that JsonNode.ZipFiles and JsonNode.UnzipFile call and hands the work on to
// System.IO.Compression's ZipArchive.
using System.IO.Compression;

public class ZipStorer : IDisposable
{
    public enum Compression { Store, Deflate }

    public class ZipFileEntry
    {
        internal ZipArchiveEntry Entry;
        public string FilenameInZip => Entry.FullName;
        public long FileSize => Entry.Length;
    }

    private readonly ZipArchive archive;

    private ZipStorer(ZipArchive archive)
    {
        this.archive = archive;
    }

    public static ZipStorer Create(string path, string comment)
    {
        return new ZipStorer(new ZipArchive(File.Create(path), ZipArchiveMode.Create) { Comment = comment });
    }

    public static ZipStorer Open(string path, FileAccess access)
    {
        return new ZipStorer(new ZipArchive(new FileStream(path, FileMode.Open, access), access == FileAccess.Read ? ZipArchiveMode.Read : ZipArchiveMode.Update));
    }

    public List<ZipFileEntry> ReadCentralDir()
    {
        return archive.Entries.Select(e => new ZipFileEntry { Entry = e }).ToList();
    }

    /// <summary>
    /// Returns nothing, while ZipStorer's ExtractFile returns a bool telling whether extraction
    /// succeeded.
    /// </summary>
    public void ExtractFile(ZipFileEntry entry, string path)
    {
        entry.Entry.ExtractToFile(path, true);
    }

    public void AddFile(Compression method, string sourcePath, string nameInZip, string comment)
    {
        var entry = archive.CreateEntryFromFile(sourcePath, nameInZip, method == Compression.Store ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
        entry.Comment = comment;
    }

    public void Close()
    {
        archive.Dispose();
    }

    public void Dispose()
    {
        Close();
    }
}
