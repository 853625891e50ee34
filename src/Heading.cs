using System.Text.Json.Serialization;

using Newtonsoft.Json;

internal class Heading
{
    /// <summary>
    /// String conversion of a Heading yields its DisplayName instead of the type name.
    /// </summary>
    public override string ToString()
    {
        return DisplayName;
    }

    /// <summary>
    /// Both name fields start as empty strings, never null.
    /// </summary>
    public string DisplayName = string.Empty;
    public string OriginalNameAlsoUsedForKey = string.Empty;
}

internal partial class JsonNode
{
    public enum TypeOfItem { Dictionary, Object, ArrayList, Other };
}
