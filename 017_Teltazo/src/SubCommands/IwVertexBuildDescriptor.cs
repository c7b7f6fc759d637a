/*
 * Describes one end of a side to be built: a point plus optional ids of an existing vertex or of
 * an edge the point lies on. GetOrBuildVertex turns it into a real vertex by reusing, splitting or
 * creating one, and records the resulting id.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

using System;



namespace Teltazo.SubCommands;



[Serializable]

public struct IwVertexBuildDescriptor

{

    /// <summary>
    /// Ids default to -1 here, while a default struct has 0. IsSnapped and GetOrBuildVertex treat
    /// both as absent.
    /// </summary>
    public IwVertexBuildDescriptor(IwVector3d pnt, int vertId = -1, int edgeId = -1)

    {

        Point = pnt;

        EdgeID = edgeId;

        VertexID = vertId;

    }



    public IwVector3d Point { get; set; }



    public int EdgeID { get; set; }



    public int VertexID { get; set; }



    public IwPolyVertex GetOrBuildVertex(IwPolyBrep polyBrep, IwPolyModelingOperation operation)

    {
        // A vertex id takes priority over an edge id, and only positive values count.
        if (VertexID > 0)
        {
            return polyBrep.IDMappersGetPolyVertex(VertexID);
        }

        if (EdgeID > 0)
        {
            IwPolyEdge edge = polyBrep.IDMappersGetPolyEdge(EdgeID);
            // The point is dropped onto the edge, and the first out value is the parameter where
            // MakeVertexSplitEdge splits it.
            edge.DropPoint(Point, out double dummyU, out double newTValue);

            operation.MakeVertexSplitEdge(polyBrep, edge, dummyU, out IwPolyEdge secondEdge, out IwPolyVertex newVertex, false);

            VertexID = newVertex.UniqueId;

            return newVertex;
        }

        // Without any id the point becomes a new standalone vertex. VertexID is then set, so this
        // copy returns it on the next call.
        operation.MakeStandaloneVertex(polyBrep, Point, out var newStandAloneVertex);
        VertexID = newStandAloneVertex.UniqueId;

        return newStandAloneVertex;
    }

    /// <summary>
    /// Any positive vertex or edge id counts as attached to the existing model.
    /// </summary>
    public bool IsSnapped()

    {

        if (EdgeID > 0 || VertexID > 0)

            return true;



        return false;

    }

    public void WriteToDB(IwDatabaseIO db)
    {
        db.WriteIwVector3d(Point);
        db.WriteInt(EdgeID);
        db.WriteInt(VertexID);
    }

    /// <summary>
    /// Reads in the same order WriteToDB writes: point, edge id, vertex id.
    /// </summary>
    public void ReadFromDB(IwDatabaseIO db)
    {
        db.ReadIwVector3d(out IwVector3d point);
        db.ReadInt(out int edgeId);
        db.ReadInt(out int vertexId);
        Point = point;
        EdgeID = edgeId;
        VertexID = vertexId;
    }

}
