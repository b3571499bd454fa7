// Stand-in for Emby's SDK: MediaBrowser.Model.Drawing, written from the plugin's calls.

namespace MediaBrowser.Model.Drawing;

public enum ImageFormat
{
    Png
}
