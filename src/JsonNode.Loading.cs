/*
 * Turns loosely formed text into a tree of JsonNode objects. The main constructor runs a fixed
 * chain of string rewrites: trims, removes comments, unescapes, converts shell-style wrappers and
 * drops junk before and after the brackets. It then calls ParseJSON, and under loose validation it
 * tries a series of bracket-wrapping and rewrite fallbacks until one parses. LoadJSON classifies
 * the parsed object, records its key or primitive value, and builds children through AddChildren.
 * Path, AllChildren, DirectPrimitiveChildrenOfDictionary and AllPrimitiveChildren are computed on
 * first access and cached, so they reflect the tree and settings at that moment.
 */
using System.Text.RegularExpressions;
using System.Text;
using System.Collections;
using System;
using System.Linq;
using System.Collections.Generic;

partial class JsonNode
{
    DateTime lastStatusUpdate = DateTime.MinValue;
    /// <summary>
    /// These lookups keyed by an (int, string) pair, and the ones below, start empty for every
    /// instance, including nodes built by the second constructor.
    /// </summary>
    Dictionary<Tuple<int, string>, List<JsonNode>> nodesByDepthFromRoot = new Dictionary<Tuple<int, string>, List<JsonNode>>();
    Dictionary<int, List<string>> pathsWhereKeysShouldRemainInHeaderFromRoot = new Dictionary<int, List<string>>();
    public Dictionary<int, List<string>> keysAtLevelCache = new Dictionary<int, List<string>>();
    Dictionary<Tuple<int, string>, bool> expandedItems = new Dictionary<Tuple<int, string>, bool>();
    Dictionary<Tuple<int, string>, bool> anyPrimitives = new Dictionary<Tuple<int, string>, bool>();
    Dictionary<Tuple<int, string>, List<JsonNode>> nodesByDepthFromRootComprehensive = new Dictionary<Tuple<int, string>, List<JsonNode>>();
    Dictionary<Tuple<int, string>, List<JsonNode>> nodesByDepthFromRootSimple = new Dictionary<Tuple<int, string>, List<JsonNode>>();

    public JsonNode(SettingValues settings, string json, bool epochToReadableDates, bool looseValidation = true, bool includeRTFCheck = true, bool extremelyStrictValidation = false, JsonNode parent = null, Action<int, string> statusDelegate = null)
    {
        this.settings = settings;
        this.epochToReadableDates = epochToReadableDates;
        this.statusDelegate = statusDelegate;

        // Only one trailing comma is dropped here; a second one survives until the check after
        // comment removal.
        json = json.Trim();
        if (json.EndsWith(","))
        {
            json = json.Substring(0, json.Length - 1);
        }

        if (looseValidation)
        {
            // A real CRLF and the whitespace after it become the four-character escape text \r\n
            // when the lookahead allows, so the raw break no longer sits in the text. This runs
            // before the LF-only pass so that pass cannot split a CRLF and leave a lone \r behind.
            Regex re1 = new Regex("\\r\\n\\s*(?=[^\"^\\s^\\{^\\}^\\[^\\]^\\/]^\\d)", RegexOptions.Singleline);
            json = re1.Replace(json, new MatchEvaluator(m =>
            {
                return "\\r\\n";
            }));

            Regex re2 = new Regex("\\n\\s*(?=[^\"^\\s^\\{^\\}^\\[^\\]^\\/]^\\d)", RegexOptions.Singleline);
            json = re2.Replace(json, new MatchEvaluator(m =>
            {
                return "\\n";
            }));

            // json is assigned only after every line is processed, so an exception part way
            // through leaves the text exactly as it was before comment removal.
            if (json.Contains("/*") || json.Contains("//"))
            {
                try
                {
                    List<char> JSONCharacters = new List<char>() { '{', '}', '[', ']', '"' };
                    var lines = json.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None).ToList();
                    List<string> keptLines = new List<string>();
                    // Single-line input is never stripped of comments, because the stripping works
                    // line by line.
                    if (lines.Count > 1)
                    {
                        foreach (string s in lines)
                        {
                            string keptLine = s;
                            if (keptLine.Contains("/*"))
                            {
                                int i1 = keptLine.IndexOf("/*");
                                int i2 = keptLine.IndexOf("*/");
                                if (i1 >= 0 && i1 < i2)
                                {
                                    if (!keptLine.Substring(i1, i2 - i1).Any(cc => JSONCharacters.Contains(cc)))
                                    {
                                        keptLine = keptLine.Substring(0, i1) + keptLine.Substring(i2 + 2);
                                    }
                                }
                            }
                            else if (keptLine.Contains("//"))
                            {
                                int i1 = keptLine.IndexOf("//");
                                if (!keptLine.Substring(0, i1).Any(cc => JSONCharacters.Contains(cc)) || !keptLine.Substring(i1).Any(cc => JSONCharacters.Contains(cc)))
                                {
                                    keptLine = keptLine.Substring(0, i1);
                                }
                            }
                            keptLines.Add(keptLine);
                        }
                        // Rejoining with Environment.NewLine replaces every original LF or CRLF
                        // break with the platform's break.
                        json = string.Join(System.Environment.NewLine, keptLines);
                    }
                }
                catch (Exception)
                {
                }
            }


            // Removing a trailing line comment can expose a comma at the very end, so it is
            // trimmed again.
            if (json.EndsWith(","))
            {
                json = json.Substring(0, json.Length - 1);
            }

        }

