/*
 * Turns a CSV header cell into a node name and defines the exception types used when conversion
 * fails. Index markers such as "__012" are stripped out and kept as integers. If the name contains
 * the row-key marker, the key values from the current line are spliced into the name and also
 * collected in IDValues.
 */
using System.Text.RegularExpressions;
	internal partial class JsonNode
	{
		public class CSVHeader
		{
			public CSVHeader(int columnIndex, int lineIndex, SettingValues settings, List<List<string>> csvLines)
			{
				var columnName = csvLines[0][columnIndex];
				// A double underscore followed by three or four digits counts as an index, so
				// "Items__012" yields "__012" and then 12.
				EnumerableIndexMatches = Regex.Matches(columnName, @"__[0-9]{3,4}").Cast<Match>().Select(m => m.Value).ToList();
				EnumerableIndexes = EnumerableIndexMatches.Select(m => Convert.ToInt32(m.Replace("__", string.Empty))).ToList();
				if (EnumerableIndexes.Count > 1)
					throw new Exception("Multiple enumerables in same line not yet supported - needs testing first");
				EnumerableIndexMatches.ForEach(m => columnName = columnName.Replace(m, string.Empty));
				// Every segment except the last is followed by a key value taken from the row.
				var columnNameSegments = columnName.Split([settings.ColumnNameMarkerForKeysWrittenOnRows], StringSplitOptions.None);
				if (columnName.Contains(settings.ColumnNameMarkerForKeysWrittenOnRows))
				{
					int i = 0;
					foreach (var cc in columnNameSegments)
					{
						Name += cc;
						if (i < columnNameSegments.Count() - 1) // last segment doesn't have values at the end of line, only ones in the middle
						{
							// An empty segment after the first one means two markers were
							// adjacent, so "__" separates the key values.
							if (cc == string.Empty && i > 0)
								Name += "__";
							// The prefix is the text before the first marker; the i-th header cell
							// that starts with it and ends with the marker holds the i-th key.
							string prefix = columnName.Substring(0, columnName.IndexOf(settings.ColumnNameMarkerForKeysWrittenOnRows));
							var idColumn = csvLines[0].Where(cc => cc.StartsWith(prefix) && cc.EndsWith(settings.ColumnNameMarkerForKeysWrittenOnRows)).ElementAt(i);

							var valueColumnIndex = csvLines[0].IndexOf(idColumn);
							var valueForColumn = csvLines[lineIndex][valueColumnIndex];
							if (valueForColumn == string.Empty) // if the key ends up being empty, look on previous lines until one isn't empty
							{
								// The loop stops before row 0, the header, so if no earlier data
								// line has a value, the key stays empty.
								for (var k = lineIndex - 1; k > 0; k--)
								{
									var searchForValue = csvLines[k][valueColumnIndex];
									if (searchForValue != string.Empty)
									{
										valueForColumn = searchForValue;
										break;
									}
								}
							}
							IDValues.Add(valueForColumn);
							Name += valueForColumn;
							i++;
						}
					}
				}
				else
					Name = columnName;
			}
			public string Name = string.Empty;
			public List<string> IDValues = new();
			public List<int> EnumerableIndexes = new();
			private List<string> EnumerableIndexMatches = new();
		}
		public class ZipWithinZipException : Exception { }
		public class ConversionError
		{
			public string? Error;
			public int Offset;
			public string? Snippet;
		}
		public class ConversionException : Exception
		{
			public ConversionException() : base("Conversion Error") {}
			public ConversionError? ConversionErrorDetail;
		}
	}
