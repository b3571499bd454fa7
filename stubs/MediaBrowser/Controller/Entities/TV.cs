// Stand-in for Emby's SDK: MediaBrowser.Controller.Entities.TV.
namespace MediaBrowser.Controller.Entities.TV;

public class Series : BaseItem
{
}

public class Season : BaseItem
{
}

public class Episode : BaseItem
{
    /// <summary>Internal id of the episode's series.</summary>
    public long SeriesId { get; set; }
}
