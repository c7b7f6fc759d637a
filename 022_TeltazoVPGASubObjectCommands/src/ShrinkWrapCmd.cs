/*
 * Shrink-wraps the SubD control cage onto the reference geometry. It snaps constrained vertices to
 * the reference and builds precise constraint tweak tables for the chosen subdivision level. Then,
 * by ShrinkWrapType, it bakes the subdivision into the cage, installs a live-loop level-of-detail
 * tweaker, or keeps only the topology. ExecuteInternal records undo data first and does the rest
 * only when ShowPreview is set. The executive's tweakers are shared state: the old ones are
 * disposed before new ones are built, and the brep tweaker is stored before the reference-mesh
 * tweaker combines the current set. UndoInternal restores any mesh snapshot, then reverts the
 * tweak-table edits.
 */
#region Using
using System;
using System.Collections.Generic;

using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsApplications;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Mesh;

#endregion

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable()]
    public class ShrinkWrapCmd : InteractiveCommand
    {
        /// <summary>
        /// A whole-mesh snapshot for undo, taken only for the SimpleLiveLoop and Subdivided types
        /// and left null otherwise.
        /// </summary>
        private IwSavePolyBrepIntoUNDOStreamPMO m_saveToUndoPMD = null;
        /// <summary>
        /// Used only for the symmetry-plane snap and disposed inside ExecuteInternal, so it is null
        /// outside that call.
        /// </summary>
        private IwMoveVerticesPMO m_snapVerts = null;
        /// <summary>
        /// Used only for the reference snap, and disposed and nulled as soon as that snap finishes.
        /// </summary>
        private IwMoveVerticesPMO m_snapVerts2 = null;
        private IwSubdivideAllPMO m_subdivideAll = null;
        /// <summary>
        /// Holds the PMO that releases vertex constraints for the two types that change the cage.
        /// </summary>
        private IwUnConstrainFromReferenceMeshPMO m_removeReferenceConstraintCMD = null;


        /// <summary>
        /// Subdivision level, from 0 to 6, that drives the iteration count, the tolerance and the
        /// depth of the Subdivided bake.
        /// </summary>
        [Param(Title = "Number of Levels", Default = 0, Min = 0, Max = 6, Inc = 1)]
        [DialogDefaultable]
        public int NumberLevels
        {
            get { return GetValue<int>("NumberLevels"); }
            set { SetValue("NumberLevels", value,true); }
        }

        [Param(Title = "CurvatureGrouping", Default = true)]
        [DialogDefaultable]
        public bool CurvatureGrouping
        {
            get { return GetValue<bool>("CurvatureGrouping"); }
            set { SetValue("CurvatureGrouping", value, true); }
        }

        [Param(Title = "AutoSmooth", Default = true)]
        [DialogDefaultable]
        public bool AutoSmooth
        {
            get { return GetValue<bool>("AutoSmooth"); }
            set { SetValue("AutoSmooth", value, true); }
        }

        /// <summary>
        /// Selects the final step of ExecuteInternal and whether a mesh snapshot is taken for undo.
        /// </summary>
        [Param(Title = "Shrink Wrap Type", Default = IwShrinkWrapType.TopologyOnly)]
        [DialogDefaultable]
        public virtual IwShrinkWrapType ShrinkWrapType
        {
            get { return GetValue<IwShrinkWrapType>("ShrinkWrapType"); }
            set { SetValue("ShrinkWrapType", value, true); }
        }


        [Param(Title = "ShowPreview", Default = false)]
        [DialogDefaultable]
        public override bool ShowPreview
        {
            get { return GetValue<bool>("ShowPreview"); }
            set { SetValue("ShowPreview", value, true); }
        }


        /// <summary>
        /// Seeds NumberLevels, CurvatureGrouping and AutoSmooth from the executive's stored
        /// shrink-wrap settings.
        /// </summary>
        public ShrinkWrapCmd(SubDExecutive executive):base(executive)
        {
            NumberLevels = executive.ShrinkWrapLevels;
            CurvatureGrouping = executive.ShrinkWrapCurvatureGrouping; 
            AutoSmooth = executive.ShrinkWrapAutoSmoothing;
        }

        #region Destructor
        /// <summary>
        /// Disposes only the two snap PMOs; after ExecuteInternal both are normally already null.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (m_snapVerts != null)
                    {
                        m_snapVerts.Dispose();
                    }
                    if (m_snapVerts2 != null)
                    {
                        m_snapVerts2.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }
        #endregion
        /// <summary>
        /// The copy is built through the constructor, so its three seeded settings come from the
        /// executive rather than from this command.
        /// </summary>
        public override AbstractSubObjectCommand Copy()
        {
            ShrinkWrapCmd copyCmd = new ShrinkWrapCmd(SubDExec);
            return copyCmd;
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {

            // Starts recording tweak-table edits; UndoInternal reverts them through
            // UndoTweakTableEdits.
            SetupTweakUndo<IwPolyFace>(null);

            if (ShrinkWrapType == IwShrinkWrapType.SimpleLiveLoop || ShrinkWrapType == IwShrinkWrapType.Subdivided)
            { // for live loop there is a problem with snapping vertices to edges
                // The snapshot is taken before any vertex moves, so undo can restore the cage as
                // it was before the command.
                m_saveToUndoPMD = new IwSavePolyBrepIntoUNDOStreamPMO();
                m_saveToUndoPMD.ExecuteCommand(SubDExec.ControlMesh);
            }
            else
            {
                m_saveToUndoPMD = null;  // no longer excecute undo
            }

            // Without a preview, undo setup has already happened but the mesh is not touched, and
            // the result is None.
            if (!ShowPreview)
            {
                GlobalFramework.UICallback.UpdateRetopoWindow();
                return new GeomCommandExecutionResult(GeomOperationTypes.None);
            }
            SubDExec.Invalidate(ValidationTypes.Model);
            SubDExec.Invalidate(ValidationTypes.Update);

            try
            {
                GlobalFramework.UICallback.SetBusyCursor();

                IwTArray<IwPolyVertex> allCPVertexesList = SubDExec.ControlMesh.GetPolyVertices();

                // Keyed by vertex, whereas the symmetry pass below keys by each vertex's EdgeList.
                Dictionary<IwPolyVertex, Teltazo.SolidsSharp.Core.IwVector3d> snapVerts = new Dictionary<IwPolyVertex, IwVector3d>();

                int cpCount = allCPVertexesList.Size;
                for (int i = 0; i < cpCount; i++)
                {
                    if (allCPVertexesList[i].IsConstrainedToReference)
                    {
                        snapVerts.Add(allCPVertexesList[i], IwVector3d.Zero);
                    }
                }

                // The constraint flag is forced on only around the snap. The move PMO runs first
                // and is disposed right after, so this snap is not undone through it.
                bool wasConstrainedToReferenceGeometry = SubDExec.IsConstrainedToReferenceGeometry;
                SubDExec.IsConstrainedToReferenceGeometry = true;
                m_snapVerts2 = new IwMoveVerticesPMO(snapVerts, false);
                m_snapVerts2.ExecuteCommand(SubDExec.ControlMesh);
                SubDExec.SnapVerticesToReferenceOrSymmetryPlane(snapVerts);
                m_snapVerts2.Dispose();
                m_snapVerts2 = null;
                SubDExec.IsConstrainedToReferenceGeometry = wasConstrainedToReferenceGeometry;

                HashSet<IIdentifiable> existingControlCageFaces = new HashSet<IIdentifiable>();
                // Collects the faces carrying constraint flags and the parents with open-edge
                // constraint flags; both sets go to both tweak-table builds below.
                IwSSExec.GetParentsWithConstraintFlags(SubDExec.ControlMesh, ref existingControlCageFaces);

                HashSet<IIdentifiable> pow2Parents = new HashSet<IIdentifiable>();
                IwSSExec.GetParentsWithMeshOpenEdgeConstraintFlags(SubDExec.ControlMesh, ref pow2Parents);

                // create the new brep constraint and mesh constraint tweakers
                int subDivLevel = NumberLevels;
                double tolerance = 0.0005d; // used for not firm constraints - brep constraint
                int maxInterations = 4;


                // The iteration count scales with the level: 0 or 1 gives 2, 2 gives 3, and 3
                // gives 4. Above 3 the count is the level plus 1 with a tighter tolerance, so
                // level 5 gives 6 iterations at 0.00015.
                if (subDivLevel <= 1)
                {
                    maxInterations = 2;
                }
                if (subDivLevel == 2)
                {
                    maxInterations = 3;
                }
                if (subDivLevel == 3)
                {
                    maxInterations = 4;
                }

                if (subDivLevel > 3)
                {
                    tolerance = 0.00015d;  // used for not firm constraints - brep constraint
                    maxInterations = subDivLevel + 1;
                }

                // The old constraint tweakers are disposed and nulled before the combined tweakers
                // are gathered below.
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

                SubDExec.SubDConversionType = Teltazo.SolidsSharp.Polygon.IwSSExec.SubDConversionType.ConvertedUsingContours;

                IwSubdivisionSurfaceType surfaceType = SubDExec.SubdivisionSurfaceType;

                // Only QuadPatch surfaces get the power-body feature type.
                if (surfaceType == IwSubdivisionSurfaceType.QuadPatch)
                {
                    SubDExec.FeatureType = SolidworksFeatureType.PowerBody; // affects UI only
                }

                // Built only when a constraint brep exists. It passes false for the precise
                // converge points and for the fourth argument, where the reference-mesh build
                // below passes true for both.
                if (SubDExec.ConstraintBrep != null)
                {
                    IwSubdivisionTweaker commonTweakers = SubDExec.GetCombinedTweakers();
                    Dictionary<Teltazo.SolidsSharp.Polygon.IwPolyVertex, Teltazo.SolidsSharp.Core.IwVector3d> preciseConvergePoints = IwSSExec.GetPreciseConvergePoints(SubDExec.ControlMesh, false);
                    // Takes at least 3 iterations; for example, level 0 has maxInterations 2, so
                    // this pass uses 3.
                    int brepconstraintMaxIterations = Math.Max(3, maxInterations);
                    IwSubdivisionTweaker brepConstraintTweak = IwSSExec.CreatePreciseBrepConstraintTweakTables(subDivLevel, brepconstraintMaxIterations, tolerance, false, commonTweakers, 15, SubDExec.ControlMesh, surfaceType,
                        preciseConvergePoints, null, null, existingControlCageFaces, SubDExec.ReferenceGeometry, pow2Parents);

                    // The combined tweakers are disposed only after the table build has consumed
                    // them.
                    if (commonTweakers != null)
                    {
                        commonTweakers.Dispose();
                    }
                    // Stored before the second GetCombinedTweakers call, so the reference-mesh
                    // build sees the new brep tweaker.
                    SubDExec.BrepConstraintTweaker = brepConstraintTweak;
                }

                IwSubdivisionTweaker commonTweakers2 = SubDExec.GetCombinedTweakers();
                Dictionary<Teltazo.SolidsSharp.Polygon.IwPolyVertex, Teltazo.SolidsSharp.Core.IwVector3d> preciseConvergePoints2 = IwSSExec.GetPreciseConvergePoints(SubDExec.ControlMesh, true);
                IwSubdivisionTweaker refConstraintTweak = IwSSExec.CreatePreciseBrepConstraintTweakTables(subDivLevel, maxInterations, tolerance, true, commonTweakers2, 15, SubDExec.ControlMesh, surfaceType, 
                    preciseConvergePoints2, null, null, existingControlCageFaces, SubDExec.ReferenceGeometry, pow2Parents);

                // The reference-mesh tweaker slot is reset, then given the new tables.
                SubDExec.RefMeshConstraintTweakerReset();
                SubDExec.RefMeshConstraintTweaker = refConstraintTweak;


                var exec = this;
                // exec is this command; past the earlier no-preview return this check passes.
                // Material IDs are then set up from the starting cage with the tweaker just
                // installed, the level count, AutoSmooth and CurvatureGrouping.
                if (exec.ShowPreview)
                {
                    // SETUP MATERIAL IDS FROM STARTING MESH
                    var levels = exec.NumberLevels;
                    IwSSExec.SetupMaterialIDAndRemoveTweaks(SubDExec.ControlMesh, SubDExec.RefMeshConstraintTweaker, SubDExec.SubdivisionSurfaceType, levels, AutoSmooth, CurvatureGrouping);

                }


                // Set constraint flag
                SubDExec.UsingPolyReferenceConstraint = true;

                // Only for models with symmetry, vertices lying on any symmetry plane are snapped
                // to it.
                if (SubDExec.SymmetryType != IwSymmetryType.None)
                {
                    // Check for constraint snaps near symmetry plane
                    IwTArray<IwPolyVertex> allCPVertexes2List = SubDExec.ControlMesh.GetPolyVertices();

                    // Check for symmetry points to constrain
                    Dictionary<Teltazo.SolidsSharp.Polygon.IwPolyEdge, Teltazo.SolidsSharp.Core.IwVector3d> snapVerts2 =
                        new Dictionary<Teltazo.SolidsSharp.Polygon.IwPolyEdge, Teltazo.SolidsSharp.Core.IwVector3d>();
                    for (int i = 0; i < allCPVertexes2List.Size; i++)
                    {
                        if (allCPVertexes2List[i].IsOnAnySymmetryPlane)
                        {
                            snapVerts2.Add(allCPVertexes2List[i].EdgeList, new IwVector3d(0));
                        }
                    }
                    // Same pattern as the reference snap: the PMO runs, the snap follows, and the
                    // PMO is disposed at once.
                    m_snapVerts = new IwMoveVerticesPMO(snapVerts2, false);
                    m_snapVerts.ExecuteCommand(SubDExec.ControlMesh);
                    SubDExec.SnapVerticesToReferenceOrSymmetryPlane(snapVerts2);
                    m_snapVerts.Dispose();
                    m_snapVerts = null;
                }

                if (ShrinkWrapType == IwShrinkWrapType.Subdivided)
                {
                    // Bakes NumberLevels of subdivision into the cage using the symmetry
                    // description and the new reference tweaker; both the level-of-detail and
                    // reference tweakers are reset afterwards.
                    m_subdivideAll = new IwSubdivideAllPMO(NumberLevels, SubDExec.SubdivisionSurfaceType, SubDExec.GetSymmetryDescription(), refConstraintTweak);
                    m_subdivideAll.ExecuteCommand(SubDExec.ControlMesh);
                    SubDExec.LevelOfDetailTweakerReset();
                    SubDExec.RefMeshConstraintTweakerReset();
                }
                else if (ShrinkWrapType == IwShrinkWrapType.SimpleLiveLoop)
                {
                    // The existing level-of-detail tweaker is disposed before it is replaced.
                    if (SubDExec.LevelOfDetailTweaker != null)
                    {
                        SubDExec.LevelOfDetailTweaker.Dispose();
                    }

                    // Wraps the reference tweaker just installed, so it must be created before the
                    // reset on the next line.
                    SubDExec.LevelOfDetailTweaker = new IwSubdivisionTweakerVersion2(SubDExec.RefMeshConstraintTweaker);  // Doing it's own subdivision
                    SubDExec.RefMeshConstraintTweakerReset();
                }
                else
                    if (ShrinkWrapType == IwShrinkWrapType.TopologyOnly)
                {
                    // Only the level-of-detail tweaker is reset; the reference-mesh tweaker built
                    // above stays in place.
                    SubDExec.LevelOfDetailTweakerReset();
                }

                // For the two types that change the cage, vertices tied to the reference or to an
                // open mesh edge are released through a PMO.
                if (ShrinkWrapType == IwShrinkWrapType.SimpleLiveLoop || ShrinkWrapType == IwShrinkWrapType.Subdivided)
                {
                    IwTArray<IwPolyVertex> controlCageVertices = SubDExec.ControlMesh.GetPolyVertices();
                    IwTArray<IwPolyVertex> verticesToUnconstrain = new IwTArray<IwPolyVertex>();
                    foreach (var vertex in controlCageVertices)
                    {
                        if(vertex.IsConstraintToOpenMeshEdge || vertex.IsConstrainedToReference)
                        {
                            verticesToUnconstrain.Add(vertex);
                        }
                    }
                    m_removeReferenceConstraintCMD = new IwUnConstrainFromReferenceMeshPMO(verticesToUnconstrain);
                    m_removeReferenceConstraintCMD.ExecuteCommand(SubDExec.ControlMesh);
                }

            }
            finally
            {
                // The cursor is restored on every exit from the try block, including an exception.
                GlobalFramework.UICallback.SetDefaultCursor();
            }
            GlobalFramework.UICallback.UpdateRetopoWindow();
            return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
        }

        protected override GeomOperationTypes UndoInternal( CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // The mesh snapshot exists only for the SimpleLiveLoop and Subdivided types; it is
            // restored before the tweak tables are reverted.
            if (m_saveToUndoPMD != null)
            {
                m_saveToUndoPMD.Undo(SubDExec.ControlMesh);
            }

            UndoTweakTableEdits();

            GlobalFramework.UICallback.UpdateRetopoWindow();
            return GeomOperationTypes.All;
        }


        public override string GetName()
        {
            {
                return Resources.Strings.CommandLabels.AddInterpolation;
            }
        }
    }
}
