/*
 * Cuts control-mesh faces between pairs of edges and selects the edges this creates.
 * edgePairsToSplit is read two ids at a time: a point is evaluated on each edge of a pair, and one
 * slice operation cuts the first edge's face between the two points. When the executive has
 * reference geometry constraints or a constraint brep, the new vertices are then snapped.
 * UndoInternal reverses the snap first and then the slices. Any property change sets a flag that
 * blocks in-place update until ExecuteInternal runs again.
 */
using System;
using System.Collections.Generic;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class EdgeQuickConnectCmd : InteractiveCommand
    {
        // --- parameters -----------------------------------------------

        public static readonly ParameterTemplate<bool> UseCurvatureTemplate = ParameterTemplate.Register<bool>(
            "UseCurvature", typeof(EdgeQuickConnectCmd),
                     false, false, false, false);
        [DialogDefaultable()]
        public bool UseCurvature
        {
            get { return GetValue<bool>(EdgeQuickConnectCmd.UseCurvatureTemplate); }
            set { SetValue(EdgeQuickConnectCmd.UseCurvatureTemplate, value); }
        }

        public static readonly ParameterTemplate<double> ConnectParameterTemplate = ParameterTemplate.Register<double>(
            "ConnectParameter", typeof(EdgeQuickConnectCmd),
                     0.5f, 0, 1, 0);
        [DialogDefaultable()]
        public double ConnectParameter
        {
            get { return GetValue<double>(EdgeQuickConnectCmd.ConnectParameterTemplate); }
            set { SetValue(EdgeQuickConnectCmd.ConnectParameterTemplate, value); }
        }

        // --- members --------------------------------------------------
        private IwTArray<int> edgePairsToSplit;
        private IwSliceFacesWithLinesAndMovePMO m_cfwl;
        private IwMoveVerticesPMO m_snapVertsToReference;

        /// <summary>
        /// Set by OnPropertyChange and cleared at the start of ExecuteInternal; CanUpdateInPlace
        /// returns its negation.
        /// </summary>
        private bool ChangePreventsUpdateInPlace { get; set; }

        /// <summary>
        /// Every slice operation run by ExecuteInternal is added here; UndoInternal undoes them
        /// last to first and then empties the list.
        /// </summary>
        private IwTArray<IwSliceFacesWithLinesAndMovePMO> m_smbOperations =
            new IwTArray<IwSliceFacesWithLinesAndMovePMO>();

        // --- construction ---------------------------------------------
        /// <summary>
        /// Constructor for command.
        /// </summary>
        public EdgeQuickConnectCmd(SubDExecutive executive,
                                       double paramOnFirstEdge, IwTArray<int> edgePairs)
            : base(executive)
        {
            this.ConnectParameter = paramOnFirstEdge;
            edgePairsToSplit = edgePairs;
            // Subscribing after ConnectParameter is assigned keeps the constructor's own
            // assignment from setting ChangePreventsUpdateInPlace.
            PropertyChanged += OnPropertyChange;
        }

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (edgePairsToSplit != null)
                        edgePairsToSplit.Dispose();

                    if (m_snapVertsToReference != null) m_snapVertsToReference.Dispose();

                    if (m_smbOperations != null)
                    {                        
                        m_smbOperations.DisposeContents();                    
                        m_smbOperations.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }


        private void OnPropertyChange(Object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            ChangePreventsUpdateInPlace = true;
        }

        /// <summary>
        /// Copy method for command.
        /// </summary>
        public override AbstractSubObjectCommand Copy()
        {
            // The copy gets a new IwTArray built from edgePairsToSplit rather than the same
            // instance, because each command disposes the array it holds.
            IwTArray<int> edgeList = new IwTArray<int>(edgePairsToSplit);
            EdgeQuickConnectCmd quickConnector = new EdgeQuickConnectCmd(
                this.SubDExec,
                this.ConnectParameter,
                edgeList);

            // The constructor takes only the connect parameter, so UseCurvature is copied
            // separately; recorded operations are not carried over.
            quickConnector.UseCurvature = UseCurvature;

            return quickConnector;
        }

        // --- execution ------------------------------------------------
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            ChangePreventsUpdateInPlace = false;
            IwPolyBrep controlMesh = SubDExec.ControlMesh;            
            IwTArray<IwPolyEdge> sourceEdges = new IwTArray<IwPolyEdge>();
            foreach (int id in edgePairsToSplit)
                sourceEdges.Add(controlMesh.IDMappersGetPolyEdge(id));

            IwTArray<IwPolyFace> evalFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwVector3d> evalParams1 = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> evalParams2 = new IwTArray<IwVector3d>();
            IwTArray<int> cutType = new IwTArray<int>();
            IwTArray<IwPolyEdge> newEdges = new IwTArray<IwPolyEdge>();

            // The parameter is clamped. NaN becomes 0.5. Below 0.01 it jumps to 0.1, so 0.005
            // gives 0.1. Above 0.99 it drops to 0.9. Values from 0.01 to 0.99 pass through
            // unchanged.
            double connectParam = ConnectParameter;
            if (Double.IsNaN(connectParam))
                connectParam = 0.5;
            if (connectParam < 0.01)
                connectParam = 0.1;
            if (connectParam > 0.99)
                connectParam = 0.9;

            IwVector3d newParam1 = default(IwVector3d), newParam2 = default(IwVector3d);
            // Reads index and index + 1 and then advances by 2, so the list must have an even
            // count. Ids [a, b, c, d] give two cuts, a to b and c to d.
            for (int index = 0; index < sourceEdges.Size;)
            {
                IwPolyEdge startEdge = null;                
                startEdge = sourceEdges[index];
                IwPolyEdge endEdge = sourceEdges[index + 1];
                startEdge.EvaluatePoint(connectParam, ref newParam1);
                // The second edge is evaluated at the complementary parameter. With connectParam
                // 0.3, the first edge is evaluated at 0.3 and the second at 0.7.
                endEdge.EvaluatePoint(1 - connectParam, ref newParam2);
                evalParams1.Add(newParam1);
                evalParams2.Add(newParam2);
                cutType.Add(1);//build edge
                // Only the first edge's face is given to the slice operation, so both edges of a
                // pair are expected to border that face.
                evalFaces.Add(startEdge.PolyFace);

                index += 2;
            }

            Dictionary<IwPolyEdge, IwVector3d> keyValuesEdgesToOffsets =
                        new Dictionary<IwPolyEdge, IwVector3d>();
            bool useCurvature = UseCurvature;
            // All pairs go into this single slice operation, together with an empty edge-to-offset
            // dictionary.
            m_cfwl = new IwSliceFacesWithLinesAndMovePMO(evalFaces, cutType, evalParams1, evalParams2, keyValuesEdgesToOffsets, useCurvature);
            m_cfwl.ExecuteCommand(controlMesh);
            m_smbOperations.Add(m_cfwl);

            newEdges = m_cfwl.NewEdges;


            // Snapping runs when constrained to non-null reference geometry, or whenever a
            // constraint brep is set.
            if ((SubDExec.IsConstrainedToReferenceGeometry && SubDExec.ReferenceGeometry != null )||  SubDExec.ConstraintBrep != null)
            {
                Dictionary<IwPolyEdge, IwVector3d> keyValuesEdgesToOffsetsX = new Dictionary<IwPolyEdge, IwVector3d>();
                IwTArray<IwPolyVertex> newVerts = new IwTArray<IwPolyVertex>();
                for (int i = 0; i < newEdges.Size; i++)
                {
                    IwPolyEdge aEdge = newEdges[i];
                    // AddUnique keeps a vertex shared by several new edges from being listed
                    // twice.
                    newVerts.AddUnique(aEdge.StartVertex);
                    newVerts.AddUnique(aEdge.EndVertex);
                }
                for (int i = 0; i < newVerts.Size; i++)
                {
                    // Every offset is zero, so the move executed next displaces nothing by itself.
                    // The same dictionary is then passed to
                    // SnapVerticesToReferenceOrSymmetryPlane.
                    keyValuesEdgesToOffsetsX.Add(newVerts[i].EdgeList, new IwVector3d(0, 0, 0));
                }

                m_snapVertsToReference = new IwMoveVerticesPMO(keyValuesEdgesToOffsetsX, false);
                m_snapVertsToReference.ExecuteCommand(SubDExec.ControlMesh);
                SubDExec.SnapVerticesToReferenceOrSymmetryPlane(keyValuesEdgesToOffsetsX);
            }

            // The id mappers are refreshed after all mesh changes and before the new edges'
            // UniqueId values are read for the selection.
            controlMesh.IDMappersUpdate();
            GeomCommandExecutionResult result = new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
            // The edges created by the slice become the command's resulting selection.
            PolyEdgeSelection newSelect =
                new PolyEdgeSelection(SubDExec, 0);
            foreach (IwPolyEdge edge in newEdges)
            {
                newSelect.Add(edge.UniqueId);
            }
            result.NewSelection = newSelect;
            return result;
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            // The snap ran last, so it is undone first. It is then disposed and nulled, so a
            // repeated undo skips it.
            if (m_snapVertsToReference != null)
            {
                m_snapVertsToReference.Undo(SubDExec.ControlMesh);
                m_snapVertsToReference.Dispose();
                m_snapVertsToReference = null;
            }
            // Slices are undone in reverse order of execution, so each one sees the mesh as it
            // left it.
            for (int i = m_smbOperations.Size - 1; i >= 0; i--)
                m_smbOperations[i].Undo(SubDExec.ControlMesh);

            // Empties the list, so the next ExecuteInternal starts a fresh record.
            m_smbOperations.ReSet();
            return GeomOperationTypes.ForceFullUpdate;
        }

        protected override bool CanUpdateInPlace()
        {
            // Returns false after any property change since the last execution.
            if (ChangePreventsUpdateInPlace)
            {
                return false;
            }
            return true;
        }

        public override string  GetName()
        {
            return Resources.Strings.CommandLabels.QuickConnect;
        }
    }
}
