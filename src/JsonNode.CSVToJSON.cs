/*
 * Turns a table of CSV cells into an indented JSON string, treating the first row as headers and
 * each later row as data. Header names are first cleaned in place: blanks get a name, duplicates
 * get a numeric suffix, and some related columns are renamed to a shared root. Each header is
 * split on "__" into a path of nested dictionaries, and headers with enumerable indexes place
 * their values into lists by position. From the second data row on, every array path the headers
 * imply gets a fresh empty dictionary, so later rows fill new elements and don't overwrite earlier
 * ones. Cell text is typed as a decimal, boolean, null or string before it is stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;


#nullable disable

    partial class JsonNode
    {

        #region CSV

        /// <summary>
        /// Changes its inputs: every row of csvLines is padded in place, the header row is renamed
        /// in place, and settings.CacheValues stays true after the call returns.
        /// </summary>
        public static string CSVToJSON(List<List<string>> csvLines, SettingValues settings)
        {
            settings.CacheValues = true;

            if (csvLines.Count > 0)
            {
                // Max needs at least one row, which the Count check guarantees; shorter rows are
                // padded with empty cells to match the longest, so rows of 3 and 5 cells both end
                // up with 5 and column j always exists.
                var maxLength = csvLines.Max(line => line.Count);

                foreach (var line in csvLines)
                {
                    while (line.Count < maxLength)
                    {
                        line.Add(string.Empty);
                    }
                }
            }
            else
            {
                // No rows at all give the empty object that a header alone gives.
                return "{}";
            }

            //name the blanks
            var headerIndex = 0;
            // A copy, so the duplicate counts below compare the original header texts while
            // csvLines[0] is being rewritten.
            var headers = csvLines[0].ToList();
            foreach (var header in headers)
            {
                if (header.Trim() == string.Empty)
                {
                    csvLines[0][headerIndex] = "#untitled";
                }

                // Counts equal texts among the earlier columns only, so headers "a","a","a" become
                // "a","a--2","a--3", and two blank headers become "#untitled" and "#untitled--2".
                var precedingDupeCount = headers.Take(headerIndex).Count(inner => inner == header);
                if (precedingDupeCount > 0)
                {
                    var marker = csvLines[0][headerIndex].Trim() == string.Empty ? string.Empty : "--";
                    csvLines[0][headerIndex] = csvLines[0][headerIndex] + marker + (precedingDupeCount + 1);
                }
                headerIndex += 1;
            }

            // Declared dynamic because a later line may replace this dictionary with a
            // List<object> once top-level rows need to form an array.
            dynamic topOfStructureArray = new Dictionary<string, object>();
            var lineIndex = 1;
            // The same list object as csvLines[0], not a copy, so the renames below are also seen
            // by the CSVHeader objects built from csvLines and by the key-row check further down.
            var headerRow = csvLines[0];

            #region SetInitialPathsForTheBaseLevelApex

            // Iterates a snapshot because the body assigns into headerRow, and changing a List<T>
            // while enumerating it directly would throw.
            foreach (var rootOfNest in headerRow.ToList())
            {
                // Collects headers that end in "__" plus this name, with or without the key-row
                // marker, or that are this name plus the marker.
                var markedWays = headerRow.Where(entry => entry.EndsWith("__" + rootOfNest) || entry.EndsWith("__" + rootOfNest + settings.ColumnNameMarkerForKeysWrittenOnRows)
                 || entry == rootOfNest + settings.ColumnNameMarkerForKeysWrittenOnRows

                ).ToList();

                if (markedWays.Count > 0)
                {
                    // Union drops repeated names, and FindIndex rewrites only the first column
                    // holding each one, so every distinct matching name plus the root itself
                    // becomes the bare root name.
                    markedWays.Union(new List<string> { rootOfNest }).ToList().ForEach(way => headerRow[headerRow.FindIndex(head => head == way)] = rootOfNest);
                }
            }

            #endregion


            // Picks headers ending in the non-key-value suffix whose text, with the suffix removed
            // and "__" appended, begins some other header; these columns hold a plain value in a
            // slot that other columns could fill as an object.
            var headersWithPrimitiveAlternativeToComplexObject = headerRow.Where(header => header.EndsWith(settings.ColumnValueSuffixForNonKeyValue) && headerRow.Where(comHeader => comHeader.StartsWith((header.EndsWith(settings.ColumnValueSuffixForNonKeyValue) ? header.Replace(settings.ColumnValueSuffixForNonKeyValue, string.Empty) : header) + "__")).ToList().Count > 0).ToList();

            #region Building a json node (dictionary and list) from each line of data
            foreach (var line in csvLines.Skip(1).ToList())
            {
                var j = 0;

                // Rebuilt for every line because each CSVHeader is built from the current
                // lineIndex; the lambda uses only the column position, not the header text.
                var headersForAllLines = headerRow.Select((header, columnIndex) => new CSVHeader(columnIndex, lineIndex, settings, csvLines)).ToList();

                // The first data line fills the initial dictionary directly, and each later line
                // must first open a new element in every array it will write into.
                if (lineIndex > 1) //working down the lines from the first data line after the header
                {
                    var indexedSubstructuresWithinHeader = headersForAllLines.Where(header => header.EnumerableIndexes.Count > 0).Select(header => header.Name);

                    var liveArrayWaysDown = new List<string>();

                    #region Determine the fully qualified non-indexed path of any array that contains indexed structures

                    // A column without "__" lives at the top level, so the whole result becomes
                    // the array, shown as the empty path.
                    if (headersForAllLines.Any(header => !header.Name.Contains("__")))
                    {
                        liveArrayWaysDown.Add(string.Empty);
                    }
                    else
                    {
                        // Shortest names first, so shorter array paths are added before the longer
                        // paths nested inside them.
                        foreach (var indexedSubPath in indexedSubstructuresWithinHeader.OrderBy(x => x.Length).ToList())
                        {
                            if (headersWithPrimitiveAlternativeToComplexObject.Contains(indexedSubPath)
                                && !liveArrayWaysDown.Any(way => way == indexedSubPath))
                            {
                                liveArrayWaysDown.Add(indexedSubPath);
                                continue;
                            }

                            var subPath = indexedSubPath;

                            // Walks up one "__" segment at a time, for example "a__b__c" to "a__b"
                            // and then "a".
                            while (subPath.Contains("__"))
                            {
                                subPath = subPath.Substring(0, subPath.LastIndexOf("__"));

                                if (headersForAllLines.Count(header => header.Name.Contains(subPath + "__")) > 0)
                                {
                                    var currentPotentialSubPath = subPath;
                                    var startWithShortestSubPath = true;

                                    // Starting at subPath and then trimming further, finds the
                                    // first prefix that at least two header names contain followed
                                    // by "__". With headers "a__x__c" and "a__y", "a__x" matches
                                    // once, so the search settles on "a".
                                    while (currentPotentialSubPath != string.Empty)
                                    {
                                        if (!startWithShortestSubPath)
                                        {
                                            if (currentPotentialSubPath.Contains("__"))
                                            {
                                                currentPotentialSubPath = currentPotentialSubPath.Substring(0, currentPotentialSubPath.LastIndexOf("__"));
                                            }
                                            else
                                            {
                                                currentPotentialSubPath = string.Empty;
                                            }
                                        }
                                        else
                                        {
                                            startWithShortestSubPath = false;
                                        }

                                        var arrayPopulationCount = headersForAllLines.Count(header => header.Name.Contains(currentPotentialSubPath + "__"));

                                        if (arrayPopulationCount > 1) //the minimum population for anything is 2
                                        {
                                            subPath = currentPotentialSubPath;
                                            break;
                                        }
                                    }

                                    // A path is added once, and not when IsNestChildOf holds for
                                    // it against a path already in the list.
                                    if (!liveArrayWaysDown.Contains(subPath) && !liveArrayWaysDown.Any(way => IsNestChildOf(way, subPath)))
                                    {
                                        liveArrayWaysDown.Add(subPath);
                                    }
                                    // Stops after the first ancestor that other headers share, so
                                    // each indexed header yields at most one array path.
                                    break;
                                }

                                if (!subPath.Contains("__"))
                                {
                                    if (!liveArrayWaysDown.Contains(subPath))
                                    {
                                        liveArrayWaysDown.Add(subPath);
                                    }
                                    break;
                                }
                            }

                            if (headersWithPrimitiveAlternativeToComplexObject.Contains(indexedSubPath)
                                && !liveArrayWaysDown.Any(way => way == indexedSubPath))
                            {
                                liveArrayWaysDown.Add(indexedSubPath);
                            }
                        }
                    }
                    #endregion

                    foreach (var waysDown in liveArrayWaysDown)
                    {

                        // The empty path gives zero segments and depth -1, which stands for the
                        // top of the structure.
                        var subStructure = waysDown == "" ? new List<string>() : waysDown.Split(new[] { "__" }, StringSplitOptions.None).ToList();
                        var depth = subStructure.Count - 1;

                        var subSubStructure = GetSubStructure(topOfStructureArray, subStructure, depth, false);

                        // If the path already holds a list, appending an empty dictionary opens
                        // this line's element.
                        if (subSubStructure != null && subSubStructure.GetType() == typeof(List<object>))
                        {
                            subSubStructure.Add(new Dictionary<string, object>());
                        }
                        else
                        {
                            // Otherwise the value found there becomes the first element of a new
                            // two-item list, for example {"id":1} becoming [{"id":1},{}], and the
                            // list replaces it in the parent, or at the top when depth is -1.
                            if (depth > -1)
                            {
                                var parentStructure = GetSubStructure(topOfStructureArray, subStructure, depth - 1, true);
                                var lineEntity = new List<object>();
                                lineEntity.Add(subSubStructure);
                                lineEntity.Add(new Dictionary<string, object>());
                                parentStructure[subStructure[depth]] = lineEntity;
                            }
                            else
                            {
                                var lineEntity = new List<object>();
                                lineEntity.Add(topOfStructureArray);
                                lineEntity.Add(new Dictionary<string, object>());
                                topOfStructureArray = lineEntity;
                            }
                        }
                    }


                }

                foreach (var item in line)
                {

                    var header = headersForAllLines[j];

                    // csvLines[0][j] and the CSVHeader at j refer to the same column, because j
                    // advances once per cell.
                    if (!csvLines[0][j].EndsWith(settings.ColumnNameMarkerForKeysWrittenOnRows)) //ignore key rows for the time being
                    {

                        var valueIsUnambiguousComplexObject = false;

                        // An empty cell is skipped unless the setting asks for empty values and
                        // ValuesExistAtSameLevelOfNesting reports other values for this header's
                        // level in the line.
                        if (item != string.Empty || (settings.IncludeEmptyValuesInJSONResult && ValuesExistAtSameLevelOfNesting(headersForAllLines, header.Name, line)))
                        {

                            // Drops a trailing "__" plus the non-key-value suffix, then splits the
                            // name, so "address__street" gives the path ["address","street"].
                            var subStructure = (header.Name.EndsWith("__" + settings.ColumnValueSuffixForNonKeyValue) ? header.Name.Replace("__" + settings.ColumnValueSuffixForNonKeyValue, string.Empty) : header.Name).Split(new[] { "__" }, StringSplitOptions.None).ToList();
                            dynamic targetStructure = topOfStructureArray;
                            var lastTime = false;
                            var finalPlacementIsStructure = false;
                            var i = 0;

                            string currentPathPosition = null;

                            while (!finalPlacementIsStructure) //iterate over each step of the path
                            {

                                // Whatever GetSubStructureOfLowestArrayLevel returns must answer
                                // ContainsKey and key lookups, because every branch below treats
                                // it as a dictionary.
                                targetStructure = GetSubStructureOfLowestArrayLevel(targetStructure);

                                currentPathPosition = subStructure[i];
                                lastTime = (i == subStructure.Count - 1);

                                // An indexed header stops at a list under its last segment,
                                // creating the list on first use; the index is applied after the
                                // value is typed.
                                if (header.EnumerableIndexes.Count > 0 && lastTime)
                                {
                                    if (!targetStructure.ContainsKey(currentPathPosition))
                                    {
                                        targetStructure[currentPathPosition] = new List<object>();
                                    }

                                    targetStructure = targetStructure[currentPathPosition];
                                    finalPlacementIsStructure = true;
                                }
                                else if (!targetStructure.ContainsKey(currentPathPosition) && lastTime && header.EnumerableIndexes.Count == 0)
                                {
                                    if (headersWithPrimitiveAlternativeToComplexObject.Contains(header.Name))
                                    {
                                        valueIsUnambiguousComplexObject = true;
                                    }
                                    finalPlacementIsStructure = true;
                                }
                                else if (targetStructure.ContainsKey(currentPathPosition) && lastTime)
                                {
                                    if (targetStructure[currentPathPosition] != null && targetStructure[currentPathPosition].GetType() == typeof(List<object>))
                                    {
                                        valueIsUnambiguousComplexObject = true;
                                        finalPlacementIsStructure = true;
                                    }
                                    else
                                    {
                                        throw new Exception("Item position already taken - should never be here");
                                    }
                                }
                                else
                                {
                                    // An intermediate segment gets an empty dictionary on first
                                    // use, and the walk then moves one level down.
                                    if (!targetStructure.ContainsKey(currentPathPosition) && i < subStructure.Count)
                                    {
                                        var innerStructure = new Dictionary<string, object>();
                                        targetStructure.Add(currentPathPosition, innerStructure);
                                    }

                                    targetStructure = targetStructure[currentPathPosition]; //drill down in the nest
                                    i++;
                                }
                            }

                            object formattedValue;
                            // The length check rejects text that parses but does not round-trip,
                            // so "007" and "1,000" stay strings while "42" and "1.50" become
                            // numbers, since decimal keeps trailing zeros.
                            if (decimal.TryParse(item, out var number) && number.ToString().Length == item.Length)
                            {
                                formattedValue = number;
                            }
                            else if (item == "true" || item == "True" && settings.CSVTitleCaseBooleanStringsToBoolean)
                            {
                                formattedValue = true;
                            }
                            else if (item == "false" || item == "False" && settings.CSVTitleCaseBooleanStringsToBoolean)
                            {
                                formattedValue = false;
                            }
                            else if (item == "null")
                            {
                                formattedValue = null;
                            }
                            else
                            {
                                formattedValue = item;
                            }


                            // EnumerableIndexes counts from 1: an index of 3 on an empty list adds
                            // nulls up to three items and then fills the third, and a slot that
                            // already holds a value throws.
                            if (header.EnumerableIndexes.Count > 0)
                            {
                                var index = header.EnumerableIndexes[0] - 1;
                                while (index > targetStructure.Count - 1)
                                {
                                    targetStructure.Add(null);
                                }
                                if (targetStructure[index] != null)
                                {
                                    throw new Exception("There is already an 'expanded enumerable' item at this position.  This should not be the case.");

                                }

                                targetStructure[index] = formattedValue;
                            }
                            else
                            {
                                // Replaces the empty dictionary that the array step appended for
                                // this line, the last item of the list, with the plain value; a
                                // non-empty one throws.
                                if (valueIsUnambiguousComplexObject && targetStructure.ContainsKey(currentPathPosition))
                                {
                                    if (targetStructure[currentPathPosition][targetStructure[currentPathPosition].Count - 1].Count > 0)
                                    {
                                        throw new Exception("dictionary should be empty at this point");
                                    }

                                    targetStructure[currentPathPosition][targetStructure[currentPathPosition].Count - 1] = formattedValue;
                                }
                                else
                                {
                                    // Dictionary.Add would throw on a duplicate key, and the path
                                    // walk reaches this only when the key was still missing.
                                    targetStructure.Add(currentPathPosition, formattedValue);
                                }

                            }

                        }
                    }
                    j++; //increment the property (column) within the current line
                }
                lineIndex++; //the loop over headers ends and we move down a line
            }
            #endregion

            var opts = new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            };

            // The dynamic argument is serialized as either a dictionary or a list, depending on
            // whether the top level was turned into an array.
            string result = JsonSerializer.Serialize(topOfStructureArray, opts);

            return UnescapeUnicodeCharacters(result);

        }

        #endregion
    }
