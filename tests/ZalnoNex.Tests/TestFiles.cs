/*
 * Shared helpers build temporary folders and files, convert JSON text into a Matrix, and render a
 * matrix or its CSV file as a string for comparisons. ToMatrix takes the concatenation delimiter
 * and the column priority from the settings it is given, so the settings alone shape the result.
 * ToCSV writes the matrix to its own CSV file name and reads it back.
 */
using Xunit;

// Some tests change the working directory, which LoadSettings and the console start read.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class TestFiles
{
    public static string NewFolder()
    {
        // The trailing separator lets callers write folder + name directly.
        var folder = Path.Combine(Path.GetTempPath(), "zalnonex-tests", Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string Write(string folder, string name, string text)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    public static Matrix ToMatrix(SettingValues settings, string json, List<KeyValuePair<string, string>> extraColumns = null)
    {
        return new Matrix(settings, new JsonNode(settings, json, false), settings.ConcatenatedColumnsDelimiter, true, NewFolder(), true, true, true, null, extraColumns, false, settings.ColumnOrderPriority);
    }

    public static string Rows(Matrix matrix)
    {
        // Rows are joined by "/" and cells by ",", with the heading row first.
        return string.Join("/", matrix.FinalMatrix.Select(r => string.Join(",", r)));
    }

    public static string ToCSV(SettingValues settings, string json, List<KeyValuePair<string, string>> extraColumns = null)
    {
        var matrix = ToMatrix(settings, json, extraColumns);
        matrix.WriteToCSV(matrix.CSVFileName, false);
        // ReadAllText drops a UTF-8 byte order mark, so the expected strings do not include one.
        return File.ReadAllText(matrix.CSVFileName);
    }
}
