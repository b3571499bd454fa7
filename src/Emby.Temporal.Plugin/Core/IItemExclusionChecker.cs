/*
 * Decides per item whether date resolution must skip it.
 */
using MediaBrowser.Controller.Entities;

namespace Emby.Temporal.Plugin.Core;

public interface IItemExclusionChecker
{
    bool IsExcluded(BaseItem item);
}
