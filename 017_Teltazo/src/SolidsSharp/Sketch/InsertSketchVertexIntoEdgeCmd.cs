/*
 * Inserts a vertex at a given point into an existing sketch edge found by its GUID. Undo works by
 * restoring a snapshot of the whole sketch. The snapshot is written before the first execution,
 * and UndoInternal reloads it and forces a full update.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
    [Serializable, PersistedContract( "psiw.solidsharp.sketch.insertsketchvertexintoedgecmd", 1 )]
    public class InsertSketchVertexIntoEdgeCmd : AbstractPointCollectionSketchingCmd
    {
        [PersistedField( 1 )]
        public Guid EdgeUniqueId;
        [PersistedField( 2 )]
        public IwSketchVertexCreationInfo VertexInfo;

        public InsertSketchVertexIntoEdgeCmd( SketchExecutive executive )
            : base( executive )
        {
        }

        public override string GetTypeName()
        {
            return "Insert";
        }

        public override Uri GetURI()
        {
            return new Uri( "avares://PowerSurfacingStudio/Resources/Sketch/insert_vertex_32.png" );
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Only the first execution writes the snapshot, so a later re-execution keeps the
            // state from before the first insert.
            if (UndoMemStream == null)
            {
                WriteSketchToUndoStream( SketchExec.Sketch );
            }
            // An empty GUID, or an edge no longer in the sketch, gives the no-change result
            // instead of failing.
            if (EdgeUniqueId == Guid.Empty)
            {
                return new GeomCommandExecutionResult( GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.None );
            }
            IwSketchEdge edge = SketchExec.Sketch.GetEdgeFromGuid( EdgeUniqueId );
            if (edge == null)
            {
                return new GeomCommandExecutionResult( GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.None );
            }
            bool InPlane;
            edge.InsertSketchVertexIntoCurveSimple( SketchExec.Sketch, VertexInfo.Point, out InPlane );
            // When InsertSketchVertexIntoCurveSimple reports InPlane, the no-change result is
            // returned; otherwise a geometry change is reported.
            if (InPlane)
            {
                return new GeomCommandExecutionResult( GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.None );
            }
            return new GeomCommandExecutionResult( GeomOperationTypes.Geometry );
        }

        protected override GeomOperationTypes UndoInternal( CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack )
        {
            UpdateSketchFromUndoStream( SketchExec.Sketch );
            return GeomOperationTypes.GraphicalChangeOnly | GeomOperationTypes.ForceFullUpdate;
        }
    }
}
