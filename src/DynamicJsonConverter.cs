using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// A JSON object as JsonNode reads it: the members, by name, in the order they were written.
/// </summary>
internal class DynamicJsonObject
{
    private readonly Dictionary<string, object> dictionary;

    public DynamicJsonObject(Dictionary<string, object> dictionary)
    {
        this.dictionary = dictionary;
    }

    public Dictionary<string, object> GetDictionary()
    {
        return dictionary;
    }
}

/// <summary>
/// Reads any JSON value into the types JsonNode walks: an object as a DynamicJsonObject, an array
/// as List&lt;object&gt;, a string as string, true and false as bool, null as null. A number keeps
/// its text where the type can: int, then long, then decimal (so 1.50 stays 1.50), else double.
/// </summary>
internal class DynamicJsonConverter : JsonConverter<object>
{
    public override object Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.StartObject:
                var dictionary = new Dictionary<string, object>();
                while (reader.Read() && reader.TokenType == JsonTokenType.PropertyName)
                {
                    var key = reader.GetString();
                    reader.Read();
                    dictionary[key] = Read(ref reader, typeToConvert, options);
                }
                return new DynamicJsonObject(dictionary);
            case JsonTokenType.StartArray:
                var list = new List<object>();
                while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                {
                    list.Add(Read(ref reader, typeToConvert, options));
                }
                return list;
            case JsonTokenType.String:
                return reader.GetString();
            case JsonTokenType.True:
            case JsonTokenType.False:
                return reader.GetBoolean();
            case JsonTokenType.Number:
                if (reader.TryGetInt32(out var i))
                    return i;
                if (reader.TryGetInt64(out var l))
                    return l;
                if (reader.TryGetDecimal(out var d))
                    return d;
                return reader.GetDouble();
            case JsonTokenType.Null:
                return null;
            default:
                throw new JsonException($"Unexpected {reader.TokenType}");
        }
    }

    public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
    {
        throw new NotSupportedException("JsonNode writes JSON with GetJSON");
    }
}
