/*
 * Holds a persisted list of selection groups, each tied to a top-level object by GUID, plus an
 * active group index. AddOrReplaceGroup folds a new group into an existing group for the same
 * object when their first tags are of the same kind. In that case it moves the new tags over and
 * disposes the emptied new group; otherwise the group is appended. The list owns its groups: Clear
 * and Dispose dispose each one.
 */
namespace Teltazo.SolidsSharp.Core;

/**
 * Stores a collection of IwSelectionGroups
 **/
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core.Persistence;

[PersistedContract("psiw.solidsharp.core.externalselectionslist", 1)]
public class ExternalSelectionsList : IwAObject
{
    [field: PersistedField(1)]
    public int ActiveSelectionGroup { get; set; }

    [field: PersistedField(2)]
    public IwTArray<IwSelectionGroup> SelectionGroups { get; set; } = new IwTArray<IwSelectionGroup>();

    public ExternalSelectionsList()
    {
    }

    /// <summary>
    /// Deep-copies each group through IwSelectionGroup's copy constructor. A null source gives an
    /// empty list, and ActiveSelectionGroup is not copied, so it stays 0.
    /// </summary>
    public ExternalSelectionsList(ExternalSelectionsList orig)
    {
        if (orig != null && orig.SelectionGroups != null)
        {
            foreach (IwSelectionGroup group in orig.SelectionGroups)
            {
                IwSelectionGroup newgroup = new IwSelectionGroup(group);
                SelectionGroups.Add(newgroup);
            }
        }
    }

    // Add an existing selection group. This is used when a selection group
    // may be added durring a command, but we don't want to restore it later.
    public void AddOrReplaceGroup(IwSelectionGroup newGroup)
    {
        // A group with the same GUID but a different kind of selection does not end the scan. If
        // nothing combines, the new group is appended, so two groups can share one GUID.
        foreach (IwSelectionGroup sg in SelectionGroups)
        {
            if (sg.TopLevelObjectUniqueGUID == newGroup.TopLevelObjectUniqueGUID)
            {
                // Do edges=>edges, faces=>faces, brep=>brep, etc.
                // Otherwise, then simply replace the entire group
                IwSelectionTag tag = null;
                if (sg.SelectionTags.Size > 0)
                    tag = sg.SelectionTags.FirstElement;

                IwSelectionTag newTag = newGroup.SelectionTags.FirstElement;
                bool combineGroup = false;
                if (tag == null)
                {
                    // no object type, add in the new tag
                    sg.SelectionTags.Append(newGroup.SelectionTags);
                    // The new group's array is emptied before that group is disposed, so the moved
                    // tags are held only by sg.
                    newGroup.SelectionTags.ReSet();
                    newGroup.Dispose();
                    // abort, we are done
                    return;
                }
                else if (tag.SelectedObjectName.Contains("Edge") && newTag.SelectedObjectName.Contains("Edge"))
                {
                    combineGroup = true;
                }
                else if (tag.SelectedObjectName.Contains("Face") && newTag.SelectedObjectName.Contains("Face"))
                {
                    combineGroup = true;
                }
                else if (tag.SelectedObjectName.Contains("Vertex") && newTag.SelectedObjectName.Contains("Vertex"))
                {
                    combineGroup = true;
                }
                else if (tag.SelectedObjectName == newTag.SelectedObjectName)
                {
                    combineGroup = true;
                }

                // Combining replaces rather than merges: the old tags are disposed and removed, so
                // the group ends up holding exactly the new group's tags.
                if (combineGroup)
                {

                    sg.SelectionTags.DisposeContents<IwSelectionTag>();
                    sg.SelectionTags.ReSet();
                    sg.SelectionTags.Append(newGroup.SelectionTags);

                    newGroup.SelectionTags.ReSet();
                    newGroup.Dispose();

                    return;
                }
            }
        }
        // Reached when no group matched. The list now holds newGroup and disposes it in Clear or
        // Dispose.
        SelectionGroups.Add(newGroup);
    }

    public void Clear()
    {
        SelectionGroups.DisposeContents<IwSelectionGroup>();
        SelectionGroups.ReSet();
    }

    /// <summary>
    /// Unlike Clear, this disposes the array itself as well as the groups in it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            SelectionGroups.DisposeContents<IwSelectionGroup>();
            SelectionGroups.Dispose();
        }
        base.Dispose(disposing);
    }
}
