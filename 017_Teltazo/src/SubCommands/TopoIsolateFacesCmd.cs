/*
 * Isolates part of the control mesh by hiding every face outside it. The kept region starts from
 * the faces whose IDs are in FaceIDSToIsolate and grows breadth-first by four rings of adjacent
 * faces. All other mesh faces go to an IwHideFacesPMO, which is stored for undo and disposal.
 * FaceIDSToIsolate must be set before execution, because the method iterates it directly.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

[Serializable]
[PersistedContract("psiw.subcommands.topoisolatefacescmd", 1)]
public class TopoIsolateFacesCmd : SubDCommand
{
    [PersistedField(1)]
    private IwHideFacesPMO m_hideFacesCMD;

    [field: PersistedField(2)]
    public IwTArray<int> FaceIDSToIsolate { get; set; }

    public TopoIsolateFacesCmd(SubDExecutive executive)
        : base(executive) { }

    protected override void Dispose(bool disposing)
    {
        if (!IsDisposed)
        {
            if (disposing && m_hideFacesCMD != null)
                m_hideFacesCMD.Dispose();

            base.Dispose(disposing);
        }
    }

    protected override GeomCommandExecutionResult ExecuteInternal()
    {
        // Holds the faces that stay visible, and also acts as the visited set during expansion, so
        // no face is queued twice.
        var facesToExclude = new HashSet<IwPolyFace>();
        foreach (var id in FaceIDSToIsolate)
        {
            // If an ID maps to null, that null goes into the set and is later skipped by the null
            // check in the ring loop.
            facesToExclude.Add(SubDExec.ControlMesh.IDMappersGetPolyFace(id));
        }

        // Expand by 4 rings
        var tierFaces = new IwTArray<IwPolyFace>();
        foreach (var face in facesToExclude)
        {
            tierFaces.Add(face);
        }

        // Each pass expands only the previous ring (the frontier), so a face first reached in the
        // fourth pass is kept while its own neighbours are not.
        for (int tier = 0; tier < 4; tier++)
        {
            var newTierFaces = new IwTArray<IwPolyFace>();
            var dummyTierFaces = new IwTArray<IwPolyFace>();

            for (int i = 0; i < tierFaces.Size; i++)
            {
                var face = tierFaces[i];
                if (face != null)
                {
                    // The set is passed as an exclusion argument, and the Contains check below
                    // still guards against a face being queued twice when two frontier faces in
                    // one pass return it.
                    face.GetAdjacentPolyFaces(true, 360, dummyTierFaces, facesToExclude);

                    for (int j = 0; j < dummyTierFaces.Size; j++)
                    {
                        var newFace = dummyTierFaces[j];
                        if (!facesToExclude.Contains(newFace))
                        {
                            facesToExclude.Add(newFace);
                            newTierFaces.Add(newFace);
                        }
                    }
                }
            }

            // The frontier is emptied and refilled with only the newly found ring, so faces
            // already expanded are not visited again.
            tierFaces.ReSet();
            tierFaces.Append(newTierFaces);
        }

        var hidables = new IwTArray<IwPolyFace>();
        // Any face not in the grown region is collected for hiding.
        foreach (var face in SubDExec.ControlMesh.GetPolyFaces())
        {
            if (!facesToExclude.Contains(face))
            {
                hidables.Add(face);
            }
        }

        m_hideFacesCMD = new(hidables);
        m_hideFacesCMD.ExecuteCommand(SubDExec.ControlMesh);
        // Reports GeomOperationTypes.None and returns a new PolyFaceSelection in place of the
        // current one.
        var result = new GeomCommandExecutionResult(GeomOperationTypes.None);
        var polyFaceSelection = new PolyFaceSelection(SubDExec);
        result.NewSelection = polyFaceSelection; // To fix indexed state exceptions
        return result;
    }

    protected override GeomOperationTypes UndoInternal(
        CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack
    )
    {
        // Relies on ExecuteInternal having created m_hideFacesCMD.
        m_hideFacesCMD.Undo(SubDExec.ControlMesh);
        return GeomOperationTypes.None;
    }

    public override string GetName()
    {
        return "Hide";
    }
}
