/*
 * Describes a quad face through two opposite sides, left and right, each an IwEdgeBuildDescriptor,
 * together with a reference surface normal. Descriptors can be flattened into parallel arrays and
 * rebuilt from them, or persisted through IPersistedDatabaseValue. FixOrientationsAndValidate
 * reconciles both sides with the control IwPolyBrep, flips them so that both agree with the
 * reference normal and run in opposite directions, and sets ValidFace. Draw traces the resulting
 * loop of left start, left end, right start and right end.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

using System;



namespace Teltazo.SubCommands;



[Serializable]

[PersistedValueContract("psiw.subcommands.iwfacebuilddescriptor", 1)]

public class IwFaceBuildDescriptor : IPersistedDatabaseValue

{

    public IwEdgeBuildDescriptor left;

    public IwEdgeBuildDescriptor right;

    /// <summary>
    /// The built face is not serialized, and CopyFrom, ConvertBuildersToArrays and the database
    /// methods do not carry it either.
    /// </summary>
    [NonSerialized]

    private IwPolyFace m_newFace;



    public IwVector3d ReferenceSurfaceNormal { get; set; }

    public bool ValidFace { get; set; }

    public IwPolyFace NewFace { get => m_newFace; set => m_newFace = value; }



    public IwFaceBuildDescriptor()

    {



    }



    public IwFaceBuildDescriptor(IwFaceBuildDescriptor source)

    {

        CopyFrom(source);

    }



    /// <summary>
    /// left and right are structs, so assignment copies them, and later changes to this descriptor
    /// do not reach source. NewFace is not copied.
    /// </summary>
    public void CopyFrom(IwFaceBuildDescriptor source)

    {

        left = source.left;

        right = source.right;

        ReferenceSurfaceNormal = source.ReferenceSurfaceNormal;

        ValidFace = source.ValidFace;

    }



    public void Reset()

    {

        // Fresh structs carry 0 ids and zero points, so ExistingEdge is 0 and IsSnapped is false
        // on both ends.
        left = new IwEdgeBuildDescriptor();

        right = new IwEdgeBuildDescriptor();

        ReferenceSurfaceNormal = new IwVector3d(0, 0, 0);

        ValidFace = false;

    }



    /// <summary>
    /// Each output array is emptied first, so it holds only the given builders, in their order.
    /// </summary>
    public static void ConvertBuildersToArrays(IwTArray<IwFaceBuildDescriptor> faceBuilders,

                                                IwTArray<IwVector3d> refNormals, IwTArray<IwVector3d> points,

                                                IwTArray<int> edges, IwTArray<int> vertices, IwTArray<int> existingEdges,

                                                IwTArray<IwVector3d> spinePoints, IwTArray<double> lengthsAbove, IwTArray<double> lengthsBelow)

    {

        refNormals.ReSet();

        points.ReSet();

        edges.ReSet();

        vertices.ReSet();

        existingEdges.ReSet();

        spinePoints.ReSet();

        lengthsAbove.ReSet();

        lengthsBelow.ReSet();



        // Per face: one normal, four points, edge ids and vertex ids ordered left start, left end,
        // right start, right end, and two existing edges, spine points and lengths ordered left,
        // right.
        foreach (var face in faceBuilders)

        {

            refNormals.Add(face.ReferenceSurfaceNormal);



            points.Add(face.left.Start.Point);

            points.Add(face.left.End.Point);

            points.Add(face.right.Start.Point);

            points.Add(face.right.End.Point);



            edges.Add(face.left.Start.EdgeID);

            edges.Add(face.left.End.EdgeID);

            edges.Add(face.right.Start.EdgeID);

            edges.Add(face.right.End.EdgeID);



            vertices.Add(face.left.Start.VertexID);

            vertices.Add(face.left.End.VertexID);

            vertices.Add(face.right.Start.VertexID);

            vertices.Add(face.right.End.VertexID);



            existingEdges.Add(face.left.ExistingEdge);

            existingEdges.Add(face.right.ExistingEdge);



            spinePoints.Add(face.left.SpinePoint);

            spinePoints.Add(face.right.SpinePoint);



            lengthsAbove.Add(face.left.LengthAbove);

            lengthsAbove.Add(face.right.LengthAbove);



            lengthsBelow.Add(face.left.LengthBelow);

            lengthsBelow.Add(face.right.LengthBelow);

        }

    }



    /// <summary>
    /// These asserts check the layout written by ConvertBuildersToArrays. With 3 faces, 12 points
    /// and 6 spine points are expected, and face 2 reads its left start from points[8] and its
    /// right end from points[11]. ValidFace starts false and NewFace null.
    /// </summary>
    public static IwTArray<IwFaceBuildDescriptor> CreateBuildersFromArrays(

    IwVector3d[] refNormals, IwVector3d[] points, int[] edges, int[] vertices, int[] existingEdges,

    IwVector3d[] spinePoints, double[] lengthsAbove, double[] lengthsBelow

)

    {

        IwAssert.IsTrue(refNormals.Length * 4 == points.Length);

        IwAssert.IsTrue(refNormals.Length * 4 == edges.Length);

        IwAssert.IsTrue(refNormals.Length * 4 == vertices.Length);

        IwAssert.IsTrue(refNormals.Length * 2 == spinePoints.Length);

        IwAssert.IsTrue(refNormals.Length * 2 == lengthsAbove.Length);

        IwAssert.IsTrue(refNormals.Length * 2 == lengthsBelow.Length);



        IwTArray<IwFaceBuildDescriptor> faces = new IwTArray<IwFaceBuildDescriptor>(refNormals.Length);



        for (int i = 0; i < refNormals.Length; ++i)

        {

            IwFaceBuildDescriptor face = new IwFaceBuildDescriptor();

            face.ReferenceSurfaceNormal = refNormals[i];



            // left is a struct field of this class and Start a struct field of left, so these
            // assignments change the face in place.
            face.left.Start.Point = points[i * 4 + 0];

            face.left.End.Point = points[i * 4 + 1];

            face.right.Start.Point = points[i * 4 + 2];

            face.right.End.Point = points[i * 4 + 3];



            face.left.Start.EdgeID = edges[i * 4 + 0];

            face.left.End.EdgeID = edges[i * 4 + 1];

            face.right.Start.EdgeID = edges[i * 4 + 2];

            face.right.End.EdgeID = edges[i * 4 + 3];



            face.left.Start.VertexID = vertices[i * 4 + 0];

            face.left.End.VertexID = vertices[i * 4 + 1];

            face.right.Start.VertexID = vertices[i * 4 + 2];

            face.right.End.VertexID = vertices[i * 4 + 3];



            face.left.ExistingEdge = existingEdges[i * 2 + 0];

            face.right.ExistingEdge = existingEdges[i * 2 + 1];



            face.left.SpinePoint = spinePoints[i * 2 + 0];

            face.right.SpinePoint = spinePoints[i * 2 + 1];



            face.left.LengthAbove = lengthsAbove[i * 2 + 0];

            face.right.LengthAbove = lengthsAbove[i * 2 + 1];



            face.left.LengthBelow = lengthsBelow[i * 2 + 0];

            face.right.LengthBelow = lengthsBelow[i * 2 + 1];



            faces.Add(face);

        }



        return faces;

    }





    /// <summary>
    /// On every early return ValidFace stays false. left and right are fields, so the calls below
    /// change them in place.
    /// </summary>
    public void FixOrientationsAndValidate(IwPolyBrep controlPoly)
    {
        ValidFace = false;

        if (left.SetExistingEdgeToWire(controlPoly) != IwModelerErrorCodes.Success)
            return;

        if (right.SetExistingEdgeToWire(controlPoly) != IwModelerErrorCodes.Success)
            return;

        // Left boundary check
        IwVector3d leftVec = left.Vector;
        // The product of the left side and the vector from its end to the right side's midpoint is
        // compared with ReferenceSurfaceNormal.
        IwVector3d leftChecker = right.MiddlePoint - left.EndPoint;
        IwVector3d normalAtLeft = leftVec * leftChecker;

        // 1e-12 * 1e-12 is 1e-24 on the squared length, which rejects a product shorter than 1e-12
        // as degenerate.
        if (normalAtLeft.LengthSquared() < 1e-12 * 1e-12)
            return;

        if (normalAtLeft.Dot(ReferenceSurfaceNormal) < 0)
        {
            if (left.FlipEdge(controlPoly) != IwModelerErrorCodes.Success)
                return;
        }

        // Right boundary check
        IwVector3d rightVec = right.Vector;
        IwVector3d rightChecker = left.MiddlePoint - right.EndPoint;
        IwVector3d normalAtRight = rightVec * rightChecker;

        if (normalAtRight.LengthSquared() < 1e-12 * 1e-12)
            return;

        if (normalAtRight.Dot(ReferenceSurfaceNormal) < 0)
        {
            if (right.FlipEdge(controlPoly) != IwModelerErrorCodes.Success)
                return;
        }

        // Same direction check
        if (left.Vector.Dot(right.Vector) > 0)
        {
            // After this flip the two sides run in opposite directions, so left end leads to right
            // start and right end back to left start.
            if (right.FlipEdge(controlPoly) != IwModelerErrorCodes.Success)
                return;
        }

        // Open quad check
        IwVector3d xProj = left.StartPoint - right.EndPoint;
        IwVector3d yProj = left.EndPoint - right.StartPoint;

        // For example, left (0,0,0)→(0,1,0) and right (1,1,0)→(1,0,0) give (-1,0,0) for both
        // vectors and a dot product of 1, so the face is valid.
        if (xProj.Dot(yProj) < 0)
            return;

        ValidFace = true;
    }

    /// <summary>
    /// Writes the two sides, the reference normal and ValidFace; the built face is not stored.
    /// </summary>
    void IPersistedDatabaseValue.WriteSchemaValue(IwDatabaseIO db)
    {
        left.WriteToDB(db);
        right.WriteToDB(db);
        db.WriteIwVector3d(ReferenceSurfaceNormal);
        db.WriteBoolean(ValidFace);
    }

    /// <summary>
    /// The read order must match WriteSchemaValue: left, right, normal, then the flag.
    /// </summary>
    void IPersistedDatabaseValue.ReadSchemaValue(IwDatabaseIO db)
    {
        left.ReadFromDB(db);
        right.ReadFromDB(db);
        db.ReadIwVector3d(out IwVector3d normal);
        db.ReadBoolean(out bool validFace);
        ReferenceSurfaceNormal = normal;
        ValidFace = validFace;
    }

    /// <summary>
    /// Red marks left and cyan marks right. The two green segments are the closing sides that the
    /// face adds between them.
    /// </summary>
    public void Draw()

    {

        Gfx.Red();

        Gfx.DrawLine(left.StartPoint, left.EndPoint);

        Gfx.Green();

        Gfx.DrawLine(left.EndPoint, right.StartPoint);

        Gfx.Cyan();

        Gfx.DrawLine(right.StartPoint, right.EndPoint);

        Gfx.Green();

        Gfx.DrawLine(right.EndPoint, left.StartPoint);

    }

}
