using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.Globalization;
using System.Linq;
using System.Text;


    partial class JsonNode
    {
        private string SerializeJSON(dynamic o, int level)
        {
            StringBuilder sb = new StringBuilder();
            if (o is null)
            {
                return "null";
            }
            var type = o.GetType();
            if (type == typeof(DynamicJsonObject))
            {
                // The wrapped dictionary is serialized at the same level, so unwrapping adds no
                // indentation.
                var dict = ((DynamicJsonObject)o).GetDictionary();
                sb.Append(SerializeJSON(dict, level));
            }

            // Primitive element
            else if (IsPrimitiveType(type))
            {
                if (o is bool)
                {
                    return o ? "true" : "false";
                }
                // check for numbers before treating as string
                string text = Convert.ToString(o, CultureInfo.InvariantCulture);
                if (Decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) && d.ToString(CultureInfo.InvariantCulture) == text)
                {
                    // Any primitive whose invariant text parses as a decimal and reads the same
                    // when written back is written bare, so a string holding digits such as "42"
                    // becomes the number 42 in the output, while "0150" and "1,234" stay strings.
                    return text;
                }
                if (o == "true")
                {
                    return "true";
                }
                if (o == "false")
                {
                    return "false";
                }
                if (o == "null")
                {
                    return "null";
                }
                // must be string
                return ("\"" + o.Replace(@"\", @"\\").Replace("\"", "\\\"").Replace("\r\n", @"\n").Replace("\n", @"\n").Replace("\r", @"\n") + "\"");
            }

            else if (type.Name == "Dictionary`2")
            {
                //object to list of key:value pairs
                sb.Append("{");
                int ctr = 0;
                foreach (KeyValuePair<string, object> kvp in o)
                {
                    // The comma is left off after the last pair, by comparing the counter with
                    // Count, so an empty dictionary yields "{" then the closing line.
                    sb.Append(SerializeJSON(kvp, level + 1) + (ctr == o.Count - 1 ? "" : ","));
                    ctr++;
                }
                sb.Append(Environment.NewLine + GetTabs(level, -2) + "}");
            }

            else if (type == typeof(KeyValuePair<string, object>))
            {
                var valuePair = (KeyValuePair<String, Object>)o;
                // An empty key writes only the value, with no name and no line break.
                if (valuePair.Key == "")
                {
                    sb.Append(SerializeJSON(valuePair.Value, level + 1));
                }
                else
                {
                    sb.Append(Environment.NewLine + GetTabs(level, -2) + "\"" + valuePair.Key.Replace(@"\", @"\\").Replace("\"", "\\\"") + "\": " + SerializeJSON(valuePair.Value, level + 1));
                }
            }

            else if (type == arrayListType || type == objectArrayType)
            {
                int ctr = 0;
                sb.Append("[");
                foreach (dynamic val in (System.Collections.IEnumerable)o)
                {
                    int len;
                    try
                    {
                        // Object arrays expose Length and lists expose Count; the dynamic lookup
                        // of Length throws on a list, which falls through to Count.
                        len = o.Length;
                    }
                    catch (Exception)
                    {
                        len = o.Count;
                    }
                    // No comma goes after the last element. An empty list yields "[" followed by
                    // the closing line.
                    sb.Append(SerializeJSON(val, level + 1) + (ctr == len - 1 ? "" : ","));
                    ctr++;
                }
                sb.Append(Environment.NewLine + GetTabs(level - 1, -2) + "]");
            }
            else
            {
                // Types outside the handled set stop serialization rather than being skipped.
                throw new Exception("Type not recognised in serializeJSON");
            }
            return sb.ToString();
        }
    }
