/*
 * Deep-copies any value by writing it with DataContractSerializer into a memory stream, then
 * reading it back from position zero.
 */
using System.IO;
using System.Runtime.Serialization;

internal static class ExtensionMethods
{
    public static T DeepClone<T>(this T a)
    {
        using (MemoryStream stream = new MemoryStream())
        {
            DataContractSerializer serializer = new DataContractSerializer(typeof(T));
            serializer.WriteObject(stream, a);
            stream.Position = 0;
            return (T)serializer.ReadObject(stream);
        }
    }
}
