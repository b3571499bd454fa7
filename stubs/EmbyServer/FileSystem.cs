// Stand-in for Emby Server's file system service, over System.IO.
using MediaBrowser.Model.IO;

namespace EmbyServer;

public class FileSystem : IFileSystem
{
    /// <summary>
    /// Directories count as missing here, unlike in Emby.
    /// </summary>
    public FileSystemMetadata GetFileInfo(string path) => new() { FullName = path, Exists = File.Exists(path) };

    public DateTimeOffset GetCreationTimeUtc(FileSystemMetadata info) => File.GetCreationTimeUtc(info.FullName);

    public DateTimeOffset GetLastWriteTimeUtc(FileSystemMetadata info) => File.GetLastWriteTimeUtc(info.FullName);
}
