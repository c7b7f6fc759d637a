using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using static System.Collections.Specialized.BitVector32;

namespace Teltazo.SubCommands
{
    /// <summary>A class for controlling the automatic connection of proximate edges/border of surfaces</summary>
    [Serializable]
    [PersistedContract("psiw.subcommands.edgequickconnectcmd", 1)]
    public class EdgeQuickConnectCmd : InteractiveSubDCommand
    {
        /// <summary>The edges to connect</summary>
        [PersistedField(1)]
        IwTArray<int> edgePairsToSplit;

        // this cmd takes the advantage of IwSliceFaceWithLinesAndMove
        /// <summary>Contained slice operation</summary>
        [PersistedField(2)]
        IwSliceFacesWithLinesAndMovePMO m_cfwl;
        /// <summary>The change prevents update in place</summary>
        [field: PersistedField(3)]
        private bool ChangePreventsUpdateInPlace { get; set; }
        /// <summary>A contained operation</summary>
        [PersistedField(4)]
        IwTArray<IwUndoableOperation> m_smbOperations = new IwTArray<IwUndoableOperation>();
        /// <summary>A contained operaion that snaps the newly cut vertices to the reference, if specified.</summary>
        [PersistedField(5)]
        IwMoveVerticesPMO m_snapVertsToReference;

        /// <summary>Gets or sets a value indicating whether to use edge curvature when connecting adjacent edges</summary>
        [Param(Title = "Use Curvature", Default = false, ToolTip = "If true use the curvature to connect the edges")]
        [DialogDefaultable]
        public bool UseCurvature
        {
            get { return GetValue<bool>("UseCurvature"); }
            set { SetValue("UseCurvature", value); }
        }

        /* Where on the pair of edges to make the connection, with 0 at one end, and 1 at the other end */
        [Param(Title = "Connect Parameter", Default = 0.5, Min = 0.0, Max = 1.0, Inc = .1)]
        [DialogDefaultable]
        public double ConnectParameter
        {
            get { return GetValue<double>("ConnectParameter"); }
            set { SetValue("ConnectParameter", value); }
        }
        /// <summary>Initializes a new instance of the <see cref="EdgeQuickConnectCmd" /> class.</summary>
        /// <param name="executive">The executive.</param>
        public EdgeQuickConnectCmd(SubDExecutive executive) : base(executive)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EdgeQuickConnectCmd"/> class.
        /// </summary>
        /// <param name="executive">The executive.</param>
        /// <param name="paramOnFirstEdge"> ConnectParameter</param>
        public EdgeQuickConnectCmd(SubDExecutive executive, 
                                    double paramOnFirstEdge,
                                    IwTArray< int> edgePairs) : base(executive)
        {
            ConnectParameter = paramOnFirstEdge;
            edgePairsToSplit = edgePairs;
            // Any property change after construction marks the command so that it is executed
            // again instead of being updated in place.
            PropertyChanged += OnPropertyChange;
        }

        /// <summary><see cref="IwAObject.Dispose(bool)"/></summary>
        protected override void Dispose(bool disposing)
        {
            if (IsDisposed == false)
            {
                if (disposing)
                {
                    if (edgePairsToSplit != null)
                        edgePairsToSplit.Dispose();
                    if (m_snapVertsToReference != null)
                        m_snapVertsToReference.Dispose();

                    if (m_smbOperations != null)
                    {
                        m_smbOperations.DisposeContents();
                        m_smbOperations.Dispose();
                    }
                }

                base.Dispose(disposing);
            }
        }

        /// <summary>Called when [property change].</summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="PropertyChangedEventArgs"/> instance containing the event data.</param>
        void OnPropertyChange(object sender, PropertyChangedEventArgs e)
        {
            ChangePreventsUpdateInPlace = true;
        }

        /// <summary><see cref="InteractiveSubDCommand.ExecuteInternal"/></summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // This is cleared at the start of each run, so only changes made after this execution
            // block an in-place update.
            ChangePreventsUpdateInPlace = false;
            // build the edge to split pair
            var  myMR = SubDExec.ControlMesh;

            IwTArray<IwPolyEdge> control_pairs = new();
            foreach (var idx in edgePairsToSplit)
            {
                // Persisted edge ids are mapped back to live edges on each execution, because edge
                // objects do not survive a mesh rebuild or an undo.
                control_pairs.Add(myMR.IDMappersGetPolyEdge(idx));
            }

            IwTArray<IwPolyFace> splitFaceArray = new IwTArray<IwPolyFace>();
            IwTArray<IwVector3d> firstPointArray = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> secondPointArray = new IwTArray<IwVector3d>();
            IwTArray<int> startEdges = new IwTArray<int>();
            IwTArray<IwPolyEdge> secondEdgeArray = new IwTArray<IwPolyEdge>();
            // calculate the fraction that gives close to the ConnectPosition
            var totalLength = ConnectParameter;
            // A NaN parameter falls back to the midpoint, 0.5, so each edge is still split at a
            // point inside it.
            if (Double.IsNaN(totalLength))
                totalLength = 0.5;
            // Values within 0.01 of either end are pulled back to 0.1 or 0.9, so the cut never
            // lands on an existing vertex. For example, 0.005 becomes 0.1 and 0.995 becomes 0.9.
            if (totalLength < 0.01)
                totalLength = 0.1;

