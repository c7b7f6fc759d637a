/*
 * Keeps a persisted list of vertex creation infos for sketch commands that build one edge from
 * many points, and finishes such edges. A subclass creates its edge in ExecuteInternal and passes
 * it to FinishExecuteInternal. That method resolves the infos into sketch vertices, attaches them
 * in list order, records the edge GUID and then defers to the base finishing overload.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
    [Serializable]
    [PersistedContract( "psiw.solidsharp.sketch.abstractcreatingmultipointcmd", 1 )]
    public class AbstractCreatingMultiPointCmd : AbstractPointCollectionSketchingCmd
    {
        [PersistedField( 1 )]
        private IwTArray<IwSketchVertexCreationInfo> m_vertexInfos = new IwTArray<IwSketchVertexCreationInfo>();
        public IwTArray<IwSketchVertexCreationInfo> VertexInfos
        {
            get { return m_vertexInfos; }
            set { m_vertexInfos = value; }
        }

        public AbstractCreatingMultiPointCmd( SketchExecutive executive )
            : base( executive )
        {}

        public AbstractCreatingMultiPointCmd(SketchExecutive executive, IwTArray<IwSketchVertexCreationInfo> vertexInfos)
            : base( executive )
        {
            // A null list leaves the empty default in place, so VertexInfos is not null after this
            // constructor.
            if (vertexInfos != null)
            {
                VertexInfos = new IwTArray<IwSketchVertexCreationInfo>( vertexInfos );
            }
        }

        protected override bool CanUpdateInPlace()
        {
            // Subclasses that don't override this report that they cannot be updated in place.
            return false;
        }

        public GeomCommandExecutionResult FinishExecuteInternal(IwSketchEdge edge)
        {
            // Vertex order follows VertexInfos, so the edge receives its vertices in the order the
            // points were given.
            IwTArray<IwSketchVertex> vertices = ProcessClosedCurveVertices( SketchExec.Sketch, VertexInfos );
            for (int i = 0; i < vertices.Size; i++)
            {
                edge.AddSketchVertex( vertices[i] );
            }
            NewEdgeIDs.Add( edge.UniqueGUID );

            return FinishExecuteInternal( NewEdgeIDs, TopologyType.Object );
        }
    }
}
