using System.Text.Json.Serialization;

using DataClasses;
using Newtonsoft.Json;
using Google.Apis.Sheets.v4;
using Google.Apis.Sheets.v4.Data;
using JsonClasses;

internal class Heading
{
    /// <summary>
    /// Converting a heading to text yields only its display name, never the key name.
    /// </summary>
    public override string ToString()
    {
        return DisplayName;
    }

    public string DisplayName = string.Empty;
    /// <summary>
    /// Starts empty, not null, like DisplayName.
    /// </summary>
    public string OriginalNameAlsoUsedForKey = string.Empty;
}

internal partial class JsonNode
{
    public enum TypeOfItem { Dictionary, Object, ArrayList, Other };
}
