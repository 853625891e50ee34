/*
 * Converts a tree of JsonNode values into a table and writes it out as CSV or HTML. The
 * constructor walks the tree through Setup and AddValue, filling the inherited list of per-line
 * dictionaries keyed by JSON path, and records in nodeMap which node wrote each cell. It then
 * orders, names and filters the columns and flattens the lines into FinalMatrix, a list of string
 * rows whose first row is the heading row when one was written. Edits made in the HTML edit form
 * come back through EditAll, which finds the writing node in nodeMap. The SQL-style methods each
 * replace FinalMatrix in turn, find their columns through GetColumn and treat row 0 as headings.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using ZalnoNex;
using static ZalnoNex.JsonToCSVConverter;

/// <summary>
/// Keeps two views of the same data: the inherited list, one dictionary per output line keyed by
/// the node's original path, and FinalMatrix, the ordered string rows built from it that the output
/// and query methods work on.
/// </summary>
internal class Matrix : List<Dictionary<string, string>> {

    private string baseOutputDirectory;
    /// <summary>
    /// Maps (original key, line index) to every node that wrote that cell. A list holds more than
    /// one node only when AddValue joined values into a cell that was already filled.
    /// </summary>
    public Dictionary<Tuple<string, int>, List<JsonNode>> nodeMap = new Dictionary<Tuple<string, int>, List<JsonNode>>();
    /// <summary>
    /// The SQL-style methods and WriteToHTML treat FinalMatrix[0] as the heading row, so rows must
    /// be added after it and must keep its column order.
    /// </summary>
    public List<List<string>> FinalMatrix = new List<List<string>>();
    public JsonNode jNode;
    private bool repeatHeaderForNestedData;
    private bool lastChunk;
    private string concatenatedColumnDelimiter;
    public SettingValues settings;
    private Action<int, string> StatusCallback;
    private bool wrapDownHeaderRows;
    /// <summary>
    /// Static, so it counts Setup calls across every Matrix instance in the process, not just this
    /// one.
    /// </summary>
    public static int counterTest;
    /// <summary>
    /// Limits AddValue's progress reports to at most one every five seconds.
    /// </summary>
    private DateTime lastStatusUpdate = DateTime.UtcNow;
    private bool firstPass = true;

    public void EditAll(IDictionary<string, string> values) {

        foreach (var key in values.Keys) {
            if (key.Contains("@@@")) {
                var theValue = values[key].ToString();

                // Only the first two parts are used, so any text after a second "@@@" is ignored.
                var keyParts = key.Split(new string[] { "@@@" }, StringSplitOptions.None);
                var path = keyParts[0];
                // A line part that is not a whole number makes Convert.ToInt32 throw.
                var line = Convert.ToInt32(keyParts[1]);
                var node = Find(path, line);

                if (node == null) {
                    throw new Exception("EditAll - null was encountered");
                }

                // Key/value-pair nodes are left unchanged; only nodes holding a value receive the
                // edited text.
                if (!node.IsKeyValuePair) {
                    node.Edit(theValue);
                }
            }
        }
    }

    public JsonNode Find(string cleanedPath, int lineNumber) {
        // Turns the display name back into the original key through SortedHeaders. An unknown
        // display name leaves FirstOrDefault null, so reading the key throws; a (key, line) pair
        // with no entry makes the nodeMap lookup throw.
        var key = Tuple.Create(SortedHeaders.Where(ccc => ccc.DisplayName == cleanedPath).FirstOrDefault().OriginalNameAlsoUsedForKey, lineNumber);

        // A cell written by more than one node holds joined values, so no single node can take an
        // edit for it.
        if (nodeMap[key].Count() > 1) {
            throw new Exception("Cannot retrieve node when nested data is set to concatenate");
        }
        return nodeMap[key][0];
    }

    /// <summary>
    /// Scans every nodeMap entry for the given line, so the cost grows with the total cell count.
    /// Setup uses the result to copy a line's values onto later lines.
    /// </summary>
    public List<JsonNode> AllNodesInLine(int lineNumber) {
        var myNodes = new List<JsonNode>();
        foreach (var key in nodeMap) {
            if (key.Key.Item2 == lineNumber) {
                if (key.Value.Count() > 1) {
                    throw new Exception("Cannot retrieve node when nested data is set to concatenate");
                }
                myNodes.Add(key.Value[0]);
            }
        }
        return myNodes;
    }

    public long CurrentHeight {
        get {
            return this.Count();
        }
    }

    /// <summary>
    /// The title is matched case-insensitively against the end of each key, so "id" matches
    /// "user.id" and "ID". Values come line by line in dictionary order.
    /// </summary>
    public List<String> AllValuesWithTitleEndingWith(string title) {
        var lst = new List<string>();
        var matchTitle = title.ToLower();

        foreach (var line in this) {
            foreach (var pair in line) {
                if (pair.Key.ToLower().EndsWith(matchTitle)) {
                    lst.Add(pair.Value);
                }
            }
        }

        return lst;
    }

    /// <summary>
    /// Each entry is a column name or a quoted or numeric constant. Constants resolve to index -1
    /// through GetColumn and IndexOf. The result replaces all the named columns with one column
    /// placed where the first named column stood among the columns that stay. For example,
    /// ["a", "'-'", "b"] with a=1 and b=2 gives "1-2".
    /// </summary>
    public void ConcatenateColumns(List<string> columnsOrConstants, string newName, bool add) {
        var newMatrix = new List<List<string>>();
        // GetColumn returns quoted or numeric constants unchanged, so IndexOf gives -1 for them
        // unless a heading has the same text.
        var indexesToConcatenate = columnsOrConstants
            .Select(c => FinalMatrix[0].IndexOf(GetColumn(c)))
            .ToList();

        var oldHeaderRow = FinalMatrix[0];
        // Finds the first real column. When every entry is a constant, the default of the header
        // count puts the new column at the end.
        var firstColumnIndex = indexesToConcatenate.Where(i => i != -1).DefaultIfEmpty(oldHeaderRow.Count).First();
        // Counts the surviving columns in front of the first named column. For headings [x,a,y,b]
        // and ["a","b"], the indexes are [1,3], so one kept column (x) lies before index 1 and the
        // new column lands between x and y.
        var newColumnIndex = Enumerable.Range(0, firstColumnIndex).Count(i => !indexesToConcatenate.Contains(i));

        var newHeaderRow = new List<string>(
                oldHeaderRow
                .Select((cc, index) => new { cc, index })
                .Where(cc => !indexesToConcatenate.Contains(cc.index))
                .Select(cc => cc.cc)
                .ToList()
            );

        newHeaderRow.Insert(newColumnIndex, newName);

        newMatrix.Add(newHeaderRow);

        // Row 0 was handled above as the heading row, so only data rows are rebuilt here.
        foreach (var oldRow in FinalMatrix.Skip(1)) {
            var newRow = new List<string>();
            var origIndex = 0;
            foreach (var oldCell in oldRow) {
                if (!indexesToConcatenate.Contains(origIndex)) {
                    newRow.Add(oldCell);
                }
                origIndex += 1;
            }

            if (add) {
                var sbNewCell = new StringBuilder();
                // Moves in step with indexesToConcatenate, so a -1 entry reads the constant at the
                // same position in columnsOrConstants.
                var constantOrConstantNumberIndex = 0;
                foreach (var currentIndex in indexesToConcatenate) {
                    if (currentIndex == -1) {
                        // Quote characters are removed, so the entry "'-'" adds a plain "-".
                        sbNewCell.Append(columnsOrConstants[constantOrConstantNumberIndex]
                            .Replace("\"", "")
                            .Replace("'", ""));
                    } else {
                        sbNewCell.Append(oldRow[currentIndex]);
                    }
                    ++constantOrConstantNumberIndex;
                }

                newRow.Insert(newColumnIndex, sbNewCell.ToString());
            } else {
                // With add false the two operands are subtracted. For a=5 and b=3 the new cell is
                // "2". Convert.ToDecimal throws on text that is not a number.
                if (indexesToConcatenate.Count() != 2) {
                    throw new Exception("only simple subtraction currently support");
                }
                var a = Convert.ToDecimal(indexesToConcatenate[0] == -1 ? columnsOrConstants[0] : oldRow[indexesToConcatenate[0]]);
                var b = Convert.ToDecimal(indexesToConcatenate[1] == -1 ? columnsOrConstants[1] : oldRow[indexesToConcatenate[1]]);

                newRow.Insert(newColumnIndex, (a - b).ToString());
            }

            newMatrix.Add(newRow);
        }

        // Only FinalMatrix changes; the line dictionaries, nodeMap and SortedHeaders keep the
        // earlier layout.
        FinalMatrix = newMatrix;
    }

    /// <summary>
    /// Matches every double quote; FixQuotes uses it to double them for CSV output.
    /// </summary>
    private Regex rFixQuotes = new Regex("\"");
    /// <summary>
    /// The headings after ordering and filtering, in output order. Find relies on it to turn a
    /// display name back into an original key.
    /// </summary>
    private List<Heading> SortedHeaders = new List<Heading>();

    /// <summary>
    /// Leaves settings and every other field unset; CrossJoinWith uses it to hold only a
    /// FinalMatrix.
    /// </summary>
    public Matrix() {
    }

    /// <summary>
    /// The steps run in a fixed order: build lines, add extra and formula columns, order the
    /// headings, set display names, apply priorities, filter columns and rows, flatten into
    /// FinalMatrix, then rename headings and convert dates. Each later step reads what the one
    /// before it produced.
    /// </summary>
    public Matrix(
        SettingValues settings,
        JsonNode jNode,
        string concatenatedColumnDelimiter,
        bool lastChunk,
        string baseOutputDirectory,
        bool wrapHeaderRowsDown,
        bool firstPass,
        bool smartOrdering = true,
        List<Heading> header = null,
        List<KeyValuePair<string, string>> extraColumnValues = null,
        bool repeatHeaderForNestedData = false,
        List<string> columnOrderPriorities = null,
        Action<int, string> StatusCallback = null
    ) {
        this.settings = settings;
        this.concatenatedColumnDelimiter = concatenatedColumnDelimiter;
        this.wrapDownHeaderRows = wrapHeaderRowsDown;
        this.StatusCallback = StatusCallback;
        this.repeatHeaderForNestedData = repeatHeaderForNestedData;
        this.firstPass = firstPass;
        this.lastChunk = lastChunk;
        this.jNode = jNode;
        this.baseOutputDirectory = baseOutputDirectory;
        AddLine(); // pre-build the first row of JSON
        Setup(jNode);//build the matrix of values and rows for the source json data



        // Each extra pair is added to every line that exists after Setup. It is added with
        // recursivelyAdded true, so AddValue does not wrap it down a second time.
        if ((extraColumnValues != null) && (extraColumnValues.Count() > 0)) {
            foreach (var extraColumnValue in extraColumnValues) {
                for (int j = 0; j < this.Count(); j++) {
                    // Every extra value gets its own "zalnonex_reference_" column, repeated on
                    // every row built so far, so it is not wrapped down again.
                    AddValue(j, "zalnonex_reference_" + extraColumnValue.Key, extraColumnValue.Value, null, true, false);
                }
            }
        }

        // For each formula and each line, the heading and the value come either from the literal
        // text or from that line's value in the named column. If a referenced column is missing
        // from a line, that line gets nothing. Dictionary.Add throws if the line already has the
        // heading.
        foreach (var formula in settings.FormulaCells) {
            foreach (var row in this) {
                string fieldName = null, fieldValue = null;
                if (formula.HeadingType == SettingValues.FormulaType.ColumnNameOfRowValue) {
                    if (row.ContainsKey(formula.Heading)) {
                        fieldName = row[formula.Heading];
                    }
                } else if (formula.HeadingType == SettingValues.FormulaType.Literal) {
                    fieldName = formula.Heading;
                } else {
                    throw new Exception("Formula type not recognised");
                }

                if (formula.ValueType == SettingValues.FormulaType.ColumnNameOfRowValue) {
                    if (row.ContainsKey(formula.Value)) {
                        fieldValue = row[formula.Value];
                    }
                } else if (formula.ValueType == SettingValues.FormulaType.Literal) {
                    fieldValue = formula.Value;
                } else {
                    throw new Exception("Formula type not recognised");
                }

                if (fieldName != null && fieldValue != null) {
                    row.Add(fieldName, fieldValue);
                }
            }
        }

        // Maps each original key to its position in header. It is rebuilt after every insert,
        // because an insert shifts the positions of later headings.
        IDictionary<string, int> columnHeadingsAlreadySeenAndIndexMap;

        // A header passed in from an earlier call keeps its order, and keys it already holds keep
        // their positions. Only new keys get placed.
        if (header == null) {
            header = new List<Heading>();
        }

        columnHeadingsAlreadySeenAndIndexMap = new Dictionary<string, int>();
        foreach (var line in this) {
            // Stops at 16000 keys in a single line.
            if (line.Count() > 16000) {
                throw new Exception("Too many columns");
            }
            // maxIndexSoFar is the position of the last heading already placed in this line, so a
            // new key goes right after its left neighbour. For header [a,c] and a line with a, b,
            // c: a is at 0, b is inserted at 1, and c is then found at 2.
            int maxIndexSoFar = -1;
            int firstKeyIndex = -1;


            foreach (var col in line) {
                if (columnHeadingsAlreadySeenAndIndexMap.ContainsKey(col.Key)) {
                    maxIndexSoFar = columnHeadingsAlreadySeenAndIndexMap[col.Key];
                } else {
                    var found = header.Where(h => h.OriginalNameAlsoUsedForKey == col.Key).FirstOrDefault();

                    if (found != null) {
                        maxIndexSoFar = header.IndexOf(found);
                        columnHeadingsAlreadySeenAndIndexMap[col.Key] = maxIndexSoFar;
                    } else {
                        var item = new Heading() { OriginalNameAlsoUsedForKey = col.Key, DisplayName = null };
                        // On a later pass, new keys are added at the end so the columns already
                        // written keep their places.
                        if (firstPass) {
                            if (maxIndexSoFar <= header.Count() && maxIndexSoFar >= firstKeyIndex) {
                                header.Insert(maxIndexSoFar + 1, item);
                                maxIndexSoFar += 1;
                            } else {
                                header.Add(item);
                            }
                        } else {
                            header.Add(item);
                        }

                        // ToDictionary would throw on a repeated key; keys reach header only
                        // through the not-found branch, so each appears once.
                        columnHeadingsAlreadySeenAndIndexMap = header.ToDictionary(h => h.OriginalNameAlsoUsedForKey, h => header.IndexOf(h));
                    }
                }

            }
        }


        SortedHeaders = header;


        // Every DisplayName comes back equal to its original key, so display names and dictionary
        // keys can be used interchangeably from here on.
        SortedHeaders = SetColumnDisplayNames(SortedHeaders);

        // Sorts by (rank, original position). With priorities ["id","name"], the heading "id"
        // ranks 0, "user_id" 1, "name" 2, "first_name" 3, and all others rank last. FindIndex
        // takes the first priority a heading contains, so "name_id" ranks 1 through "id".
        if (columnOrderPriorities != null) {
            SortedHeaders = SortedHeaders.Select((Value, Index) => new { Value, Index })
            .OrderBy(item => {
                var priorityIndex = columnOrderPriorities.FindIndex(p => item.Value.DisplayName.IndexOf(p, StringComparison.OrdinalIgnoreCase) >= 0);
                if (priorityIndex == -1) {
                    priorityIndex = int.MaxValue;
                } else {
                    if (item.Value.DisplayName.Equals(columnOrderPriorities[priorityIndex], StringComparison.OrdinalIgnoreCase)) {
                        priorityIndex = (priorityIndex * 2);
                    } else {
                        priorityIndex = (priorityIndex * 2) + 1;
                    }
                }

                return (priorityIndex, item.Index);
            }).Select(item => item.Value).ToList();
        }

        var filteredHeaders = new List<Heading>();

        // If any include filter exists, a heading must contain the text of one of them, compared
        // case-insensitively. A heading that then contains any exclude text, compared
        // case-sensitively, is dropped.
        foreach (var col in SortedHeaders) {
            if (this.settings.Filters.ColumnHeadings.Count() > 0) {
                if (
                    (this.settings.Filters.ColumnHeadings.Where(c => c.Include).Count() > 0) &&
                    (!this.settings.Filters.ColumnHeadings.Exists(c => (c.Include) && col.DisplayName.ToLower().Contains(c.HeadingName.ToLower())))) {
                    continue;
                }
                if (
                    (this.settings.Filters.ColumnHeadings.Where(c => !c.Include).Count() > 0) &&
                    (this.settings.Filters.ColumnHeadings.Exists(c => (!c.Include) && col.DisplayName.Contains(c.HeadingName)))
                    ) {
                    continue;
                }
            }
            filteredHeaders.Add(col);
        }

        SortedHeaders = filteredHeaders;
        // Lines are collected first and removed afterwards, because a List cannot be changed while
        // it is being enumerated.
        var rowsToRemove = new List<Dictionary<string, string>>();
        foreach (var row in this) {
            if (!RowIncludedAfterFilter(row)) {
                rowsToRemove.Add(row);
            }
        }
        foreach (var row in rowsToRemove) {
            this.Remove(row);
        }

        // The heading row is written only when lastChunk and firstPass are both true; otherwise
        // FinalMatrix holds only data rows.
        if (lastChunk) {
            if (this.firstPass) {
                this.FinalMatrix.Add(SortedHeaders.Select(h => h.DisplayName).ToList());
            }
        }

        // Each line is laid out in SortedHeaders order, with empty text for keys it lacks. A line
        // whose values are all empty is dropped, so FinalMatrix row positions can drift from the
        // line indexes used in nodeMap.
        foreach (var line in this) {
            var lineTemp = new List<string>();
            bool includeDataRow = false;
            foreach (var columnName in SortedHeaders) {
                if (line.ContainsKey(columnName.OriginalNameAlsoUsedForKey)) {
                    var value = line[columnName.OriginalNameAlsoUsedForKey];
                    if (value == null) {
                        value = String.Empty;
                    }
                    // Turns real line breaks into the two-character texts \r and \n, so each
                    // record stays on one output line.
                    if (settings.EscapeNewLines) {
                        value = value.Replace("\r", "\\r").Replace("\n", "\\n");
                    }
                    lineTemp.Add(value);//add data based on header order
                    if (value.Length > 0) {
                        includeDataRow = true;
                    }
                } else {
                    lineTemp.Add(String.Empty);
                }
            }
            if (includeDataRow) {
                //only add a data row if things actually exists in the row
                this.FinalMatrix.Add(lineTemp);
            }
        }

        // Renaming touches only FinalMatrix[0]. SortedHeaders, and so the HTML headings and Find,
        // keep the earlier names.
        ApplyColumnRenameRules(settings.ColumnRenameRules);

        ApplyDateConversions();
    }

    /// <summary>
    /// Used only when WriteToCSV quotes fields; unquoted output is written as stored.
    /// </summary>
    private string DecodeString(string theValue) {
        if (settings.DecodeHTML) {
            return System.Web.HttpUtility.HtmlDecode(theValue);
        } else {
            return theValue;
        }
    }

    /// <summary>
    /// Lines are gathered first and removed after the loop, so the list is not changed while it is
    /// being enumerated.
    /// </summary>
    private void RemoveEmptyLines() {
        var linesToRemove = new List<Dictionary<string, string>>();
        var lineIndex = 0;
        foreach (var line in this) {
            lineIndex += 1;
            var lineHasSomething = false;
            foreach (var pair in line) {
                // A value holding only two double-quote characters counts as empty as well.
                if (!(String.IsNullOrEmpty(pair.Value) || (pair.Value == "\"\""))) {
                    lineHasSomething = true;
                }

                if (!lineHasSomething) {
                    linesToRemove.Add(line);
                }
            }
        }

        foreach (var emptyLine in linesToRemove) {
            this.Remove(emptyLine);
        }
    }

    /// <summary>
    /// Reversing moves the heading row to the end. Under firstPass, the flag under which the
    /// constructor may add that row, the last row is moved back to the front.
    /// </summary>
    public void ReverseRows() {
        this.FinalMatrix.Reverse();
        if (firstPass) {
            var headerRow = this.FinalMatrix[this.FinalMatrix.Count() - 1];
            this.FinalMatrix.Remove(headerRow);
            this.FinalMatrix.Insert(0, headerRow);
        }
    }

    private void AddLine() {
        this.Add(new Dictionary<string, string>());
    }

    /// <summary>
    /// Throws on an empty list. The constructor's first AddLine means a built matrix always has at
    /// least one line.
    /// </summary>
    private Dictionary<string, string> LastLine {
        get {
            return this[this.Count - 1];
        }
    }

    public void AddValue(int lineIndex, string key, string value, JsonNode jsonNodeForReference, bool recursivelyAdded, bool canConcatenate) {
        // Empty values are dropped before anything else unless the setting keeps them, so they get
        // no cell, no wrap-down and no nodeMap entry.
        if ((value == null || value == String.Empty) && !this.settings.IncludeEmptyValuesInCSVResult) {
            //do nothing if we have been setup to ignore empty data
            return;
        }
        //if the matrix needs another row, let's add it.
        while (this.Count() - 1 < lineIndex) {
            AddLine();
        }

        // With canConcatenate the new value is appended using
        // settings.ConcatenatedColumnsDelimiter, so "a" and then "b" with ";" give "a;b".
        // Otherwise a second write to the same cell throws, with its own message when the parent's
        // key equals ColumnNameMarkerForKeysWrittenOnRows.
        if (this[lineIndex].ContainsKey(key)) {
            if (canConcatenate) {
                this[lineIndex][key] = this[lineIndex][key] + settings.ConcatenatedColumnsDelimiter + value;
            } else {
                if (jsonNodeForReference.parent != null &&
                    jsonNodeForReference.parent.KeyValueKey != null &&
                    jsonNodeForReference.parent.KeyValueKey == settings.ColumnNameMarkerForKeysWrittenOnRows
                ) {
                    throw new Exception("Key uses reserved character.  Adjust settings to allow for this particular conversion to work");
                } else {
                    throw new Exception("Key already exists");
                }
            }
        } else {
            this[lineIndex][key] = value;
        }

        // Wrapping down copies the value onto the following lines, so rows produced by nested data
        // repeat this value. An empty MatrixColumns lets every key wrap; otherwise a key wraps if
        // an include entry names it or if an exclude entry names a different key.
        if (wrapDownHeaderRows) {
            if (!recursivelyAdded) {
                if (
                    (settings.MatrixColumns.Count() == 0) ||
                    settings.MatrixColumns.Exists(cc => (cc.Include) && (cc.HeadingName.ToLower() == key.ToLower())) ||
                    settings.MatrixColumns.Exists(cc => (!cc.Include) && (cc.HeadingName.ToLower() != key.ToLower()))
                ) {
                    int itemMatrixHeight = 1;
                    // A key/value pair written on rows covers its own height. Otherwise the height
                    // is the larger of the summed heights of the row-written siblings under the
                    // grandparent and the tallest sibling of the nearest qualifying ancestor.
                    if (jsonNodeForReference.KeyValuePairWrittenOnRows) {
                        itemMatrixHeight = jsonNodeForReference.MatrixHeight;
                    } else {
                        int maxKeyValuePairWrittenOnRowsHeight = 0;
                        if ((jsonNodeForReference.parent != null) && (jsonNodeForReference.parent.parent != null)) {
                            maxKeyValuePairWrittenOnRowsHeight = jsonNodeForReference.parent.parent.Children.Where(ss => ss.KeyValuePairWrittenOnRows).Sum(ss => ss.MatrixHeight);
                        }

                        // The nearest ancestor that has a parent, has height 1 or is written on
                        // rows, does not extend downwards, and has a sibling taller than one line.
                        // Its tallest sibling sets how far the value must be repeated.
                        var nodeThatWrotePreviousValues = jsonNodeForReference.Ancestors.Where(a => {
                            if (a.parent != null) {
                                if (a.MatrixHeight == 1 || a.KeyValuePairWrittenOnRows) {
                                    if (!a.EnumerableThatExtendsDownwards) {
                                        return a.parent.Children.Max(c => c.MatrixHeight) > 1;
                                    }
                                }
                            }
                            return false;
                        }).FirstOrDefault();

                        if (nodeThatWrotePreviousValues != null) {
                            itemMatrixHeight = nodeThatWrotePreviousValues.parent.Children.Max(c => c.MatrixHeight);
                        }

                        if (maxKeyValuePairWrittenOnRowsHeight > itemMatrixHeight) {
                            itemMatrixHeight = maxKeyValuePairWrittenOnRowsHeight;
                        }
                    }

                    for (int i = 1; i < itemMatrixHeight; i++) {
                        AddValue(lineIndex + i, key, value, jsonNodeForReference, true, canConcatenate);
                    }
                }
            }
        }
        // Every stored value is recorded against its node, wrapped copies included, so an edit to
        // any line can find the node.
        var nodeKey = Tuple.Create(key, lineIndex);
        if (nodeMap.ContainsKey(nodeKey)) {
            nodeMap[nodeKey].Add(jsonNodeForReference);
        } else {
            nodeMap.Add(nodeKey, new List<JsonNode> { jsonNodeForReference });
        }

        // Reports only with a callback set, only on the first pass of the last chunk, and at most
        // every five seconds. The percentage is lines built over the root's height: 250 of 1000
        // gives 25.
        if (
            (StatusCallback != null) &&
            (lastStatusUpdate.AddSeconds(5) < DateTime.UtcNow) &&
            (firstPass) &&
            (lastChunk)
        ) {
            lastStatusUpdate = DateTime.UtcNow;
            var percent = Convert.ToInt32((Convert.ToDecimal(CurrentHeight) / Convert.ToDecimal(jsonNodeForReference.RootNode.MatrixHeight)) * Convert.ToDecimal(100));
            StatusCallback(percent, "writing..." + CurrentHeight.ToString());
        }
    }

    /// <summary>
    /// Walks the tree depth first and writes each node at its own MatrixLineIndex. Primitives write
    /// their value, containers recurse into their children in order, and nodes written on rows also
    /// write their key.
    /// </summary>
    public void Setup(JsonNode jNode) {
        counterTest++;
        // In SingleColumn mode only the first concatenated element is processed: no concatenated
        // ancestor and an index of 0 or less. It writes the parent's joined value; later elements
        // and their subtrees are skipped so nothing is written twice.
        if ((settings.ConcatenatedNestingType != SettingValues.ConcatenatedColumnNestingTypeEnum.SingleColumn) || !jNode.ConcatenatedValue || (jNode.parent == null) || ((!jNode.Ancestors.Exists(a => a.ConcatenatedValue)) && (jNode.IndexOfEnumerable <= 0))) {
            if (settings.ConcatenatedNestingType == SettingValues.ConcatenatedColumnNestingTypeEnum.SingleColumn && jNode.ConcatenatedValue) {
                AddValue(jNode.MatrixLineIndex, jNode.Path, jNode.parent.GetConcatenatedValue(false), jNode, false, false);
            } else if (jNode.IsPrimitive) {
                // In SeparateColumns mode, concatenated primitives may share a path on one line,
                // so AddValue joins them instead of throwing.
                if (jNode.ConcatenatedValue && settings.ConcatenatedNestingType == SettingValues.ConcatenatedColumnNestingTypeEnum.SeparateColumns) {
                    AddValue(jNode.MatrixLineIndex, jNode.Path, jNode.PrimitiveValue.ToString(), jNode, false, true);
                } else {
                    AddValue(jNode.MatrixLineIndex, jNode.Path, jNode.PrimitiveValue.ToString(), jNode, false, false);
                }
            } else {
                foreach (var childNode in jNode.Children) {
                    // For the second and later elements of a list that extends downwards, values
                    // from other nodes on the first child's line are written again, offset by the
                    // element's index. Each new row then repeats its heading values.
                    if (repeatHeaderForNestedData && childNode.EnumerableThatExtendsDownwards && childNode.IndexOfEnumerable > 0) {
                        var ancestorValuesToWriteOutAgain = AllNodesInLine(jNode.Children[0].MatrixLineIndex);
                        foreach (var ancestorValueToWriteOutAgain in ancestorValuesToWriteOutAgain) {
                            if (!ancestorValueToWriteOutAgain.Ancestors.Contains(jNode)) {
                                AddValue(ancestorValueToWriteOutAgain.MatrixLineIndex + childNode.IndexOfEnumerable, ancestorValueToWriteOutAgain.Path, ancestorValueToWriteOutAgain.PrimitiveValue.ToString(), ancestorValueToWriteOutAgain, false, false);
                            }
                        }
                    }
                    // The key is written as a value under the child's path before the child's own
                    // contents, so it lands on the child's line.
                    if (childNode.KeyValuePairWrittenOnRows) {
                        AddValue(childNode.MatrixLineIndex, childNode.Path, childNode.KeyValueKey, childNode, false, false);
                    }
                    Setup(childNode);
                }
            }
        }
    }

    /// <summary>
    /// The directory and file name are joined by plain concatenation, so baseOutputDirectory must
    /// end with a separator for the file to land inside it.
    /// </summary>
    public string CSVFileName {
        get {
            return Path.GetFullPath(baseOutputDirectory + ID + settings.Extension);
        }
    }

    /// <summary>
    /// Both branches leave each DisplayName equal to its original key. When names and references
    /// are all distinct the result is new Heading objects; otherwise the caller's own headings are
    /// changed in place and returned.
    /// </summary>
    public List<Heading> SetColumnDisplayNames(List<Heading> theList) {
        var listToReturn = new List<Heading>();

        var atLeastOneCollision = false;

        // first, make sure it is not already specified

        foreach (var item in theList) {
            var newItem = new Heading();
            newItem.OriginalNameAlsoUsedForKey = item.OriginalNameAlsoUsedForKey;
            newItem.DisplayName = item.OriginalNameAlsoUsedForKey;
            if (listToReturn.Exists(h => h.DisplayName == newItem.DisplayName)) {
                atLeastOneCollision = true;
            } else {
                listToReturn.Add(newItem);
            }
        }

        if ((!atLeastOneCollision) && (theList.Distinct().Count() == theList.Count())) {
            return listToReturn;
        } else {
            foreach (var item in theList) {
                item.DisplayName = item.OriginalNameAlsoUsedForKey;
            }
        }

        return theList;

    }

    /// <summary>
    /// A filter entry matches when the row's value in that column equals the value of any entry for
    /// the same heading, or when the entry's value is "[EMPTY]" and the row lacks the column. With
    /// include entries status=open and status=closed, a closed row matches both, so values for one
    /// heading act as alternatives.
    /// </summary>
    public bool RowIncludedAfterFilter(Dictionary<string, string> row) {
        if (this.settings.Filters.ColumnValues.Count() == 0) {
            return true;
        }

        bool doNotExclude = true;
        foreach (var columnValue in this.settings.Filters.ColumnValues) {
            if (row.ContainsKey(columnValue.HeadingName) && this.settings.Filters.ColumnValues.Any(ccvv => ccvv.HeadingName == columnValue.HeadingName && row[columnValue.HeadingName] == ccvv.ValueName) ||
                ((columnValue.ValueName == "[EMPTY]") && !row.ContainsKey(columnValue.HeadingName))
                ) {

                // A match on an exclude entry drops the row, and a miss on an include entry drops
                // it too. Any single such entry is enough.
                if (!columnValue.Include) {
                    doNotExclude = false;
                }
            } else {
                if (columnValue.Include) {
                    doNotExclude = false;
                }
            }
        }
        return doNotExclude;
    }

    public void WriteToDBTable(string server, string database, string table, string userId, string password, List<string> fields, SQLTask task) {
    }

    /// <summary>
    /// Doubles each double quote for CSV, so a"b becomes a""b.
    /// </summary>
    private string FixQuotes(string x) {
        return rFixQuotes.Replace(x, "\"\"");
    }

    public WriteToCSVResponse WriteToCSV(string path, bool append, string excludeColList = "", string reference = "", bool applyColFilterForViewData = false) {
        var response = new WriteToCSVResponse();

        var separator = settings.Delimeter;

        // Without append, an existing file is deleted first so the output holds only this matrix.
        if (!append && File.Exists(path)) {
            File.Delete(path);
        }

        // The byte order mark is written only when WriteUTF8ByteOrderMarkAtTopOfFile is set.
        using (StreamWriter sw = new StreamWriter(path, append, new UTF8Encoding(this.settings.WriteUTF8ByteOrderMarkAtTopOfFile))) {
            if (settings.IncludeCarriageReturn == false) {
                sw.NewLine = "\n";
            } else {
                sw.NewLine = "\r\n";
            }

            //iterate the final matrix
            foreach (var line in FinalMatrix) {
                String joinedLine;

                // Only quoted output is HTML-decoded and escaped: He said "hi" becomes "He said
                // ""hi""". Unquoted fields are joined exactly as stored, delimiters included.
                if (settings.PlaceQuotesAroundEachField) {
                    joinedLine = String.Join(separator, line.Select(x => String.Format("\"{0}\"", FixQuotes(DecodeString(x)))));
                } else {
                    joinedLine = String.Join(separator, line);
                }

                sw.WriteLine(joinedLine);
            }

            sw.Close();
        }

        // Returns the ordered, filtered headings, which do not include later rename rules.
        response.header = SortedHeaders;

        response.success = true;

        return response;
    }

    public class WriteToCSVResponse {
        public bool success = false;
        public List<Heading> header = new List<Heading>();
    }

    private string m_ID = null;

    /// <summary>
    /// Created on first use from a new GUID without dashes, giving 32 hex characters. It then stays
    /// the same for the life of the instance, so CSVFileName is stable.
    /// </summary>
    public string ID {
        get {
            if (m_ID == null) {
                m_ID = Guid.NewGuid().ToString().Replace("-", String.Empty);
            }

            return m_ID;
        }
    }

    /// <summary>
    /// Joins every digit in order, so "a1b22" gives 122. No digits, or more digits than a long can
    /// hold, give 0.
    /// </summary>
    private long GetAllNumbers(string txt) {
        string justNumbers = String.Empty;

        for (int i = 0; i < txt.Length; i++) {
            if (Char.IsDigit(txt[i]))
                justNumbers += txt[i];
        }

        try {
            if (justNumbers.Length > 0) {
                return Convert.ToInt64(justNumbers);
            } else {
                return 0;
            }
        } catch { return 0; }
    }

    /// <summary>
    /// Keeps every character that is not a digit, so "a1b22" gives "ab".
    /// </summary>
    private string GetTextOnly(string txt) {
        string justtext = String.Empty;

        for (int i = 0; i < txt.Length; i++) {
            if (!Char.IsDigit(txt[i]))
                justtext += txt[i];
        }

        return justtext;
    }

    int counter = 0;

    /// <summary>
    /// Returns the counter after incrementing it; WriteToHTML resets it to 0 first.
    /// </summary>
    public int CountIncrement() {
        counter++;

        return counter;
    }

    /// <summary>
    /// Headings come from SortedHeaders and rows from FinalMatrix without its first row, so a
    /// heading row must be present. The heading names also form the edit-input names that Find
    /// resolves.
    /// </summary>
    public bool WriteToHTML(string outputPath, bool editMode = false, bool epochToReadableDate = false, string requestID = "", bool displayheaderAndFooter = true, bool truncate = true, bool smartOrdering = true, List<ZalnoNex.JsonToCSVConverter.UnzippedFile> UnzippedFiles = null) {
        counter = 0;

        return ListToHTML(
            outputPath, //outputPath, List<string> sortedHeaders, 
            this.SortedHeaders.Select(hh => hh.DisplayName).ToList(),
            FinalMatrix.Skip(1).ToList(), //List<List<string>> rows, 
            editMode, //bool editMode = false,
            epochToReadableDate, //bool epochToReadableDate = false, 
            requestID, //string requestID = "", 
            displayheaderAndFooter, //bool displayheaderAndFooter = true, 
            truncate, //bool truncate = true, 
            smartOrdering, //bool smartOrdering = true, 
            UnzippedFiles //List<ZalnoNex.JsonToCSVConverter.UnzippedFile> UnzippedFiles = null
        );
    }

    /// <summary>
    /// The first record is used as the headings. Quoted fields are recognised only when the
    /// delimiter is a comma.
    /// </summary>
    public static bool CSVToHTML(string csvPath, string delimeter, string outputPath, bool editMode = false, bool epochToReadableDate = false, string requestID = "", bool displayheaderAndFooter = true, bool truncate = true, bool smartOrdering = true) {
        using (NotVisualBasic.FileIO.CsvTextFieldParser parser = new NotVisualBasic.FileIO.CsvTextFieldParser(csvPath)) {
            parser.Delimiters = new string[] { delimeter };
            parser.HasFieldsEnclosedInQuotes = (delimeter == ",");

            var sortedHeaders = parser.ReadFields().ToList();

            var rows = new List<List<string>>();

            while (!parser.EndOfData) {
                //Processing row	
                var fields = parser.ReadFields().ToList();
                rows.Add(fields);
            }


            return Matrix.ListToHTML(
                outputPath, //outputPath, List<string> sortedHeaders, 
                sortedHeaders, //List<string> sortedHeaders, 
                rows, //List<List<string>> rows, 
                editMode, //bool editMode = false,
                epochToReadableDate, //bool epochToReadableDate = false, 
                requestID, //string requestID = "", 
                displayheaderAndFooter, //bool displayheaderAndFooter = true, 
                truncate, //bool truncate = true, 
                smartOrdering //bool smartOrdering = true, 
            );

        }
    }

    /// <summary>
    /// Builds one HTML table in memory and appends it to outputPath. An existing file keeps its
    /// content and the table is added after it.
    /// </summary>
    public static bool ListToHTML(
        string outputPath,
        List<string> sortedHeaders,
        List<List<string>> rows,
        bool editMode = false,
        bool epochToReadableDate = false,
        string requestID = "",
        bool displayheaderAndFooter = true,
        bool truncate = true,
        bool smartOrdering = true,
        List<ZalnoNex.JsonToCSVConverter.UnzippedFile> UnzippedFiles = null,
        bool truncateLongCells = true,
        bool applyAntiXss = true,
        bool relativeCSS = true) {

        var html = new StringBuilder();

        if (displayheaderAndFooter) {
            if (relativeCSS) {
                // The stylesheet path is relative to the output file, so the page is styled only
                // where that folder layout exists.
                html.Append(@"<!DOCTYPE html><html><head><link rel=""stylesheet"" type=""text/css"" href=""../css/style.css"" /></head>");
            } else {

                html.Append(@"<!DOCTYPE html><html><head> <meta charset=""UTF-8"">

                        <style>
                         body {
                            margin-left: 0 auto !important;
                            margin-right: 0 auto !important;
                            min-height: 1200px;
                            min-width: 800px;
                            margin-bottom   : 30px;
                            display: table; /* if not, table does not push outer divs wider */
                        }

                        img {
                           width: 200px;
                        }

                        table 
                        {
                            margin-top: 20px;
                            float: none !important;
                        }

                        tbody tr:nth-child(odd) {
                           background-color: rgba(245, 245, 245, 0.5);
                        }

                        tbody tr:nth-child(even) {
                           background-color: rgba(255,255,255,.5);
                        }


                        th {
                            background-color: #9AFF9A;
                            font-weight: bold;
                            text-align: center;
                        }

                        th, td {
                            padding-left: 5px;
                            padding-right: 5px;
                            white-space: nowrap;
                        }

                        </style>

                        </head>

                        ");
            }

            html.Append(@"<body><div id=""mockup-page"">");
            if (editMode) {
                html.Append(@"<input type=""submit"" class=""button"" id=""convert_to_json"" name=""convert_to_json"" value=""Convert To JSON"" />");
            }
        }


        html.Append(@"<div id=""mockup-page""><table><tr>");

        foreach (var column in sortedHeaders) {
            // Heading text is HTML-encoded so names containing markup characters show as text.
            var encoder = System.Text.Encodings.Web.HtmlEncoder.Default;
            html.Append("<th>" + encoder.Encode(column) + "</th>");
        }
        html.Append("</tr>");


        var lineNumber = 0;
        var hasTruncated = false;
        foreach (var rawLineData in rows) {
            var rawLineDataCountIndex = 0;
            // Outside edit mode, once the HTML passes 200000 characters and more than three rows
            // are written, one row of notice cells is written and the loop stops. Edit mode always
            // renders every row.
            if (!editMode && truncate && (html.Length > 200000) && (lineNumber > 3)) {
                hasTruncated = true;
                html.Append(@"<tr>");

                //try not to break anything - a big table can cause the browser to crash - this means we won't
                //render more than X rows of HTML instead of making a huge file
                foreach (var column in sortedHeaders) {
                    html.Append(@"<td  class=""mockup-purchase"">"
                        + (hasTruncated ? "...truncated.<br/>Download<br/>to view<br/>entire<br/>file" : "")
                    + @"</td>");
                }

                html.Append(@"</tr>");
                break;
            }

            html.Append(@"<tr>");
            foreach (var rawData in rawLineData) {
                html.Append(@"<td><div>");
                // Only non-empty cells become inputs, named heading@@@row with row counting from 0
                // over the rows given. EditAll splits that name. The heading is looked up by cell
                // position, so a row must not have more cells than there are headings.
                if (editMode && rawData != null && rawData != String.Empty) {
                    var encoder = System.Text.Encodings.Web.HtmlEncoder.Default;
                    html.Append(@"<input name=""" + encoder.Encode(sortedHeaders[rawLineDataCountIndex]) + "@@@" + lineNumber.ToString() + @""" type=""Text"" value=""");
                }

                var sanitizedData = rawData;
                if (sanitizedData == null) {
                    sanitizedData = String.Empty;
                }

                // Outside edit mode, cells are cut to 150 characters if they contain "href",
                // otherwise to 50.
                var maxHTMLColumnLength = 0;
                if (truncateLongCells && !editMode) {
                    if (sanitizedData.Contains("href")) {
                        maxHTMLColumnLength = 150;
                    } else {
                        maxHTMLColumnLength = 50;
                    }
                }
                if (maxHTMLColumnLength > 0 && sanitizedData.Length > maxHTMLColumnLength) {
                    //truncate nicely - only the first X chars displayed.
                    sanitizedData = sanitizedData.Substring(0, maxHTMLColumnLength);

                    // After the cut, a '>' is added for each '<' without one, and a quote is added
                    // if the quote count is odd. For example, "<b>x<i" gains one '>'. Then "..."
                    // marks the cut.
                    var unclosedElementCount = sanitizedData.Where(f => f == '<').Count();
                    var closedElementCount = sanitizedData.Where(f => f == '>').Count();

                    if (unclosedElementCount > closedElementCount) {
                        sanitizedData = sanitizedData + (new string('>', unclosedElementCount - closedElementCount));
                    }

                    var unclosedAttributesCount = sanitizedData.Where(f => f == '\"').Count();

                    if ((unclosedAttributesCount % 2) > 0) {
                        sanitizedData = sanitizedData + "\"";
                    }
                    sanitizedData = sanitizedData + "...";
                }

                // Renaming "src=" stops an embedded source attribute from being kept as one, and
                // HtmlEncoder then turns the remaining markup into text.
                if (applyAntiXss) {
                    // CheckMarx - http://www.google.com?<iframe src=data:text/html,...><b>Good
                    sanitizedData = sanitizedData.Replace("src=", "aaasrc=");
                    var encoder = System.Text.Encodings.Web.HtmlEncoder.Default;
                    html.Append(
                        encoder.Encode(sanitizedData)
                    );
                } else {
                    html.Append(sanitizedData);
                }
                if (editMode && rawData != null && rawData != String.Empty) {
                    html.Append(@"""/>");
                }
                html.Append(@"</div></td>");
                rawLineDataCountIndex += 1;
            }

            html.Append(@"</tr>");
            lineNumber += 1;
        }

        html.Append(@"</table></div>");


        if (displayheaderAndFooter) {
            if (editMode) {
                // In edit mode the requestID is sent back with the form as originalJSON. EditAll
                // skips it because its name has no "@@@".
                html.Append(@"<input name=""originalJSON"" type=""hidden"" value=""" + requestID + @"""/>");
            }

            html.Append(@"</div></body></html>");
        }

        html.Replace("<script>", "</script>");


        using (StreamWriter fs = new StreamWriter(outputPath, true, new UTF8Encoding())) {
            fs.Write(html.ToString());
            fs.Close();
        }

        return true;
    }

    private bool ProbablyJSONDateValue(string theValue) {
        // Only strings of 20 to 39 characters made of digits and "TZ+:-." are considered. A
        // date-only string of 10 characters is rejected, while a full timestamp with time and zone
        // passes and is then checked by TryParse.
        if (theValue.Length >= 20 && theValue.Length < 40) {
            if (theValue.All(c => Char.IsDigit(c) || "TZ+:-.".Contains(c))) {
                // Any value TryParse accepts counts as a date; the parsed result is not kept here.
                return DateTimeOffset.TryParse(theValue, out _);
            }
        }

        return false;
    }
    /// <summary>
    /// Only unsigned digit strings qualify, so "-5" and "1.5" are rejected. The number must lie
    /// between 30 years ago and 100 years from now, counted in either seconds or milliseconds. Too
    /// many digits for a long make Convert throw, and the method returns false.
    /// </summary>
    private bool ProbablyUnixDateValue(string theValue) {
        if (theValue == null || theValue.Length == 0) {
            return false;
        }
        if (!theValue.All(c => Char.IsDigit(c))) {
            return false;
        }
        try {
            Int64 number = Convert.ToInt64(theValue);

            if (
                (
                    (number > DateTimeOffset.UtcNow.AddYears(-30).ToUnixTimeSeconds()) &&
                    (number < DateTimeOffset.UtcNow.AddYears(100).ToUnixTimeSeconds())
                ) ||
                (
                    (number > DateTimeOffset.UtcNow.AddYears(-30).ToUnixTimeMilliseconds()) &&
                    (number < DateTimeOffset.UtcNow.AddYears(100).ToUnixTimeMilliseconds())
                )
            ) {
                return true;
            }
        } catch (Exception) {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Checks case-sensitive substrings, plus "ts" as an exact match, so "Date" does not match but
    /// "update_date" does.
    /// </summary>
    private bool ProbablyDateTitle(string theTitle) {
        if (theTitle == null) {
            return false;
        }

        if (
            theTitle == "ts" ||
            theTitle.Contains("date") ||
            theTitle.Contains("state_changed_at") ||
            theTitle.Contains("deadline") ||
            theTitle.Contains("created") ||
            theTitle.Contains("recorded") ||
            theTitle.Contains("time")
        ) {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Empty input gives empty output. Any failure in parsing or formatting returns the input
    /// unchanged, so a bad value passes through as it was.
    /// </summary>
    private string ChangeDateFormat(string theDate, string newFormat, bool isUnixTime) {
        if (theDate == null || theDate == String.Empty) {
            return string.Empty;
        }
        try {
            DateTime? date = null;
            if (isUnixTime) {
                var epochNumber = Convert.ToInt64(Math.Floor(Convert.ToDecimal(theDate)));
                // These bounds are the seconds range DateTimeOffset accepts, so anything in it is
                // read as seconds. Larger values within the millisecond range are read as
                // milliseconds, and still larger ones are divided by 1000 first.
                if (epochNumber >= -62135596800L && epochNumber <= 253402300799L) {
                    date = DateTimeOffset.FromUnixTimeSeconds(epochNumber).DateTime; // for epoch times in seconds
                } else if (epochNumber >= -62135596800000L && epochNumber <= 253402300799999L) {
                    date = DateTimeOffset.FromUnixTimeMilliseconds(epochNumber).DateTime; // for standard epoch times in ms
                } else { // we are dealing with epoch times in microseconds
                    date = DateTimeOffset.FromUnixTimeMilliseconds(epochNumber / 1000).DateTime;
                }
            } else {
                // DateTime drops the offset, so the parsed clock time is formatted as written,
                // without changing its zone.
                date = DateTimeOffset.Parse(theDate).DateTime;
            }

            return date.Value.ToString(newFormat);
        } catch (Exception) {
            return theDate;
        }
    }

    internal void ApplyDateConversions() {
        if (this.FinalMatrix.Count() == 0) {
            return;
        }

        var colIndex = 0;
        // The loop runs over a copy of the headings, so headings inserted for split formats are
        // not visited again.
        foreach (var columnTitle in this.FinalMatrix[0].ToList()) {
            var testValue = String.Empty;
            // The loop keeps the last non-empty value in the column, and that one sample decides
            // whether the whole column is treated as dates.
            for (var rowIndex = 1; rowIndex < this.FinalMatrix.Count(); rowIndex++) {
                var data = this.FinalMatrix[rowIndex][colIndex];
                if (data != null && data != String.Empty) {
                    testValue = data;
                }
            }

            if (
                this.settings.ConvertEpochDates ||
                (this.settings.DateToCustomFormat != null && this.settings.DateToCustomFormat != String.Empty) ||
                this.settings.DateToISODate
                ) {

                var isUnixTime = ProbablyUnixDateValue(testValue);
                if (isUnixTime || ProbablyJSONDateValue(testValue)) {
                    string newDateFormat;

                    // A custom format takes precedence over the ISO setting; the fixed "yyyyMMdd
                    // HH:mm:ss" pattern applies only when neither is set.
                    if (this.settings.DateToCustomFormat != null && this.settings.DateToCustomFormat != String.Empty) {
                        newDateFormat = this.settings.DateToCustomFormat;
                    } else if (this.settings.DateToISODate) {
                        newDateFormat = "yyyy-MM-ddTHH:mm:ssZ";
                    } else {
                        newDateFormat = "yyyyMMdd HH:mm:ss";
                    }

                    string[] newDateFormatSplit = null;
                    // A format containing "|||" splits the output into several columns. A heading
                    // "created" with two parts gains "created__2" right after it.
                    if (newDateFormat.Contains("|||")) {
                        newDateFormatSplit = newDateFormat.Split(new string[] { "|||" }, StringSplitOptions.None);
                        for (var i = 1; i < newDateFormatSplit.Count(); i++) {
                            this.FinalMatrix[0].Insert(colIndex + i, $@"{this.FinalMatrix[0][colIndex]}__{i + 1}");
                        }
                    }

                    var dataRowIndex = 1;
                    foreach (var dateValue in FinalMatrix.Skip(1).Select(c => c[colIndex])) {
                        this.FinalMatrix[dataRowIndex][colIndex] = ChangeDateFormat(dateValue, newDateFormat, isUnixTime);
                        if (newDateFormat.Contains("|||")) {
                            // A value that failed conversion comes back without "|||", so it stays
                            // whole in the first column and the added cells get empty text.
                            var splitValues = this.FinalMatrix[dataRowIndex][colIndex].Split(new string[] { "|||" }, StringSplitOptions.None);
                            this.FinalMatrix[dataRowIndex][colIndex] = splitValues[0];
                            for (var i = 1; i < newDateFormatSplit.Count(); i++) {
                                var newVal = splitValues.Count() > 1 ? splitValues[i] : String.Empty;
                                this.FinalMatrix[dataRowIndex].Insert(colIndex + i, newVal);
                            }
                        }
                        dataRowIndex += 1;
                    }

                    if (newDateFormatSplit != null) {
                        // Skips over the inserted columns so the next heading lines up with its
                        // data again.
                        colIndex += newDateFormatSplit.Length - 1;
                    }
                }
            }

            colIndex += 1;
        }
    }

    /// <summary>
    /// Runs the subquery once per data row and appends its single result as a new column. The
    /// column is named by the alias of the parent's select field that owns this subquery.
    /// </summary>
    internal void AddColumn(ZalnoNex.JsonToCSVConverter.SQLQuery sub) {
        var newMatrix = new List<List<string>>();
        var headerRow = this.FinalMatrix[0].ToList();

        //add the extra column
        var subFieldColumn = this.FinalMatrix[0].ToList();

        var sqlField = sub.SubQueryParent.SelectFields.Where(s => s.SubQuery == sub).FirstOrDefault();
        subFieldColumn.Add(sqlField.Alias);
        newMatrix.Add(subFieldColumn);
        foreach (var originalRow in this.FinalMatrix.Skip(1)) {
            var newSql = sub.Task.SQL;

            foreach (var parameter in sub.SubQueryParameters) {
                var wherePiece = sub.Wheres.Where(w => w.Field == parameter.SubField).FirstOrDefault();
                // headerRow is a copy taken before the new heading is added, so column positions
                // match the original rows.
                string fieldVal = originalRow[headerRow.IndexOf(GetColumn(wherePiece.Field.Name))];

                // Each "tableAlias.field" reference in the SQL is replaced by the row's value in
                // single quotes, with any single quotes in the value removed.
                newSql = newSql.Replace(parameter.ReferenceField.Table.Alias + "." + parameter.ReferenceField.Name, "'" + fieldVal?.Replace("'", String.Empty) + "'");
            }

            var newRow = originalRow.ToList();

            var task = new SQLTask() {
                SQL = newSql
            };

            var query = new SQLQuery(this.settings, task) {
                SubQueryParent = sub, //tell the query to turn itself int >>> select 'foo', (select count(*) from my_table where a = b)
                IsSubquery = true
            };

            query.Execute(sub.SubQueryParent.WarningMessage);

            var newCellValue = query.SubQuerySingleValue();

            newRow.Add(newCellValue);

            newMatrix.Add(newRow);
        }

        this.FinalMatrix = newMatrix;
    }

    /// <summary>
    /// Single quotes are removed from the comparison value, so 'abc' is compared as abc. Equal and
    /// NotEqual compare text exactly; LessThan and GreaterThan convert both sides to decimal, which
    /// throws on non-numeric text. Any other operator keeps no data rows.
    /// </summary>
    internal void ApplyFilterByRow(string colName, string colValue, SQLOperator operationType) {
        colValue = colValue.Replace("'", String.Empty);

        var newCollection = new List<List<string>>();
        newCollection.Add(this.FinalMatrix[0]);

        var indexToCompare = FinalMatrix[0].IndexOf(GetColumn(colName));
        foreach (var row in this.FinalMatrix.Skip(1)) {
            if (
            (operationType == SQLOperator.Equal && row[indexToCompare] == colValue) ||
            (operationType == SQLOperator.NotEqual && row[indexToCompare] != colValue) ||
            (operationType == SQLOperator.LessThan && Convert.ToDecimal(row[indexToCompare]) < Convert.ToDecimal(colValue)) ||
            (operationType == SQLOperator.GreaterThan && Convert.ToDecimal(row[indexToCompare]) > Convert.ToDecimal(colValue))
            ) {
                newCollection.Add(row);
            }
        }

        this.FinalMatrix = newCollection;
    }

    /// <summary>
    /// Requires a single column and reduces all data rows to one joined row: a, b and c with ","
    /// give "a,b,c".
    /// </summary>
    internal void GroupConcat(string field, string separator) {
        var oldHeaderRow = this.FinalMatrix[0];

        if (oldHeaderRow.Count() > 1) {
            throw new Exception("Only one group_concat field per query is currently supported");
        }

        var newMatrix = new List<List<string>>();
        newMatrix.Add(oldHeaderRow);

        var newRow = new List<string>();
        newRow.Add(string.Join(separator, this.FinalMatrix.Skip(1).Select(r => r[0])));

        newMatrix.Add(newRow);

        this.FinalMatrix = newMatrix;
    }

    /// <summary>
    /// Pairs every data row of this matrix with every data row of the other: 3 rows by 2 rows give
    /// 6. The result holds only FinalMatrix, with no settings or SortedHeaders.
    /// </summary>
    internal Matrix CrossJoinWith(Matrix otherMatrix) {
        var newMatrix = new List<List<string>>();

        var newHeaderRow = new List<string>();
        newHeaderRow.AddRange(this.FinalMatrix[0]);
        newHeaderRow.AddRange(otherMatrix.FinalMatrix[0]);
        newMatrix.Add(newHeaderRow);

        foreach (var thisRow in this.FinalMatrix.Skip(1)) {
            foreach (var otherRow in otherMatrix.FinalMatrix.Skip(1)) {
                var newRow = new List<string>();
                newRow.AddRange(thisRow);
                newRow.AddRange(otherRow);
                newMatrix.Add(newRow);
            }
        }

        return new Matrix() {

            FinalMatrix = newMatrix
        };
    }

    /// <summary>
    /// Works like ApplyFilterByRow, but both operands come from cells of the same row.
    /// </summary>
    internal void ApplyFilterCompareCells(string columnNameToCompare1, string columnNameToCompare2, SQLOperator operationType) {
        var newCollection = new List<List<string>>();
        newCollection.Add(this.FinalMatrix[0]);

        var indexToCompare1 = FinalMatrix[0].IndexOf(GetColumn(columnNameToCompare1));
        var indexToCompare2 = FinalMatrix[0].IndexOf(GetColumn(columnNameToCompare2));
        foreach (var row in this.FinalMatrix.Skip(1)) {
                if (
                (operationType == SQLOperator.Equal && row[indexToCompare1] == row[indexToCompare2]) ||
                    (operationType == SQLOperator.NotEqual && row[indexToCompare1] != row[indexToCompare2]) ||
                    (operationType == SQLOperator.LessThan && Convert.ToDecimal(row[indexToCompare1]) < Convert.ToDecimal(row[indexToCompare2])) ||
                    (operationType == SQLOperator.GreaterThan && Convert.ToDecimal(row[indexToCompare1]) > Convert.ToDecimal(row[indexToCompare2]))
                    ) {
                    newCollection.Add(row);
                }
        }

        this.FinalMatrix = newCollection;

    }

    internal void ApplyColumnFilters(List<string> columnNames, List<string> columnAliases) {
        // When every heading has the same text up to and including its first dot, that prefix is
        // removed, so "t.a" and "t.b" become "a" and "b".
        var tablePrefixes = this.FinalMatrix[0].Select(c => c.Substring(0, c.IndexOf(".") + 1)).Distinct().ToList();
        if (tablePrefixes.Count() == 1) {
            this.FinalMatrix[0] = this.FinalMatrix[0].Select(c => c.Replace(tablePrefixes[0], String.Empty)).ToList();
        }

        // A lone "*" keeps every column as it is, after the prefix step above.
        if (columnNames.Count() == 1 && columnNames[0].Trim() == "*") {
            return;
        }

        var newMatrix = new List<List<string>>();
        var oldHeaderRow = this.FinalMatrix[0];
        var indexesToRemain = columnNames
                                  .Select(c => oldHeaderRow.IndexOf(GetColumn(c)))
                                  .ToList();

        // The alias list itself becomes the heading row, so it must line up one-to-one with
        // columnNames.
        var newHeaderRow = columnAliases;

        newMatrix.Add(newHeaderRow);

        foreach (var row in this.FinalMatrix.Skip(1)) {
            var newRow = new List<string>();
            var notEmpty = false;
            foreach (var newIndex in indexesToRemain) {
                // A row too short for a column gets empty text there. A row whose selected values
                // are all blank or whitespace is dropped.
                var theValue = row.Count > newIndex ? row.ElementAt(newIndex) : string.Empty;
                if (theValue.Trim().Length > 0) {
                    notEmpty = true;
                }
                newRow.Add(theValue);
            }

            if (notEmpty) {
                newMatrix.Add(newRow);
            }
        }

        this.FinalMatrix = newMatrix;
    }

    /// <summary>
    /// Each rule is a plain substring replacement on the heading row, applied in list order, so
    /// rules a→b then b→c turn "a" into "c".
    /// </summary>
    internal void ApplyColumnRenameRules(List<SettingValues.ColumnRenameRule> searchReplace) {
        foreach (var rule in searchReplace) {
            FinalMatrix[0] = FinalMatrix[0].Select(c => c.Replace(rule.Find, rule.Replace)).ToList();
        }
    }

    /// <summary>
    /// "t.f" needs exactly one heading that starts with t and contains f; parts after a second dot
    /// are ignored. Quoted or all-digit text is returned as a constant. Any other name tries an
    /// exact match first, then a unique substring match. For headings user.id and user.name, "name"
    /// finds user.name but "user" throws.
    /// </summary>
    internal string GetColumn(string columnSearch) {
        if (columnSearch.Contains(".")) {
            var table = columnSearch.Split('.')[0];
            var field = columnSearch.Split('.')[1];
            var columnNameSearch = FinalMatrix[0].Where(c => c.StartsWith(table) && c.Contains(field));

            if (columnNameSearch.Count() == 1) {
                return columnNameSearch.FirstOrDefault();
            } else {
                throw new Exception("Column or table name incorrect");
            }
        } else if (columnSearch.Contains("'") || columnSearch.All(c => Char.IsDigit(c))) {
            return columnSearch;
        } else {
            var columnName =
                FinalMatrix[0].Where(c => c == columnSearch).FirstOrDefault();

            if (columnName != null) {
                return columnName;
            }

            var columnNameSearch = FinalMatrix[0].Where(c => c.Contains(columnSearch));

            if (columnNameSearch.Count() == 1) {
                return columnNameSearch.FirstOrDefault();
            } else if (columnNameSearch.Count() > 1) {
                throw new Exception("More than 1 item with this column name");
            } else {
                throw new Exception("Column not found");
            }
        }
    }

    internal void ApplyDistinct() {
        var newMatrix = new List<List<string>>();
        newMatrix.Add(this.FinalMatrix[0]);

        // Each row is compared with every row already kept, so the first occurrence survives and
        // the original order is kept. The heading row is always kept.
        foreach (var newRow in this.FinalMatrix.Skip(1)) {
            // A row is kept unless a row already kept holds the same values
            if (!newMatrix.Skip(1).Any(keptRow => keptRow.SequenceEqual(newRow))) {
                newMatrix.Add(newRow);
            }
        }

        this.FinalMatrix = newMatrix;
    }

    /// <summary>
    /// Picks an encoding for a CSV file by reading it once with strict UTF-8. Any exception during
    /// that read switches to Encoding.Default, which depends on the runtime. The file is then
    /// opened again for the caller.
    /// </summary>
    public class GenericEncodingTextFieldParser {
        private NotVisualBasic.FileIO.CsvTextFieldParser txt = null;

        public NotVisualBasic.FileIO.CsvTextFieldParser Text {
            get {
                return txt;
            }
        }

        public GenericEncodingTextFieldParser(string path) {
            var encoding = Encoding.GetEncoding("UTF-8", new EncoderExceptionFallback(), new DecoderExceptionFallback());
            try {
                // The exception fallbacks make invalid UTF-8 bytes throw instead of being replaced
                // silently.
                using (var reader = new NotVisualBasic.FileIO.CsvTextFieldParser(path, encoding, true)) {
                    while (reader.ReadFields() != null) {
                    }
                }
            } catch (DecoderFallbackException) {
                encoding = Encoding.Default;
            } catch (EncoderFallbackException) {
                encoding = Encoding.Default;
            } catch (System.Exception) {
                encoding = Encoding.Default;
            }

            // This parser stays open and is returned through Text, so closing it is up to the
            // caller.
            txt = new NotVisualBasic.FileIO.CsvTextFieldParser(path, encoding, true);
        }
    }
}
