/*
 * Turns CSV input into JSON files. The input can be a plain CSV, a zip of CSVs, or a single-sheet
 * XLSX workbook. CSVToJSONUnzipped picks the inputs, passes each to CSVToJSON(path, settings),
 * writes each result to its own .json file, and then renames that file or bundles several into one
 * zip. CSVToJSON checks the header row, guesses the delimiter with GuessDelimeter, and reads every
 * record into a list of string lists before handing them to the list-based overload. The "__"
 * helpers at the end compare nested header names, where "__" separates nesting levels.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NotVisualBasic.FileIO;
using ClosedXML;
using static Matrix.GenericEncodingTextFieldParser;
using System.Text;
using ZalnoNex;
using static ZalnoNex.JsonToCSVConverter;

[DebuggerDisplay("{KeyValueKey} {PrimitiveValue} [{TypeOfStructure}] depth={DepthFromRoot} path={Path} height={MatrixHeight} children={Children.Count}")]
partial class JsonNode
{
    private string baseOutputDirectory;
    public JsonNode parent;
    private bool? m_isKeyValuePair;
    private int nodeID;
    private bool m_isPrimitive;
    bool? isEmbeddedJSON;
    private object m_primitiveValue;
    int? matrixHeight;
    int? matrixIndex;
    long processedPrimitivesSoFar = 0;
    List<JsonNode> children;
    private Action<int, string> statusDelegate;
    private string m_dataConvertedKey;
    private string m_ID;
    private object m_dataConverted;
    private bool dataConvertedRead = false;
    private object data;
    long allChildrenCount;
    bool epochToReadableDates;
    public bool RedundantBaseNode = false;
    SettingValues settings;
    ConversionError firstException;
    string path;
    List<JsonNode> allChildren;
    List<JsonNode> directPrimitiveChildrenOfDictionary;
    List<JsonNode> allPrimitiveChildren;
    int? m_depthFromRoot;
    JsonNode rootNode;
    bool? enoughMatchingKeysAtSameLevel = null;
    List<Tuple<int, string>> primitiveChildKeys;
    int indexOfEnumerable;
    bool firstAncestorWithValueLoaded = false;
    JsonNode firstAncestorWithValue;
    List<JsonNode> ancestors;

    TypeOfItem? typeOfStructure;
    bool? expandedEnumerableItem;
    int m_totalEnumerableItems = 0;
    bool? idStyleDictionary;
    bool? keyValuePairWrittenOnRows;
    bool NoPrefix;
    bool? concatenatedValue;
    string thisPrefix;

    /// <summary>
    /// Guesses the delimiter from the first physical line only, then parses the whole string as
    /// UTF-8 bytes.
    /// </summary>
    public static List<List<string>> CSVStringToLines(string csvString)
    {
        var result = new List<List<string>>();
        var lineEnd = csvString.IndexOfAny(new char[] { '\r', '\n' });
        var delim = GuessDelimeter(lineEnd < 0 ? csvString : csvString.Substring(0, lineEnd)).ToString();
        using (var parser = new CsvTextFieldParser(new MemoryStream(Encoding.UTF8.GetBytes(csvString))))
        {
            parser.Delimiters = new[] { delim };
            // Quoted fields are honoured only for commas, so a quote character under ';', '|' or
            // tab stays part of the field text.
            parser.HasFieldsEnclosedInQuotes = delim == ",";
            while (!parser.EndOfData)
            {
                var line = parser.ReadFields();
                result.Add(line.ToList());
            }
        }
        return result;
    }
    /// <summary>
    /// The result is always one of the four candidates, even when none of them appears in the line.
    /// </summary>
    public static char GuessDelimeter(string CSVline)
    {
        // Quoted sections are dropped first so delimiters inside quotes don't count; for example,
        // a;"x,y";b becomes a;;b, which gives ';' two and ',' none.
        Regex regex = new Regex("\"([^\"]*)\"");
        CSVline = regex.Replace(CSVline, string.Empty);
        // A pipe directly before a "__" nesting separator is not counted as a delimiter.
        CSVline = CSVline.Replace("|__", string.Empty);

        var delims = new List<char>() { ';', '|', ',', '\t' };

        var delimiterCounts = delims.ToDictionary(k => k, v => 0);
        
        foreach (var c in delims)
        {
                delimiterCounts[c] = CSVline.Count(t => t == c);
        }

        var sortedChars = delimiterCounts.OrderByDescending(tt => tt.Value);
        return sortedChars.FirstOrDefault().Key;
    }
    /// <summary>
    /// Finds out whether a zip is a workbook by extracting it and looking for the workbook part.
    /// </summary>
    public static bool IsXLSX(string outputFolder, string filePath)
    {
        if (!IsPKZipHeader(filePath))
            return false;
        List<UnzippedFile> unzippedEntries;
        try
        {
            unzippedEntries = UnzipFile(outputFolder, filePath);
        }
        catch (ZipWithinZipException)
        {
            // A zip holding another zip is no workbook; the caller's own extraction reports it.
            return false;
        }
        // The extracted copies are needed only for this name check, so they are deleted
        // afterwards; a failed delete is ignored and the answer is still returned.
        var res = IsXLSX(unzippedEntries);
        try
        {
            foreach (var ii in unzippedEntries)
            {
                System.IO.File.Delete(ii.extractedPath);
            }
        }
        catch (Exception)
        {
        }
        return res;
    }
    public static bool IsXLSX(List<UnzippedFile> unzippedEntries)
    {
        return unzippedEntries.Select(ii => ii.originalFilename).ToList().Contains("xl/workbook.xml");
    }
    /// <summary>
    /// Stops at the first entry that fails and returns only that entry's error; JSON files already
    /// written for earlier entries are left in place.
    /// </summary>
    public static CSVToJSONResponse CSVToJSONUnzipped(string csvOrZipPath, string outputFolder, SettingValues settings)
    {
        var result = new CSVToJSONResponse();

        List<UnzippedFile> unzippedEntries = new List<UnzippedFile>();
        // Workbooks take the single-file branch, because CSVToJSON converts them itself.
        if (JsonNode.IsPKZipHeader(csvOrZipPath) && !IsXLSX(outputFolder, csvOrZipPath))
        {
            try
            {
                unzippedEntries = UnzipFile(outputFolder, csvOrZipPath);
            }
            catch (JsonNode.ZipWithinZipException)
            {
                return new CSVToJSONResponse()
                {
                    Error = "Extracting zip file within other zip files not yet supported.  Contact us if you would like this feature."
                };
            }
            catch (Exception)
            {
                return new CSVToJSONResponse()
                {
                    Error = "Could not unzip file."
                };
            }
            if (unzippedEntries.Count == 0)
            {
                return new CSVToJSONResponse()
                {
                    Error = "No CSV files found inside this zip file"
                };
            }
        }else
        { 
            // A plain file is its own entry, with the same original and extracted path.
            unzippedEntries.Add(new UnzippedFile() { extractedPath = csvOrZipPath, originalFilename = csvOrZipPath });
        }


        foreach (var unzipped in unzippedEntries)
        {
            var json = JsonNode.CSVToJSON(unzipped.extractedPath, settings);
            if (json.Error == null)
            {
                result.InputSizeInBytes += json.InputSizeInBytes;
                // outputFolder is joined to the file name with no separator, so it must already
                // end with one.
                unzipped.convertedResultPath = $"{outputFolder}{System.IO.Path.GetFileNameWithoutExtension(unzipped.extractedPath)}.json";
                var csv = json.Json;
                // An empty JSON string counts as a failed conversion, even though no error was
                // reported.
                if (csv == string.Empty)
                {
                    result.Error = "Could not convert - contact us if this continues";
                    return result;
                }
                using StreamWriter writer = new StreamWriter(unzipped.convertedResultPath);
                writer.Write(csv);
                writer.Flush();
                writer.Close();
            }
            else
            {
                result.Error = json.Error;
                return result;
            }
        }
        // Names the output after the input. For example, data.zip holding a.csv and b.csv writes
        // a.json and b.json, then zips them as data.zip with those entry names.
        var destinationFile = $"{outputFolder}{System.IO.Path.GetFileNameWithoutExtension(csvOrZipPath)}{(unzippedEntries.Count == 1 ? ".json" : ".zip")}";
        // For a single file, the move replaces any existing file with the destination name, and it
        // is skipped when the names already match.
        if (unzippedEntries.Count == 1 && destinationFile != unzippedEntries[0].convertedResultPath)
        {
            System.IO.File.Move(unzippedEntries[0].convertedResultPath, destinationFile, true);
        }
        else if (unzippedEntries.Count > 1)
        {
            ZipFiles(
                     destinationFile
                     , unzippedEntries.Where(ff => ff.convertedResultPath != null && ff.convertedResultPath != string.Empty).Select(ff => ff.convertedResultPath).ToList()
                     , unzippedEntries.Where(ff => ff.convertedResultPath != null && ff.convertedResultPath != string.Empty).Select(ff => System.IO.Path.GetFileNameWithoutExtension(ff.originalFilename) + ".json").ToList()
                     );
            result.zipped = true;
        }
        return result;
    }
    public static CSVToJSONResponse CSVToJSON(string path, SettingValues settings)
    {
        // XLSX conversion is meant to give a single CSV path; a returned .zip path means there was
        // more than one sheet, which is rejected.
        if (IsXLSX(settings.outputPath, path))
        {
            var xlsxToZip = JsonToCSVConverter.XLSXToCSV(path, settings.IncludeCarriageReturn);
            if (xlsxToZip.EndsWith(".zip"))
                return new CSVToJSONResponse() { Error = "Excel files must contain one single sheet.  Contact info@converter.example if you wish for this to be enhanced" };
            else
                path = xlsxToZip;
        }
        var response = new CSVToJSONResponse();

        // ReadLines reads lazily, so each Count() and Where below reads the file again from the
        // start.
        var lines = File.ReadLines(path);
        if (lines.Count() < 1)
        {
            response.Error = "Not a valid CSV file.  Could not find a header row.";
            return response;
        }
        // The header is the first non-empty line, and it is trimmed before the JSON and PDF checks
        // below.
        var headerRow = lines.Where(ll => ll != string.Empty).FirstOrDefault();
        if (headerRow == null)
        {
            response.Error = "Not a valid CSV file.  Could not read header row.";
            return response;
        }
        headerRow = headerRow.Trim();
        if (headerRow.StartsWith("{") || headerRow.StartsWith("[")) {
            response.Error = "Oops - this looks like JSON - do you wish to use our <a href=\"/\">JSON to CSV converter</a>?";
            return response;
        }
        if (headerRow.StartsWith("%PDF")) {
            response.Error = "Oops - this is actually a PDF file, not a CSV file - <a href=\"/contact\">contact us</a> if you would like the data to be automatically extracted from this file.";
            return response;
        }
        // At least a header line and one more line are needed before parsing starts.
        if (lines.Count() < 2)
        {
            response.Error = "Not a valid CSV file.  Cannot recognise any rows.";
            return response;
        }
        // The delimiter comes from the header line alone, and the parser then applies it to every
        // record.
        var delim = GuessDelimeter(headerRow);
        var csvLines = new List<List<string>>();

        using (var parser = new Matrix.GenericEncodingTextFieldParser(path).Text)
        {
            parser.Delimiters = new[] { delim.ToString() };
            // Whether quotes enclose fields follows the setting, not the guessed delimiter.
            parser.HasFieldsEnclosedInQuotes = settings.PlaceQuotesAroundEachField;
            // Spaces are kept, so padded values reach the JSON as they are.
            parser.TrimWhiteSpace = false;

            string[]? HeaderLine;
            try
            {
                HeaderLine = parser.ReadFields();
            }catch
            {
                response.Error = "Not a valid CSV file.  Could not read header row";
                return response;
            }
            // A header with fewer than two fields usually means the delimiter guess or the file's
            // encoding did not match.
            if (HeaderLine.Count() < 2)
            { 
                response.Error = "Not a valid CSV file (or encoding not recognised)";
                return response;
            }
            csvLines.Add(HeaderLine.ToList());
            var lineNumCount = 1;
            var line = new string[0];
            // ReadFields returns null at the end of the input, which ends the loop.
            while (line != null)
            {
                try
                {
                    line = parser.ReadFields();
                    if (line != null)
                    {
                        var lineList = new List<string>();
                        for (var innerCount = 0; innerCount < line.Length; innerCount++)
                        {
                            try
                            {
                                var next = innerCount < line.Count() ? line[innerCount] : string.Empty;
                                lineList.Add(next);

                                // Counts the characters of the field text; delimiters, quotes and
                                // line breaks are not included.
                                response.InputSizeInBytes += next.Length;
                            }
                            catch (Exception)
                            {
                                response.Error = $"Could not read line {(lineNumCount + 1).ToString()}, column {(innerCount + 1).ToString()} of this CSV file";
                                return response;
                            }
                        }
                        csvLines.Add(lineList);
                        lineNumCount++;
                    }

                }
                catch (Exception)
                {
                    response.Error = $"Not a valid CSV file.  Could not read line number {(lineNumCount + 1).ToString()}";
                    return response;
                }
            }
            // After ReadFields has returned null, the parser must also report end of data;
            // otherwise an exception is thrown.
            if (!parser.EndOfData)
                throw new Exception("Shouldn't be here - used null to check for end of file as this was a lot quicker.  This should work as it's just a double check");
        }
        
        response.Json = CSVToJSON(csvLines, settings);
        return response;
    }
    /// <summary>
    /// Returns true when the candidate is strictly below the parent in the "__" hierarchy. For
    /// example, parent "a" matches "a__b" but not "ab" or "a", and an empty parent matches any
    /// different path.
    /// </summary>
    private static bool IsNestChildOf(string parentPath, string candidateChildPath)
    {
        if (parentPath == candidateChildPath)
            return false;
        if (parentPath == string.Empty)
            return true;
        else
        {
            // Requiring "__" right after the prefix keeps sibling names such as "ab" from matching
            // parent "a".
            return candidateChildPath.StartsWith(parentPath) && candidateChildPath.Substring(parentPath.Length).StartsWith("__");
        }
    }
    /// <summary>
    /// Returns true if this line has a non-empty value under any header in the same group as
    /// fullHeader. The group is either the headers with no "__" at all, or the headers with the
    /// same prefix before their last "__". For example, "a__b__c" and "a__b__d" share "a__b". The
    /// line must have at least as many entries as there are headers.
    /// </summary>
    public static bool ValuesExistAtSameLevelOfNesting(List<CSVHeader> headers, string fullHeader, List<string> line)
    {
        return headers.Where(h => (!h.Name.Contains("__") && !fullHeader.Contains("__")) || (h.Name.Contains("__") && fullHeader.Contains("__") && h.Name.Substring(0,h.Name.LastIndexOf("__")) == fullHeader.Substring(0, fullHeader.LastIndexOf("__")))).Select(h => line[headers.IndexOf(h)]).Where(nn => nn != null && nn != "").Any();

    }
}
