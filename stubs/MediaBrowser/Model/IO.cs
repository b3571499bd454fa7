// Stand-in for Emby's SDK: MediaBrowser.Model.IO, written from the plugin's calls.

namespace MediaBrowser.Model.IO;

public interface IFileSystem
{
    FileSystemMetadata GetFileInfo(string path);

    DateTimeOffset GetCreationTimeUtc(FileSystemMetadata info);

    DateTimeOffset GetLastWriteTimeUtc(FileSystemMetadata info);
}

public class FileSystemMetadata
{
    public string FullName { get; set; } = string.Empty;

    public bool Exists { get; set; }
}
