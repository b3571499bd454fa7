// Stand-in for Emby's SDK: MediaBrowser.Model.Services, written from the plugin's calls.

namespace MediaBrowser.Model.Services;

/// <summary>Binds a request class to a path template and its HTTP verbs.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
public class RouteAttribute : Attribute
{
    public RouteAttribute(string path, string verbs)
    {
        Path = path;
        Verbs = verbs;
    }

    public string Path { get; }

    public string Verbs { get; }

    public string? Summary { get; set; }
}

/// <summary>Marks a request whose response is a <typeparamref name="T"/>.</summary>
public interface IReturn<T>
{
}

/// <summary>Marks a request with no response body.</summary>
public interface IReturnVoid
{
}

/// <summary>Marks a class whose Get/Post/Delete methods serve routed requests.</summary>
public interface IService
{
}
