// Stand-in for Emby Server's JSON and XML serializers, on System.Text.Json and System.Xml.Serialization.
using MediaBrowser.Model.Serialization;

namespace EmbyServer;

public class JsonSerializer : IJsonSerializer
{
    public void SerializeToFile(object obj, string file) =>
        File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(obj, obj.GetType()));

    public T DeserializeFromFile<T>(string file)
        where T : class =>
        System.Text.Json.JsonSerializer.Deserialize<T>(File.ReadAllText(file))!;
}

public class XmlSerializer : IXmlSerializer
{
    public void SerializeToFile(object obj, string file)
    {
        using var stream = File.Create(file);
        new System.Xml.Serialization.XmlSerializer(obj.GetType()).Serialize(stream, obj);
    }

    public object DeserializeFromFile(Type type, string file)
    {
        using var stream = File.OpenRead(file);
        return new System.Xml.Serialization.XmlSerializer(type).Deserialize(stream)!;
    }
}
