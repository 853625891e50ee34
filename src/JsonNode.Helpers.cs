using static ZalnoNex.JsonToCSVConverter;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

partial class JsonNode
{
    public static string UnescapeUnicodeCharacters(string text)
    {

        // Each escape is a backslash, a u and four hex digits, so 6 characters.
        const int unicodeLength = 6;
        var result = text;
        try
        {
            // matches \u0000 
            result = Regex.Replace(text, @"(?<!\\)(\\[U]([0-9a-f]{4}))+",
           new MatchEvaluator(
            u =>
              new string(
Enumerable.Range(
      0, u.Groups[0].Value.Length / unicodeLength)
     .Select(n =>
      (char)ushort.Parse(
        u.Groups[0].Value.Substring(
          n * unicodeLength + 2, unicodeLength - 2),
        System.Globalization.NumberStyles.AllowHexSpecifier)
       )
     .ToArray())), RegexOptions.IgnoreCase);

        }
        catch (Exception)
        {
        }
        return result;
    }
    /// <summary>
    /// Indents JSON by tracking whether the scan is inside a quoted string, toggled by unescaped
    /// quotes, and keeping a nesting depth. Outside strings, { and [ deepen the indent, a quote not
    /// directly after a colon starts a new indented line, and } or ] drop the depth before going on
    /// a new line. For example, {"a":1} becomes "{", then a tab and "a": 1 on the next line, then
    /// "}" on its own line. Input whitespace is copied as it is.
    /// </summary>
    private static string Lint(string json)
    {

        var sb = new StringBuilder();
        var stringStarted = false;
        var fieldNameStarted = false;
        var tabCount = 0;
        var itr = 0;

        foreach (char c in json)
        {
            {
                // lastChar is read from the input, not the output, so the space added after a
                // colon does not stop a value string from staying on the key's line.
                var lastChar = itr > 0 ? json[itr - 1] : '\0';

                if (!stringStarted && !fieldNameStarted)
                {

                    if (c == '{' || c == '[')
                        tabCount++;

                    if (c == '"' && lastChar != ':')
                        sb.Append(Environment.NewLine + GetTabs(tabCount));

                    else if (c == '}' || c == ']')
                        sb.Append(Environment.NewLine + GetTabs(--tabCount));
                }

                sb.Append(c);

                // Colons inside strings are skipped, so only key separators get the trailing
                // space.
                if (!fieldNameStarted && c == ':')
                {
                    sb.Append(" ");
                }

                if (!fieldNameStarted && !stringStarted && c == '\"')
                {
                    fieldNameStarted = true;
                }
                else if (fieldNameStarted && !stringStarted && c == '\"')
                {
                    fieldNameStarted = false;
                }

                // Despite its name, this flag marks the next character as escaped: a backslash
                // sets it and a second backslash clears it, so in \\" the quote still counts.
                stringStarted = c == '\\' && !stringStarted;

                itr++;
            }
        }
        return sb.ToString();
    }
    /// <summary>
    /// The parameter is object, so == compares references against each of the nine type values.
    /// </summary>
    private static bool IsPrimitiveType(object o)
    {
        return (o == dateType
                || o == stringType
                || o == intType
                || o == decimalType
                || o == floatType
                || o == doubleType
                || o == boolType
                || o == bigintType
                || o == intsmallType
            );
    }
    /// <summary>
    /// how tall does this object need to be to represent itself (if it has child objects downwards)
    /// </summary>
    public int MatrixHeight
    {
        // Starts at 1 and, for a collection, adds the height of every child that extends
        // downwards, then subtracts 1 for the node's own row. Two such children of heights 3 and 2
        // give 1+3+2-1 = 5. The result is finally raised to the tallest child of any kind, so a
        // collection whose children do not extend downwards falls to 0 and is then lifted by the
        // max.
        get
        {
            if (matrixHeight == null)
            {
                matrixHeight = 1;

                if (SomeTypeOfCollection)
                {
                    if (Children.Count > 0)
                    {
                        foreach (var child in Children)
                        {
                            if (child.EnumerableThatExtendsDownwards == true)
                            {
                                //yes...really need to add up all children's heights together
                                //they are stacked on top of each other
                                this.matrixHeight += child.MatrixHeight;
                            }
                        }
                        //dont count the root (already counted)
                        this.matrixHeight--;
                    }
                   
                }


                //lets get larger here if children were calculated as massive heights
                var maxChild = 0;
                if (Children.Count > 0)
                {
                    // Each child's height is cached after its first computation, so the repeated
                    // reads here and above recompute nothing.
                    maxChild = Children.Max(n => n.MatrixHeight);
                }
                if (maxChild > matrixHeight)
                    matrixHeight = maxChild;
            }

            return matrixHeight.Value;
        }
    }


