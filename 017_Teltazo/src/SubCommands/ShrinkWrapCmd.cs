#region

using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

#endregion

namespace Teltazo.SubCommands
{
    /// <summary>
    ///     This command is the "ShrinkWrap" command from the toolbar.
    ///     Shrink wrapping conforms the mesh to the reference mesh. It does not remesh. So to the extent that
    ///     you have not been strategic in terms of where you use quad wrapping and common quadding, you will
    ///     find small non-quad faces and concave faces. Shrink wrapping does not normally produce a shiny mesh
    ///     or a mesh that surfaces cleanly for the purpose of manufacturing surfaces. Reshape the mesh outcome
    ///     using skinning, flow distortions, or other surface modifications from the toolbar. Only after the
    ///     mesh takes on the required form, smooth out the mesh using the Level Drop, and perform a rough
    ///     and a fine smoothing.
    /// </summary>
    [PersistedContract("psiw.subcommands.shrinkwrapcmd", 1)]
    [Serializable()]
    public class ShrinkWrapCmd : InteractiveSubDCommand
    {
        /// <summary>
        /// Only created for the rebuild and subdivision modes; otherwise it is set to null so undo
        /// skips the saved mesh.
        /// </summary>
        [PersistedField(1)] private IwSavePolyBrepIntoUNDOStreamPMO m_saveToUndoPMD;

        [PersistedField(2)] private IwMoveVerticesPMO m_snapVerts;

        [PersistedField(3)] private IwMoveVerticesPMO m_snapVerts2;

        [PersistedField(4)] private IwSubdivideAllPMO m_subdivideAll;

        [PersistedField(5)] private IwUnConstrainFromReferenceMeshPMO m_removeReferenceConstraintCMD;


        /// <summary>
        ///     Constructs a ShrinkWrapCmd.
        /// </summary>
        /// <param name="executive">The executive, which runs this command</param>
        public ShrinkWrapCmd(SubDExecutive executive) : base(executive)
        {
            // Starts from the executive's last shrink wrap settings so the dialog opens with the
            // values used previously.
            NumberLevels = executive.ShrinkWrapLevels;
            AutoSmooth = executive.ShrinkWrapAutoSmoothing;
        }

        /// <summary>
        ///     The number of layers which the subdivision command will shrink wrap towards on the model.
        /// </summary>
        [Param(Title = "Subdivisions", Default = 0, Min = 0, Max = 6, Inc = 1)]
        [DialogDefaultable]
        public int NumberLevels
        {
            get { return GetValue<int>("NumberLevels"); }
            set { SetValue("NumberLevels", value, true); }
        }

        /// <summary>
        ///     Bool for whether the mesh is constrained towards soft or hard features present on the model.
        /// </summary>
        [Param(Title = "Automatic Smoothing", Default = false)]
        [DialogDefaultable]
        public bool AutoSmooth
        {
            get { return GetValue<bool>("AutoSmooth"); }
            set { SetValue("AutoSmooth", value, true); }
        }

        /// <summary>
        ///     The enum for the different types of Shrink Wrapping available.
        /// </summary>
        [Param(Title = "Shrink Wrap Type:",
            Default = IwShrinkWrapType.Default)]
        [DialogDefaultable]
        public virtual IwShrinkWrapType ShrinkWrapType
        {
            get { return GetValue<IwShrinkWrapType>("ShrinkWrapType"); }
            set { SetValue("ShrinkWrapType", value, true); }
        }

        /// <summary>
        ///     Bool for if the conversion tweaks can be re-run without the need to re-run the actual conversion cycle.
        /// </summary>
        [Param(Title = "Show Preview", Default = false)]
        [DialogDefaultable]
        public override bool ShowPreview
        {
            get { return GetValue<bool>("ShowPreview"); }
            set { SetValue("ShowPreview", value, true); }
        }

        /// <summary>
        ///     Disposes of the objects in this class
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // Guarding on IsDisposed makes repeated Dispose calls harmless.
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if (m_snapVerts != null)
                        m_snapVerts.Dispose();
                }

                if (disposing)
                {
                    if (m_snapVerts2 != null)
                        m_snapVerts2.Dispose();
                }

