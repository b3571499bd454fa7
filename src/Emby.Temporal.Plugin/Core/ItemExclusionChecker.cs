using MediaBrowser.Controller.Entities;

namespace Emby.Temporal.Plugin.Core;

/// <summary>
/// Treats an item as excluded when it has any locked metadata fields.
/// </summary>
public class ItemExclusionChecker : IItemExclusionChecker
{
    /// <summary>
    /// A null LockedFields collection is treated like an empty one: not excluded.
    /// </summary>
    public bool IsExcluded(BaseItem item) =>
        item.LockedFields != null && item.LockedFields.Any();
}