    public int MatrixLineIndex
    {
        get
        {
            if (matrixIndex == null)
            {
                if (parent == null)
                    this.matrixIndex = 0;
                else if (EnumerableThatExtendsDownwards)
                {
                    var i = IndexOfEnumerable;


                    JsonNode lastEnumerable = null;
                    //look to earlier siblings to learn where i should start
                    while (i > 0)
                    {
                        i--;
                        if (parent.Children[i].EnumerableThatExtendsDownwards)
                        {
                            lastEnumerable = parent.Children[i];
                            break;
                        }
                    }

                    if (lastEnumerable == null)
                    {
                        //looked everywhere...use my parent's beginning
                        this.matrixIndex = this.parent.MatrixLineIndex;
                    }
                    else
                    {
                        this.matrixIndex = lastEnumerable.MatrixLineIndex + lastEnumerable.MatrixHeight;
                    }
                }
                else
                {
                    //last resort...you are in the middle of stuff, so inherit your parents
                    this.matrixIndex = this.parent.MatrixLineIndex;
                }

            }

            return matrixIndex.Value;
        }
    }

    public bool IsKeyValuePair
    {
        get
        {
            return (bool)m_isKeyValuePair;
        }
    }
    /// <summary>
    /// Compares only the runtime type name, so any KeyValuePair with two type arguments matches,
    /// whatever those arguments are.
    /// </summary>
    public static bool IsObjectKeyValuePair(object o)
    {
        if (o == null)
            return false;


        return o.GetType().Name == "KeyValuePair`2";
    }

    /// <summary>
    /// Double-quoted runs are stripped first so that brackets inside strings are not counted. Only
    /// a count per bracket kind is kept, not nesting order. The counters are unsigned inside
    /// checked, so a closer seen before its opener, as in ")(", overflows below zero, throws and
    /// returns false. Otherwise the result is true only when all three counts end at zero.
    /// </summary>
    public static bool CheckForBalancedBracketing(string IncomingString)
    {
        string quotedStringsRegEx = "\"[^\"]*\"";

        try
        {
            Regex quotedWords = new Regex(quotedStringsRegEx);
            IncomingString = quotedWords.Replace(IncomingString, "");
        }
        catch (TimeoutException)
        {

        }



        uint parenthesisCounter = 0;
        uint curlyCounter = 0;
        uint bracketCounter = 0;
        int index = 0;
        try
        {
            checked
            {
                for (int i = 0; i < IncomingString.Length; i++)
                {
                    index++;
                    char c = IncomingString[i];



                    switch (c)
                    {
                        case '(':
                            parenthesisCounter++;
                            break;
                        case ')':
                            parenthesisCounter--;
                            break;
                        case '{':
                            curlyCounter++;
                            break;
                        case '}':
                            curlyCounter--;
                            break;
                        case '[':
                            bracketCounter++;
                            break;
                        case ']':
                            bracketCounter--;
                            break;
                    }
                }
            }
        }
        catch (Exception)
        {
            return false;
        }

        if ((parenthesisCounter == 0) && (curlyCounter == 0) && (bracketCounter == 0))
            return true;
        else
            return false;
    }
    /// <summary>
    /// Looks up pathOfKeys[0] through pathOfKeys[index] inclusive, collapsing list layers before
    /// each lookup. With {"a":[{"b":5}]}, path ["a","b"] and index 1, the first step yields the
    /// list, the second collapses it to {"b":5}, and ["b"] gives 5.
    /// </summary>
    private static object GetSubStructure(object structure, List<string> pathOfKeys, int index, bool moveThroughArraysAfterPathAlso)
    {
        dynamic runningStructure = structure;
        for (var i = 0; i <= index; i++)
        {

            runningStructure = GetSubStructureOfLowestArrayLevel(runningStructure);




            // Uses dynamic indexing, so the key lookup is resolved at run time against whatever
            // the current structure is.
            runningStructure = runningStructure[pathOfKeys[i]];
        }


        if (moveThroughArraysAfterPathAlso)
        {
            runningStructure = GetSubStructureOfLowestArrayLevel(runningStructure);
        }
        return runningStructure;
    }
    /// <summary>
    /// While the value is exactly a List&lt;object&gt;, replaces it with its last element. An empty
    /// list indexes -1 and throws. Once 100 levels have been collapsed, the next descent throws.
    /// </summary>
    private static object GetSubStructureOfLowestArrayLevel(object structure)
    {
        dynamic runningStructure = structure;
        var loops = 0;
        while (runningStructure.GetType() == typeof(List<object>))
        {
            //collapse down single arrays...no need to show trivial bundling
            runningStructure = runningStructure[runningStructure.Count - 1];

            if (loops == 100)
            {
                throw new Exception("Too many arrays2");
            }
            loops++;
        }

