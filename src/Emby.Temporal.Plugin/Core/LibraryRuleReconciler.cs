/*
 * Sets each rule's orphan flag by checking whether its LibraryId is among the ids of the library
 * manager's current virtual folders. The rules are changed in place and the same list is returned.
 */
using Emby.Temporal.Plugin.Configuration;
using MediaBrowser.Controller.Library;

namespace Emby.Temporal.Plugin.Core;

/// <summary>
/// Marks <see cref="LibraryRule"/>s whose backing library no longer exists as
/// <see cref="LibraryRule.IsOrphaned"/>. Never deletes rules.
/// </summary>
public class LibraryRuleReconciler : ILibraryRuleReconciler
{
    private readonly ILibraryManager _libraryManager;

    public LibraryRuleReconciler(ILibraryManager libraryManager)
    {
        _libraryManager = libraryManager;
    }

    public IReadOnlyList<LibraryRule> Reconcile(IReadOnlyList<LibraryRule> rules)
    {
        // Folder ids that don't parse as a GUID map to Guid.Empty and are dropped, so a rule with
        // an empty LibraryId is always orphaned.
        var existingLibraryIds = _libraryManager
            .GetVirtualFolders()
            .Select(f => Guid.TryParse(f.Guid, out var id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty)
            .ToHashSet();

        foreach (var rule in rules)
        {
            // Also clears the flag when a library is found again.
            rule.IsOrphaned = !existingLibraryIds.Contains(rule.LibraryId);
        }

        return rules;
    }
}
