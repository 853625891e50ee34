/*
 * Parses the command line, loads the saved settings and sends the input down one of three paths: a
 * --sql query run by SQLQuery, JSON text turned into rows by SQLQuery.TableFromJSON and written as
 * CSV, or any other file handed to JsonNode.CSVToJSONUnzipped. It prints the written path and
 * returns 0 on success, and returns 1 after printing a message for a usage error, a reported
 * conversion error or any exception.
 */
using ZalnoNex;
using static ZalnoNex.JsonToCSVConverter;

/// <summary>
/// The console start: converts a JSON file to CSV, a CSV, TSV, zip of CSVs or xlsx file to JSON, or
/// runs a SELECT over JSON files, and prints the path of the file it wrote.
/// </summary>
internal static class Program
{
    internal static int Main(string[] args)
    {
        // With --sql the query is the second argument, so two arguments are required; otherwise
        // the input file alone is enough.
        var sql = args.Length > 0 && args[0] == "--sql";
        if (args.Length < (sql ? 2 : 1))
        {
            Console.Error.WriteLine("Usage:\n  ZalnoNex <input file> [output folder]\n  ZalnoNex --sql \"<select ...>\" [output folder]");
            return 1;
        }
        try
        {
            var settings = SettingValues.LoadSettings("settings.zalnonex");
            var outputArgument = sql ? 2 : 1;
            // An output folder given on the command line replaces the saved one; without it the
            // saved path is set back to itself.
            settings.SetOutputPath(args.Length > outputArgument ? args[outputArgument] : settings.GetOutputPath());
            var outputFolder = settings.GetOutputPath();
            string written;
            if (sql)
            {
                // The top-level query starts with no warning text; the file is named after the
                // task's ID with the configured extension.
                var result = new SQLQuery(settings, new SQLTask { SQL = args[1] }).Execute(string.Empty);
                written = Path.Combine(outputFolder, result.ID + settings.Extension);
                result.WriteToCSV(written, false);
            }
            else
            {
                var text = File.ReadAllText(args[0]);
                // The input counts as JSON by its .json extension or by text starting with { or [,
                // so a JSON file with any other extension still takes the JSON-to-CSV path.
                if (Path.GetExtension(args[0]).Equals(".json", StringComparison.OrdinalIgnoreCase) || text.TrimStart().StartsWith('{') || text.TrimStart().StartsWith('['))
                {
                    var matrix = SQLQuery.TableFromJSON(settings, text);
                    written = matrix.CSVFileName;
                    matrix.WriteToCSV(written, false);
                }
                else
                {
                    var response = JsonNode.CSVToJSONUnzipped(args[0], outputFolder, settings);
                    if (response.Error != null)
                    {
                        Console.Error.WriteLine(response.Error);
                        return 1;
                    }
                    // The printed name is the input's base name in the output folder, with .zip
                    // when the converter reports a zipped result and .json otherwise.
                    written = $"{outputFolder}{Path.GetFileNameWithoutExtension(args[0])}{(response.zipped ? ".zip" : ".json")}";
                }
            }
            Console.WriteLine(written);
            return 0;
        }
        catch (JsonNode.ConversionException e)
        {
            // A ConversionException carries its message in ConversionErrorDetail rather than in
            // Message, so it is caught before the general case.
            Console.Error.WriteLine(e.ConversionErrorDetail.Error);
            return 1;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }
}