        return runningStructure;
    }
    /// <summary>
    /// check if string represents valid JSON
    /// </summary>
    /// <param name="jsonToTest">json text</param>
    /// <param name="looseValidation">need to iterate over everything if this is FALSE, so we're slower</param>
    /// <param name="extremelyStrictValidation">looseValidation takes precedence</param>
    public bool IsValidJSON(string jsonToTest, bool looseValidation, bool extremelyStrictValidation)
    {
        // Returns false without parsing when there is neither [ nor {, or when the trimmed text is
        // exactly {}. Otherwise a throwaway node is built with this node's settings and flags, and
        // any exception from that build, including the one from a null input, turns into false.
        try
        {
            if (!jsonToTest.Contains("[") && !jsonToTest.Contains("{"))
            {
                return false;
            }
            else if (jsonToTest.Trim() == "{}")
            {
                //empty json is not valid
                return false;
            }
            else
            {
                //takes too long, but should be more accurate
                new JsonNode(this.settings, jsonToTest, this.epochToReadableDates, looseValidation, true, extremelyStrictValidation, null, null);
            }
        }
        catch
        {
            return false;
        }
        return true;

    }


    public bool IsEmbeddedJSON
    {
        get
        {
            return (bool)isEmbeddedJSON;
        }
    }


    public bool IsPrimitive
    {
        get
        {
            return m_isPrimitive;
        }
    }

    public object PrimitiveValue
    {
        get
        {
            return m_primitiveValue;


        }
    }

    public List<JsonNode> Children
    {
        get
        {
            return children;
        }
    }

    /// <summary>
    /// Keeps the raw data only when caching is enabled, and unwraps a DynamicJsonObject to its
    /// dictionary. A non-primitive node gets one child for a KeyValuePair's value, one per
    /// dictionary pair (the pair itself becomes the child's data), or one per list or array item.
    /// Any other type throws.
    /// </summary>
    private void AddChildren(object data)
    {
        var newChildren = new List<JsonNode>();
        if (settings.CacheValues)
        {
            this.data = data;
        }

        var structure = data;
        if (data.GetType() == typeof(DynamicJsonObject))
        {
            structure = ((DynamicJsonObject)data).GetDictionary();
        }

        if (!IsPrimitive)
        {
            // Types are matched exactly with GetType, so a subclass of these types is not
            // recognised.
            if (structure.GetType() == typeof(KeyValuePair<string, object>))
            {
                var pair = (KeyValuePair<string, object>)structure;
                newChildren.Add(new JsonNode(settings, pair.Value, this));
            }
            else if (structure.GetType() == typeof(Dictionary<string, object>))
            {
                var dictionary = (Dictionary<string, object>)structure;
                foreach (var pair in dictionary)
                {
                    newChildren.Add(new JsonNode(settings, pair, this));
                }
            }
            else if (structure.GetType() == arrayListType || structure.GetType() == objectArrayType)
            {
                var items = (IEnumerable)structure;
                foreach (var item in items)
                {
                    newChildren.Add(new JsonNode(settings, item, this));
                }
            }
            else
            {
                throw new Exception("type not found");
            }
        }
        else
        {
            // Primitives are counted on the root. The status delegate is called at most once every
            // 5 seconds, always with a percent of 2.
            RootNode.processedPrimitivesSoFar++;
            if (RootNode.statusDelegate != null && RootNode.lastStatusUpdate.AddSeconds(5) < DateTime.UtcNow)
            {
                RootNode.lastStatusUpdate = DateTime.UtcNow;
                var percent = 2;
                RootNode.statusDelegate(percent, "converting...");
            }
        }

        // The position assigned to each child is what MatrixLineIndex uses to scan back over
        // earlier siblings.
        children = newChildren;
        var index = 0;
        foreach (var child in children)
        {
            child.IndexOfEnumerable = index;
            index++;
        }
    }

    public string KeyValueKey
    {
        get
        {
            return m_dataConvertedKey;
        }
    }

    /// <summary>
    /// The GUID is created on the first read and kept, so later reads return the same ID.
    /// </summary>
    public string ID
    {
        get
        {
            if (m_ID == null)
            {
                m_ID = Guid.NewGuid().ToString();
            }
            return m_ID;
        }
    }

    /// <summary>
    /// A level plus adjustment of zero or less gives an empty string, so Lint does not throw when
    /// extra closers push its depth below zero.
    /// </summary>
    private static string GetTabs(int level, int adjustment = 0)
    {
        var tabs = level + adjustment;
        if (tabs >= 1)
        {
            return new string('\t', tabs);
        }
        return string.Empty;
    }

  
    /// <summary>
    /// Checks the two-byte gzip magic number 0x1f 0x8b. Files of 2 bytes or fewer return false, and
    /// opening a missing file throws.
    /// </summary>
    public static bool IsGZipHeader(string path)
    {
        var isGzip = false;
        using (var s = new FileStream(path, FileMode.Open, FileAccess.Read))
        {
            if (s.Length > 2)
            {
                var marker1 = s.ReadByte();
                var marker2 = s.ReadByte();
                // compression is GZip?
                isGzip = marker1 == 0x1f && marker2 == 0x8b;
            }
            s.Close();

        }


        return isGzip;
    }

