/*
 * Builds a polyline as a chain of straight line edges between consecutive points. Depending on
 * executive settings, it also adds a length dimension and horizontal or vertical constraints to
 * each segment. Vertices come from ProcessClosedCurveVertices over VertexInfos, and each pair of
 * neighbours gets its own line edge. A dimension label is placed beside its segment, on the side
 * of the neighbouring edges, with a larger offset when it points left or down. The result selects
 * all new segments instead of going through the shared finish path.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
    [Serializable]
    [PersistedContract( "psiw.solidsharp.sketch.createsketchpolylinecmd", 1 )]
    public class CreateSketchPolyLineCmd : AbstractCreatingMultiPointCmd
    {
        public static new string GetToolTip()
        {
            return "Create a multi-segmented line";
        }

        public static new string GetCommandName()
        {
            return "PolyLine";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/draw_polyline_32.png";
        }

        public static  string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/draw_polyline_32.png";
        }

        public CreateSketchPolyLineCmd( SketchExecutive executive )
            :
            base( executive )
        {}

        public CreateSketchPolyLineCmd( SketchExecutive executive, IwTArray<IwSketchVertexCreationInfo> vertexPoints )
            :
            base( executive, vertexPoints )
        {}

        public override string GetTypeName()
        {
            return GetCommandName();
        }

        public override Uri GetURI()
        {
            return new Uri( GetURI24Resource() );
        }

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwSketch sketch = SketchExec.Sketch;
            // n resolved vertices give n-1 segments, e.g. four vertices give edges 0-1, 1-2 and
            // 2-3; at least two are needed because NewEdges[0] is read below.
            IwTArray<IwSketchVertex> vertices = ProcessClosedCurveVertices( sketch, VertexInfos );
            IwTArray<IwSketchEdge> NewEdges = new IwTArray<IwSketchEdge>();
            for (int i = 0; i < vertices.Size - 1; i++)
            {
                IwSketchEdge edge = new IwSketchLineEdge( sketch, IwSketchEdgeClassification.StandardCurve );
                edge.AddSketchVertex( vertices[i] );
                edge.AddSketchVertex( vertices[i + 1] );
                NewEdgeIDs.Add( edge.UniqueGUID );
                NewEdges.Add( edge );
            }
            // Dimensions and constraints are added only after all segments exist, so the neighbour
            // search below also sees the other new segments at shared vertices.
            foreach(IwSketchEdge NewEdge in NewEdges)
            {
                double length = NewEdge.StartPoint.DistanceBetween( NewEdge.EndPoint );
                // Segments of length 1e-12 or less get neither a dimension nor a constraint.
                if (SketchExec.LengthAutoDimension && length > 1.0e-12)
                {
                    double roundLength = System.Math.Round( length );
                    // A length within a relative 1e-12 of a whole number, but not equal to it, is
                    // rounded to four decimals, e.g. 9.99999999999999 becomes 10.
                    if (roundLength != length && System.Math.Abs( length - roundLength ) < length * 1.0e-12)
                    {
                        length = System.Math.Round( length * 10000.0 ) / 10000.0;
                    }

                    // The default label offset is a tenth of the length, e.g. 5 for a segment of
                    // length 50.
                    double dist = length / 10.0;
                    IwVector3d avg = (NewEdge.StartPoint + NewEdge.EndPoint) / 2.0;
                    // dir is derived from the segment vector and UnitZ and then made unit length;
                    // it is the side the label is pushed to.
                    IwVector3d dir = (NewEdge.EndPoint - NewEdge.StartPoint) * IwVector3d.UnitZ;
                    dir.Unitize();
                    // Collects the edges at both endpoints; the segment itself is skipped in the
                    // loop below.
                    IwTArray<IwSketchEdge> temp = NewEdge.StartVertex.Edges;
                    IwTArray<IwSketchEdge> temp2 = NewEdge.EndVertex.Edges;
                    temp.Append( temp2 );
                    IwVector3d avgCentroid = IwVector3d.Zero;
                    int avgCount = 0;
                    foreach (IwSketchEdge edgeNear in temp)
                    {
                        if (edgeNear != NewEdge)
                        {
                            avgCentroid = avgCentroid + (edgeNear.StartPoint + edgeNear.EndPoint) / 2.0;
                            avgCount++;
                        }
                    }
                    // When neighbours exist, dir is flipped if needed so it points towards the
                    // average midpoint of those neighbours; with none, it keeps its computed sign.
                    if (avgCount > 0)
                    {
                        avgCentroid = avgCentroid / avgCount;
                        IwVector3d vec = (NewEdge.EndPoint + NewEdge.StartPoint) / 2.0;
                        vec = avgCentroid - vec;
                        if (vec.Dot( dir ) < 0.0)
                        {
                            dir = -dir;
                        }
                    }
                    // If dir points mainly towards -x, or mainly towards -y, the offset doubles to
                    // a fifth of the length, e.g. 10 instead of 5 for length 50.
                    if (System.Math.Abs( dir.x ) > System.Math.Abs( dir.y ))
                    {
                        if (dir.x < 0.0)
                        {
                            dist = length / 5.0;
                        }
                    }
                    else if (dir.y < 0.0)
                    {
                        dist = length / 5.0;
                    }
                    // The label goes at the segment midpoint, moved dist along dir.
                    IwVector3d location = avg + dist * dir;
                    IwSketchDimension newDimension = new IwSketchDimension( IwConstraintType.EdgeLengthDimension, sketch, NewEdge, length, location );
                }
                if (SketchExec.HorVertAutoConstrain && length > 1.0e-12)
                {
                    // Start and end y within 1e-12 give a horizontal constraint, and x within
                    // 1e-12 a vertical one; the two tests run independently.
                    if (System.Math.Abs( NewEdge.StartPoint.y - NewEdge.EndPoint.y ) < 1.0e-12)
                    {
                        IwSketchConstraint horzConstraint = new IwSketchConstraint( IwConstraintType.HorizontalConstraint, sketch, NewEdge );
                    }
                    if (System.Math.Abs( NewEdge.StartPoint.x - NewEdge.EndPoint.x ) < 1.0e-12)
                    {
                        IwSketchConstraint vertConstraint = new IwSketchConstraint( IwConstraintType.VerticalConstraint, sketch, NewEdge );
                    }
                }
            }
            // The result reports a geometry change and selects every new segment, starting from
            // the first.
            GeomCommandExecutionResult returnVal = new GeomCommandExecutionResult( GeomOperationTypes.Geometry );
            AbstractSketchSelection selection = AbstractSketchSelection.CreateSelection( SketchExec, NewEdges[0] );
            for (int i = 1; i < NewEdges.Size; i++)
            {
                selection.Add( NewEdges[i].UniqueId );
            }
            returnVal.NewSelection = selection;
            return returnVal;
        }
    }
}
