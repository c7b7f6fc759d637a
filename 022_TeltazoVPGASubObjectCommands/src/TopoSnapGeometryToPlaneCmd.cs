/*
 * Flattens the current selection onto the construction plane as an undoable move. Each vertex from
 * GetPolyVertices gets the offset from its current point to ProjectPointToPlane against the plane
 * through the placement's Origin, with its ZAxis as normal. The map is applied by one
 * IwMoveVerticesPMO and then passed to the executive's snap step. UndoInternal reverses the change
 * through the same stored object.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Windows.Media.Media3D;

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
    public class TopoSnapGeometryToPlaneCmd : SubDCommand
    {
        private IwMoveVerticesPMO m_moveVerticesCMD;

        public TopoSnapGeometryToPlaneCmd(SubDExecutive executive)
            : base(executive)
        {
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
                }
                base.Dispose( disposing );
            }
        }

        public override AbstractSubObjectCommand Copy()
        {
            return new TopoSnapGeometryToPlaneCmd( SubDExec );
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            SubDExec.Invalidate( ValidationTypes.Shell );
            SubDExec.Invalidate( ValidationTypes.Surface );

            IwTArray<IwPolyVertex> vertices = SubDExec.CurrentSelection.GetPolyVertices();

            // The plane is read once per execution, so the plane in effect when the command runs
            // is the one used.
            IwAxis2Placement constructionPlane = AbsExec.ConstructionPlane;

            Dictionary<IwPolyVertex, IwVector3d> vertex_movements = new Dictionary<IwPolyVertex, IwVector3d>();

            foreach ( IwPolyVertex vertex in vertices )
            {
                IwVector3d movement = vertex.Point.ProjectPointToPlane( constructionPlane.Origin, constructionPlane.ZAxis ) - vertex.Point;
                vertex_movements.Add( vertex, movement );
            }

            m_moveVerticesCMD = new IwMoveVerticesPMO( vertex_movements );

            m_moveVerticesCMD.ExecuteCommand( SubDExec.ControlMesh );

            SubDExec.SnapVerticesToReferenceOrSymmetryPlane( vertex_movements );

            return new GeomCommandExecutionResult( GeomOperationTypes.ForceFullUpdate );
        }

        protected override GeomOperationTypes UndoInternal( CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack )
        {
            // Reverses the move made by the latest execution.
            m_moveVerticesCMD.Undo( SubDExec.ControlMesh );
            return GeomOperationTypes.All;
        }

        public override string GetName()
        {
            return Strings.CommandLabels.SnapGeomToPlane;
        }
    }
}
