// Stand-in for Emby's SDK: MediaBrowser.Model.Serialization, written from the plugin's calls.

namespace MediaBrowser.Model.Serialization;

public interface IJsonSerializer
{
    void SerializeToFile(object obj, string file);

    T DeserializeFromFile<T>(string file)
        where T : class;
}

public interface IXmlSerializer
{
    void SerializeToFile(object obj, string file);

    object DeserializeFromFile(Type type, string file);
}