    /// <summary>
    /// Checks for the bytes "PK" (0x50 0x4B) that open a zip local file header, using the same
    /// length rule as the gzip check.
    /// </summary>
    public static bool IsPKZipHeader(string path)
    {
        var isPKZip = false;
        using (var s = new FileStream(path, FileMode.Open, FileAccess.Read))
        {
            if (s.Length > 2)
            {
                var marker1 = s.ReadByte();
                var marker2 = s.ReadByte();
                // compression is PKZip?
                isPKZip = marker1 == 0x50 && marker2 == 0x4B;
            }
            s.Close();

        }


        return isPKZip;
    }
    /// <summary>
    /// Each file goes in with Deflate compression under its own file name, or under the entry at
    /// the same position in filenamesInZip. That position is found with IndexOf, so a path listed
    /// twice takes the name at its first position.
    /// </summary>
    public static void ZipFiles(string zipFilename, List<string> filenames, List<string> filenamesInZip = null)
    {

        using var zip = ZipStorer.Create(zipFilename, "");

        foreach (var f in filenames)
        {
            string inZipWithFileName = null;

            if (filenamesInZip == null)
            {
                inZipWithFileName = System.IO.Path.GetFileName(f);
            }
            else
            {
                inZipWithFileName = filenamesInZip[filenames.IndexOf(f)];
            }
            zip.AddFile(ZipStorer.Compression.Deflate, f, inZipWithFileName, "");

        }

        zip.Close();
    }


    /// <summary>
    /// Reads the central directory and skips __MACOSX/ entries, names containing .DS_Store and
    /// empty entries. Each remaining entry is extracted as &lt;zip name without
    /// extension&gt;_extractedN.tmp, numbering from 1, so the second file from data.zip becomes
    /// data_extracted2.tmp.
    /// </summary>
    public static List<UnzippedFile> UnzipFile(string outputFolder, string filename)
    {

        var ret = new List<UnzippedFile>();


        using (var zip = ZipStorer.Open(filename, FileAccess.Read))
        {
            var files = zip.ReadCentralDir();

            int extractedCount = 0;
            foreach (var f in files)
            {
                if (!f.FilenameInZip.StartsWith("__MACOSX/")
                    && !f.FilenameInZip.Contains(".DS_Store"))

                {
                    if (f.FileSize > 0)
                    {
                        extractedCount++;


                        var g = new UnzippedFile();
                        g.extractedPath = System.IO.Path.Combine(outputFolder, System.IO.Path.GetFileNameWithoutExtension(filename)) + "_extracted" + extractedCount.ToString() + ".tmp";
                        g.originalFilename = f.FilenameInZip;
                        zip.ExtractFile(f, g.extractedPath);


                        // An extracted file that is itself a zip is allowed only when IsXLSX
                        // accepts it, and otherwise the whole call throws.
                        if (IsPKZipHeader(g.extractedPath))
                        {
                            if (!IsXLSX(outputFolder, g.extractedPath))
                            {
                                throw new ZipWithinZipException();
                            }
                        }


                        g.deleteWhenFinished = true;
                        ret.Add(g);
                        System.IO.File.SetLastWriteTimeUtc(g.extractedPath, DateTime.UtcNow);

                    }
                }
            }
            zip.Close();
        }

        return ret;
    }
    /// <summary>
    /// Without outputPath, the decompressed bytes are decoded as UTF-8, with byte-order-mark
    /// detection, and returned as a string. With outputPath, the raw decompressed bytes are copied
    /// to that file and null is returned. Nothing has been read through the reader at that point,
    /// so copying its BaseStream loses no data.
    /// </summary>
    public static string GzipUnzip(string path, string outputPath = null)
    {

        var f = new System.IO.FileStream(path, FileMode.Open);
        f.Seek(0, System.IO.SeekOrigin.Begin);


        using (var gzip = new GZipStream(f, CompressionMode.Decompress))
        {

            using (var reader = new StreamReader(gzip, Encoding.UTF8, true))
            {
                if (outputPath == null)
                {
                    //pass back the content as a string
                    return reader.ReadToEnd();
                }
                else
                {
                    //save to disk
                    using (var output = System.IO.File.Create(outputPath))
                    {
                        reader.BaseStream.CopyTo(output);
                        return null;
                    }
                }
            }



        }
    }

    public int Index { get; set; }
}