        string reg_keyvalue_with_root_key = "\"\"[^\"^\\[^{^}^\\]^,]*?\"\":";
        Regex re_keyvalue_with_root_key = new Regex(reg_keyvalue_with_root_key);
        // Detects keys wrapped in doubled quotes, such as ""id"": 5; when any is found, every
        // doubled quote in the whole text becomes a single one, giving "id": 5.
        if (re_keyvalue_with_root_key.Match(json).Success)
        {
            json = json.Replace("\"\"", "\"");
            json = json.Replace("\"" + System.Environment.NewLine + "\"", System.Environment.NewLine);
        }

        if (!settings.Optimised)
        {
            Regex re1 = new Regex("\\\\\"");
            long escapedQuoteCount = re1.Matches(json).Count;
            Regex re2 = new Regex("\"");
            long quoteCount = re2.Matches(json).Count;
            // When more than 80% of the quotes are escaped, all are unescaped; {\"a\":\"b\"} has 4
            // of 4 escaped and becomes {"a":"b"}. The total count includes the escaped ones, so it
            // is never zero once the first count is positive.
            if (escapedQuoteCount > 0 && ((decimal)escapedQuoteCount / quoteCount > 0.8m))
            {
                json = json.Replace("\\\"", "\"");
            }
        }

        // A lone backslash that does not start a recognised escape is doubled, so "C:\data"
        // becomes "C:\\data"; an existing \\ or \n is left alone.
        Regex reBackSlash = new Regex("(?<!\\\\)(\\\\)(?![bfnrtu\\\\\"\\/'])", RegexOptions.Singleline);
        json = reBackSlash.Replace(json, new MatchEvaluator(m =>
        {
            return "\\\\";
        }));

