/*
 * Makes arcs and circles concentric by merging the center vertices of the edges in EdgeIDs into
 * one vertex. Here BeginExecuteInternal is the parent's version: it clears the id lists and fills
 * VertIDs if any vertex is selected, otherwise EdgeIDs from the selected edges. The sketch is
 * saved to the undo stream first, and undo always restores it from that stream.
 */
using System;
using System.Xml.Schema;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;
using static Teltazo.SubCommands.CommandStack;

namespace Teltazo.SolidsSharp.Sketch
{
    [Serializable]
    [PersistedContract("psiw.solidsharp.sketch.makeconcentriccmd", 1)]
    public class MakeConcentricCmd : AbstractPointCollectionCreateConstraintCmd
    {
        #region Implementation

        public static string GetToolTip()
        {
            return "Make selected arcs and circles all concentric to the first one selected.";
        }

        public static string GetCommandName()
        {
            return "Concentric";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/concentric_circles_32.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/concentric_circles_32.png";
        }

        public override Uri GetURI()
        {
            return new Uri(GetURI24Resource());
        }

        public override string GetTypeName()
        {
            return GetCommandName();
        }
        #endregion

        #region Constructors

        public MakeConcentricCmd()
            : base(null)
        {            
        }

        public MakeConcentricCmd(SketchExecutive executive)
            : base(executive)
        {            
        }

        #endregion

        #region Overriden Methods

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwSketch sk = SketchExec.Sketch;

            //First save and write to the Undo stream	
            WriteSketchToUndoStream(sk);

            // EdgeIDs is filled only when no vertices are selected. If vertices are selected, this
            // loop sees an empty EdgeIDs.
            BeginExecuteInternal();

            var verticesToMerge = new IwTArray<IwSketchVertex>();
            for (int i = 0; i < EdgeIDs.Size; i++)
            {
               var v =  sk.GetEdgeFromGuid(EdgeIDs[i]).CenterVertexOfCircleOrArc;
               verticesToMerge.Add(v);
            }

            // The first center vertex's id is taken before MergeVertices runs and is reported as
            // the vertex result.
            int resultingVertexId = verticesToMerge.FirstElement.UniqueId;
            sk.MergeVertices(verticesToMerge);
            return FinishExecuteInternal(resultingVertexId, TopologyType.Vertex);
        }
        #endregion

        /// <summary>
        /// Unlike the parent, which falls back to its base when UndoMemStream is null, this
        /// override always rebuilds the sketch from the undo stream.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack)
        {
            UpdateSketchFromUndoStream(SketchExec.Sketch);
            return GeomOperationTypes.Geometry;
        }
    }
}
