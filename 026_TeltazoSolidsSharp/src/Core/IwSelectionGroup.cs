/*
 * Holds an ordered list of selection tags for one top-level object GUID and turns them back into
 * edges or faces of a brep. Each tag finds its own candidates, and SelectEdges and SelectFaces
 * merge them. The brep's mark pass makes sure an element found by several tags is reported only
 * once. The group owns its tags: copying builds new tags, AppendTags moves them out of the source,
 * and ReSet, RemoveValidSelectionTags and Dispose dispose the tags they drop.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Core
{
    [Serializable]
    [PersistedContract("psiw.solidsharp.core.iwselectiongroup", 1)]
    public class IwSelectionGroup : IwAObject
    {
        /// <summary>
        /// Shared by every instance, but only the two non-default constructors take a number from
        /// it, so a group made by the parameterless constructor keeps InstanceCount 0.
        /// </summary>
        private static int counter = 1;

        /// <summary>
        /// Creation number of this group (from the shared counter).
        /// </summary>
        [field: NonSerialized]
        public int InstanceCount { get; private set; }

        [field: PersistedField(1)]
        public Guid TopLevelObjectUniqueGUID { get; set; }

        [field: PersistedField(2)]
        public IwTArray<IwSelectionTag> SelectionTags { get; set; } = [];

        public IwSelectionGroup()
        {
        }

        public IwSelectionGroup(Guid topLevelUniqueID)
        {
            InstanceCount = counter++;
            TopLevelObjectUniqueGUID = topLevelUniqueID;
        }

        /// <summary>
        /// Builds a new tag from each source tag through IwSelectionTag's copy constructor, so the
        /// copy holds distinct tag objects and disposing one group does not dispose the other's
        /// tags.
        /// </summary>
        public IwSelectionGroup(IwSelectionGroup source)
        {
            InstanceCount = counter++;
            TopLevelObjectUniqueGUID = source.TopLevelObjectUniqueGUID;

            for (int ii = 0; ii < source.SelectionTags.Size; ii++)
            {
                SelectionTags.Add(new IwSelectionTag(source.SelectionTags[ii]));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                System.Diagnostics.Debug.WriteLine("IwSelectionGroup " + disposing + " ");

                if (disposing)
                {
                    if (disposing)
                    {
                        for (int ii = 0; ii < SelectionTags.Size; ii++)
                        {
                            SelectionTags[ii].Dispose();
                        }

                        SelectionTags.Dispose();
                    }
                }

                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Keeps, in their original order, only the tags whose status is not
        /// SelectionObjectIsFound, and disposes the tags that have that status.
        /// </summary>
        public void RemoveValidSelectionTags()
        {
            IwTArray<IwSelectionTag> remainingTags = [];

            for(int ii=0;ii<SelectionTags.Size; ii++)
            {
                if(SelectionTags[ii].TagStatus != IwSelectionTagStatus.SelectionObjectIsFound)
                {
                    remainingTags.Add(SelectionTags[ii]);
                }
                else
                {
                    SelectionTags[ii].Dispose();
                }
            }

            // The survivors are gathered in a separate array first, so the loop above never
            // rebuilds SelectionTags while it is still indexing it.
            SelectionTags.ReSet();

            SelectionTags.Append(remainingTags);
        }

        /// <summary>
        /// Moves the tags rather than sharing them: the source's array is reset after the append,
        /// so each tag stays in one group and is disposed only once.
        /// </summary>
        public void AppendTags(IwSelectionGroup source)
        {
            SelectionTags.Append(source.SelectionTags);
            source.SelectionTags.ReSet();
        }

        public void ReSet()
        {
            for (int ii = 0; ii < SelectionTags.Size; ii++)
            {
                SelectionTags[ii].Dispose();
            }
            SelectionTags.ReSet();
        }

        /// <summary>
        /// Fills edges, rEdgeIndices and, if given, optAuxData as parallel arrays, with one entry
        /// per distinct edge. When optTagIndex has a value, only the tag at that position is asked.
        /// Otherwise every tag is asked, in list order, with loop picking off.
        /// </summary>
        public void SelectEdges(IwBrep cpBrep, IwTArray<IwEdge> edges, IwTArray<int> rEdgeIndices, IwTArray<IwSelectionAuxData>? optAuxData, int? optTagIndex)
        {
            edges.ReSet();

            rEdgeIndices.ReSet();

            if(optAuxData is not null)
            {
                optAuxData.ReSet();
            }

            IwTArray<IwEdge> tempEdges = new(32);
            IwTArray<int> tempEdgeindices = new(32);

            // Starts a fresh mark pass, so an edge already marked by an earlier tag in this call
            // is skipped. Example: tags 0 and 1 both return edge E, so E is added once, carrying
            // tag 0's index and AuxillaryData.
            cpBrep.NewMark();

            for (int ii = 0; ii < SelectionTags.Size; ii++)
            {
                IwSelectionTag cpTag = SelectionTags[ii];

                if (optTagIndex is null || optTagIndex.Value == ii)
                {
                    IwSelectionAuxData? auxout = null;

                    cpTag.SelectEdges(cpBrep, tempEdges, tempEdgeindices, out auxout, false);

                    for (int jj = 0; jj < tempEdges.Size; jj++)
                    {
                        IwEdge cptEdge = tempEdges[jj];
                        int rcEdgeindex = tempEdgeindices[jj];

                        if (!cptEdge.IsMarked())
                        {
                            cptEdge.Mark();
                            edges.Add(cptEdge);
                            rEdgeIndices.Add(rcEdgeindex);

                            if (optAuxData is not null)
                            {
                                optAuxData.Add(cpTag.AuxillaryData);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same merge as SelectEdges, but over faces, with every tag consulted and duplicates
        /// across tags removed by the brep's mark pass.
        /// </summary>
        public void SelectFaces(IwBrep cpBrep, IwTArray<IwFace> faces, IwTArray<int> rFaceIndices, IwTArray<IwSelectionAuxData>? optAuxData)
        {
            faces.ReSet();

            rFaceIndices.ReSet();

            if(optAuxData is not null)
            {
                optAuxData.ReSet();
            }

            IwTArray<IwFace> tempFaces = new(32);
            IwTArray<int> tempFaceIndices = new(32);

            cpBrep.NewMark();

            for (int ii = 0; ii < SelectionTags.Size; ii++)
            {
                IwSelectionTag cpTag = SelectionTags[ii];

                IwSelectionAuxData? cpAux = null;

                cpTag.SelectFaces(cpBrep, tempFaces, tempFaceIndices, out cpAux);

                for (int jj = 0; jj < tempFaces.Size; jj++)
                {
                    IwFace cptFace = tempFaces[jj];
                    int rcFaceindex = tempFaceIndices[jj];

                    if (!cptFace.IsMarked())
                    {
                        cptFace.Mark();
                        faces.Add(cptFace);
                        rFaceIndices.Add(rcFaceindex);

                        if (optAuxData is not null)
                        {
                            optAuxData.Add(cpTag.AuxillaryData);
                        }
                    }
                }
            }
        }
    }
}