        // A key that starts with _ or $ and whose value is an ObjectId(...) call becomes a string
        // holding the whole call with inner quotes escaped. For example, "_id": ObjectId("abc12")
        // becomes "_id": "ObjectId(\"abc12\")".
        string regMongoCouchConvert = "(\"[_$][a-zA-Z]+\"\\s*:\\s*)(ObjectId\\(\\s*\"(.{5,40}?)\"\\s*\\))";
        int originalLength = json.Length;
        Regex reMongoCouchConvert = new Regex(regMongoCouchConvert);
        json = reMongoCouchConvert.Replace(json, new MatchEvaluator(m =>
        {
            return m.Groups[1].Value + "\"" + m.Groups[2].Value.Trim().Replace("\"", "\\\"") + "\"";
        }));
        // Each conversion above adds at least two quotes, so the length changes exactly when one
        // happened; only then are the other wrapper forms rewritten.
        if (originalLength != json.Length)
        {
            // A free-standing ObjectId("...") with 15 to 30 inner characters is replaced by just
            // its quoted inner value, and the whitespace before it is consumed.
            Regex reObjectID = new Regex("\\sObjectId\\(\"(.{15,30}?)\"\\)");
            json = reObjectID.Replace(json, new MatchEvaluator(m =>
            {
                return "\"" + m.Groups[1].Value + "\"";
            }));

            Regex reISODate = new Regex("\\sISODate\\(\"(.{15,30}?)\"\\)");
            json = reISODate.Replace(json, new MatchEvaluator(m =>
            {
                return "\"" + m.Groups[1].Value + "\"";
            }));

            // Unlike the ObjectId and ISODate cases, NumberLong, Date and NumberInt keep the whole
            // call text inside the new string; for example, NumberLong(123) becomes
            // "NumberLong(123)".
            Regex reNumberLong = new Regex("\\sNumberLong\\((.{1,40}?)\\)");
            json = reNumberLong.Replace(json, new MatchEvaluator(m =>
            {
                return "\"" + m.Groups[0].Value.Trim() + "\"";
            }));

            Regex reDate = new Regex("\\sDate\\((.{7,15}?)\\)");
            json = reDate.Replace(json, new MatchEvaluator(m =>
            {
                return "\"" + m.Groups[0].Value.Trim() + "\"";
            }));

            Regex reNumberInt = new Regex("\\sNumberInt\\((.{1,20}?)\\)");
            json = reNumberInt.Replace(json, new MatchEvaluator(m =>
            {
                return "\"" + EnsureQuotesAreEscaped(m.Groups[0].Value.Trim()) + "\"";
            }));

            // A bare undefined value becomes the string "undefined"; whitespace between it and the
            // following comma or brace is dropped by the Trim.
            Regex reJSONKeyValueUndefined = new Regex("(\"\\s*:\\s*)(undefined)(\\s*(,|}))");
            json = reJSONKeyValueUndefined.Replace(json, new MatchEvaluator(m =>
            {
                return m.Groups[1].Value + "\"" + m.Groups[2].Value.Trim() + "\"" + m.Groups[3].Value.Trim();
            }));
        }

        try
        {
            // Drops a leading JavaScript assignment such as var x = ... up to, but not including, the
            // first bracket; a parenthesis before it goes too.
            Regex reVarAssignment = new Regex("^var .*?(?=[\\[\\{])");
            json = reVarAssignment.Replace(json, "").Trim();
        }
        catch (Exception)
        {
        }

        try
        {
            if (!settings.Optimised)
            {
                StringBuilder sb = new StringBuilder(json);
                // Objects that directly follow each other, or are separated by one break or space,
                // are joined with a comma. Every __type, whether in a key or a value, gains a
                // third underscore.
                json = sb.Replace("}\r{", "},{").Replace("}\r\n{", "},{").Replace("}\n{", "},{").Replace("}{", "},{").Replace("} {", "},{").Replace("__type", "___type").ToString();
            }
        }
        catch (Exception)
        {
        }

        if (json.Length > 0)
        {
            StringBuilder sb = new StringBuilder(json);
            // Characters are removed from the end until the text ends with a brace or bracket;
            // {"a":1}; becomes {"a":1}, and text with no bracket at all becomes empty.
            while (sb.Length > 0 && (sb[sb.Length - 1] != '}' && sb[sb.Length - 1] != ']' && sb[sb.Length - 1] != '{' && sb[sb.Length - 1] != '[')) { sb.Remove(sb.Length - 1, 1); }
            json = sb.ToString();
        }

