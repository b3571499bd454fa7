// Stand-in for Emby's SDK: MediaBrowser.Controller.Entities.Movies.
namespace MediaBrowser.Controller.Entities.Movies;

public class Movie : BaseItem
{
}