                base.Dispose(disposing);
            }
        }

        /// <summary>
        ///     Returns a string of details pertaining the the type of command this is.
        /// </summary>
        /// <returns>The command name</returns>
        public override string GetTypeName()
        {
            return "Shrink Wrap";
        }

        /// <summary>
        ///     Returns the uri for the resource image associated with this command
        /// </summary>
        /// <returns>The image associated with this command / button</returns>
        public override Uri GetURI()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_ShrinkWrap_32.png");
        }

        /// <summary>
        ///     Executes this command, returning a result, which tells the executive what type commands to invalidate.
        ///     This program will use PolyVertex map of attractions to establish constraints to the reference mesh
        ///     (if one is present). Then it will proceed to subdivide the mesh by the number of levels set, which
        ///     is the bulk of the command, then it will remove the reference constraints, as it is no longer needed.
        /// </summary>
        /// <returns>The execution result</returns>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Tweak table undo is set up first so UndoInternal can restore tables that the steps
            // below replace.
            SetupTweakUndo<IwPolyFace>();
            var symmetry = new SymmetryDescription(IwSymmetryType.NoSymmetry);
            //Initially saves the model, to allow Quickstep, if the user tries to shrink wrap their mesh.
            if (ShrinkWrapType == IwShrinkWrapType.Default ||
                ShrinkWrapType == IwShrinkWrapType.LOD)
            {
                // The whole control mesh is saved before anything changes, so undo can restore it
                // in one step however many levels are subdivided.
                m_saveToUndoPMD = new IwSavePolyBrepIntoUNDOStreamPMO();
                m_saveToUndoPMD.ExecuteCommand(SubDExec.ControlMesh);
            }
            else
            {
                m_saveToUndoPMD = null;
            }

            if (ShowPreview)
            {
                SubDExec.Invalidate(ValidationTypes.None);
                SubDExec.Invalidate(ValidationTypes.None);
                try
                {
                    GlobalCore.UICallback.SetBusyCursor();
                    //collect the verts that are constrained to the reference mesh
                    IwTArray<IwPolyVertex> controlMeshVerts = SubDExec.ControlMesh.GetPolyVertices();
                    Dictionary<IwPolyVertex, IwVector3d> currentVerts =
                        new Dictionary<IwPolyVertex, IwVector3d>();
                    // Each constrained vertex goes in once with a zero offset; the dictionary
                    // records which vertices to snap, not where they move.
                    int numVerts = controlMeshVerts.Size;
                    for (int i = 0; i < numVerts; ++i)
                    {
                        if (controlMeshVerts[i].IsConstrainedToReference)
                        {
                            currentVerts.Add(controlMeshVerts[i],
                                IwVector3d.Zero);
                        }
                    }

                    var origConstrainedStatus = SubDExec.IsConstrainedToReferenceGeometry;
                    // Reference constraint is forced on just for the snap and then put back to its
                    // previous value.
                    SubDExec.IsConstrainedToReferenceGeometry = true;
                    //everyone is constrained, need to pull them to the reference mesh
                    m_snapVerts2 = new IwMoveVerticesPMO(currentVerts, false);
                    m_snapVerts2.ExecuteCommand(SubDExec.ControlMesh);
                    SubDExec.SnapVerticesToReferenceOrSymmetryPlane(currentVerts);
                    m_snapVerts2.Dispose();
                    m_snapVerts2 = null;

                    SubDExec.IsConstrainedToReferenceGeometry = origConstrainedStatus;

                    HashSet<IIdentifiable> holePardsWithConstraintFlags =
                        new HashSet<IIdentifiable>();
                    IwSSExec.GetParentsWithConstraintFlags(SubDExec.ControlMesh, ref holePardsWithConstraintFlags);

                    HashSet<IIdentifiable> meshWithOpenEdgeParentsWithConstraintFlags =
                        new HashSet<IIdentifiable>();
                    IwSSExec.GetParentsWithMeshOpenEdgeConstraintFlags(SubDExec.ControlMesh,
                        ref meshWithOpenEdgeParentsWithConstraintFlags);


                    // Maps the requested level count to the number of levels tables are built for:
                    // 0 or 1 gives 2, 2 gives 3, 3 gives 4, and above 3 gives one more than the
                    // request, so 5 gives 6.
                    int levelsToSmooth = NumberLevels;
                    double tweakPolicy = 0.0005;
                    int maxLevels = 4;
                    if (levelsToSmooth <= 1)
                        maxLevels = 2;
                    if (levelsToSmooth == 2)
                        maxLevels = 3;
                    if (levelsToSmooth == 3)
                        maxLevels = 4;
                    if (levelsToSmooth > 3)
                    {
                        // Above three levels the tolerance tightens from 0.0005 to 0.00015.
                        tweakPolicy = 0.00015; //make this tighter.
                        maxLevels = levelsToSmooth + 1;
                    }

                    // The old tweakers are disposed and cleared before new ones are built, so the
                    // executive never keeps a reference to a disposed tweaker.
                    if (SubDExec.RefMeshConstraintTweaker != null)
                    {
                        SubDExec.RefMeshConstraintTweaker.Dispose();
                        SubDExec.RefMeshConstraintTweaker = null;
                    }

                    if (SubDExec.BrepConstraintTweaker != null)
                    {
                        SubDExec.BrepConstraintTweaker.Dispose();
                        SubDExec.BrepConstraintTweaker = null;
                    }

                    SubDExec.SubDConversionType = IwSSExec.SubDConversionType.OneToOneNurbs;

                    IwSubdivisionSurfaceType curSubDType = SubDExec.SubdivisionSurfaceType;

                    if (SubDExec.ConstraintBrep != null)
                    {
                        IwSubdivisionTweaker combinedTweakers = SubDExec.GetCombinedTweakers();
                        Dictionary<IwPolyVertex, IwVector3d> preciseConvergePoints =
                            IwSSExec.GetPreciseConvergePoints(SubDExec.ControlMesh, true);

                        // The brep pass always builds at least 3 steps, even when maxLevels is 2.
                        var maxSteps = System.Math.Max(3, maxLevels);

                        IwSubdivisionTweaker newBrepTweaker =
                            IwSSExec.CreatePreciseBrepConstraintTweakTables(levelsToSmooth, maxSteps, tweakPolicy, false,
                                combinedTweakers,
                                0xf,
                                SubDExec.ControlMesh, curSubDType, preciseConvergePoints, null, null,
                                holePardsWithConstraintFlags, SubDExec.ReferenceGeometry,
                                meshWithOpenEdgeParentsWithConstraintFlags);

                        // The combined tweakers were only needed as input to the table build, so
                        // they are released once the new brep tweaker exists.
                        if (combinedTweakers != null)
                            combinedTweakers.Dispose();

                        SubDExec.BrepConstraintTweaker = newBrepTweaker;
                    }

                    // Built whether or not a constraint brep exists; unlike the brep pass, this
                    // call passes true for the fourth argument and uses maxLevels without a
                    // minimum of 3.
                    IwSubdivisionTweaker newTweaker =
                        IwSSExec.CreatePreciseBrepConstraintTweakTables(levelsToSmooth, maxLevels, tweakPolicy, true,
                            SubDExec.GetCombinedTweakers(), 0xf,
                            SubDExec.ControlMesh, curSubDType,
                            IwSSExec.GetPreciseConvergePoints(SubDExec.ControlMesh, true), null, null,
                            holePardsWithConstraintFlags, SubDExec.ReferenceGeometry,
                            meshWithOpenEdgeParentsWithConstraintFlags);

                    SubDExec.RefMeshConstraintTweakerReset();
                    SubDExec.RefMeshConstraintTweaker = newTweaker;

                    // Always true at this point, since the whole block is already inside the
                    // ShowPreview branch.
                    if (ShowPreview)
                    {
                        int newLevels = NumberLevels;
                        // The first time a subd is performed, we will need to create the tweak tables.
                        IwSSExec.SetupMaterialIDAndRemoveTweaks(SubDExec.ControlMesh, SubDExec.RefMeshConstraintTweaker,
                            SubDExec.SubdivisionSurfaceType, newLevels, AutoSmooth, false);
                    }

                    SubDExec.UsingPolyReferenceConstraint = true;


                    // if we are symmetric, we need to take verts on the symmetry plane and snap them back to square one
                    // because we don't know how to keep them on the symmetry plane once we mess up the quads
                    if (SubDExec.SymmetryType != IwSymmetryType.NoSymmetry)
                    {
                        IwTArray<IwPolyVertex> verts = SubDExec.ControlMesh.GetPolyVertices();
                        Dictionary<IwPolyEdge, IwVector3d> symmetricVerts = new Dictionary<IwPolyEdge, IwVector3d>();

                        // Find the verts on the symmetry plane and collect them with a zero move
                        for (int i = 0; i < verts.Size; ++i)
                        {
                            if (verts[i].IsOnAnySymmetryPlane)
                            {
                                // Keyed by the vertex's EdgeList with a zero offset, so these
                                // entries name which items to snap rather than where they go.
                                symmetricVerts.Add(verts[i].EdgeList, new IwVector3d(0, 0, 0));
                            }
                        }

                        m_snapVerts = new IwMoveVerticesPMO(symmetricVerts, false);
                        m_snapVerts.ExecuteCommand(SubDExec.ControlMesh);
                        SubDExec.SnapVerticesToReferenceOrSymmetryPlane(symmetricVerts);
                        m_snapVerts.Dispose();
                        m_snapVerts = null;
                    }

                    // Rebuild bakes the levels into the control mesh with the new tweaker, so the
                    // level-of-detail and reference tweakers are reset afterwards.
                    if (ShrinkWrapType == IwShrinkWrapType.Default)
                    {
                        // Subdivide the levels to smooth using the rebuild tweakers
                        m_subdivideAll = new IwSubdivideAllPMO(NumberLevels, SubDExec.SubdivisionSurfaceType,
                            SubDExec.GetSymmetryDescription(), newTweaker);
                        m_subdivideAll.ExecuteCommand(SubDExec.ControlMesh);
                        SubDExec.LevelOfDetailTweakerReset();
                        SubDExec.RefMeshConstraintTweakerReset();
                    }
                    else if (ShrinkWrapType == IwShrinkWrapType.LOD)
                    {
                        // Subdivision mode moves the reference tweaker into a level-of-detail
                        // tweaker instead of subdividing the mesh, disposing any previous one
                        // first.
                        if (SubDExec.LevelOfDetailTweaker != null)
                            SubDExec.LevelOfDetailTweaker.Dispose();
                        SubDExec.LevelOfDetailTweaker =
                            new IwSubdivisionTweakerVersion2(SubDExec.RefMeshConstraintTweaker);
                        SubDExec.RefMeshConstraintTweakerReset();
                    }
                    else if (ShrinkWrapType == IwShrinkWrapType.Default)
                    {
                        SubDExec.LevelOfDetailTweakerReset();
                    }


                    if (ShrinkWrapType == IwShrinkWrapType.LOD ||
                        ShrinkWrapType == IwShrinkWrapType.Default)
                    {
                        // Vertices on open mesh edges are released along with
                        // reference-constrained ones, since the shrink wrap has already pulled
                        // them into place.
                        IwTArray<IwPolyVertex> constrainedVerticesOnBorderBeforeClearing =
                            SubDExec.ControlMesh.GetPolyVertices();
                        IwTArray<IwPolyVertex> verticesLeftConstrained = new IwTArray<IwPolyVertex>();
                        foreach (var polyVertex in constrainedVerticesOnBorderBeforeClearing)
                        {
                            if (polyVertex.IsConstraintToOpenMeshEdge || polyVertex.IsConstrainedToReference)
                            {
                                verticesLeftConstrained.Add(polyVertex);
                            }
                        }

                        // remove the reference constraint
                        m_removeReferenceConstraintCMD =
                            new IwUnConstrainFromReferenceMeshPMO(verticesLeftConstrained);

                        m_removeReferenceConstraintCMD.ExecuteCommand(SubDExec.ControlMesh);
                    }
                }
                finally
                {
                    GlobalCore.UICallback.SetDefaultCursor();
                }

                return new GeomCommandExecutionResult(GeomOperationTypes.ControlAndSubD);
            }

            return new GeomCommandExecutionResult(GeomOperationTypes.None);
        }

        /// <summary>
        ///     Undoes the process of this command.
        /// </summary>
        /// <param name="change">The StackChangeType</param>
        /// <returns>The Control Mesh Undo</returns>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // Restores the whole saved mesh, which also covers the snaps whose move objects were
            // disposed during execution.
            if (m_saveToUndoPMD != null)
                m_saveToUndoPMD.Undo(SubDExec.ControlMesh);
            UndoTweakTableEdits();
            return GeomOperationTypes.ControlAndSubD | GeomOperationTypes.Geometry |
                   GeomOperationTypes.Geometry |
                   GeomOperationTypes.GraphicalChangeOnly;
        }

        /// <summary>
        ///     Returns a string of details pertaining the the individual command name.
        /// </summary>
        /// <returns>The command name</returns>
        public override string GetName()
        {
            return "Shrink Wrap";
        }
    }
}
