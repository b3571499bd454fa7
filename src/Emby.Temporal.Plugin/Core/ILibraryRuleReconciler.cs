/*
 * Maps a list of library rules to a reconciled list.
 */
using Emby.Temporal.Plugin.Configuration;

namespace Emby.Temporal.Plugin.Core;

public interface ILibraryRuleReconciler
{
    IReadOnlyList<LibraryRule> Reconcile(IReadOnlyList<LibraryRule> rules);
}
