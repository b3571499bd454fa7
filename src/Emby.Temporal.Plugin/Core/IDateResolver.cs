using Emby.Temporal.Plugin.Configuration;
using MediaBrowser.Controller.Entities;

namespace Emby.Temporal.Plugin.Core;

/// <summary>
/// Resolves a <see cref="LibraryRule"/> against a batch of library items without
/// writing anything, producing one <see cref="ResolutionResult"/> per item.
/// </summary>
public interface IDateResolver
{
    /// <summary>
    /// The implementation returns exactly one result per element of items, in the same order.
    /// </summary>
    Task<IReadOnlyList<ResolutionResult>> ResolveAsync(
        LibraryRule rule,
        IReadOnlyList<BaseItem> items,
        CancellationToken cancellationToken);
}
