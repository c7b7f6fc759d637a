/*
 * Holds the parameters of a cone and, when executed, has IwPolyModelerPrimitives build that cone
 * into the given IwPolyBrep. The faces that exist before the build are put into a set. Afterwards
 * only the faces the cone added have their UniqueId appended to the list from MakeFacesUndoGet.
 * Every input is a persisted field, so an instance restored through the empty constructor can run
 * the same build again.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;

namespace Teltazo.SubCommands;

[Serializable]
[PersistedContract("psiw.subcommands.iwcreateconepmo", 1)]
public class IwCreateConePMO : IwPolyModelingOperation
{
    [PersistedField(1)]
    protected int numSides;
    [PersistedField(2)]
    protected int concentricSegments;
    [PersistedField(3)]
    protected int zSegments;
    [PersistedField(4)]
    public double topRadius;
    [PersistedField(5)]
    public double bottomRadius;
    [PersistedField(6)]
    protected double zHeight;
    [PersistedField(7)]
    protected double startAngle;
    [PersistedField(8)]
    protected double endAngle;
    [PersistedField(9)]
    public IwAxis2Placement placement;

    public IwCreateConePMO(double topRadius, double btmRadius, double height, int numberSides, int concentricSegmentsCone, int zSegmentsOfCone, double startingAngle, double endingAngle, IwAxis2Placement conePlacement)
    {
        concentricSegments = concentricSegmentsCone;
        this.topRadius = topRadius;
        bottomRadius = btmRadius;
        zHeight = height;
        zSegments = zSegmentsOfCone;
        concentricSegments = concentricSegmentsCone;
        numSides = numberSides;
        startAngle = startingAngle;
        endAngle = endingAngle;
        // The operation keeps its own IwAxis2Placement, built from the argument, rather than
        // holding the caller's instance.
        placement = new IwAxis2Placement(conePlacement);
    }

    /// <summary>
    /// Leaves all fields at their defaults (zero counts and sizes, null placement) until they are
    /// filled in.
    /// </summary>
    public IwCreateConePMO()
    {

    }
    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
        IwPolyModelerPrimitives _polyPrimitives = new(polyBrep);

        var oldFaces = polyBrep.GetPolyFaces();
        // The snapshot has to be taken before CreateCone runs, because afterwards the old and new
        // faces cannot be told apart.
        HashSet<IwPolyFace> facesFound = new();

        foreach (var face in oldFaces)
        {
            facesFound.Add(face);
        }

        _polyPrimitives.CreateCone(topRadius, bottomRadius, zHeight, numSides, concentricSegments, zSegments, startAngle, endAngle, placement);

        var newFaces = polyBrep.GetPolyFaces();
        var facesUndoGet = MakeFacesUndoGet();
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
    /// Returns Success without reading or changing polyBrep.
    /// </summary>
    public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
    {
        return IwModelerErrorCodes.Success;
    }
}
