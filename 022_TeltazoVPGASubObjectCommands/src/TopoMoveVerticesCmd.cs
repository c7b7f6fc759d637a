/*
 * Applies a given set of per-vertex offsets to the control mesh as an undoable command. Offsets
 * are stored keyed by vertex UniqueId. GetVertexMovements rebuilds a vertex-keyed map from the
 * current control mesh on every call, so execution and copying work through IDs rather than stored
 * vertex objects. ExecuteInternal applies the rebuilt map through an IwMoveVerticesPMO and the
 * executive's snap step, and UndoInternal reverses the change through that same object.
 */
using System;
using System.Collections.Generic;


using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Validation;
using Teltazo.SolidsSharp.Graphic;
using Teltazo.SolidsSharp.Solid;
using Teltazo.VPGASubObjectCommands.Resources;
using CommandStack;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class TopoMoveVerticesCmd : SubDCommand
    {
        IwMoveVerticesPMO m_moveVerticesCMD;

        /// <summary>
        /// Vertex-keyed offsets; when set, GetVertexMovements converts them to IDs and clears this
        /// field.
        /// </summary>
        Dictionary<IwPolyVertex, IwVector3d> m_vertexMovements;
        /// <summary>
        /// ID-keyed offsets, the form that is kept between calls.
        /// </summary>
        Dictionary<int, IwVector3d> m_vertexMovementsID; 

        Dictionary<IwPolyVertex, IwVector3d> GetVertexMovements()
        {
            // Conversion step: each vertex's UniqueId becomes the key, and the vertex-keyed map is
            // then dropped.
            if ( m_vertexMovements != null )
            {
                m_vertexMovementsID = new Dictionary<int, IwVector3d>();
                foreach ( KeyValuePair<IwPolyVertex, IwVector3d> kvp in m_vertexMovements )
                {
                    m_vertexMovementsID.Add( kvp.Key.UniqueId, kvp.Value );
                }
                m_vertexMovements = null;
            }
            if ( m_vertexMovementsID != null )
            {
                // A new map is built on each call by looking up every ID with
                // IDMappersGetPolyVertex, so the vertex objects come from the mesh as it is at
                // call time. The method returns null when neither field is set.
                Dictionary<IwPolyVertex, IwVector3d> vertexMovements = new Dictionary<IwPolyVertex, IwVector3d>();
                foreach ( KeyValuePair<int, IwVector3d> kvp in m_vertexMovementsID )
                {
                    vertexMovements.Add( SubDExec.ControlMesh.IDMappersGetPolyVertex( kvp.Key ), kvp.Value );
                }
                return vertexMovements;
            }
            return null;
        }

        protected override void Dispose( bool disposing )
        {
            if ( !disposed )
            {
                if ( disposing )
                {
                    if ( m_moveVerticesCMD != null )
                    {
                        m_moveVerticesCMD.Dispose();
                    }
                    m_vertexMovements = null;
                    m_vertexMovementsID = null;
                }
                base.Dispose( disposing );
            }
        }

        public TopoMoveVerticesCmd( SubDExecutive executive, Dictionary<int, IwVector3d> vertexMovements )
            : base(executive)
        {
            m_vertexMovementsID = vertexMovements;
            // The result is discarded here; the call only brings the stored form to IDs.
            GetVertexMovements();
        }

        public override AbstractSubObjectCommand Copy()
        {
            GetVertexMovements();
            // The new command gets this same ID dictionary object, not a duplicate.
            return new TopoMoveVerticesCmd( SubDExec, m_vertexMovementsID );
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            SubDExec.Invalidate( ValidationTypes.Shell );
            SubDExec.Invalidate( ValidationTypes.Surface );

            Dictionary<IwPolyVertex, IwVector3d> vertex_movements = GetVertexMovements();
            m_moveVerticesCMD = new IwMoveVerticesPMO( vertex_movements );

            m_moveVerticesCMD.ExecuteCommand( SubDExec.ControlMesh );

            SubDExec.SnapVerticesToReferenceOrSymmetryPlane( vertex_movements );

            return new GeomCommandExecutionResult( GeomOperationTypes.ForceFullUpdate );
        }

        protected override GeomOperationTypes UndoInternal( CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack )
        {
            m_moveVerticesCMD.Undo( SubDExec.ControlMesh );
            return GeomOperationTypes.All;
        }

        public override string GetName()
        {
            return Strings.CommandLabels.MoveVertices;
        }
    }
}
