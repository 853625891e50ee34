/*
 * Parses JSON text into dynamic values through DynamicJsonConverter, exposes a node's data lazily
 * as a dictionary or raw value, and writes new values for primitive nodes back into their parent's
 * container. It also counts a value's direct entries, runs a delegate on a background thread with
 * a time limit, and flags a single-child chain at the top of the tree. Edit writes through the
 * parent's DataConverted, which is computed once and then cached.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CSharp.RuntimeBinder;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

    internal partial class JsonNode
    {
        /// <summary>
        /// Adds up the text length of each primitive child's value; values 12 and "ab" give 2 + 2 =
        /// 4.
        /// </summary>
        public long SizeOfAllPrimitiveChildren => AllPrimitiveChildren.Sum(cc => cc.PrimitiveValue.ToString().Length);
        public string GetJSON()
        {
            return SerializeJSON(data, 0);
        }

        public dynamic DataConverted
        {
            get
            {
                // The flag is set on the first read, so later reads return the cached result even
                // if data changes afterwards.
                if (!dataConvertedRead)
                {
                    dataConvertedRead = true;
                    // A node that is not a key-value pair and holds null data converts to null.
                    if (!IsKeyValuePair && data == null)
                    {
                        m_dataConverted = null;
                    }
                    else
                    {
                        // The check is an exact type match, so only a DynamicJsonObject itself is
                        // turned into its dictionary.
                        if (data.GetType() == typeof(DynamicJsonObject))
                        {
                            m_dataConverted = ((DynamicJsonObject)data).GetDictionary();
                        }
                        else
                        {
                            m_dataConverted = data;
                        }
                    }
                }
                return m_dataConverted;
            }
        }
        /// <summary>
        /// Edits the JSON directly with the new value.
        /// Throws an exception if you are not editing a Primitive
        /// </summary>
        /// <param name="newValue">New Value to replace the old one</param>
        /// <exception cref="Exception"></exception>
        public void Edit(dynamic newValue)
        {
            if (!this.IsPrimitive) throw new Exception("Not primitive");
            if (parent == null) throw new Exception("JSON editing - No data found");


            if (parent.IsKeyValuePair)
            {
                // A pair's value lives in the grandparent's dictionary under the pair's key, so
                // the write goes there.
                parent.parent.DataConverted[parent.m_dataConvertedKey] = newValue;
            }
            else if (parent.DataConverted.GetType() == arrayListType || parent.DataConverted.GetType() == typeof(object[]))
            {
                // For array containers this node's position, IndexOfEnumerable, selects the slot
                // to replace.
                parent.DataConverted[IndexOfEnumerable] = newValue;
            }
            else
            {
                throw new Exception("Type not implemented yet");
            }

        }
        public object ParseJSON(string json)
        {
            object output = null;
            try
            {
                JsonSerializerOptions options = new JsonSerializerOptions();
                options.Converters.Add(new DynamicJsonConverter());
                output = JsonSerializer.Deserialize<dynamic>(json, options);
            }
            catch (Exception ex)
            {
                // Parse failures come back as a ConversionError value rather than an exception, so
                // callers must check the returned type.
                return new ConversionError() { Error = ex.Message };
            }
            return output;
        }
        private long AllChildrenCount(dynamic data)
        {

            long output = 0;
            object structure = data;
            // The pair is unwrapped only for the null and DynamicJsonObject checks; structure
            // keeps the original argument otherwise.
            if (IsObjectKeyValuePair(data))
            {
                data = data.Value;
            }
            // A null value counts as one item.
            if (data == null) return 1;
            if (data.GetType() == typeof(DynamicJsonObject))
            {
                structure = ((DynamicJsonObject)data).GetDictionary();
            }
            if (structure.GetType() == typeof(KeyValuePair<string, dynamic>))
            {
                // A pair whose value is not an object counts nothing.
            }
            else if (structure.GetType() == typeof(Dictionary<string, dynamic>))
            {
                var dictionary = (Dictionary<string, dynamic>)structure;
                int count = 0;
                foreach (KeyValuePair<string, dynamic> kv in dictionary)
                {
                    count++;
                }
                output += count;

            }
            else if (typeOfStructure.Value == TypeOfItem.ArrayList || typeOfStructure.Value == TypeOfItem.Object)
            {
                // The branch is chosen by this node's typeOfStructure field, not by the argument's
                // own type.
                System.Collections.IEnumerable enumerable = (System.Collections.IEnumerable)structure;
                int count = 0;
                foreach (dynamic obj in enumerable)
                {
                    count++;
                }
                output += count;
            }
            else
            {
                // Any other value counts as a single item.
                output++;
            }
            return output;
        }
        // This function stops waiting for the runner thread after the duration time and throws
        // TimeoutException; the runner thread, a background thread, is left to finish on its own
        public static R WithTimeout<R>(Func<R> proc, int duration)
        {
            var reset = new AutoResetEvent(false);
            R result = default;
            Exception ex = null;
            var thread = new Thread(() =>
            {
                try
                {
                    result = proc();
                }
                catch (Exception e)
                {
                    ex = e;
                }
                reset.Set();
            }) { IsBackground = true };
            thread.Start();
            // Wait until the runner thread has started
            while (thread.ThreadState == ThreadState.Unstarted)
                Thread.Sleep(0);
            // WaitOne returns false when the duration in milliseconds passes before the runner
            // signals.
            if (!reset.WaitOne(duration))
            {
                throw new TimeoutException();
            }

            // An exception from proc is rethrown on the calling thread after the signal.
            if (ex != null)
                throw ex;
            return result;
        }

        private int StartOfValidJSONIndex(string json)
        {
            // Returns -1 when the text contains none of these opening characters.
            return json.IndexOfAny(new char[] { '{', '[', '(', '"' });
        }
        public void MarkRedundantBaseNodes()
        {
            if (this.parent != null) throw new Exception("Must be top parent");
            // Walks down the first-child chain from the root.
            for (var b = this; b.Children.Count > 0; b = b.Children[0])
            {
                // A node is flagged when its AllChildren count exceeds its first child's by
                // exactly one; a root counting 5 over a child counting 4 is flagged, and the walk
                // stops at the first node that fails this.
                if (b.AllChildren.Count() == b.Children[0].AllChildren.Count() + 1)
                {
                    b.RedundantBaseNode = true;
                }
                else
                {
                    break;
                }
            }
        }
        private string EnsureQuotesAreEscaped(string value)
        {
            // Quotes already preceded by a double backslash are first reduced to a bare quote,
            // then every quote is escaped once: a\\"b becomes a"b, then a\"b.
            return value.Replace(@"\\""", "\"").Replace("\"", "\\\"");
        }
    }