        // Any number of leading = signs are stripped, trimming whitespace after each.
        while (json.StartsWith("="))
        {
            json = json.Substring(1).Trim();
        }

        Regex reNull = new Regex(reg_keyvalue_with_root_key);
        json = reNull.Replace(json, new MatchEvaluator(m =>
        {
            return m.Groups[1].Value + "," + m.Groups[3].Value;
        }));

        // One stray quote around the outer brackets is removed on each side, so "{"a":1}" becomes
        // {"a":1}.
        if (json.StartsWith("\"{") || json.StartsWith("\"["))
        {
            json = json.Substring(1);
        }
        if (json.EndsWith("}\"") || json.EndsWith("]\""))
        {
            json = json.Substring(0, json.Length - 1);
        }


        if (!settings.Optimised)
        {
            // A CRLF that follows colon-and-value text and precedes more text with a colon becomes
            // a comma; for example, a: 1 CRLF b: 2 becomes a: 1,b: 2.
            string re_keyvalue_with_root_key3 = "(:[^\"^\\[^{^}^\\]^,]*?)(\\r\\n)(?=[^\"^\\[^{^}^\\]^,]*?:)";
            Regex reNull3 = new Regex(re_keyvalue_with_root_key3);
            json = reNull3.Replace(json, new MatchEvaluator(m =>
            {
                return m.Groups[1].Value + "," + m.Groups[3].Value;
            }));
        }

