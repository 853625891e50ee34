using ClosedXML.Excel;

namespace ZalnoNex
{
    internal partial class JsonToCSVConverter
    {
        /// <summary>
        /// One entry taken out of a zip (or a plain file standing for itself) on its way to JSON.
        /// </summary>
        public class UnzippedFile
        {
            public string extractedPath;
            public string originalFilename;
            public string convertedResultPath;
            public bool deleteWhenFinished;
        }

        /// <summary>
        /// Writes each sheet of the workbook as comma-separated rows, a value quoted where it holds a
        /// comma, a quote or a line break, each row ending in CRLF or LF. Returns the path of the
        /// one sheet's text file, or of a .zip holding one such file per sheet.
        /// </summary>
        public static string XLSXToCSV(string path, bool includeCarriageReturn)
        {
            var lineEnd = includeCarriageReturn ? "\r\n" : "\n";
            var csvPaths = new List<string>();
            var sheetNames = new List<string>();
            using (var workbook = new XLWorkbook(path))
            {
                foreach (var sheet in workbook.Worksheets)
                {
                    var csvPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".csv");
                    var lastColumn = sheet.LastColumnUsed()?.ColumnNumber() ?? 0;
                    var lastRow = sheet.LastRowUsed()?.RowNumber() ?? 0;
                    using (var writer = new StreamWriter(csvPath))
                    {
                        for (var r = 1; r <= lastRow; r++)
                        {
                            var cells = Enumerable.Range(1, lastColumn).Select(c => sheet.Cell(r, c).GetFormattedString());
                            writer.Write(string.Join(",", cells.Select(v => v.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? v : "\"" + v.Replace("\"", "\"\"") + "\"")) + lineEnd);
                        }
                    }
                    csvPaths.Add(csvPath);
                    sheetNames.Add(sheet.Name + ".csv");
                }
            }
            if (csvPaths.Count == 1)
                return csvPaths[0];
            var zipPath = System.IO.Path.ChangeExtension(csvPaths[0], ".zip");
            JsonNode.ZipFiles(zipPath, csvPaths, sheetNames);
            return zipPath;
        }
    }
}
