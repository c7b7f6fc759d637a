/*
 * Holds the parameters of a cylinder, possibly hollow and possibly a partial sweep between two
 * angles, and builds it into an IwPolyBrep through IwPolyModelerPrimitives. It takes a set of the
 * faces present before CreateCylinder runs. Afterwards it adds the UniqueId of each face not in
 * that set to the list from MakeFacesUndoGet. The dimensions travel through the persisted size
 * vector, so an instance restored through the empty constructor rebuilds the same shape.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;

namespace Teltazo.SubCommands;

[Serializable]
[PersistedContract("psiw.subcommands.iwcreatecylinderpmo", 1)]
public class IwCreateCylinderPMO : IwPolyModelingOperation
{
    [PersistedField(1)]
    protected int numSides;

    [PersistedField(2)]
    protected int concentricSegments;

    [PersistedField(3)]
    protected int zSegments;
    [PersistedField(4)]
    public double Radius;

    [PersistedField(5)]
    public double innerRadius;

    [PersistedField(6)]
    protected double zHeight;

    [PersistedField(7)]
    protected double startAngle;

    [PersistedField(8)]
    protected double endAngle;

    [PersistedField(9)]
    public IwVector3d size;

    [PersistedField(10)]
    public IwAxis2Placement placement;

    public IwCreateCylinderPMO(int numberSides, double radius, double innerRadius, double zHeight, int concentricSegmentsCylinder, int zSegmentsOfCylinder, double startingAngle, double endingAngle, IwAxis2Placement cylinderPlacement)
    {
        // size packs the radius into x, innerRadius into y and zHeight into z.
        // ExecuteCommandInternal unpacks them in that order, so both places must change together.
        this.size = new IwVector3d(radius, innerRadius, zHeight);
        this.concentricSegments = concentricSegmentsCylinder;
        this.zSegments = zSegmentsOfCylinder;
        this.concentricSegments = concentricSegmentsCylinder;
        this.numSides = numberSides;
        this.startAngle = startingAngle;
        this.endAngle = endingAngle;
        // The operation keeps a placement of its own, built from the argument.
        this.placement = new IwAxis2Placement(cylinderPlacement);
    }

    public IwCreateCylinderPMO()
    {

    }
    protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
    {
        IwPolyModelerPrimitives polyPrimitives = new(polyBrep);

        var oldFaces = polyBrep.GetPolyFaces();
        // The set must be filled before the cylinder is created so that the later loop can pick
        // out only the added faces.
        HashSet<IwPolyFace> facesFound = new();

        foreach (IwPolyFace face in oldFaces)
        {
            facesFound.Add(face);
        }

        polyPrimitives.CreateCylinder(size.x, size.y, size.z, numSides, concentricSegments, zSegments, startAngle, endAngle, placement);

        IwTArray<IwPolyFace> newFaces = polyBrep.GetPolyFaces();
        IwTArray<int> facesUndoGet = MakeFacesUndoGet();
        foreach (IwPolyFace face in newFaces)
        {
            if (!facesFound.Contains(face))
            {
                facesUndoGet.Add(face.UniqueId);
            }
        }

        return IwModelerErrorCodes.Success;
    }
    /// <summary>
    /// Returns Success and leaves polyBrep as it is.
    /// </summary>
    public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
    {
        return IwModelerErrorCodes.Success;
    }
}
