/*
 * Edits a subdivision object at a chosen level of detail. It temporarily swaps the control mesh
 * for the subdivided mesh at `EditingLevel`, then turns the user's vertex moves back into a
 * level-of-detail tweak table. `BeginMode` saves the original tweakers, command stack and control
 * mesh. It subdivides with the combined tweakers and symmetry, strips mirrored faces, relates each
 * LOD face to its control face, and installs the LOD mesh with a fresh command stack. `EndMode`
 * needs the state `BeginMode` left behind. It restores the tweakers, records each vertex
 * displacement above tolerance as a tweak, restores the original mesh, level and command stack,
 * and then sends a `LevelOfDetailEditCmd` carrying the tweaks. `GetLodFaceIdsFromBaseFaceId` maps
 * a control face id to LOD face ids while the mode is active.
 */
namespace Teltazo.VPGATopLevelObjects;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using System;
using System.Collections.Generic;

public class VPGALevelOfDetailCmdMode : VPGASubDSubObjectSelectionCmdMode
{
    /// <summary>
    /// This is static and therefore shared by all instances. It drives both the subdivision in
    /// `BeginMode` and the restored level in `EndMode`.
    /// </summary>
    static public int       EditingLevel                {get; set;}
    IwPolyBrep              m_originalControlPoly       = null;
    CommandStack            m_originalCommandStack      = null;
    IwSubdivisionTweaker    m_originalLODTweaker        = null;
    IwSubdivisionTweaker    m_originalBrepTweaker       = null;
    IwSubdivisionTweaker    m_originalRefMeshTweaker    = null;
    IwSSBrep                m_subDResult                = null;
    Dictionary<IwSSVertex, IwPolyVertex>    m_vertexMap = null;
    IwRelation<IwPolyFace, IwPolyFace>      m_controlPolyToLodFaceMap = null;

    private int             OldSubDLevel           {get; set;}

      //-----------------------------------------------------
      // METHODS
      //-----------------------------------------------------

