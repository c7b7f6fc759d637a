/*
 * Describes one side of a face to be built: two vertex descriptors, a spine point with lengths
 * below and above it, and optionally the UniqueId of an edge that already exists. An edge is
 * either referenced through ExistingEdge or, when that is 0, built later from Start and End.
 * Because this is a struct, methods that change ExistingEdge, Start or End affect only the copy
 * they are called on.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;

namespace Teltazo.SubCommands;

[Serializable]
public struct IwEdgeBuildDescriptor
{
    public IwVertexBuildDescriptor Start;
    public IwVertexBuildDescriptor End;
    public IwVector3d SpinePoint { get; set; }

    public double LengthBelow { get; set; }

    public double LengthAbove { get; set; }

    /// <summary>
    /// 0 means no existing edge. Any other value is looked up through IDMappersGetPolyEdge.
    /// </summary>
    public int ExistingEdge { get; set; }

    /// <summary>
    /// A null edge clears the reference and leaves Start and End as they were. Otherwise both ends
    /// are reloaded from the edge's points and vertex ids.
    /// </summary>
    public void SetExistingEdge(IwPolyEdge edge)
    {
        if(edge is null)
        {
            ExistingEdge = 0;
            return;
        }
        ExistingEdge = edge.UniqueId;
        if (edge is not null)
        {
            Start.Point = edge.StartPoint;
            Start.VertexID = edge.StartVertex.UniqueId;
            End.Point = edge.EndPoint;
            End.VertexID = edge.EndVertex.UniqueId;
        }
    }

    /// <summary>
    /// The nearer end is replaced, and a tie replaces End. For example, with Start 1 away and End 3
    /// away, Start receives newPointValue.
    /// </summary>
    public void SetClosestPoint(IwVector3d closestPoint, IwVector3d newPointValue)
    {
        double startDist = Start.Point.DistanceBetween(closestPoint);
        double endDist = End.Point.DistanceBetween(closestPoint);

        if (startDist < endDist)
        {
            SetStartPoint(newPointValue);
        }
        else
        {
            SetEndPoint(newPointValue);
        }
    }

    public void SetStartPoint(IwVector3d newStartPoint)
    {
        IwVertexBuildDescriptor newStart = Start;
        newStart.Point = newStartPoint;
        Start = newStart;
    }

    public void SetEndPoint(IwVector3d newEndPoint)
    {
        IwVertexBuildDescriptor newEnd = End;
        newEnd.Point = newEndPoint;
        End = newEnd;
    }

    public void SwapStartEnd()
    {
        IwVertexBuildDescriptor temp = Start;
        Start = End;
        End = temp;
    }

    /// <summary>
    /// With an existing edge, the points are taken from its radial edge, and only when that radial
    /// edge is a wire. Otherwise the ends are just swapped. A missing edge, a missing radial or a
    /// radial that is not a wire returns UnknownError and leaves the descriptor unchanged.
    /// </summary>
    public IwModelerErrorCodes FlipEdge(IwPolyBrep controlPoly)
    {
        if (ExistingEdge != 0)
        {
            //This means we should not change the start and end
            //Instead we must change which edge we use
            IwPolyEdge currEdge = controlPoly.IDMappersGetPolyEdge(ExistingEdge);

            if (currEdge is null || currEdge.Radial is null || !currEdge.Radial.IsWire())
            {
                return IwModelerErrorCodes.UnknownError;
            }

            SetExistingEdge(currEdge.Radial);
        }
        else
        {
            //this means that we are spinning a new edge
            //because the reference normal is inconsistent
            SwapStartEnd();
        }

        return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// Building goes through GetOrBuildVertex on both ends, which can split edges or create
    /// standalone vertices. The new edge's id is cached, so a later call on the same value returns
    /// that edge instead of building another.
    /// </summary>
    public IwPolyEdge GetOrBuildEdge(IwPolyBrep polyBrep, IwPolyModelingOperation operation)
    {
        if(ExistingEdge is not 0)
        {
            return polyBrep.IDMappersGetPolyEdge(ExistingEdge);
        }

        //We must create a new edge using these two points
        IwPolyVertex startVertex = Start.GetOrBuildVertex(polyBrep, operation);
        IwPolyVertex endVertex = End.GetOrBuildVertex(polyBrep, operation);

        operation.MakeWireEdgeBetweenTwoVertices(polyBrep, startVertex, endVertex, out IwPolyEdge newEdge);
        ExistingEdge = newEdge.UniqueId;

        return newEdge;
    }

    /// <summary>
    /// An id that no longer resolves is cleared, and Success is returned, so the edge will be built
    /// from the points. A non-wire edge is replaced by its radial edge, which must itself be a
    /// wire.
    /// </summary>
    public IwModelerErrorCodes SetExistingEdgeToWire(IwPolyBrep controlPoly)
    {
        if (ExistingEdge is not 0)
        {
            IwPolyEdge currEdge = controlPoly.IDMappersGetPolyEdge(ExistingEdge);
            if(currEdge is null)
            {
                ExistingEdge = 0;
                return IwModelerErrorCodes.Success;
            }
            if (!currEdge.IsWire())
            {
                ExistingEdge = 0;
                
                var potentialWire = currEdge.Radial;

                if (potentialWire is not null)
                {
                    ExistingEdge = potentialWire.UniqueId;
                    currEdge = potentialWire;
                    // Only Start and End are exchanged. Their points are not reloaded from the
                    // radial edge.
                    SwapStartEnd();
                }
                else
                {
                    return IwModelerErrorCodes.UnknownError;
                }
            }
            if(ExistingEdge==0 || !currEdge.IsWire())
            {
                return IwModelerErrorCodes.UnknownError;
            }
        }

        return IwModelerErrorCodes.Success;
    }

    /// <summary>
    /// For example, Vector (1,0,0) against reference (-1,0,0) gives a dot product of -1, so
    /// (-1,0,0) is returned.
    /// </summary>
    public IwVector3d GetClosestVector(IwVector3d referenceVec)
    {
        IwVector3d vec = Vector;
        if (vec.Dot(referenceVec) < 0) //If direction is inconsistent with starting reference reverse
        {
            vec = -vec;
        }
        return vec;
    }

    /// <summary>
    /// ReadFromDB reads in exactly this order, so the two methods must change together.
    /// </summary>
    public void WriteToDB(IwDatabaseIO db)
    {
        Start.WriteToDB(db);
        End.WriteToDB(db);
        db.WriteIwVector3d(SpinePoint);
        db.WriteDouble(LengthBelow);
        db.WriteDouble(LengthAbove);
        db.WriteInt(ExistingEdge);
    }

    public void ReadFromDB(IwDatabaseIO db)
    {
        Start.ReadFromDB(db);
        End.ReadFromDB(db);
        // Properties cannot be passed as out arguments, so values are read into locals first.
        db.ReadIwVector3d(out IwVector3d spinePoint);
        db.ReadDouble(out double lengthBelow);
        db.ReadDouble(out double lengthAbove);
        db.ReadInt(out int existingEdge);
        SpinePoint = spinePoint;
        LengthBelow = lengthBelow;
        LengthAbove = lengthAbove;
        ExistingEdge = existingEdge;
    }

    public IwVector3d Vector
    {
        get { return End.Point - Start.Point; }
    }

    public IwVector3d MiddlePoint
    {
        get { return (End.Point + Start.Point) / 2d; }
    }

    public IwVector3d StartPoint
    {
        get { return Start.Point;  }
    }
    
    public IwVector3d EndPoint
    {
        get { return End.Point; }
    }
}
