/*
 * Merges the selected sketch vertices into one vertex and reports the first vertex's id as the
 * result. The parent's BeginExecuteInternal fills VertIDs only when vertices are selected, and
 * otherwise fills EdgeIDs. The command reads VertIDs alone, after the sketch has been written to
 * the undo stream. Undo always restores the sketch from that stream.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;
using static Teltazo.SubCommands.CommandStack;
#pragma warning disable 618

namespace Teltazo.SolidsSharp.Sketch
{
    [Serializable]
    [PersistedContract("psiw.solidsharp.sketch.mergesketchverticescmd", 1)]
    public class MergeSketchVerticesCmd : AbstractPointCollectionCreateConstraintCmd
    {
        #region Implementation

        public static string GetToolTip()
        {
            return "Merge two vertices into a single vertex";
        }

        public static string GetCommandName()
        {
            return "Merge Verts";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/merge_sketch_vertices_32.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/merge_sketch_vertices_32.png";
        }
        #endregion

        #region Constructors

        public MergeSketchVerticesCmd()
            : base(null)
        {
        }

        public MergeSketchVerticesCmd(SketchExecutive executive)
            : base(executive)
        {
        }

        #endregion

        #region Overriden Members

        public override string GetTypeName()
        {
            return GetCommandName();
        }

        public override Uri GetURI()
        {
            return new Uri(GetURI24Resource());
        }

        #endregion

        #region Overriden Methods

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwSketch sk = SketchExec.Sketch;

            //First save and write to the Undo stream	
            WriteSketchToUndoStream(sk);

            BeginExecuteInternal();

            IwTArray<IwSketchVertex> vertices = new IwTArray<IwSketchVertex>();
            // Each GUID is turned into its live vertex. Selecting vertices P, Q, R gives a merge
            // list of P, Q, R, with P first.
            for (int i = 0; i < VertIDs.Size; i++)
            {
                var vertex = sk.GetVertexFromGuid(VertIDs[i]);
                vertices.Add(vertex);
            }

            // The first vertex's id is read before the merge and passed to FinishExecuteInternal
            // as vertex topology.
            int resultingVertexId = vertices.FirstElement.UniqueId;
            sk.MergeVertices(vertices);
            return FinishExecuteInternal(resultingVertexId, TopologyType.Vertex);


        }

        #endregion

        /// <summary>
        /// The parent's null-stream fallback is skipped here, so the sketch is always restored from
        /// the undo stream.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(StackChangeType change = StackChangeType.MoveBack)
        {
            UpdateSketchFromUndoStream(SketchExec.Sketch);
            return GeomOperationTypes.Geometry;
        }

    }
}
