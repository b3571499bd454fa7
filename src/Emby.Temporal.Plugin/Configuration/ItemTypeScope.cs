namespace Emby.Temporal.Plugin.Configuration;

/// <summary>
/// Defines which media-library item types a rule may target.
/// </summary>
[Flags]
public enum ItemTypeScope
{
    /// <summary>
    /// No item type is selected.
    /// </summary>
    None = 0,

    /// <summary>
    /// Movie items.
    /// </summary>
    Movie = 1,

    /// <summary>
    /// Series items.
    /// </summary>
    Series = 2,

    /// <summary>
    /// Season items.
    /// </summary>
    Season = 4,

    /// <summary>
    /// Episode items.
    /// </summary>
    Episode = 8,

    /// <summary>
    /// All supported item types.
    /// </summary>
    All = Movie | Series | Season | Episode
}