            if (totalLength > 0.99)
                totalLength = 0.9;
          

            IwVector3d point0 = new IwVector3d();
            IwVector3d point1 = new IwVector3d();
            //
            // build arrays of coordinates given the length of first edge, and total length
            //
            for (int i = 0; i < control_pairs.Size; i += 2)
            {
                IwPolyEdge edge0 = null;
                edge0 = control_pairs[i];
                IwPolyEdge edge1 = control_pairs[i + 1];

                edge0.EvaluatePoint(totalLength, out point0);
                // The second edge is evaluated at the complementary parameter. The two edges of a
                // face run in opposite directions around it, so 0.3 on the first matches 0.7 on
                // the second and the cut line stays across the face rather than diagonal.
                edge1.EvaluatePoint(1.0 - totalLength, out point1);
                //
                // extract polygonal coordinates  and store the corresponding geometry
                //
                firstPointArray.Add(point0);
                secondPointArray.Add(point1);
                // Every pair is given the same start edge index, 1.
                startEdges.Add(1);
                splitFaceArray.Add(edge0.PolyFace);

            }
            Dictionary<IwPolyEdge, IwVector3d> offsetEdges = new();
            //
            // execute the command
            //
            var connect_curvature = UseCurvature;
            // bing divide with connection lines and movement
            //  use the created triangles through contained commands
            m_cfwl = new IwSliceFacesWithLinesAndMovePMO(splitFaceArray, startEdges,
                                        firstPointArray, secondPointArray, offsetEdges, UseCurvature);

            m_cfwl.ExecuteCommand(myMR);
            // The slice is recorded before the snap runs, so undo can reverse the operations in
            // the opposite order.
            m_smbOperations.Add(m_cfwl);
            // we need the new Edges to coorect to reference 
            var newEdges = m_cfwl.NewEdges;

            // One way to snap the modified geometry to reference would be a custom function
            // but equivalent persistable function has recently been added 
            if ((SubDExec.IsConstrainedToReferenceGeometry && SubDExec.ReferenceGeometry != null) || SubDExec.ConstraintBrep != null)
            {
              
                Dictionary<IwPolyEdge, IwVector3d> snapOffsets = new();
                IwTArray<IwPolyVertex> pv = new();
                // make list of Vertices to snap
                for (int i = 0; i < newEdges.Size; i++)
                {
                    var ed = newEdges[i];
                    // A vertex shared by several new edges is added only once, so each vertex is
                    // snapped once.
                    pv.AddUnique(ed.StartVertex);
                    pv.AddUnique(ed.EndVertex);
                }
                // build dictionary required for snap
                for (int k = 0; k < pv.Size; k++)
                {
                    // A zero offset makes the move operation record the current positions; the
                    // actual displacement comes from the snap that follows. Note that the
                    // dictionary key is the vertex's EdgeList.
                    snapOffsets.Add(pv[k].EdgeList, new IwVector3d(0, 0, 0));
                }
                m_snapVertsToReference =
                           new IwMoveVerticesPMO(snapOffsets, false);
             
                // The move is executed before the snap, so its recorded state is the pre-snap
                // position that undo returns to.
                m_snapVertsToReference.ExecuteCommand(SubDExec.ControlMesh);

                SubDExec.SnapVerticesToReferenceOrSymmetryPlane(snapOffsets);
                
            }
            // at the end, update the ID, setup the selection, show and done
            SubDExec.ControlMesh.IDMappersUpdate();
            GeomCommandExecutionResult result = new GeomCommandExecutionResult(GeomOperationTypes.All);
            PolyEdgeSelection newSelection = new PolyEdgeSelection(SubDExec);

            foreach (IwPolyEdge e in newEdges)
            {
                newSelection.Add(e.UniqueId, null);
            }

            result.NewSelection = newSelection;
            return result;

        }

        /// <summary><see cref="IwUndoableOperation.UndoInternal(CommandStack.StackChangeType)"/></summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // The snap is undone first because it was applied last, then the contained operations
            // are undone in reverse order.
            if (m_snapVertsToReference != null)
            {
                m_snapVertsToReference.Undo(SubDExec.ControlMesh);
                m_snapVertsToReference.Dispose();
                m_snapVertsToReference = null;
            }

            for (int i = m_smbOperations.Size - 1; i >= 0; i--)
                m_smbOperations[i].Undo(SubDExec.ControlMesh);

            // The operation list is emptied after undo, so a redo through ExecuteInternal does not
            // undo the old slices twice.
            m_smbOperations.ReSet();

            return GeomOperationTypes.All;

        }

        /// <summary>Determines whether this instance [can update in place].</summary>
        /// <returns>
        ///   <c>true</c> if this instance [can update in place]; otherwise, <c>false</c>.</returns>
        protected override bool CanUpdateInPlace()
        {
            if (ChangePreventsUpdateInPlace)
                return false;
            return true;
        }
        public override string GetName()
        {
            return "Q Connect";
        }
    }

}
