/*
 * Stores the radii, segment counts and the major and minor start and end angles of a torus, and
 * builds the torus into an IwPolyBrep when executed. The operation records every face present
 * beforehand. After CreateTorus it appends to the MakeFacesUndoGet list the UniqueId of each face
 * that was not already there. All parameters are persisted private fields, so a restored instance
 * repeats the same build.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands;

[Serializable]
[PersistedContract("psiw.subcommands.iwcreatetoruspmo", 1)]
public class IwCreateTorusPMO : IwPolyModelingOperation
{

    [PersistedField(1)]
    private double InnerRadius;

    [PersistedField(2)]
    private double OuterRadius;

    [PersistedField(3)]
    private int SmallRadiusSegments;

    [PersistedField(4)]
    private int LargeRadiusSegments;

    [PersistedField(5)]
    private double MajorStartAngle;

    [PersistedField(6)]
    private double MajorEndAngle;

    [PersistedField(7)]
    private double MinorStartAngle;

    [PersistedField(8)]
    private double MinorEndAngle;

    [PersistedField(9)]
    private int ConcentricSegments;

    [PersistedField(10)]
    private IwAxis2Placement placement;

    /// <summary>
    /// The constructor takes segment counts before angles, but CreateTorus takes the four angles
    /// first. The fields bridge the two orders.
    /// </summary>
    public IwCreateTorusPMO(double innerRadius, double outerRadius, int smallRadiusSegments, int largeRadiusSegments, int concentricSegments, double majorStartAngle, double majorEndAngle, double minorStartAngle, double minorEndAngle, IwAxis2Placement torusPlacement)
    {
        this.InnerRadius = innerRadius;
        this.OuterRadius = outerRadius;
        this.SmallRadiusSegments = smallRadiusSegments;
        this.LargeRadiusSegments = largeRadiusSegments;
        this.ConcentricSegments = concentricSegments;
        this.MajorStartAngle = majorStartAngle;
        this.MajorEndAngle = majorEndAngle;
        this.MinorStartAngle = minorStartAngle;
        this.MinorEndAngle = minorEndAngle;
        this.placement = new IwAxis2Placement(torusPlacement);
    }

    public IwCreateTorusPMO()
    {

    }
    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
        IwPolyModelerPrimitives polyPrimitives = new IwPolyModelerPrimitives(polyBrep);

        IwTArray<IwPolyFace> oldFaces = polyBrep.GetPolyFaces();
        // The snapshot is needed before creation. Without it, faces that existed earlier would
        // also be listed for undo.
        HashSet<IwPolyFace> facesFound = new HashSet<IwPolyFace>();

        foreach (var face in oldFaces)
        {
            facesFound.Add(face);
        }

        // The argument order is InnerRadius, OuterRadius, the major then minor angle pairs, then
        // the two segment counts, ConcentricSegments and placement. Swapping an adjacent pair of
        // same-typed arguments would still compile.
        polyPrimitives.CreateTorus(InnerRadius, OuterRadius, MajorStartAngle, MajorEndAngle, MinorStartAngle, MinorEndAngle, SmallRadiusSegments, LargeRadiusSegments, ConcentricSegments, placement);

        IwTArray<IwPolyFace> newFaces = polyBrep.GetPolyFaces();
        IwTArray<int> facesUndoGet = MakeFacesUndoGet();
        foreach (var face in newFaces)
        {
            if (!facesFound.Contains(face))
            {
                facesUndoGet.Add(face.UniqueId);
            }
        }

        return IwModelerErrorCodes.Success;
    }
    /// <summary>
    /// Does nothing and reports Success.
    /// </summary>
    public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
    {
        return IwModelerErrorCodes.Success;
    }
}
