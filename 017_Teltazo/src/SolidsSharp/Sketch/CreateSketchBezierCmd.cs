/*
 * Four sketch commands that each build one curve edge from a list of points: control-point spline,
 * Bezier, mesh-interpolating and interpolating spline. Their dialog parameters live in the base
 * value store through GetValue and SetValue. Each setter ignores an unchanged value and, when
 * PreExistingEdge is set, also writes the new value onto that edge. ExecuteInternal creates a
 * fresh edge, copies the parameters onto it and mostly finishes through the inherited
 * FinishExecuteInternal(edge). The Bezier command instead fits a helper spline to derive a tangent
 * for each point and inserts the points itself.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
    [Serializable, PersistedContract( "psiw.solidsharp.sketch.createsketchcontrolnurbscmd", 1 )]
    public class CreateSketchControlNurbsCmd : AbstractCreatingMultiPointCmd
    {
        /// <summary>
        /// Not serialized, so after a serialization round trip this is null and the setters only
        /// update the stored values.
        /// </summary>
        [NonSerialized]
        public IwSketchControlNurbsEdge PreExistingEdge;

        public static string GetToolTip()
        {
            return "Create a Spline curve with control points";
        }

        public static string GetCommandName()
        {
            return "Style Spline";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/create_style_spline_32.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/create_style_spline_32.png";
        }

        [Param( Title = "Degree Of Curve", Default = 3, Min = 2, Max = 15, Inc = 1 )]
        [DialogDefaultable]
        public int DegreeOfCurve
        {
            get { return GetValue<int>( "DegreeOfCurve" ); }
            set
            {
                // The equality check skips unchanged values, so the edge and the value store are
                // only touched on a real change.
                if (DegreeOfCurve != value)
                {
                    // When an existing edge is being edited, the new degree is applied to it
                    // directly as well as stored.
                    if (PreExistingEdge != null)
                    {
                        PreExistingEdge.Degree = value;
                    }
                    SetValue( "DegreeOfCurve", value, true );
                }
            }
        }

        [Param( Title = "Periodic", Default = true )]
        [DialogDefaultable]
        public bool Periodic
        {
            get { return GetValue<bool>( "Periodic" ); }
            set
            {
                if (Periodic != value)
                {
                    if (PreExistingEdge != null)
                    {
                        PreExistingEdge.Periodic = value;
                    }
                    SetValue( "Periodic", value, true );
                }
            }
        }

        public CreateSketchControlNurbsCmd(SketchExecutive executive)
            : base( executive )
        {}

        public CreateSketchControlNurbsCmd( SketchExecutive executive, IwSketchControlNurbsEdge edge )
            : base( executive )
        {
            // PreExistingEdge is assigned first so the two setters below can see it; edge must be
            // non-null or the reads below throw. Copying the edge's degree and periodic flag makes
            // the parameters start from the edge's current values.
            PreExistingEdge = edge;
            DegreeOfCurve = PreExistingEdge.Degree;
            Periodic = PreExistingEdge.Periodic;
        }

        public CreateSketchControlNurbsCmd(SketchExecutive executive, IwTArray<IwSketchVertexCreationInfo> vertexInfos)
            :
            base( executive, vertexInfos ) { }

        public override string GetTypeName()
        {
            return GetCommandName();
        }

        public override Uri GetURI()
        {
            // GetURI24Resource and GetURI32Resource return the same path for this command.
            return new Uri( GetURI24Resource() );
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // A new edge is created on every execution; PreExistingEdge is not read here.
            IwSketchControlNurbsEdge bezier = new IwSketchControlNurbsEdge( SketchExec.Sketch, IwSketchEdgeClassification.StandardCurve );
            bezier.Degree = DegreeOfCurve;
            bezier.Periodic = Periodic;
            // Hands over to the base overload, which attaches the vertices from VertexInfos and
            // records the edge GUID.
            return FinishExecuteInternal( bezier );
        }
    }

    [Serializable, PersistedContract( "psiw.solidsharp.sketch.createsketchbeziercmd", 1 )]
    public class CreateSketchBezierCmd : AbstractCreatingMultiPointCmd
    {
        [NonSerialized]
        public IwSketchBezierEdge PreExistingEdge;

        public static string GetToolTip()
        {
            return "Create a Bezier curve with points";
        }

        public static string GetCommandName()
        {
            return "Bezier Curve";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/create_spline_32.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/create_spline_32.png";
        }

        [Param( Title = "Periodic", Default = true )]
        [DialogDefaultable]
        public bool Periodic
        {
            get { return GetValue<bool>( "Periodic" ); }
            set
            {
                if (Periodic != value)
                {
                    if (PreExistingEdge != null)
                    {
                        // Pushes the flag onto the edge being edited so the change shows on it
                        // before the value is stored.
                        PreExistingEdge.Periodic = value;
                    }
                    SetValue( "Periodic", value, true );
                }
            }
        }

        public CreateSketchBezierCmd(SketchExecutive executive)
            : base( executive )
        {}

        public override string GetTypeName()
        {
            return GetCommandName();
        }

        public override Uri GetURI()
        {
            return new Uri( GetURI24Resource() );
        }

        public CreateSketchBezierCmd( SketchExecutive executive, IwSketchBezierEdge preexistingEdge)
            :
            base( executive )
        {
            // Unlike the control-point command, no parameters are initialised from the edge; only
            // later setter calls write through to it.
            PreExistingEdge = preexistingEdge;
        }

        public CreateSketchBezierCmd(SketchExecutive executive, IwTArray<IwSketchVertexCreationInfo> vertexPoints)
            :
            base( executive, vertexPoints )
        {}

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Unlike the other commands here, this path doesn't call FinishExecuteInternal(edge):
            // points are inserted straight into the edge by index.
            IwSketchBezierEdge bezier = new IwSketchBezierEdge( SketchExec.Sketch, IwSketchEdgeClassification.StandardCurve );
            bezier.Periodic = Periodic;
            // One zero entry per point is passed as the tangent list for the cardinal spline fit,
            // e.g. four points give tangents {0,0,0,0}.
            IwTArray<double> tangents = new IwTArray<double>();
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
            foreach (IwSketchVertexCreationInfo vertInfo in VertexInfos)
            {
                points.Add( vertInfo.Point );
                tangents.Add( 0 );
            }
            IwBSplineCurve spline;
            // The Periodic setting is passed on, so the helper spline is closed for periodic
            // Beziers and open otherwise.
            IwBSplineCurve.CreateCardinalSpline( points, tangents, Periodic, out spline );
            bool dropped;
            double dropParam, angle;
            IwVector3d ptOnCurve, normalOnCurve, vDrop;
            for (int i = 0; i < VertexInfos.Size; i++)
            {
                IwVector3d pt = VertexInfos[i].Point;
                // Reset for each point so a point that fails to drop gets a zero tangent rather
                // than the previous point's.
                vDrop = IwVector3d.Zero;
                // Projects the point onto the whole natural interval of the helper spline with
                // tolerance 1e-6; dropped reports whether a foot point was found and dropParam
                // gives its parameter.
                spline.DropPoint( spline.NaturalInterval, pt, null, 1.0e-6, null, out dropped, out dropParam, out angle );
                if (dropped)
                {
                    spline.Evaluate1st( dropParam, true, out ptOnCurve, out normalOnCurve );
                    // The vector Evaluate1st returns at that parameter is scaled to a third, e.g.
                    // (3,0,0) becomes (1,0,0), and used as this point's tangent.
                    vDrop = normalOnCurve / 3.0;
                }
                // The loop index is the insertion position, so points go into the edge in
                // VertexInfos order.
                bezier.InsertPoint( pt, i, cpTangent: vDrop );
            }
            // Only the GUID is recorded; the base overload builds the result from NewEdgeIDs.
            NewEdgeIDs.Add( bezier.UniqueGUID );
            return FinishExecuteInternal( NewEdgeIDs, TopologyType.Object );
        }
    }

    [Serializable, PersistedContract( "psiw.solidsharp.sketch.createmeshinterpolatingnurbscmd", 1 )]
    public class CreateMeshInterpolatingNurbsCmd : AbstractCreatingMultiPointCmd
    {
        [NonSerialized]
        public IwMeshInterpolateEdge PreExistingEdge;

        public static string GetToolTip()
        {
            return "Create an Mesh Interpolating Spline curve with points";
        }

        public static string GetCommandName()
        {
            return "Mesh Interpolating";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/create_spline_32.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/create_spline_32.png";
        }

        public override string GetTypeName()
        {
            return GetCommandName();
        }

        public override Uri GetURI()
        {
            return new Uri( GetURI32Resource() );
        }

        [Param( Title = "Subdivision Refinements", Default = 0, Min = 0, Max = 5, Inc = 1)]
        [DialogDefaultable]
        public int SubdivisionRefinements
        {
            get { return GetValue<int>( "SubdivisionRefinements" ); }
            set 
            {
                if (SubdivisionRefinements != value)
                {
                    if (PreExistingEdge != null)
                    {
                        // When an existing edge is attached, the refinement count is written
                        // straight onto it before the value is stored.
                        PreExistingEdge.SubdivisionRefinements = value;
                    }
                    SetValue( "SubdivisionRefinements", value, true );
                }
            }
        }

        [Param( Title = "Periodic", Default = true )]
        [DialogDefaultable]
        public bool Periodic
        {
            get { return GetValue<bool>( "Periodic" ); }
            set 
            {
                if (Periodic != value)
                {
                    if (PreExistingEdge != null)
                    {
                        PreExistingEdge.Periodic = value;
                    }
                    SetValue( "Periodic", value, true );
                }
            }
        }

        [Param( Title = "Curve Parameterization:", Default = IwCurveParameterizationType.ChordLength )]
        [DialogDefaultable]
        public IwCurveParameterizationType CurveParameterization
        {
            get { return GetValue<IwCurveParameterizationType>( "CurveParameterization" ); }
            set
            {
                if (CurveParameterization != value)
                {
                    if (PreExistingEdge != null)
                    {
                        PreExistingEdge.Parameterization = value;
                    }
                    SetValue( "CurveParameterization", value, true );
                }
            }
        }

        public CreateMeshInterpolatingNurbsCmd(SketchExecutive executive)
            : base( executive )
        {}

        public CreateMeshInterpolatingNurbsCmd(SketchExecutive executive, IwMeshInterpolateEdge existingEdge)
            : base( executive )
        {
            // The setters check PreExistingEdge, so later parameter changes are pushed onto this
            // edge; none are read from it here.
            PreExistingEdge = existingEdge;
        }

        public CreateMeshInterpolatingNurbsCmd( SketchExecutive executive, IwTArray<IwSketchVertexCreationInfo> vertexPoints)
            :
            base( executive, vertexPoints )
        {}

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Builds an IwSketchInterpolateEdge with Periodic and CurveParameterization copied
            // over, then finishes through the shared path that attaches VertexInfos.
            IwSketchInterpolateEdge spline = new IwSketchInterpolateEdge( SketchExec.Sketch, IwSketchEdgeClassification.StandardCurve );
            spline.Periodic = Periodic;
            spline.Parameterization = CurveParameterization;
            return FinishExecuteInternal( spline );
        }
    }

    [Serializable, PersistedContract( "psiw.solidsharp.sketch.createsketchinterpolatingnurbscmd", 1 )]
    public class CreateSketchInterpolatingNurbsCmd : AbstractCreatingMultiPointCmd
    {
        [NonSerialized]
        public IwSketchInterpolateEdge PreExistingEdge;

        public static string GetToolTip()
        {
            return "Create an Interpolating Spline curve with points";
        }

        public static string GetCommandName()
        {
            return "Interpolating Spline";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/create_spline_32.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/create_spline_32.png";
        }

        public override string GetTypeName()
        {
            return GetCommandName();
        }

        public override Uri GetURI()
        {
            return new Uri( GetURI32Resource() );
        }

        [Param( Title = "Periodic", Default = true )]
        [DialogDefaultable]
        public bool Periodic
        {
            get { return GetValue<bool>( "Periodic" ); }
            set 
            {
                if (Periodic != value)
                {
                    if (PreExistingEdge != null)
                    {
                        PreExistingEdge.Periodic = value;
                    }
                    SetValue( "Periodic", value, true );
                }
            }
        }

        [Param( Title = "Curve Parameterization:", Default = IwCurveParameterizationType.ChordLength )]
        [DialogDefaultable]
        public IwCurveParameterizationType CurveParameterization
        {
            get { return GetValue<IwCurveParameterizationType>( "CurveParameterization" ); }
            set
            {
                if (CurveParameterization != value)
                {
                    if (PreExistingEdge != null)
                    {
                        PreExistingEdge.Parameterization = value;
                    }
                    SetValue( "CurveParameterization", value, true );
                }
            }
        }

        public CreateSketchInterpolatingNurbsCmd(SketchExecutive executive)
            : base( executive )
        {}

        public CreateSketchInterpolatingNurbsCmd( SketchExecutive executive, IwSketchInterpolateEdge preexistingEdge)
            :
            base( executive )
        {
            // As with the Bezier command, parameters are not initialised from the edge; only later
            // setter calls write through to it.
            PreExistingEdge = preexistingEdge;
        }

        public CreateSketchInterpolatingNurbsCmd( SketchExecutive executive, IwTArray<IwSketchVertexCreationInfo> vertexPoints)
            :
            base( executive, vertexPoints )
        {}

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            // Periodic and CurveParameterization are copied onto a new edge before the shared
            // finish attaches the points.
            IwSketchInterpolateEdge spline = new IwSketchInterpolateEdge( SketchExec.Sketch, IwSketchEdgeClassification.StandardCurve );
            spline.Periodic = Periodic;
            spline.Parameterization = CurveParameterization;
            return FinishExecuteInternal( spline );
        }
    }
}
