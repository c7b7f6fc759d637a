/*
 * Hides all of the control mesh except the area around its open boundary. It collects the lamina
 * edges, seeds a region with the faces that own them, and grows that region by four rings of
 * adjacent faces. All remaining faces are hidden through an IwHideFacesPMO, which is stored for
 * undo and disposal. Seeds are filtered for null at the edge stage, and the ring loop itself does
 * not check faces for null.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

[Serializable]
[PersistedContract("psiw.subcommands.topoisolateopenedgescmd", 1)]
public class TopoIsolateOpenEdgesCmd : SubDCommand
{
    [PersistedField(1)]
    private IwHideFacesPMO m_hideFacesCMD;

    public TopoIsolateOpenEdgesCmd(SubDExecutive executive)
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
        var laminaEdges = new IwTArray<IwPolyEdge>();
        // If the mesh has no lamina edges, the set stays empty, the ring passes find nothing, and
        // every face ends up in hidables.
        SubDExec.ControlMesh.GetLaminaEdges(laminaEdges);

        var facesToExclude = new HashSet<IwPolyFace>();
        foreach (var edge in laminaEdges)
        {
            // Only the face on the edge's own side is taken, and several lamina edges of one face
            // collapse into a single set entry.
            var face = edge.PolyFace;
            if (face != null)
            {
                facesToExclude.Add(face);
            }
        }

        // Expand by 4 rings
        var tierFaces = new IwTArray<IwPolyFace>();
        foreach (var face in facesToExclude)
        {
            tierFaces.Add(face);
        }

        // Four breadth-first passes, each expanding only the faces found by the pass before it.
        for (int tier = 0; tier < 4; tier++)
        {
            var newTierFaces = new IwTArray<IwPolyFace>();
            var dummyTierFaces = new IwTArray<IwPolyFace>();

            for (int i = 0; i < tierFaces.Size; i++)
            {
                var face = tierFaces[i];
                // The set is passed as an exclusion argument, and the Contains check below still
                // keeps a face shared by two frontier faces from being queued twice.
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

            // Emptying the frontier and refilling it with the new ring alone keeps earlier rings
            // from being expanded again.
            tierFaces.ReSet();
            tierFaces.Append(newTierFaces);
        }

        var hidables = new IwTArray<IwPolyFace>();
        // Each mesh face outside the grown boundary region is collected for hiding.
        foreach (var face in SubDExec.ControlMesh.GetPolyFaces())
        {
            if (!facesToExclude.Contains(face))
            {
                hidables.Add(face);
            }
        }

        m_hideFacesCMD = new(hidables);
        m_hideFacesCMD.ExecuteCommand(SubDExec.ControlMesh);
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