        // After cutting the text at the start index, every line whose own start index equals the
        // same number also loses that many leading characters, so a repeated prefix of equal width
        // is stripped from each line.
        int startOfValidJSONIndex = StartOfValidJSONIndex(json);
        if (startOfValidJSONIndex > 0)
        {
            json = json.Substring(startOfValidJSONIndex);

            var lines = json.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None).ToList();
            List<string> keptLines = new List<string>();
            if (lines.Count > 0)
            {

                foreach (string s in lines)
                {
                    string keptLine = string.Empty;
                    if (startOfValidJSONIndex == StartOfValidJSONIndex(s))
                    {
                        keptLine = s.Substring(startOfValidJSONIndex);
                    }
                    else
                    {
                        keptLine = s;
                    }
                    keptLines.Add(keptLine);
                }

            }
            json = string.Join(System.Environment.NewLine, keptLines);
        }
        // Only text carrying all these markers goes through the quote-escaping pass below; any
        // exception leaves the edits made so far in place.
        if (json.Contains("\"text\"") && json.Contains("\"source\"") && json.Contains("retweeted_status"))
        {
            try
            {
                if (json.Contains("\"text\"") && json.Contains("\"source\"") && json.Contains("twimg"))
                {
                    int i3 = 0;
                    while (i3 < json.Length && i3 > -1)
                    {
                        // For each "text" key, the value end is taken as the last ", before the
                        // next unescaped ": after it. Scanning starts 10 characters past the key.
                        int i1 = json.IndexOf("\"text\"", i3);
                        int j1 = i1 + 10;
                        int i2 = json.Length;
                        bool b1 = false;
                        while (!b1)
                        {
                            int j2 = json.IndexOf("\":", j1);
                            if (j2 > -1 && json[j2 - 1] == '\\') { j1++; } else { i2 = j2; b1 = true; }
                        }
                        int j3 = json.LastIndexOf("\",", i2 - 1);
                        if (i1 > -1 && j3 > -1 && j3 > i1)
                        {
                            int q1 = -1;
                            // q1 marks the last quote before the value's closing quote, which is
                            // left unescaped; it is recomputed after each insertion because the
                            // text shifts by one character.
                            q1 = json.LastIndexOf('"', j3 - 1, j3 - i1);
                            i3 = i1 + 10;
                            for (; i3 < j3; i3++)
                            {
                                if (json[i3] == '"' && json[i3 - 1] != '\\' && i3 != q1)
                                {
                                    // Each bare double quote inside the value gets a backslash,
                                    // and j3 is moved on by one to keep pointing at the closing
                                    // quote.
                                    json = json.Insert(i3, "\\");
                                    j3++;
                                    q1 = json.LastIndexOf('"', j3 - 1, j3 - i1);
                                }
                            }
                            i3++;
                        }
                        else
                        {
                            i3 = int.MaxValue;
                        }
                        // Scanning resumes at the next "filter_level" key; when none is found, i3
                        // becomes -1 and the loop ends.
                        if (i3 > -1 && i3 < int.MaxValue) { i3 = json.IndexOf("\"filter_level\"", i3); }
                    }
                }

            }

            catch (TimeoutException)
            {

            }

            catch (Exception)
            {
            }
        }

        if (looseValidation)
        {
            if (json.StartsWith("(") && json.EndsWith(")"))
            {
                json = json.Substring(1, json.Length - 2);
            }
        }

        dynamic item = null;
        // Every earlier step can shrink the text to nothing, for example when no bracket was
        // present; that case is reported as no data.
        if (json == string.Empty)
        {
            throw new ConversionException() { ConversionErrorDetail = new ConversionError() { Error = "No JSON data found" } };
        }

        item = ParseJSON(json);
        // Only this first parse result is stored in data; results from the fallbacks below do not
        // replace it.
        if (settings.CacheValues)
        {
            data = item;
        }

        // Outside strict mode, even without loose validation, a failed parse is retried as an
        // array, so {"a":1},{"b":2} loads as a two-element list.
        if (item is ConversionError && !extremelyStrictValidation)
        {
            item = ParseJSON("[" + json + "]");
        }

        if (looseValidation)
        {
            if (item is ConversionError)
            {
                // firstException keeps the error left after the array retry, before any further
                // guessing.
                this.firstException = (ConversionError)item;
                item = ParseJSON("{" + json);
            }
            if (item is ConversionError)
            {
                item = ParseJSON(json + "}");
            }
            if (item is ConversionError)
            {
                item = ParseJSON("{" + json);
            }
            if (item is ConversionError)
            {
                item = ParseJSON("[{" + json + "]");
            }
            if (item is ConversionError)
            {
                item = ParseJSON("{" + json + "}");
            }
            if (item is ConversionError)
            {
                item = ParseJSON("[" + json);
            }
            if (item is ConversionError)
            {
                item = ParseJSON(json + "]");
            }
            if (item is ConversionError)
            {
                item = ParseJSON("{[" + json);
            }
            if (item is ConversionError)
            {
                item = ParseJSON(json + "]}");
            }
            if (item is ConversionError)
            {
                item = ParseJSON("{[" + json + "]}");
            }
            if (item is ConversionError)
            {
                item = ParseJSON("{\"\":[" + json);
            }
            // Each later attempt runs only while the result is still an error, so the first
            // rewrite that parses wins. Here objects separated by whitespace, such as {"a":1} and
            // {"b":2} on two lines, become [{"a":1},{"b":2}].
            if (item is ConversionError)
            {
                Regex reMatch = new Regex(@"\}\s*\{", RegexOptions.Singleline);
                string json2 = "[" + reMatch.Replace(json, "},{") + "]";
                item = ParseJSON(json2);
            }
            if (!settings.Optimised)
            {
                if (item is ConversionError)
                {
                    if (json.Length > 200 && json.Substring(0, 200).Contains("\"sheetName\"") && json.Substring(0, 200).Contains("\"layoutId\""))
                    {
                        Regex replaceBrackets = new Regex(@"(.*?})\d*;({.*?$)", RegexOptions.Singleline);
                        // Splits at the first } followed by digits, a semicolon and {; for
                        // example, {"x":1}3;{"y":2} becomes [{"x":1},{"y":2}]. This is tried only
                        // for long text whose first 200 characters hold both keys.
                        string tmp = replaceBrackets.Replace(json, new MatchEvaluator(m => { return $"[{m.Groups[1].Value},{m.Groups[2].Value}]"; }));
                        item = ParseJSON(tmp);
                    }
                }
            }
            if (item is ConversionError)
            {
                Regex reMatch = new Regex(@"\]\s*\[", RegexOptions.Singleline);
                string json2 = "[" + reMatch.Replace(json, "],[") + "]";
                item = ParseJSON(json2);
            }
            if (item is ConversionError)
            {
                // Removes a comma that ends a line before a closing brace on the next line, so
                // "a":1, followed by } on its own line becomes "a":1 and then }.
                Regex reMatch = new Regex(@",\s*\n\s*\}", RegexOptions.Singleline);
                string json2 = reMatch.Replace(json, new MatchEvaluator(m => { return "\n}"; }));
                item = ParseJSON(json2);
            }
            if (item is ConversionError)
            {
                // Single-quoted u'...' values become double-quoted, so u'abc' becomes "abc".
                Regex reMatch = new Regex(@"u'(.*?)'", RegexOptions.Singleline);
                string json2 = reMatch.Replace(json, new MatchEvaluator(m => { return string.Format("\"{0}\"", m.Groups[1].Value); }));
                item = ParseJSON(json2);
            }
            if (item is ConversionError)
            {
                string re_keyvalue_with_root_key2 = "(:[^\\[^{^}^\\]^,^\\\\]*?\"[^\\[^{^}^\\]^,^\\\\]*?)\"\"([^\\[^{^}^\\]^,^\\\\]*?)\"\"([^\\[^{^}^\\]^,]*?\")";
                if (!settings.Optimised)
                {
                    try
                    {
                        Regex reNull2 = new Regex(re_keyvalue_with_root_key2);
                        // From here json itself is rewritten rather than a copy. Doubled quotes
                        // inside a value become escaped quotes, so : "say ""hi"" now" becomes :
                        // "say \"hi\" now".
                        json = reNull2.Replace(json, new MatchEvaluator(m =>
                        {
                            return m.Groups[1].Value + "\\\"" + m.Groups[2].Value + "\\\"" + m.Groups[3].Value;
                        }));
                    }
                    catch (TimeoutException)
                    {
                    }
                }
                Regex reAhref1 = new Regex("(a href=)\"([^\"^\\[^{^}^\\]^,^\\\\]*?)\"( rel=)\"([^\"^\\[^{^}^\\]^,^\\\\]*?)\"");
                // The href-and-rel form runs first; once its quotes are escaped, the href-only
                // pattern below no longer matches them, so no quote is escaped twice.
                json = reAhref1.Replace(json, new MatchEvaluator(m =>
                {
                    return m.Groups[1].Value + "\\\"" + m.Groups[2].Value + "\\\"" + m.Groups[3].Value + "\\\"" + m.Groups[4].Value + "\\\"";
                }));
                Regex reAhref2 = new Regex("(a href=)\"([^\"^\\[^{^}^\\]^,^\\\\]*?)\"");
                json = reAhref2.Replace(json, new MatchEvaluator(m =>
                {
                    return m.Groups[1].Value + "\\\"" + m.Groups[2].Value + "\\\"";
                }));

                item = ParseJSON(json);
            }
        }

        if (item is ConversionError)
        {
            // The error thrown is the one from the last attempt made, not the first.
            throw new ConversionException() { ConversionErrorDetail = (ConversionError)item };
        }
        LoadJSON(item);
        // parent is assigned after LoadJSON, so during loading this node still has no parent.
        this.parent = parent;
        if (this.parent == null)
        {
            // Only a root node runs MarkRedundantBaseNodes.
            MarkRedundantBaseNodes();
        }
        if (AllChildren.Count == 0 && json != string.Empty)
        {
            throw new ConversionException() { ConversionErrorDetail = new ConversionError() { Error = "No data found" } };
        }

    }

    /// <summary>
    /// Builds a child from an already parsed object; no text rewriting happens, and
    /// epochToReadableDates and statusDelegate are not set here.
    /// </summary>
    public JsonNode(SettingValues settings, object item, JsonNode parent)
    {
        this.settings = settings;
        this.parent = parent;
        LoadJSON(item);
    }

    void LoadJSON(object item)
    {
        m_isKeyValuePair = IsObjectKeyValuePair(item);
        object obj = null;
        if (IsKeyValuePair == false && item == null)
        {
            item = "null";
        }
        if (IsKeyValuePair == false && item == null)
        {
            obj = null;
        }
        else if (item.GetType() == typeof(DynamicJsonObject))
        {
            obj = ((DynamicJsonObject)item).GetDictionary();
        }
        else
        {
            obj = item;
        }
        // With AlsoConvertEmbeddedJSONValues on, a string value that is itself valid JSON is
        // parsed again and treated as a structure, which also keeps it from being marked primitive
        // below.
        isEmbeddedJSON = (settings.AlsoConvertEmbeddedJSONValues && obj.GetType() == typeof(string) && IsValidJSON(obj.ToString(), false, true));
        if (IsEmbeddedJSON)
        {
            obj = ParseJSON(obj.ToString());
        }

        Type type = obj.GetType();

        if (IsKeyValuePair)
        {
            m_dataConvertedKey = ((dynamic)obj).Key;
        }

        m_totalEnumerableItems = 0;
        // Strings are enumerable too, so a primitive "abc" counts 3 items.
        if (obj is System.Collections.IEnumerable)
        {
            foreach (var o in (System.Collections.IEnumerable)obj)
            {
                m_totalEnumerableItems += 1;
            }
        }

        // Matching on the type name accepts any generic Dictionary, whatever its key and value
        // types.
        if (type.Name == "Dictionary`2")
        {
            typeOfStructure = TypeOfItem.Dictionary;
        }
        else if (type == arrayListType)
        {
            typeOfStructure = TypeOfItem.ArrayList;
        }
        else if (type == objectArrayType)
        {
            typeOfStructure = TypeOfItem.Object;
        }
        else
        {
            typeOfStructure = TypeOfItem.Other;
        }

        if (IsKeyValuePair == false && obj != null)
        {
            // Key/value nodes are never primitive; their value is held in a child.
            m_isPrimitive = IsPrimitiveType(type) && !IsEmbeddedJSON;
            if (IsPrimitive)
            {
                // With LowerCaseBooleans, true is stored as the string "true" instead of the bool.
                if (settings.LowerCaseBooleans && type == (Type)boolType)
                    m_primitiveValue = Convert.ToBoolean(obj) ? "true" : "false";
                else
                    m_primitiveValue = obj;
            }
        }
        AddChildren(obj);
        allChildrenCount = AllChildrenCount(obj);
    }

    public string GetConcatenatedValue(bool IncludeKey)
    {
        // A key/value node must have exactly one child: more throws here, and none fails when
        // Children[0] is read.
        if (this.IsKeyValuePair && this.Children.Count > 1)
        {
            throw new Exception("Unexpected number of children for keyvalue pair");
        }

        else if (this.IsKeyValuePair)
        {
            // With key separator ":", a key a with value 5 gives a:5, while a nested value gives
            // a:(1,2). For that result the child array joins its primitive children with delimiter
            // ",", and the parentheses are added only at this level.
            if (!this.Children[0].IsPrimitive & IncludeKey)
            {
                return string.Format("{0}{1}({2})", this.KeyValueKey, settings.ConcatenatedColumnsKeySeparator, this.Children[0].GetConcatenatedValue(true));
            }
            else if (!IncludeKey)
            {
                // Without the key, the child's value is returned bare, with no parentheses even
                // when it is nested.
                return this.Children[0].GetConcatenatedValue(true);
            }
            else
            {
                return string.Format("{0}{1}{2}", this.KeyValueKey, settings.ConcatenatedColumnsKeySeparator, this.Children[0].GetConcatenatedValue(true));
            }
        }
        else
        {
            if (this.Children.Count > 0)
            {
                return string.Join(settings.ConcatenatedColumnsDelimiter, this.Children.Select(c => { return c.GetConcatenatedValue(true); }));
            }
            else if (this.IsPrimitive)
            {
                return this.PrimitiveValue.ToString();
            }
            else
            {
                return string.Empty;
            }
        }
    }

    public string Path
    {
        get
        {
            // The path is built once and cached, so later changes to settings or to the parent do
            // not alter it.
            if (path == null)
            {
                if (parent == null)
                {
                    path = string.Empty;
                }
                else
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append(parent.Path);
                    // A concatenated node whose nesting type is not InBrackets adds nothing and
                    // inherits its parent's path unchanged.
                    if (!ConcatenatedValue || settings.ConcatenatedNestingType == SettingValues.ConcatenatedColumnNestingTypeEnum.InBrackets)
                    {
                        if (sb.Length > 0 && this.ThisPrefix != string.Empty)
                        {
                            // The separator is skipped when this prefix is the row-key marker and
                            // the parent path already ends with that marker; because only the last
                            // character is compared, a marker longer than one character never
                            // matches.
                            if (!(this.ThisPrefix == settings.ColumnNameMarkerForKeysWrittenOnRows && sb[sb.Length - 1].ToString() == settings.ColumnNameMarkerForKeysWrittenOnRows))
                            {
                                if (!ConcatenatedValue || (parent != null && parent.ConcatenatedValue))
                                {
                                    // Parent path a and prefix b give a__b. A child of the root
                                    // has an empty parent path, so it gets b with no separator.
                                    sb.Append("__");
                                }
                            }
                        }
                        sb.Append(this.ThisPrefix);
                    }
                    path = sb.ToString();
                }
            }

            return path;
        }
    }

    public List<JsonNode> AllChildren
    {
        get
        {
            // Flattens the subtree depth-first in pre-order: children A, holding A1, and B give
            // [A, A1, B].
            if (this.allChildren == null)
            {
                this.allChildren = new List<JsonNode>();
                if (Children.Count > 0)
                {
                    foreach (JsonNode c in Children)
                    {
                        this.allChildren.Add(c);
                        this.allChildren.AddRange(c.AllChildren);
                    }
                }
            }
            return this.allChildren;
        }
    }

    public List<JsonNode> DirectPrimitiveChildrenOfDictionary
    {
        get
        {
            if (this.directPrimitiveChildrenOfDictionary == null)
            {
                this.directPrimitiveChildrenOfDictionary = new List<JsonNode>();

                foreach (JsonNode c in Children)
                {
                    // Only the first child is checked, so this collects nodes, typically key/value
                    // nodes, whose value is a primitive.
                    if (c.Children.Count > 0 && c.Children[0].IsPrimitive)
                    {
                        this.directPrimitiveChildrenOfDictionary.Add(c);
                    }
                }

            }
            return this.directPrimitiveChildrenOfDictionary;
        }
    }

    public List<JsonNode> AllPrimitiveChildren
    {
        get
        {
            if (this.allPrimitiveChildren == null)
            {
                this.allPrimitiveChildren = new List<JsonNode>();
                // A primitive node lists only itself, and any children it has are not visited.
                if (IsPrimitive)
                {
                    this.allPrimitiveChildren.Add(this);
                }
                else
                {
                    foreach (JsonNode c in Children)
                    {
                        this.allPrimitiveChildren.AddRange(c.AllPrimitiveChildren);
                    }
                }
            }
            return this.allPrimitiveChildren;
        }
    }
}