    public override void             BeginMode(CommandWithParameters workingCommand)
    {
        // The originals are saved because the LOD and Brep constraint tweakers are set to null
        // further down, and `EndMode` restores all of them.
        m_originalLODTweaker        = SubDExec.LevelOfDetailTweaker;
        m_originalBrepTweaker       = SubDExec.BrepConstraintTweaker;
        m_originalRefMeshTweaker    = SubDExec.RefMeshConstraintTweaker;
        m_originalCommandStack      = SubDExec.CommandStack;
        // Edits in this mode go to a new stack, and `GetCommandExecuteCount` counts only those.
        // `EndMode` disposes of this stack and puts the original back.
        SubDExec.CommandStack       = new(SubDExec);
        ClearSelection();
        // The removed control mesh is held here until `EndMode` reinstalls it.
        m_originalControlPoly       = SubDExec.RemoveControlMesh();

        IwPolyBrep brepWithMirroring = null;
        // The `using` block disposes of the combined tweaker once the subdivision has used it.
        using (IwSubdivisionTweaker tweaker = SubDExec.GetCombinedTweakers())
        {
            SymmetryDescription sym = SubDExec.GetSymmetryDescription();
            m_subDResult = IwSSExec.SubdivideControlMeshReturnMirrorBrep(null, EditingLevel, SubDExec.SubdivisionSurfaceType, m_originalControlPoly,
                                                                         sym, false, out brepWithMirroring, 
                                                                         null, null, tweaker);
            // When symmetry produced a mirror brep, faces that are not on the original are
            // removed, and parents are moved onto the original control mesh.
            if (null != brepWithMirroring)
            {
                m_subDResult.RemoveFacesNotOnOriginal(brepWithMirroring);
                m_subDResult.MoveParentsToOriginal   (brepWithMirroring, m_originalControlPoly);
            }
        }
        // While editing, only the LOD and Brep constraint tweakers are cleared. The reference-mesh
        // tweaker stays in place.
        SubDExec.LevelOfDetailTweaker   = null;
        SubDExec.BrepConstraintTweaker  = null;

        OldSubDLevel = SubDObject.SubdivisionLevel;
        // For example, an `EditingLevel` of 2 gives a display level of 2, and an `EditingLevel` of
        // 4 gives 1. `OldSubDLevel` keeps the previous level for `EndMode`.
        SubDObject.SubdivisionLevel = 2;
        if (EditingLevel > 2)
        {
            SubDObject.SubdivisionLevel = 1;  // we will coarsify below, because only the final mesh matters 
        }
        // The vertex map is kept as a field because `EndMode` pairs each subdivided vertex with
        // its editable poly vertex through it.
        m_vertexMap = [];
        Dictionary<IwSSEdge, IwPolyEdge> edgeMap = [];
        Dictionary<IwSSFace, IwPolyFace> faceMap = [];
        IwPolyBrep d = IwSSBrep.CreatePolyBrepFrom(m_subDResult, SubDExec.SubdivisionSurfaceType,
                                    m_originalControlPoly.Tolerance,
                                    true, true, 
                                    m_vertexMap, edgeMap, faceMap);
        // Very important. We need to copy over the attributes otherwise snapping to symmetry and reference plane will fail!
        // The layer info must also be copied. Therefore, copy attributes that use faceIDs
        m_originalControlPoly.CopyAttributesUsingIDs(d, EditingLevel);

        // Unique ids of the original control faces. Any face of `d` whose id is missing from this
        // set is treated as a mirror face.
        HashSet<int> originalIDs = [];
        foreach (IwPolyFace pf in m_originalControlPoly.GetPolyFaces())
        {
            originalIDs.Add(pf.UniqueId);
        }
        if (null != brepWithMirroring)
        {
            // WARNING: It is very important to delete all faces by their uniqueID not by IDMappers because MoveParentstoOriginal
            // assigned IDs from its children which is quite circular.
            IwTArray<IwPolyFace> mirrorPolyFaces = [];
            foreach (IwPolyFace pf in d.GetPolyFaces())
            {
                if (!originalIDs.Contains(pf.UniqueId))
                {
                    mirrorPolyFaces.Add(pf);
                }
            }
            // Mirror faces are collected first and deleted afterwards, so `d`'s face list is not
            // changed while it is being iterated.
            d.DeletePolyFaces(mirrorPolyFaces, false, true);
            brepWithMirroring.Dispose();
        }

        // The relation is built after mirror faces are removed, so only the surviving faces are
        // related.
        m_controlPolyToLodFaceMap = new IwRelation<IwPolyFace, IwPolyFace>(IwRelationCardinalityType.OneToOne);
        foreach (IwPolyFace lodPolyFace in d.GetPolyFaces())
        {
            IwPolyFace controlPolyFace = m_originalControlPoly.IDMappersGetPolyFace(lodPolyFace.UniqueId);
            m_controlPolyToLodFaceMap.RelatePair(controlPolyFace, lodPolyFace);
        }
        // The relation stores face objects, not ids, so clearing and regenerating `d`'s ids does
        // not break it.
        d.IDMappersClear();
        d.IDMappersGenerateUniqueIDs();

        SubDExec.ControlMesh = d;

        IwTArray<IwPolyVertex> LODVertices = d.GetPolyVertices();
        // Each LOD vertex enters the snapping map with a zero vector.
        Dictionary<IwPolyVertex, IwVector3d> snappedVertices = [];
        foreach (IwPolyVertex pv in LODVertices)
        {
            snappedVertices.Add(pv, IwVector3d.Zero);
        }
        // Snapping runs when there was no original Brep tweaker, or when a constraint brep exists.
        // Otherwise every LOD vertex is marked as not constrained to the reference.
        if (null == m_originalBrepTweaker || null != SubDExec.ConstraintBrep)
        {
            SubDExec.SnapVerticesToReferenceOrSymmetryPlane(snappedVertices);
        }
        else
        {
            // Set this to false because we are using the faces of the control mesh as a reference.
            foreach (IwPolyVertex pv in d.GetPolyVertices())
            {
                pv.IsConstrainedToReference = false;
            }
        }

        GlobalCore.UICallback.UpdateSelectionUI(this);
        SubDObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.WireGraphics);
        LeftMouseIsDown     = false;
        CreateGizmos();
        GlobalCore.UICallback.SetPropertyGridObject(this);
        Global.RepaintAllViews();
    }

    /// <summary>
    /// While the mode is active, this counts only the commands on the temporary stack.
    /// </summary>
    public override int         GetCommandExecuteCount() => SubDExec.CommandStack.Commands.Count;

    public override void        EndMode(bool cancelCommand = false)
    {
        // Create a delta collection to handle the possibility of cancellation of the entire edit
        IwSubdivisionTweaker m_deltaLODTweaker = new IwSubdivisionTweakerVersion2(m_originalLODTweaker);
        SubDExec.BrepConstraintTweaker      = m_originalBrepTweaker;
        SubDExec.RefMeshConstraintTweaker   = m_originalRefMeshTweaker;
        SubDExec.LevelOfDetailTweaker       = m_originalLODTweaker;

        foreach (KeyValuePair<IwSSVertex, IwPolyVertex> sPair in m_vertexMap)
        {
            IwSSVertex          subDVertex = sPair.Key;
            IwPolyVertex        pVertex = sPair.Value;
            IwAObject a = subDVertex.ControlMeshParent as IwAObject;
            // A vertex with no control-mesh parent, or whose parent's attribute 325 is not a
            // `BrepConstraintAttribute`, can add a tweak. Other vertices are skipped.
            if (a == null || a.FindAttribute(325) is not BrepConstraintAttribute)
            {
                // The delta is the edited position minus the subdivided position. For example, a
                // vertex moved from (0,0,0) to (0,0.5,0) with a tolerance of 0.01 has length 0.5,
                // so a tweak is added. A move within tolerance is ignored.
                IwVector3d delta = pVertex.Point - subDVertex.m_point;
                if (delta.Length() > m_originalControlPoly.Tolerance)
                {
                    m_deltaLODTweaker.AddTweakInLocalCoordinates(subDVertex.ControlMeshParent, subDVertex.m_history, delta);
                }
            }
        }
        // If no tweak was added, the tweaker is disposed of and the command below receives null.
        if (m_deltaLODTweaker.Count == 0)
        {
            m_deltaLODTweaker.Dispose();
            m_deltaLODTweaker = null;
        }
        // The subdivision result is disposed of only after the loop above has read its vertices.
        m_subDResult.Dispose();
        m_vertexMap = null;
        m_controlPolyToLodFaceMap.Clear();
        m_controlPolyToLodFaceMap = null;

        SubDExec.ControlMesh = m_originalControlPoly;
        m_originalControlPoly = null;
        int SDivLevel = EditingLevel;
        // For example, with an old level of 1 and an `EditingLevel` of 3, the level becomes 3.
        SubDObject.SubdivisionLevel = Math.Max(OldSubDLevel, SDivLevel);

        GlobalCore.UICallback.SetPropertyGridObject(null);
        SubDObject.Invalidate(ValidationTypes.Geometry | ValidationTypes.WireGraphics);
        AbsGeometricObject save = GeomObject;
        LeftMouseIsDown = false;
        // With a selection, it is cleared and the gizmo is hidden. Otherwise, only the sub-objects
        // under the cursor on the saved object are cleared.
        if (IsAnythingSelected())
        {
            ClearSelection();
            SetGizmoVisibility(false);
        }
        else
        {
            save.ClearSubObjectsUnderCursor(false, true);
        }
        DeleteGizmos();
        // The temporary stack is disposed of and the original restored before the send, so the
        // edit command goes onto the original stack.
        SubDExec.CommandStack.Dispose();
        SubDExec.CommandStack               = m_originalCommandStack;

        // Send the Command. This will delete the createLOD command in the CommandStack.
        LevelOfDetailEditCmd  levelOfDetailEditCmd = new LevelOfDetailEditCmd(SubDExec)
        {
            NewLODTweakTable = m_deltaLODTweaker
        };
        levelOfDetailEditCmd.Send();
        Global.RepaintAllViews();
    }

    /// <summary>
    /// This returns an empty list when the base id has no face. It reads the original mesh and the
    /// face relation, and `EndMode` sets both to null.
    /// </summary>
    public IwTArray<int>    GetLodFaceIdsFromBaseFaceId(int baseFaceId)
    {
        IwTArray<int>   ret = [];
        IwPolyFace baseFace = m_originalControlPoly.FaceIdMapper[baseFaceId];
        if (null != baseFace)
        {
            IwTArray<IwPolyFace> faceIds = [];
            m_controlPolyToLodFaceMap.GetSeconds(baseFace, faceIds);
            foreach (IwPolyFace pf in faceIds)
            {
                ret.Add(pf.UniqueId);
            }
        }
        return ret;
    }
    public override void SetSelectionFilters()
    {
        // Shift, or the external option, adds to the selection, and Ctrl toggles it. Adding or
        // copying geometry is always off in this mode.
        CtrlHeld                = NativeMethods.IsKeyDown(WindowsKey.ControlKey);
        ShiftHeld               = NativeMethods.IsKeyDown(WindowsKey.ShiftKey);
        AddToSelectionOption    = ShiftHeld || ExternalAddToSelectionOption;
        ToggleSelectionOption   = CtrlHeld;
        AddGeometryOption       = false;
        CopyGeometryOption      = false;
    }
    override public string      ToString() => "Level Of Detail Editing";
} // VPGALevelOfDetailCmdMode
