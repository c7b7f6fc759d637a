using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using System;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

/// <summary>
/// This bakes the current control mesh into the LOD table.
/// This is an awkward operation for the following reason
/// Other tweaks (such as blend n point tweaks) exist on the control mesh.
/// To get a "new" LOD mesh from the control mesh, we have to blow away those other tweaks.
/// </summary>
[PersistedContract("psiw.subcommands.baketweaktolod", 1)]
[Serializable]
public class BakeTweakToLOD : SubDCommand {
    /// <summary>
    /// Saves the control mesh for undo.
    /// </summary>
    [PersistedField(1)]
    IwSavePolyBrepIntoUNDOStreamPMO m_saveToUndoPMO;

    /// <summary>
    /// Initializes a new instance of the <see cref="BakeTweakToLOD"/> class.
    /// </summary>
    /// <param name="executive">The executive.</param>
    public BakeTweakToLOD(SubDExecutive executive) : base(executive) {
    }

    /// <summary>
    /// Releases the unmanaged resources used by this instance and optionally releases the managed resources.
    /// </summary>
    /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
    protected override void Dispose(bool disposing) {
        if (!IsDisposed) {
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Execution Internal
    /// </summary>
    /// <returns>GeomCommandExecutionResult.</returns>
    protected override GeomCommandExecutionResult ExecuteInternal() {
        // The symmetry setting is saved so the finally block can restore it even when building the
        // brep throws.
        IwSymmetryType symmetryType = SubDExec.SymmetryType;

        IwSSBrep ssbrep;
        try {
            if (SubDExec.SymmetryType != IwSymmetryType.NoSymmetry) {
                SubDExec.SymmetryType = IwSymmetryType.NoSymmetry;
            }

            // Make a subvidion brep from the current mesh, this has ref geom and constraints .
            ssbrep = SubDExec.CreateSubdivisionBrep(5, true, true);
        } finally {
            SubDExec.SymmetryType = symmetryType;
        }

        // Registers the tweak-table undo before any tweaker is disposed or replaced.
        SetupTweakUndo<IwPolyFace>(null);

        // Save out current mesh, there is probably an easier, less heavy way to do this.
        m_saveToUndoPMO = new IwSavePolyBrepIntoUNDOStreamPMO();
        m_saveToUndoPMO.ExecuteCommand(SubDExec.ControlMesh);

        // Clear existing tweaks and constrants

        // remove attributes from faces
        foreach (IwPolyFace face in SubDExec.ControlMesh.GetPolyFaces()) {
            // Brep Constraints
            IwAttribute attribute = face.FindAttribute(BrepConstraintAttribute.BrepConstraintAttributeID);
            if (attribute != null) {
                face.RemoveAttribute(attribute);
            }

            // Brep Constraints Overrides
            attribute = face.FindAttribute(BrepTangencyOverrideAttribute.BrepTangencyOverrideAttributeID);
            if (attribute != null) {
                face.RemoveAttribute(attribute);
            }
        }
        // remove attributes from edges
        foreach (IwPolyEdge edge in SubDExec.ControlMesh.GetPolyEdges()) {
            // Brep
            IwAttribute attribute = edge.FindAttribute(BrepConstraintAttribute.BrepConstraintAttributeID);
            if (attribute != null) {
                edge.RemoveAttribute(attribute);
            }

            // Brep Overrides
            attribute = edge.FindAttribute(BrepTangencyOverrideAttribute.BrepTangencyOverrideAttributeID);
            if (attribute != null) {
                edge.RemoveAttribute(attribute);
            }
        }
        // remove attributes from vertices/points
        foreach (IwPolyVertex vertex in SubDExec.ControlMesh.GetPolyVertices()) {
            // unset
            vertex.IsConstraintToOpenMeshEdge = false;
            vertex.IsConstrainedToReference = false;

            // Brep Constraints
            IwAttribute attribute = vertex.FindAttribute(BrepConstraintAttribute.BrepConstraintAttributeID);
            if (attribute != null) {
                vertex.RemoveAttribute(attribute);
            }

            // Brep Constraints Overrides
            attribute = vertex.FindAttribute(BrepTangencyOverrideAttribute.BrepTangencyOverrideAttributeID);
            if (attribute != null) {
                vertex.RemoveAttribute(attribute);
            }
        }

        // get blend in between tweaks
        if (SubDExec.BrepConstraintTweaker != null) {
            // The brep-constraint tweaks are discarded rather than merged, so their effect comes
            // only from the target positions in ssbrep.
            SubDExec.BrepConstraintTweaker.Dispose();
            SubDExec.BrepConstraintTweaker = null;
        }

        IwSubdivisionTweaker levelOfDetailTweaker = null;
        if (SubDExec.LevelOfDetailTweaker != null) {
            // A copy is taken before disposing, so the merged table does not point to a disposed
            // object.
            levelOfDetailTweaker = new IwSubdivisionTweakerVersion2(SubDExec.LevelOfDetailTweaker);
            SubDExec.LevelOfDetailTweaker.Dispose();
            SubDExec.LevelOfDetailTweaker = null;
        }

        // ref mesh
        IwSubdivisionTweaker refgeomTweaker = null;
        if (SubDExec.RefMeshConstraintTweaker != null) {
            refgeomTweaker = new IwSubdivisionTweakerVersion2(SubDExec.RefMeshConstraintTweaker);
            SubDExec.RefMeshConstraintTweaker.Dispose();
            SubDExec.RefMeshConstraintTweaker = null;
        }

        IwTArray<IwSubdivisionTweaker> tweakers = new IwTArray<IwSubdivisionTweaker>();


        if (levelOfDetailTweaker != null) {
            tweakers.Add(levelOfDetailTweaker);
        }

        if (refgeomTweaker != null) {
            tweakers.Add(refgeomTweaker);
        }

        // create a tweak table that holds these (temporarily)
        IwSubdivisionTweaker tweakTable = null;

        // Two tables are merged, one is used as it is, and none gives an empty table, so
        // tweakTable is never null in the loop.
        if (tweakers.Size == 2) {
            tweakTable = IwSubdivisionTweaker.CombineTweakTables(tweakers);

        } else if (tweakers.Size == 1) {
            tweakTable = tweakers.FirstElement;
        } else {
            tweakTable = new IwSubdivisionTweakerVersion2();
        }

        SymmetryDescription symmetryDescription = new SymmetryDescription(IwSymmetryType.NoSymmetry);

        //*** Loop through levels
        for (int levelNumber = 1; levelNumber <= 5; levelNumber++) {
            // Subdivide once
            IwSSBrep subdividedBrep = IwSSExec.SubdivideControlMesh(level: levelNumber,
                                                                   subdivisionType: IwSubdivisionSurfaceType.PixarCatmulClark,
                                                                       pControlMesh: SubDExec.ControlMesh,
                                                                                sym: symmetryDescription,
                                                                     useLimitPoints: false,
                                                                     aOptSplitFaces: null,
                                                             aOptComputationalFaces: null,
                                                                         tweakTable: tweakTable
                                                                 );

            // Compare the Ssbris, this could be the smart way to do this.
            IwTArray<IwSSVertex> subdividedSSVerts = ssbrep.GetSSVertexArray();
            IwTArray<IwSSVertex> subdividedNewSSVerts = subdividedBrep.GetSSVertexArray();
            // all the ss verts must match, they are in the same order.
            for (int i = 0; i < subdividedNewSSVerts.Size; i++) {
                IwSSVertex subdividedSSVert = subdividedSSVerts[i];
                IwSSVertex subdividedNewSSVert = subdividedNewSSVerts[i];
                // The tweak is target minus current, so adding it moves this level onto the baked
                // shape; e.g. target 1.0 against current 0.9 gives a tweak of 0.1.
                IwVector3d tweak = subdividedSSVert.m_point - subdividedNewSSVert.m_point;
                // Differences under 1e-12 in length, since 1e-24 is compared with the squared
                // length, are skipped to keep the table from filling with near-zero tweaks.
                if (tweak.LengthSquared() < 1e-24)
                    continue;// do not add a tweak, gets too big

                // Tweaks added at one level feed into the next level's subdivision, since the same
                // table is passed back in.
                tweakTable.AddTweakInLocalCoordinates(subdividedNewSSVert.ControlMeshParent, subdividedNewSSVert.m_history, tweak);
            }// end loop through SSVerts

            // cleanup subdivded ssbrep
            subdividedBrep.Dispose();
        }

        ssbrep.Dispose();

        // The merged table becomes the only LOD table; the brep-constraint and reference-mesh
        // tweakers stay null.
        SubDExec.m_levelOfDetailTweakTable = tweakTable;

        return new GeomCommandExecutionResult(GeomOperationTypes.Geometry | GeomOperationTypes.Topology | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry);
    }

    /// <summary>
    /// Undoes this instance.
    /// </summary>
    /// <param name="change">The change.</param>
    /// <returns>GeomOperationTypes.</returns>
    protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack) {
        // The saved mesh is restored first, then the tweak tables.
        m_saveToUndoPMO.Undo(SubDExec.ControlMesh);

        UndoTweakTableEdits();

        return GeomOperationTypes.Geometry | GeomOperationTypes.Topology | GeomOperationTypes.Geometry | GeomOperationTypes.Geometry;
    }

    /// <summary>
    /// Gets the name.
    /// </summary>
    /// <returns>The name.</returns>
    public override string GetName() {
        return "Bake To LOD";
    }
}
