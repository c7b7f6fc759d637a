/*
 * Builds a shell offset from a B-rep or a mesh at ShellDistance. The original is tessellated into
 * TessellatedPoly; BuildOffsetPoly copies it into OffsetPoly, pairs their edges in TessToOffsetMap
 * and OffsetToTessMap, pushes vertices along their normals, and adds fill geometry where the
 * offset splits. PointCloudOffsetCreation then turns OffsetPoly into a weighted point cloud,
 * rebuilds a surface from it, smooths it and projects it to the shell distance. The result
 * replaces OffsetPoly, which is set to null when too few points survive. All absolute sizes scale
 * with ObjectSize from BrepBoundingBox, so the box must be set before any of them is read.
 * Distance work against the original goes through TessellatedMesh and runs in parallel over index
 * ranges.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Teltazo.SolidsSharp.Applications;

/// <summary>
/// Inputs, intermediate polys and results are all public mutable state on one instance. Methods
/// read and replace that state instead of returning values, so the steps must be called in pipeline
/// order.
/// </summary>
public class IwShellingExec : IwAObject
{
    /// <summary>
    /// Signed offset for each face of OriginalBrep, filled only by SetupFaceOffsetDistances. It
    /// uses Dictionary.Add, so calling that method twice on the same instance throws at the first
    /// repeated face.
    /// </summary>
    public Dictionary<IwFace, double> FaceOffsetDistances = new();
    /// <summary>
    /// Maps each original surface to its offset surface. It is handed to the tessellation in
    /// BuildTessellatedPoly and read with the indexer in BuildOffsetPoly: a surface with no entry
    /// throws KeyNotFoundException, and a null entry makes that face fall back to the normal-based
    /// average.
    /// </summary>
    public Dictionary<IwSurface, IwSurface> OffsetSurfaces = new();
    /// <summary>
    /// The sign picks the side: negative shells inward, positive outward. Zero makes both
    /// IsShellToInside and IsShellToOutside false. Most distance bands below use the absolute value
    /// and branch on the sign separately.
    /// </summary>
    public double ShellDistance { get; set; }
    public bool IsShellToInside => ShellDistance < 0;
    public bool IsShellToOutside => ShellDistance > 0;

    /// <summary>
    /// Set by PointCloudToPoly to 2.5 quad sizes and by PointCloudOffsetCreation to two thirds of a
    /// quad size, then passed to the face builder.
    /// </summary>
    public double CollapseSize { get; set; }
    /// <summary>
    /// Extra probe distance used while measuring vertices. In PointCloudOffsetCreationSimple it can
    /// also raise the lower refinement bound.
    /// </summary>
    public double ClearanceDistance { get; set; }

    /// <summary>
    /// Percent of ObjectSize; with ObjectSize 200 the default of 1 gives ChordHeightAbsolute 2.
    /// </summary>
    public double ChordHeightPercent = 1;
    public double ChordHeightAbsolute => ChordHeightPercent * ObjectSize / 100.00;
    /// <summary>
    /// Percent of ObjectSize that sets QuadSizeAbsolute. With ObjectSize 200 the default of 5 gives
    /// a quad size of 10 and a MaximumEdgeLengthAbsolute of 5. BuildTessellatedPoly and
    /// PointCloudOffsetCreation also choose tessellation and smoothing settings from the raw
    /// percentage.
    /// </summary>
    public double QuadSizePercentage = 5;

    public double MaximumEdgeLengthAbsolute => QuadSizeAbsolute / 2.00;
    public double QuadSizeAbsolute => QuadSizePercentage * ObjectSize / 100.00;
    public int ShrinkWrapLevels { get; set; }
    public bool HardEdgeMesh { get; set; }
    /// <summary>
    /// Recomputed from BrepBoundingBox on every read. Every absolute size in this class scales with
    /// it, so the box must first be set through OriginalBrep, the mesh constructor or
    /// PointCloudToPoly.
    /// </summary>
    internal double ObjectSize => BrepBoundingBox.DiagonalVector.MaxDimension;
    /// <summary>
    /// When set, the inside/outside filter in PointCloudOffsetCreation is skipped and the hole
    /// filling uses its smaller setting.
    /// </summary>
    public bool Thicken { get; set; }

    /// <summary>
    /// A field rather than a property, so CalculateBoundingBox can fill it through ref. The
    /// OriginalBrep setter, the mesh constructor and PointCloudToPoly each overwrite it.
    /// </summary>
    public IwExtent3d BrepBoundingBox;
    IwBrep m_originalBrep = null;
    public IwBrep OriginalBrep
    {
        get { return m_originalBrep; }
        set
        {
            m_originalBrep = value;
            // Each assignment recomputes the box, so ObjectSize always follows the current B-rep.
            if (m_originalBrep != null)
            {
                m_originalBrep.CalculateBoundingBox(ref BrepBoundingBox, true);
            }
            else
            {
                // With no B-rep the box becomes the cube from -50 to 50 on each axis, which keeps
                // ObjectSize and every size derived from it positive.
                BrepBoundingBox.Init();
                BrepBoundingBox.AddPoint3d(new IwVector3d(-50, -50, -50));
                BrepBoundingBox.AddPoint3d(new IwVector3d(50, 50, 50));
            }
        }
    }
    /// <summary>
    /// TessellatedPoly and TessellatedMesh describe the original surface as triangles, and every
    /// distance measurement is made against them.
    /// </summary>
    public IwPolyBrep TessellatedPoly { get; set; }
    public IwMesh TessellatedMesh { get; set; }
    /// <summary>
    /// Built by BuildOffsetPoly. PointCloudOffsetCreation disposes it, replaces it, and can leave
    /// it null when too few points survive.
    /// </summary>
    public IwPolyBrep OffsetPoly { get; set; }
    public IwMesh OffsetMesh { get; set; }

    /// <summary>
    /// BuildOffsetPoly fills both maps together by pairing the edge arrays of TessellatedPoly and
    /// OffsetPoly position by position. Each maps an edge to its counterpart in the other poly.
    /// </summary>
    public Dictionary<IwPolyEdge, IwPolyEdge> TessToOffsetMap = new();
    public Dictionary<IwPolyEdge, IwPolyEdge> OffsetToTessMap = new();


    public IwProgressPrinter Tracker { get; set; }

    /// <summary>
    /// Static, so one observer is shared by every instance and thread. ReportDiagnosticStage passes
    /// it a stage name and the current poly at checkpoints in PointCloudOffsetCreation, and does
    /// nothing while it is null.
    /// </summary>
    internal static Action<string, IwPolyBrep> DiagnosticStageObserver { get; set; }

    internal static void ReportDiagnosticStage(string stage, IwPolyBrep poly)
    {
        DiagnosticStageObserver?.Invoke(stage, poly);
    }

    /// <summary>
    /// Returns the offset counterpart of a tessellated edge, or null when the edge was never
    /// mapped, its counterpart has been disposed, or that counterpart is now a wire edge. Callers
    /// treat null as "no usable offset edge".
    /// </summary>
    internal IwPolyEdge GetOffsetOfTess(IwPolyEdge tessEdge)
    {
        if (!TessToOffsetMap.ContainsKey(tessEdge))
        {
            return null;
        }

        var e = TessToOffsetMap[tessEdge];
        if (e.IsDisposed)
        {
            return null;
        }

        if (e.IsWire())
        {
            return null;
        }

        return e;
    }

    /// <summary>
    /// Order matters: BrepBoundingBox is reset first, and then assigning OriginalBrep runs the
    /// setter that fills the box, so ObjectSize is valid before any derived size is read. This
    /// constructor also sets HardEdgeMesh to true.
    /// </summary>
    public IwShellingExec(IwBrep originalBrep, double shellDistance, double quadSizePercentage, int shrinkWrapLevels)
    {
        BrepBoundingBox = default;
        HardEdgeMesh = true;
        OriginalBrep = originalBrep;
        ShellDistance = shellDistance;
        QuadSizePercentage = quadSizePercentage;
        ShrinkWrapLevels = shrinkWrapLevels;
    }
    /// <summary>
    /// Starts from an existing mesh. OriginalBrep stays null, so BuildOffsetPoly takes its plain
    /// normal-average branch, and the box comes from the mesh rather than from the setter.
    /// ShrinkWrapLevels keeps its default of 0.
    /// </summary>
    public IwShellingExec(IwMesh meshToOffset, double offsetDistance, double clearenceDistance, double quadSizePercent, bool hardEdgeMesh)
    {
        HardEdgeMesh = hardEdgeMesh;
        ClearanceDistance = clearenceDistance;
        ShellDistance = offsetDistance;
        TessellatedMesh = meshToOffset;
        TessellatedPoly = TessellatedMesh.CreatePolyBrepFromMesh(false);
        BrepBoundingBox = meshToOffset.GetOrCalculateBoundingBox(true, false);
        QuadSizePercentage = quadSizePercent;
    }
    /// <summary>
    /// Sets only the quad size. BrepBoundingBox stays default until PointCloudToPoly assigns it
    /// from its point cloud, so no derived size should be read before then.
    /// </summary>
    public IwShellingExec(double quadSizePercent)
    {
        QuadSizePercentage = quadSizePercent;
    }

    /// <summary>
    /// For each face of shellFacesBrep, samples the middle parameter of each of its edge uses and
    /// asks for the nearest face of shellBrep. The first face found across those samples is added
    /// to the result. A shellBrep face nearest to several faces is added once for each of them, and
    /// a face with no solution adds nothing.
    /// </summary>
    public static IwTArray<IwFace> FindFaceCoincidences(IwBrep shellBrep, IwBrep shellFacesBrep)
    {
        var coincidentFaces = new IwTArray<IwFace>();
        var solutions = new IwSolutionArray(5);
        foreach (var face in shellFacesBrep.GetFaces())
        {
            var edgeUses = face.GetUpwardEdgesuses();
            var pointsTest = IwVector3d.CreateArray();
            var pointsOtherSide = IwVector3d.CreateArray();
            foreach (var edgeUse in edgeUses)
            {
                var midParam = edgeUse.Edge.Interval.Evaluate(.5);
                // The step-off distance is 100 times the B-rep tolerance; only the on-edge point
                // pnt is tested below.
                edgeUse.EvaluateBinormalStepOff(midParam, shellFacesBrep.Tolerance * 100.00, out var pnt, out var binormalPnt, out var normal);
                pointsTest.Add(pnt);
                pointsOtherSide.Add(binormalPnt);
            }

            IwFace coincidentFace = null;
            foreach (var pointTest in pointsTest)
            {
                // Minimize with a single requested solution and an essentially unbounded maximum
                // distance returns the closest face, however far away it is.
                IwTopologySolver.BrepPointSolveFacesFirst(shellBrep, pointTest, IwSolverOperationType.Minimize, IwSolutionRequestedType.Single, shellBrep.Tolerance, 1.7976931348623158e+307, null, solutions);

                foreach (var solution in solutions)
                {
                    IwFace solutionFace = solution.Objects[0] as IwFace;

                    if (solutionFace != null)
                    {
                        // Only the first face found is kept; later sample points of the same face
                        // cannot replace it.
                        if (coincidentFace == null)
                        {
                            coincidentFace = solutionFace;
                        }
                    }
                }
            }
            if (coincidentFace != null)
            {
                coincidentFaces.Add(coincidentFace);
            }
        }

        return coincidentFaces;
    }

    /// <summary>
    /// Stores each face's signed offset. If the face use lies on the infinite-region side, its
    /// other use is taken instead, so the sign comes from the use facing the material. An
    /// opposite-oriented use flips the sign, and faces in zeroOffsetFaces get 0. Example:
    /// ShellDistance -2 with an opposite-oriented use gives +2.
    /// </summary>
    internal void SetupFaceOffsetDistances(HashSet<IwFace> zeroOffsetFaces)
    {
        var faces = OriginalBrep.GetFaces();
        for (int i = 0; i < faces.Size; i++)
        {
            var face = faces[i];
            var fUse = face.UpwardFaceuse;
            if (fUse.Shell.Region == OriginalBrep.InfiniteRegion)
            {
                fUse = fUse.OtherFaceuse;
            }
            double moveDist = ShellDistance;
            if (fUse.Orientation == IwOrientationType.OppositeOrientation)
            {
                moveDist = -moveDist;
            }

            if (zeroOffsetFaces.Contains(face))
            {
                moveDist = 0;
            }

            FaceOffsetDistances.Add(face, moveDist);
        }
    }
    /// <summary>
    /// Reads the normal stored in the edge's own auxiliary data, which belongs to its start vertex.
    /// That data must be IwPolyVertAuxData; otherwise the as-cast gives null and the field access
    /// throws.
    /// </summary>
    IwVector3d GetEdgeStartNormal(IwPolyEdge e)
    {
        var vertAux = e.AuxillaryEdgeData as IwPolyVertAuxData;
        return vertAux.m_vNormal;
    }
    /// <summary>
    /// Uses the next edge counterclockwise in the face, whose start vertex is this edge's end
    /// vertex, so its auxiliary normal is the one at this edge's end.
    /// </summary>
    IwVector3d GetEdgeEndNormal(IwPolyEdge e)
    {
        var vertAux = e.CCWPolyEdge.AuxillaryEdgeData as IwPolyVertAuxData;
        return vertAux.m_vNormal;
    }

    /// <summary>
    /// Finds the tessellated edge for an offset edge. An edge with no entry throws
    /// KeyNotFoundException from the indexer; a null entry only raises an assertion, and null is
    /// returned.
    /// </summary>
    IwPolyEdge GetTessEdge(IwPolyEdge e)
    {
        var tessEdge = OffsetToTessMap[e];
        if (tessEdge == null)
        {
            IwAssert.Fails();
        }

        return tessEdge;
    }

    /// <summary>
    /// Finds the offset edge on the other side of the same tessellated edge: from the offset edge
    /// to its tessellated edge, across to that edge's radial mate, then back to the mate's offset.
    /// Null means the tessellated edge is lamina, it has no mate, or the mate's offset is unmapped,
    /// disposed or a wire.
    /// </summary>
    IwPolyEdge GetLaminaMate(IwPolyEdge e)
    {
        var tessEdge = OffsetToTessMap[e];
        if (tessEdge == null)
        {
            IwAssert.Fails();
            return null;
        }
        if (tessEdge.IsLamina())
        {
            return null;
        }
        var tessMate = tessEdge.Radial;
        if (tessMate == null)
        {
            return null;
        }

        var mate = GetOffsetOfTess(tessMate);
        if (mate == null)
        {
            return null;
        }

        return mate;
    }

    /// <summary>
    /// Tessellates OriginalBrep into TessellatedPoly. It checks each face's trim domain, picks an
    /// angle tolerance and target edge length from QuadSizePercentage, converts using the offset
    /// surfaces, sews, and deletes every face that has an edge longer than three target lengths. It
    /// must run before BuildOffsetPoly, which copies the result.
    /// </summary>
    public void BuildTessellatedPoly()
    {
        var timer = new HiPerfTimer();
        timer.Start();

        foreach (var face in OriginalBrep.GetFaces())
        {
            var boundaryDomain = new IwExtent2d();
            boundaryDomain.Init();
            face.CalculateUVDomainFromTrimCurves(ref boundaryDomain);


            var naturalUvDom = face.Surface.NaturalUVDomain;
            // A trim domain outside the surface's natural UV domain only raises an assertion; the
            // face is still tessellated.
            if (!boundaryDomain.IsContainedBy(naturalUvDom))
            {
                IwAssert.Fails();

            }
        }

        OriginalBrep.IDMappersGenerateUniqueIDs();

        // Settings by QuadSizePercentage: 2 or more gives 25 degrees and ObjectSize/50; 1 up to 2
        // gives 20 and /100; 0.25 or less gives 10 and /400; above 0.25 up to 0.5 gives 15 and
        // /200; values between 0.5 and 1 keep the defaults of 15 and /200. Example: ObjectSize 200
        // and a percentage of 1.5 give a target length of 2.
        var targetEdgeLength = ObjectSize / 200.00;
        var angleTolerance = 15.00;
        if (QuadSizePercentage >= 2)
        {
            angleTolerance = 25;
            targetEdgeLength = ObjectSize / 50.00;
        }
        else if (QuadSizePercentage >= 1)
        {
            angleTolerance = 20;
            targetEdgeLength = ObjectSize / 100.00;
        }
        else if (QuadSizePercentage <= .25)
        {
            angleTolerance = 10;
            targetEdgeLength = ObjectSize / 400.00;
        }
        else if (QuadSizePercentage <= .5)
        {
            angleTolerance = 15;
            targetEdgeLength = ObjectSize / 200.00;
        }

        // Takes the larger of half MaximumEdgeLengthAbsolute and the target. Example: ObjectSize
        // 200 and percentage 5 give MaximumEdgeLengthAbsolute 5, so half is 2.5, and the target is
        // 200/50 = 4, so edges may be up to 4 long.
        var maxEdgeLength = Math.Max(MaximumEdgeLengthAbsolute / 2.00, targetEdgeLength);
        // Same value as ChordHeightAbsolute.
        var chordHeight = ChordHeightPercent * ObjectSize / 100.00;
        IwOffsetTess.ConvertToPolyBrepUsingOffset(OriginalBrep, OffsetSurfaces, chordHeight, angleTolerance, maxEdgeLength, 0, false, false, out var converted, out var poly, out var resultCount);

        // Reporting only: edges longer than maxEdgeLength are counted and their mean length is
        // printed; nothing is changed.
        var allEdges = poly.GetPolyEdges();
        int numTooLarge = 0;
        double totalTooLarge = 0;
        foreach (var edge in allEdges)
        {
            var len = edge.Length();
            if (len > maxEdgeLength)
            {
                totalTooLarge += len;
                numTooLarge++;
            }
        }
        if (numTooLarge > 0)
        {
            Console.WriteLine("{0} Edges Too Large.  Max= {1},  Ave= {2}", numTooLarge, maxEdgeLength, totalTooLarge / numTooLarge);
        }

        poly.IDMappersGenerateUniqueIDs();
        // Sewing joins matching boundary edges of neighbouring faces, so the manifold and Radial
        // checks below and in BuildOffsetPoly see adjacent triangles as connected.
        poly.Sew(poly.Tolerance, true, false, false, out var attempted, out var accepted, true, true, null, false);

        var polyEdges = poly.GetPolyEdges();
        var hasTessellationIssue = false;
        foreach (var edge in polyEdges)
        {
            // One edge longer than three target lengths is enough to flag the poly; with a target
            // of 4, that is any edge longer than 12.
            if (edge.Length() > 3 * targetEdgeLength)
            {
                hasTessellationIssue = true;
                IwAssert.Message("******************* TESSELLATION ISSUE in IwShell.BuildTessellatedPoly **********************************");
                break;
            }
        }

        if (hasTessellationIssue)
        {
            // Both faces of each overlong edge go into a set, so a face reached from two edges is
            // deleted once. The poly is left with lamina-bounded holes in place of stretched
            // triangles.
            var badFaces = new HashSet<IwPolyFace>();
            foreach (var edge in polyEdges)
            {
                if (edge.Length() > 3 * targetEdgeLength)
                {
                    badFaces.Add(edge.PolyFace);
                    if (edge.Radial != null)
                    {
                        badFaces.Add(edge.Radial.PolyFace);
                    }
                }
            }
            poly.DeletePolyFaces(badFaces, false, true, true);
        }

        TessellatedPoly = poly;
        timer.ShowAndReStart("BuildTessellatedPoly");
    }

    /// <summary>
    /// Builds a polyline arc centred on the tessellated start vertex, running from e's start to
    /// mate's end, or the reverse when reverseDirection is set, plus a matching list that repeats
    /// the centre once per arc point. Both lists are cleared first. They stay empty when the two
    /// radii are parallel or the turn is below minAngleToMakePoints, and hold one point when the
    /// two ends already coincide.
    /// </summary>
    internal void ComputeCirclePointsAtEdgeStart(IwPolyEdge e, IwPolyEdge mate, bool reverseDirection, double minAngleToMakePoints, IwTArray<IwVector3d> circlePoints, IwTArray<IwVector3d> circleOrigPoints)
    {
        circlePoints.ReSet();
        circleOrigPoints.ReSet();
        var tessEdge = GetTessEdge(e);
        if (e.StartPoint.DistanceBetween(mate.EndPoint) < OffsetPoly.Tolerance)
        {
            circlePoints.Add(e.StartPoint);
            circleOrigPoints.Add(tessEdge.StartPoint);
            return;
        }
        // Both vectors run from the original vertex to the two offset end points.
        var v1 = (e.StartPoint - tessEdge.StartPoint);
        var v2 = (mate.EndPoint - tessEdge.StartPoint);

        // Swapping the vectors changes the sign of the cross product, so the rotation below runs
        // from mate's end towards e's start.
        if (reverseDirection)
        {
            IwMath.Swap(ref v1, ref v2);
        }

        // The * operator on two vectors is the cross product here, and the result becomes the
        // rotation axis.
        var cross = v1 * v2;

        // Parallel or zero-length radii give no axis, so both lists stay empty and the caller
        // skips this pair.
        if (cross.LengthSquared() < 1.0e-24)
        {
            return;
        }

        cross.Unitize();
        var angle = cross.CCWPositiveAngleBetweenInDegrees(v1, v2);
        if (angle < minAngleToMakePoints)
        {
            return;
        }

        // Step angle from the chord height, using the longer radius. Example: radius 10 and
        // ChordHeightAbsolute 2 give cosAngle 0.8 and acos 0.6435 rad, halved to 0.3218 rad. A
        // chord height larger than twice the radius pushes cosAngle below -1, and 360 then stands
        // in, so the length limit decides.
        var length = System.Math.Max(v1.Length(), v2.Length());
        var cosAngle = (length - ChordHeightAbsolute) / length;
        var cosAngleAngle = 0.00;
        if (cosAngle < -1 || cosAngle > 1)
        {
            cosAngleAngle = 360.00;
        }
        else
        {
            cosAngleAngle = System.Math.Acos(cosAngle) / 2.00;
        }

        var lenAngle = double.MaxValue;
        // Step angle whose chord equals MaximumEdgeLengthAbsolute: a chord of length L on radius r
        // spans 2·asin(L/2/r). Example: L 5 and r 10 give 2·asin(0.25) = 0.5054 rad. When half of
        // L is not below the radius, this limit stays at double.MaxValue.
        if (MaximumEdgeLengthAbsolute / 2.00 < length)
        {
            lenAngle = System.Math.Asin(MaximumEdgeLengthAbsolute / 2.00 / length) * 2;
        }

        // The smaller step wins. With the numbers above, min(0.3218, 0.5054) = 0.3218 rad, about
        // 18.44 degrees. A 90-degree turn then gives segmentCount (int)(90/18.44 + 1) = 5, so each
        // rotation is 18 degrees and the arc has 6 points. When neither limit applies,
        // segmentCount is 1 and the arc is just its two ends.
        var useAngle = IwMath.RadiansToDegrees(System.Math.Min(cosAngleAngle, lenAngle));
        // For the chord-limit case the result holds segmentCount + 1 points: the first point, segmentCount - 1
        // rotated points and the last point. circleOrigPoints always has the same count.
        var segmentCount = (int)(angle / useAngle + 1.00);

        // The first arc point is where the rotation starts: mate's end when reversed, otherwise
        // e's start.
        if (reverseDirection)
        {
            circlePoints.Add(mate.EndPoint);
        }
        else
        {
            circlePoints.Add(e.StartPoint);
        }

        circleOrigPoints.Add(tessEdge.StartPoint);

        if (System.Math.Abs(angle) < .000001)
        {
            return;
        }

        // Each step rotates the previous point by angle/segmentCount about the cross axis through
        // the original vertex, so rotated points keep the first point's distance from it. The
        // exact far end is appended afterwards rather than reached by rotation.
        var rotationAxis = new IwAxis2Placement(false);
        rotationAxis.RotateAboutAxisAtPointDegrees(angle / segmentCount, tessEdge.StartPoint, cross);
        for (int i = 0; i < segmentCount - 1; i++)
        {
            var result = rotationAxis.TransformPoint(circlePoints.LastElement);
            circlePoints.Add(result);
            circleOrigPoints.Add(tessEdge.StartPoint);
        }

        if (reverseDirection)
        {
            circlePoints.Add(e.StartPoint);
        }
        else
        {
            circlePoints.Add(mate.EndPoint);
        }

        circleOrigPoints.Add(tessEdge.StartPoint);
    }

    /// <summary>
    /// Turns two arcs into triangles in shell. Each arc point becomes a standalone vertex with a
    /// normal vector pointing from it back to its original point, and the two rows of vertices are
    /// joined as a strip, using the matching-vertex variant when both rows have the same count.
    /// Nothing is built when either arc is empty or both arcs are single points.
    /// </summary>
    internal void CreatePolyFacesForCircles(IwPolyShell shell, IwTArray<IwVector3d> circle1, IwTArray<IwVector3d> circle2, IwTArray<IwVector3d> circle1OrigPnts, IwTArray<IwVector3d> circle2OrigPnts)
    {
        if (circle1.Size == 0 || circle2.Size == 0)
        {
            return;
        }

        if (circle1.Size <= 1 && circle2.Size <= 1)
        {
            return;
        }


        var vertices1 = new IwTArray<IwPolyVertex>();
        var vertices2 = new IwTArray<IwPolyVertex>();
        var normalVec1 = new IwTArray<IwVector3d>();
        var normalVec2 = new IwTArray<IwVector3d>();
        var polyBrep = shell.PolyBrep;
        var tol = polyBrep.Tolerance;
        for (int i = 0; i < circle1.Size; i++)
        {
            var pnt = circle1[i];
            polyBrep.MakeStandalonePolyVertex(pnt, tol, out var newVert);
            vertices1.Add(newVert);
            // Each OrigPnts list must be at least as long as its arc;
            // ComputeCirclePointsAtEdgeStart fills the two lists in step.
            normalVec1.Add(circle1OrigPnts[i] - pnt);
        }
        for (int i = 0; i < circle2.Size; i++)
        {
            var pnt = circle2[i];

            polyBrep.MakeStandalonePolyVertex(pnt, tol, out var newVert);
            vertices2.Add(newVert);
            normalVec2.Add(circle2OrigPnts[i] - pnt);
        }

        var wireEdgesNew = new IwTArray<IwPolyEdge>();
        if (vertices1.Size == vertices2.Size)
        {
            polyBrep.CreateTriangleStripWithMatchingVertices(shell, vertices1, vertices2, normalVec1, normalVec2, wireEdgesNew);
        }
        else
        {
            polyBrep.CreateTriangleStripWithVertices(shell, vertices1, vertices2, normalVec1, normalVec2, wireEdgesNew);
        }
    }

    /// <summary>
    /// Measures each offset-mesh vertex listed in vertexIndices against the original mesh, records
    /// its distance and closest original point, and may move the vertex. Results are stored at the
    /// vertex index g, not at the loop position, so every index in vertexIndices must be below
    /// vertexIndices.Size. With a nonzero ShellDistance a vertex can be pushed along its normal
    /// over up to ten measurements; with zero ShellDistance and a positive ClearanceDistance, only
    /// a clearance test is recorded.
    /// </summary>
    internal void MeasureMeshVerticesToTessellated(IwMesh offMesh, IwTArray<int> vertexIndices, IwMesh mesh, double minDistance, double maxDistance, IwTArray<double> vertexDistances, IwTArray<IwVector3d> vertexOrigPnts)
    {
        var timer = new HiPerfTimer();
        timer.Start();

        var octree = mesh.BVHTree;

        var tol = mesh.Tolerance;

        var vertexCount = vertexIndices.Size;

        vertexDistances.SetSize(vertexCount);
        vertexOrigPnts.SetSize(vertexCount);

        // Get the number of available processor cores
        int processorCount = Environment.ProcessorCount;

        // Calculate the size of each range
        int rangeSize = vertexCount / processorCount;


        // Contiguous ranges of about vertexCount / ProcessorCount indices. Example: 10000 vertices
        // on 8 cores gives 1250 per range; fewer vertices than cores gives a range size of 1
        // instead of 0.
        var ptR = Partitioner.Create(0, vertexCount, Math.Max(1, rangeSize));
        Parallel.ForEach(ptR, (range, loopState) =>
        {
            var solutions = new IwSolutionArray(5);

            int start = range.Item1;
            int end = range.Item2;

            for (int i = start; i < end; i++)
            {

                var g = vertexIndices[i];

                var origPnt = IwVector3d.Zero;

                var pntFromMesh = IwVector3d.Zero;

                if (ShellDistance != 0)
                {

                    // found is set to true at the top of each pass and cleared only when the
                    // vertex was moved, so the loop re-measures a moved vertex and otherwise
                    // stops. The attempt counter ends the loop after ten measurements.
                    var found = false;
                    int numAttempts = 0;
                    while (!found)
                    {
                        found = true;

                        numAttempts++;
                        if (numAttempts > 10)
                        {
                            break;
                        }

                        pntFromMesh = offMesh.VertexPoints[g];
                        var vecFromMesh = offMesh.NormalVectors[g];

                        mesh.ClosestPointAtDistance(pntFromMesh, tol, minDistance, maxDistance, out var ret, out origPnt, out var index);

                        if (ret)
                        {
                            var v21 = origPnt - pntFromMesh;

                            var dist = origPnt.DistanceBetween(pntFromMesh);

                            // A vertex lying on the original records distance 0 and its closest
                            // point.
                            if (dist < 1.0e-12)
                            {
                                vertexDistances[g] = 0;
                                vertexOrigPnts[g] = origPnt;
                            }
                            else if (dist > minDistance && dist < maxDistance && !(v21.LengthSquared() < 1.0e-24) && !(vecFromMesh.LengthSquared() < 1.0e-24) && v21.AngleBetweenInDegrees(vecFromMesh) < 45)
                            {
                                // The vertex moves against its normal by 1.01 times its shortfall
                                // from |ShellDistance|, and the normal vector is lengthened by the
                                // same amount. Example: ShellDistance -2 and dist 1.7 give a
                                // shortfall of 0.3, so the point moves 0.303 away from the
                                // original. A dist above 2 gives a negative shortfall and moves
                                // the point closer.
                                var toMoveForTesting = System.Math.Abs(ShellDistance) - dist;
                                var unitVec = vecFromMesh;
                                unitVec.UnitizeIfNonZero();
                                var newVertVec = vecFromMesh + unitVec * toMoveForTesting * 1.01;
                                var newVertPoint = pntFromMesh - unitVec * toMoveForTesting * 1.01;

                                offMesh.NormalVectors[g] = newVertVec;

                                offMesh.VertexPoints[g] = newVertPoint;
                                found = false;
                            }
                        }
                    }

                    // The recorded distance comes from the last measurement. A vertex moved on the
                    // last allowed pass keeps the distance measured before that move.
                    double distBetween = 1;

                    vertexDistances[g] = distBetween * origPnt.DistanceBetween(pntFromMesh);

                    // Clearance probe: a point ClearanceDistance times the normal vector, which is
                    // not unitized, away from the vertex, inward for negative ShellDistance and
                    // outward for positive. If the probe is closer to the original than the
                    // recorded distance, its distance replaces it.
                    var inAndOutPnt = pntFromMesh - ClearanceDistance * offMesh.NormalVectors[g];
                    if (ShellDistance > 0)
                    {
                        inAndOutPnt = pntFromMesh + ClearanceDistance * offMesh.NormalVectors[g];
                    }

                    mesh.ClosestPointAtDistance(inAndOutPnt, tol, minDistance, maxDistance, out var found2, out var origOutPnt, out var faceIndex);
                    if (found2)
                    {
                        var distTestInAndOut = inAndOutPnt.DistanceBetween(origOutPnt);
                        if (distTestInAndOut < vertexDistances[g])
                        {
                            vertexDistances[g] = distTestInAndOut;
                        }
                    }

                    vertexOrigPnts[g] = origPnt;
                }
                else if (ClearanceDistance > 0)
                {
                    // With a zero shell and a positive clearance, the vertex is probed
                    // ClearanceDistance against its normal and records either 0 or a huge negative
                    // value.
                    pntFromMesh = offMesh.VertexPoints[g];
                    var vecFromMesh = offMesh.NormalVectors[g];

                    var offsetPoint = pntFromMesh - ClearanceDistance * offMesh.NormalVectors[g];

                    mesh.ClosestPointAtDistance(offsetPoint, tol, minDistance, maxDistance, out var ret, out var origPntToo, out var faceIndex);
                    if (ret)
                    {
                        var aboutFiftyPercent = offsetPoint.DistanceBetween(origPntToo);
                        // A probe closer than 95% of ClearanceDistance marks the vertex with
                        // -1.7976931348623158e+307. That is below every lower bound the callers
                        // compare against, so the vertex is never kept; otherwise it records 0.
                        if (aboutFiftyPercent < ClearanceDistance * .95)
                        {
                            vertexDistances[g] = -1.7976931348623158e+307;
                        }
                        else
                        {
                            vertexDistances[g] = 0;
                        }
                    }
                }
            }
        });
        timer.ShowAndReStart("MeasureMeshVerticesToTessellated  Mesh Vert Count = " + vertexCount);
    }

    /// <summary>
    /// Measures each poly vertex's distance to its closest point on mesh in parallel into a plain
    /// array, then copies the array into vertexDistances serially, because Dictionary writes are
    /// not thread-safe. A closest point that is not found records -1, and a distance under 1e-12
    /// records 0. With ShellDistance zero the loop writes nothing. Adding a vertex that is already
    /// in vertexDistances throws.
    /// </summary>
    internal void MeasurePolyVerticesToTessellated(IwTArray<IwPolyVertex> polyVertices, IwMesh mesh, Dictionary<IwPolyVertex, double> vertexDistances)
    {
        var timer = new HiPerfTimer();
        timer.Start();

        var octree = mesh.BVHTree;

        var tol = mesh.Tolerance;

        var vertexCount = polyVertices.Size;

        var vertexDistancesArray = new IwTArray<double>();
        vertexDistancesArray.SetSize(vertexCount);


        // Get the number of available processor cores
        int processorCount = Environment.ProcessorCount;

        // Calculate the size of each range
        int rangeSize = vertexCount / processorCount;


        var ptR = Partitioner.Create(0, vertexCount, Math.Max(1, rangeSize));
        Parallel.ForEach(ptR, (range, loopState) =>
        {

            var solutions = new IwSolutionArray(5);

            int start = range.Item1;
            int end = range.Item2;
            for (int i = start; i < end; i++)
            {
                var polyVert = polyVertices[i];

                var pnt1 = IwVector3d.Zero;
                var pnt2 = IwVector3d.Zero;

                if (ShellDistance != 0)
                {
                    pnt2 = polyVert.Point;
                    mesh.ClosestPoint(pnt2, tol, out var ret, out pnt1);

                    vertexDistancesArray[i] = -1.00;
                    if (ret)
                    {
                        var v21 = pnt1 - pnt2;
                        var dist2 = pnt1.DistanceBetween(pnt2);
                        if (dist2 < 1.0e-12)
                        {
                            vertexDistancesArray[i] = 0;
                        }
                        else
                        {
                            vertexDistancesArray[i] = dist2;
                        }
                    }
                }
            }
        });

        for (int i = 0; i < vertexDistancesArray.Size; i++)
        {
           
            var dist = vertexDistancesArray[i];
            var polyVert = polyVertices[i];

            vertexDistances.Add(polyVert, dist);
        }
        timer.ShowAndReStart("MeasurePolyVerticesToTessellated  Mesh Vert Count = " + vertexCount);

    }

    /// <summary>
    /// Deletes offset faces that are too close to the original, using two checks. A face is a
    /// candidate only if none of its vertex distances in vertexDistanceMap exceeds minDistance.
    /// Each candidate triangle is then solved at its centroid against TessellatedPoly, and it is
    /// deleted when that minimum plus the largest vertex-to-centroid distance is still below
    /// minDistance. Example: 0.5 plus a spread of 0.3 gives 0.8, which is deleted for minDistance
    /// 1. Every face vertex needs an entry in the map, or the indexer throws.
    /// </summary>
    internal void DeleteOffsetFacesCautious(double minDistance, Dictionary<IwPolyVertex, double> vertexDistanceMap)
    {
        var faces = OffsetPoly.GetPolyFaces();

        var delFaces = new IwTArray<IwPolyFace>();

        var verts = new IwTArray<IwPolyVertex>();
        foreach (var face in faces)
        {
            face.GetPolyVertices(verts);

            var atLeastOneIsGood = false;
            foreach (var vert in verts)
            {
                if (vertexDistanceMap[vert] > minDistance)
                {
                    atLeastOneIsGood = true;
                    break;
                }
            }

            if (!atLeastOneIsGood)
            {
                delFaces.Add(face);
            }
        }

        var delFaces2 = new IwTArray<IwPolyFace>();
        if (delFaces.Size > 0)
        {
            int totalFaces = delFaces.Size;
            int processorCount = Environment.ProcessorCount;
            int chunkSize = Math.Max(1, totalFaces / processorCount);

            var partitioner = Partitioner.Create(0, totalFaces, chunkSize);

            Parallel.ForEach(partitioner, range =>
            {
                var solutions = new IwSolutionArray(5);
                var localVerts = new IwTArray<IwPolyVertex>();

                for (int i = range.Item1; i < range.Item2; i++)
                {
                    var badFace = delFaces[i];
                    badFace.GetPolyVertices(localVerts);

                    // Non-triangles raise an assertion and are kept.
                    if (localVerts.Size != 3)
                    {
                        IwAssert.Fails();
                        continue;
                    }

                    var a1 = localVerts[0].Point;
                    var a2 = localVerts[1].Point;
                    var a3 = localVerts[2].Point;

                    var norm = (a1 + a2 + a3) / 3.0;

                    var d1 = a1.DistanceBetween(norm);
                    var d2 = a2.DistanceBetween(norm);
                    var d3 = a3.DistanceBetween(norm);

                    var maxDistFromAverage = Math.Max(d1, Math.Max(d2, d3));


                    IwPolySolver.PolyBrepPointSolve(TessellatedPoly, norm, IwSolverOperationType.Minimize, IwSolutionRequestedType.Single, TessellatedPoly.Tolerance, 1.7976931348623158e+307, null, solutions);
                    if (solutions.Size == 0)
                    {
                        IwAssert.Fails();
                        continue;
                    }

                    var d = double.MinValue;
                    var solution = solutions[0];

                    d = solution.StartValues.SolutionValue + maxDistFromAverage;

                    if (d < minDistance)
                    {
                        // Add to shared list in a thread-safe way
                        lock (delFaces2)
                        {
                            delFaces2.Add(badFace);
                        }
                    }
                }
            });


        }

        if (delFaces2.Size > 0)
        {
            // Deletion waits until every thread has finished, so no face is removed while others
            // are still being measured against the mesh.
            OffsetPoly.DeletePolyFaces(delFaces2, false, true, true);
        }
    }

    /// <summary>
    /// Deletes every offset face that has any vertex closer than its threshold: minDistance for
    /// ordinary vertices and tightMinDist for lamina vertices. Example: with minDistance 1.6 and
    /// tightMinDist 1.0, a lamina vertex at 1.2 passes, but an interior vertex at 1.2 fails and its
    /// face is deleted. The map must hold every face vertex.
    /// </summary>
    internal void DeleteOffsetFacesAgressive(double minDistance, double tightMinDist, Dictionary<IwPolyVertex, double> vertexDistanceMap)
    {
        var faces = OffsetPoly.GetPolyFaces();

        var delFaces = new IwTArray<IwPolyFace>();

        var verts = new IwTArray<IwPolyVertex>();
        foreach (var face in faces)
        {
            face.GetPolyVertices(verts);

            var atLeastOneIsGood = true;
            foreach (var vert in verts)
            {
                var minD = vertexDistanceMap[vert];
                var appliedMinDist = false;

                //tight close to laminae
                if (vert.IsLaminaVertex())
                {
                    appliedMinDist = true;
                }

                var useMinDist = minDistance;
                if (appliedMinDist)
                {
                    useMinDist = tightMinDist;
                }


                if (minD < useMinDist)
                {
                    atLeastOneIsGood = false;
                    break;
                }
            }

            if (!atLeastOneIsGood)
            {
                delFaces.Add(face);
            }
        }
        OffsetPoly.DeletePolyFaces(delFaces, false, true, true);

    }
    /// <summary>
    /// Simpler point-cloud pass. It cleans OffsetPoly, converts it to a mesh, disposes it,
    /// subdivides, and measures each vertex against TessellatedMesh. Vertices within 1% of
    /// |ShellDistance| are kept, and those within 20% are refined. OffsetPoly is then rebuilt from
    /// the subdivided mesh after deleting every face with a vertex outside the kept set, or left
    /// null when fewer than 10 vertices are kept.
    /// </summary>
    internal void PointCloudOffsetCreationSimple(bool useBoundary, bool skipSubdivisionAndSmoothing = false, bool skipDroppingToMesh = false, int extraSmoothLevels = 0)
    {
        var timer = new HiPerfTimer();
        timer.Start();
        int numTrisExpanded = 0;
        OffsetPoly.FixTriangulation(out numTrisExpanded);

        var offsetEdges = IwPolyEdge.CreateArray();
        var offsetFaces = IwPolyFace.CreateArray();
        OffsetPoly.RemoveDegenerateEdges(OffsetPoly.GetPolyEdges(), OffsetPoly.Tolerance, true, false, offsetEdges, offsetFaces);

        var offsetMesh = OffsetPoly.CreateMeshStructureFromPolyBrep(true, false);

        if (useBoundary)
        {
            // Boundary edge strings are built against TessellatedPoly within 1.2 times
            // |ShellDistance|; their vertices later get larger weights.
            offsetMesh.CreateBoundaryEdgeStrings(TessellatedPoly, Math.Abs(ShellDistance) * 1.2);
        }

        var bbox = offsetMesh.GetOrCalculateBoundingBox(false, false);

        // From here on only the mesh is used, and OffsetPoly stays null if the method returns
        // early.
        OffsetPoly.Dispose();
        OffsetPoly = null;

        timer.ShowAndReStart("PointCloudOffsetCreation - CreateMeshStructureFromPolyBrep");

        //subdivide mesh
        var maxLength = Math.Min(MaximumEdgeLengthAbsolute, ObjectSize / 100.00);

        var subdividedOffsetMesh = offsetMesh.SubdivideTriangleMesh(maxLength);
        // Boundary strings are moved before the coarse mesh is disposed, so the subdivided mesh
        // keeps them.
        offsetMesh.MoveEdgeStringsToSubdividedMesh(subdividedOffsetMesh);
        offsetMesh.Dispose();


        TessellatedPoly.FixTriangulation(out numTrisExpanded);
        // The original mesh is built only when none exists yet, and is reused afterwards.
        if (TessellatedMesh == null)
        {
            TessellatedMesh = TessellatedPoly.CreateMeshStructureFromPolyBrep(false, false);
        }

        timer.ShowAndReStart("PointCloudOffsetCreation - Subdivided Mesh Vertices = " + subdividedOffsetMesh.VertexPoints.Size +  "  Faces = " + subdividedOffsetMesh.FaceVertexCounts.Size);

        // The wide refinement band is |ShellDistance| ± 20%, so ShellDistance -2 gives 1.6 to 2.4.
        // A clearance larger than |ShellDistance| raises the lower end to 90% of the clearance;
        // for example, a clearance of 2.2 gives 1.98.
        var minDist = Math.Abs(ShellDistance)  - (Math.Abs(ShellDistance) / 5.00);
        var maxDist = Math.Abs(ShellDistance) + (Math.Abs(ShellDistance) / 5.00);
        if (ClearanceDistance > Math.Abs(ShellDistance))
        {
            minDist = .9 * ClearanceDistance;
        }
        // For a zero shell the lower bound sits just below zero, so vertices lying on the original
        // still pass a strict greater-than test.
        if (Math.Abs(ShellDistance) < 1.0e-12)
        {
            minDist = -1.0e-12;
        }

        IwTArray<double> vertexDistances = new();
        var vertexOrigPnts = new IwTArray<IwVector3d>();
        var vertexIndices = subdividedOffsetMesh.GetSemiRandomVertexIndices();
        // This call can move vertices of subdividedOffsetMesh and lengthen their normals before
        // they are classified below.
        MeasureMeshVerticesToTessellated(subdividedOffsetMesh, vertexIndices, TessellatedMesh, minDist, maxDist, vertexDistances, vertexOrigPnts);

        // Vertices on boundary strings. To find corners, only the first two strings at a vertex
        // are compared.
        var boundaryVerts = new HashSet<int>();
        var stringEdges = subdividedOffsetMesh.StringEdges;
        if (stringEdges != null)
        {
            foreach (var edge in stringEdges)
            {
                boundaryVerts.Add(edge.m_startVertex);
                boundaryVerts.Add(edge.m_endVertex);
            }
        }
        var corners = new HashSet<int>();
        foreach (var boundaryVert in boundaryVerts)
        {
            var edges = subdividedOffsetMesh.VertexGetStringEdges(boundaryVert);
            if (edges.Size > 1)
            {
                //corner verts check for sharp edges
                var edge1 = edges[0];
                var edge2 = edges[1];

                var p1 = subdividedOffsetMesh.VertexPoints[edge1.m_startVertex];
                var p2 = subdividedOffsetMesh.VertexPoints[edge1.m_endVertex];
                var p3 = subdividedOffsetMesh.VertexPoints[edge2.m_startVertex];
                var p4 = subdividedOffsetMesh.VertexPoints[edge2.m_endVertex];

                var v1 = p2 - p1;
                var v2 = p4 - p3;

                // The second direction is flipped to face the same way as the first, so a straight
                // run through the vertex measures near 0 degrees and a right-angle turn measures
                // 90. Turns of more than 45 degrees mark corners, and zero-length string edges are
                // skipped.
                if (v1.Dot(v2) < 0)
                {
                    v2 *= -1;
                }

                if (v1.LengthSquared() < 1.0e-24) { continue; }
                if (v2.LengthSquared() < 1.0e-24) { continue; }

                var angle = v1.AngleBetweenInDegrees(v2);
                if (angle > 45)
                {
                    corners.Add(boundaryVert);
                }
            }

        }

        // Acceptance band of ±1%: ShellDistance 2 gives 1.98 to 2.02.
        var durTol = Math.Abs(ShellDistance) - (Math.Abs(ShellDistance) / 100.00);
        var urTol = Math.Abs(ShellDistance) + (Math.Abs(ShellDistance) / 100.00);

        var distToUse = new IwTArray<int>();
        // For an outward shell every normal is negated in place through the backing array, so the
        // vectors stored with accepted points and the refinement moves below use the flipped
        // sense.
        if (ShellDistance > 0)
        {
            var size = subdividedOffsetMesh.NormalVectors.Size;
            var norms = subdividedOffsetMesh.NormalVectors.DataArray;

            for (int i = 0; i < size; i++)
            {
                norms[i] = -norms[i];
            }

        }
        var goodVertsIndices = new IwTArray<int>();
        var goodVerts = new IwTArray<IwVector3d>();
        var goodVertsWeights = new IwTArray<double>();
        var vectorsToOriginal = new IwTArray<IwTArray<IwVector3d>>();
        var moreWorkIndices = new IwTArray<int>();
        // A distance in the narrow band accepts the vertex as it is, a distance in the wide band
        // sends it to refinement, and anything else is dropped.
        for (int i = 0; i < vertexDistances.Size; i++)
        {
            var dist = vertexDistances[i];
            //add to point cloud
            if (dist > durTol && dist < urTol)
            {
                goodVertsIndices.Add(i);
                goodVerts.Add(subdividedOffsetMesh.VertexPoints[i]);
                // Weights are 100000 for boundary corners, 1000 for other boundary vertices and 1
                // otherwise, with boundary weights used only when useBoundary is set. & evaluates
                // both operands but gives the same result as && here.
                if (boundaryVerts.Contains(i) & useBoundary)
                {
                    if (corners.Contains(i))
                    {
                        goodVertsWeights.Add(100000);
                    }
                    else
                    {
                        goodVertsWeights.Add(1000);
                    }
                }
                else
                {
                    goodVertsWeights.Add(1.00);
                }
                var vec = new IwTArray<IwVector3d>(1);
                vec.Add(subdividedOffsetMesh.NormalVectors[i]);
                vectorsToOriginal.Add(vec);
            }
            else if (dist > minDist && dist < maxDist)
            {
                moreWorkIndices.Add(i);
            }
        }

        if (moreWorkIndices.Size > 0)
        {

            int countPoints = moreWorkIndices.Size;
            int processors = Environment.ProcessorCount;
            int rangeSize = Math.Max(1, countPoints / processors);


            var partitioner = Partitioner.Create(0, countPoints, rangeSize);

            // Refinement runs in parallel over ranges of moreWorkIndices and collects results in
            // per-range lists. Each vertex index appears once, so writes to its point and normal
            // come from a single range.
            Parallel.ForEach(partitioner, range =>
            {
                var localGoodVertsIndices = new IwTArray<int>();
                var localGoodVerts = new IwTArray<IwVector3d>();
                var localGoodVertsWeights = new IwTArray<double>();
                var localVectorsToOriginal = new IwTArray<IwTArray<IwVector3d>>();

                int start = range.Item1;
                int end = range.Item2;
                for (int i = start; i < end; i++)
                {


                    var vert = moreWorkIndices[i];
                    var vDist = vertexDistances[vert];

                    // Up to 30 tries: the vertex moves along its unit normal by its excess over
                    // |ShellDistance| and is re-measured. Example: |ShellDistance| 2 and distance
                    // 2.3 move it 0.3. A new distance inside the narrow band accepts the vertex;
                    // otherwise it goes to the midpoint of that move, and the distance from there
                    // drives the next try. A failed closest-point search ends the tries.
                    for (int j = 0; j < 30; j++)
                    {
                        var vertPoint = subdividedOffsetMesh.VertexPoints[vert];

                        var normDir = subdividedOffsetMesh.NormalVectors[vert];
                        normDir.Unitize();


                        var extraDistToOrig = vDist - Math.Abs(ShellDistance);
                        var newDir = normDir * extraDistToOrig;

                        var pointToTry = vertPoint + newDir;

                        var okTol = TessellatedMesh.Tolerance;

                        TessellatedMesh.ClosestPointAtDistance(pointToTry, okTol, minDist, maxDist, out var ok, out var pointOnMesh, out var meshFaceIndex);
                        if (!ok)
                        {
                            break;
                        }

                        var dStd = pointOnMesh.DistanceBetween(pointToTry);
                        if (dStd > durTol && dStd < urTol)
                        {
                            subdividedOffsetMesh.VertexPoints[vert] = pointToTry;
                            // The accepted vertex stores the vector to its closest original point
                            // as its normal, while the point cloud receives normDir, the unit
                            // normal used for the move.
                            subdividedOffsetMesh.NormalVectors[vert] = pointOnMesh - pointToTry;


                            localGoodVerts.Add(subdividedOffsetMesh.VertexPoints[vert]);
                            localGoodVertsIndices.Add(vert);
                            if (boundaryVerts.Contains(vert) & useBoundary)
                            {
                                if (corners.Contains(vert))
                                {
                                    localGoodVertsWeights.Add(100000);
                                }
                                else
                                {
                                    localGoodVertsWeights.Add(1000);
                                }
                            }
                            else
                            {
                                localGoodVertsWeights.Add(1.00);
                            }
                            var vec = new IwTArray<IwVector3d>(1);
                            vec.Add(normDir);
                            localVectorsToOriginal.Add(vec);


                            break;
                        }
                        else
                        {


                            var midPoint = (vertPoint + pointToTry) / 2.00;

                            vDist = pointOnMesh.DistanceBetween(midPoint);
                            subdividedOffsetMesh.VertexPoints[vert] = midPoint;
                            subdividedOffsetMesh.NormalVectors[vert] = pointOnMesh - midPoint;
                        }
                    }
                }

                // local verts and normals have the ones to add
                lock (goodVerts)
                {
                    // All four shared arrays grow inside one lock, so their entries stay aligned
                    // by position even though ranges finish in any order.
                    goodVertsIndices.Append(localGoodVertsIndices);
                    goodVerts.Append(localGoodVerts);
                    goodVertsWeights.Append(localGoodVertsWeights);
                    vectorsToOriginal.Append(localVectorsToOriginal);

                }
            });
        }

        // The four arrays must have the same length; a mismatch only raises an assertion.
        if (goodVerts.Size != goodVertsWeights.Size || goodVerts.Size != vectorsToOriginal.Size)
        {
            IwAssert.Fails("Bad failure different size arrays goodVertsWeights, goodVerts, vectorsToOriginal");
        }


        // Fewer than 10 accepted points ends the method with OffsetPoly null.
        if (goodVerts.Size < 10)
        {
            OffsetPoly = null;
            return;
        }
        var totalEdgeLength = 0.00;

        // Edge topology is built first so MeshEdges exists; the mean edge length is then passed to
        // the point cloud.
        subdividedOffsetMesh.CreateEdgeTopology();
        foreach (var edge in subdividedOffsetMesh.MeshEdges)
        {
            var dist = subdividedOffsetMesh.VertexPoints[edge.startVertex].DistanceBetween(subdividedOffsetMesh.VertexPoints[edge.endVertex]);
            totalEdgeLength += dist;
        }

        var averageLength = totalEdgeLength / subdividedOffsetMesh.MeshEdges.Size;

        var boundary = new IwPointCloud(goodVerts, vectorsToOriginal, averageLength, goodVertsWeights);

        var goodIndexSet = new HashSet<int>();
        foreach (var goodIndex in goodVertsIndices)
        {
            goodIndexSet.Add(goodIndex);
        }

        var facesToDelete = new IwTArray<int>();
        var faceVertexIndices = new IwTArray<int>();
        // A face survives only if all of its vertices were accepted. Deleted faces are recorded as
        // faceIndex + 1, not as the zero-based loop index.
        for (int faceIndex = 0; faceIndex < subdividedOffsetMesh.NumberOfFaces; faceIndex++)
        {
            subdividedOffsetMesh.GetVertexIndicesOfFaceIndex(faceIndex, faceVertexIndices);
            foreach (var vertIndex in faceVertexIndices)
            {
                if (!goodIndexSet.Contains(vertIndex))
                {
                    facesToDelete.Add(faceIndex + 1);
                    break;
                }
            }
        }

        subdividedOffsetMesh.DeleteFaces(facesToDelete);
        OffsetPoly = subdividedOffsetMesh.CreatePolyBrepFromMesh(false);
    }

    /// <summary>
    /// Rebuilds a surface from the vertex positions of pointCloud alone. It sets the box from the
    /// cloud, estimates normals through an adaptive adjacency matrix, thins to fewer than 500000
    /// points at QuadSizeAbsolute spacing, runs the Voronoi step, builds a wire poly and
    /// triangulates it in place. result stays null until the end, when it becomes that poly.
    /// </summary>
    public void PointCloudToPoly(IwPolyBrep pointCloud, out IwPolyBrep result)
    {

        result = null;
        var vertices = pointCloud.GetPolyVertices();
        var points = new IwTArray<IwVector3d>();
        foreach (var point in vertices)
        {
            points.Add(point.Point);
        }
        var boundary = new IwPointCloud(points);

        // The box is replaced before CollapseSize is computed because QuadSizeAbsolute reads
        // ObjectSize from it. Example: ObjectSize 100 and percentage 5 give CollapseSize 2.5 × 5 =
        // 12.5.
        BrepBoundingBox = boundary.BoundingBox;
        CollapseSize = QuadSizeAbsolute * 2.50;

        var adjMatrix = boundary.CreateAdjacencyMatrixAddaptive(10);
        boundary.VectorsToOriginal = new();

        // Each point gets a one-element list holding its adjacency normal, the same shape
        // PointCloudOffsetCreation builds.
        for (int i = 0; i < adjMatrix.Normals.Size; i++)
        {
            var vec = new IwTArray<IwVector3d>();
            vec.Add(adjMatrix.Normals[i]);
            boundary.VectorsToOriginal.Add(vec);
        }

        var ptCount = 500000;

        adjMatrix = boundary.ReduceToBelowCount(adjMatrix, ptCount, QuadSizeAbsolute);

        adjMatrix.VoronoiTessellation();

        var polyBrep = adjMatrix.BuildWirePolyBrepFromAdjacencyMatrix(BrepBoundingBox, out var poly2OrigNormal, out var polyVertexHashSet, out var laminaVertexHashSet);

        // Passes 1.00 where PointCloudOffsetCreation passes its subdivision length.
        var face = new IwCreateFacesOnWirePolyBrep(polyBrep, TessellatedMesh, ShellDistance, ClearanceDistance, CollapseSize, Thicken, poly2OrigNormal, 1.00, polyVertexHashSet, laminaVertexHashSet);
        face.BuildTriangleFacesOnWirePolyBrep(false);
        result = polyBrep;
    }

    /// <summary>
    /// Measures OffsetPoly's vertices against TessellatedMesh and deletes from poly every
    /// OffsetPoly face whose vertices are all within 90% of |ShellDistance|. With ShellDistance 2,
    /// a face survives only if some vertex lies farther than 1.8. A vertex with no closest point
    /// records -1 and counts as close. The faces come from OffsetPoly, so poly is expected to be
    /// OffsetPoly, as in the call from PointCloudOffsetCreation.
    /// </summary>
    internal void RemovePolyFacesTooCloseToMesh(IwPolyBrep poly, IwMesh mesh)
    {
        HiPerfTimer vertDistStopWatch = new();
        vertDistStopWatch.Start();

        var vertices = OffsetPoly.GetPolyVertices();

        var vertexDistances = new Dictionary<IwPolyVertex, double>();
        MeasurePolyVerticesToTessellated(vertices, TessellatedMesh, vertexDistances);


        var edges = new IwTArray<IwPolyEdge>();
        var faces = OffsetPoly.GetPolyFaces();

        var toLeave = Math.Abs(ShellDistance) - (Math.Abs(ShellDistance) * .1);

        var toDelFaces = new IwTArray<IwPolyFace>();
        foreach (var face in faces)
        {
            face.GetPolyEdges(edges);
            double maxVertDist = 0;
            foreach (var edge in edges)
            {
                // Each edge's start vertex covers each face vertex once, and the scan stops as
                // soon as one vertex exceeds the limit.
                var vert = edge.StartVertex;
                var vertDist = vertexDistances[vert];
                if (vertDist > maxVertDist)
                {
                    maxVertDist = vertDist;
                    if (maxVertDist > toLeave)
                    {
                        break;
                    }
                }
            }

            if (maxVertDist <= toLeave)
            {
                toDelFaces.Add(face);
            }

        }

        if (toDelFaces.Size > 0)
        {
            poly.DeletePolyFaces(toDelFaces, false, true, true);
        }

        vertDistStopWatch.ShowAndReStart("RemovePolyFacesTooCloseToMesh - removed = " + toDelFaces.Size + " of " + faces.Size);
    }

    /// <summary>
    /// Main offset rebuild; it needs OffsetPoly, TessellatedPoly and Tracker to be set. It cleans
    /// OffsetPoly, removes faces too close to the original, converts to a subdivided mesh, and
    /// measures and refines vertices into a weighted point cloud. Unless Thicken is set, it filters
    /// points by inside/outside. It then builds an adjacency graph, Voronoi wires and triangles;
    /// subdivides, smooths and projects to the shell distance; and repairs folds and holes. Early
    /// exits leave OffsetPoly null, and skipSubdivisionAndSmoothing returns the raw triangulation.
    /// </summary>
    public void PointCloudOffsetCreation(bool useBoundary, bool skipSubdivisionAndSmoothing, bool skipDroppingToMesh, int extraSmoothLevels, double toleranceForOffset)
    {
        ReportDiagnosticStage("offset-input", OffsetPoly);
        var timer = new HiPerfTimer();
        timer.Start();
        Tracker.UpdateCurrentTaskPercentage(.02);

        int numTrisExpanded = 0;



        OffsetPoly.FixTriangulation(out numTrisExpanded);

        var offsetEdges = IwPolyEdge.CreateArray();
        var offsetFaces = IwPolyFace.CreateArray();
        OffsetPoly.RemoveDegenerateEdges(OffsetPoly.GetPolyEdges(), OffsetPoly.Tolerance, true, false, offsetEdges, offsetFaces);


        Tracker.UpdateCurrentTaskPercentage(.03);

        TessellatedPoly.FixTriangulation(out numTrisExpanded);
        if (TessellatedMesh == null)
        {

            TessellatedMesh = TessellatedPoly.CreateMeshStructureFromPolyBrep(false, false);
        }

        Tracker.UpdateCurrentTaskPercentage(.04);

        // Runs before the mesh conversion, so faces within 90% of |ShellDistance| never reach the
        // point cloud.
        RemovePolyFacesTooCloseToMesh(OffsetPoly, TessellatedMesh);

        Tracker.UpdateCurrentTaskPercentage(.1);


        var offsetMesh = OffsetPoly.CreateMeshStructureFromPolyBrep(true, false);
        offsetMesh.CreateManyToOneFlatNormals();
        if (useBoundary)
        {
            offsetMesh.CreateBoundaryEdgeStrings(TessellatedPoly, Math.Abs(ShellDistance) * 1.2);
        }

        // Taken before OffsetPoly is disposed; it later bounds the wire poly built from the
        // adjacency matrix.
        var bbox = offsetMesh.GetOrCalculateBoundingBox(false, false);

        OffsetPoly.Dispose();
        OffsetPoly = null;

        timer.ShowAndReStart("PointCloudOffsetCreation - CreateMeshStructureFromPolyBrep");

        Tracker.UpdateCurrentTaskPercentage(.15);


        //subdivide mesh
        var maxLength = Math.Min(MaximumEdgeLengthAbsolute, ObjectSize / 100.00);

        var subdividedOffsetMesh = offsetMesh.SubdivideTriangleMesh(maxLength);
        offsetMesh.MoveEdgeStringsToSubdividedMesh(subdividedOffsetMesh);
        offsetMesh.Dispose();

        timer.ShowAndReStart("PointCloudOffsetCreation - Subdivided Mesh Vertices = " + subdividedOffsetMesh.VertexPoints.Size + "  Faces = " + subdividedOffsetMesh.FaceVertexCounts.Size);

        // A wider window than in the simple pass: 10% to 150% of |ShellDistance|, so ShellDistance
        // -2 gives 0.2 to 3.0. A zero shell again uses a lower bound just below zero.
        var minDist = Math.Abs(ShellDistance) * .1;
        var maxDist = Math.Abs(Math.Abs(ShellDistance) + (Math.Abs(ShellDistance) / 2.00));
        if (Math.Abs(ShellDistance) < 1.0e-12)
        {
            minDist = -1.0e-12;
        }

        IwTArray<double> vertexDistances = new();
        var vertexOrigPnts = new IwTArray<IwVector3d>();
        var vertexIndices = subdividedOffsetMesh.GetSemiRandomVertexIndices();
        Tracker.UpdateCurrentTaskPercentage(.2);

        MeasureMeshVerticesToTessellated(subdividedOffsetMesh, vertexIndices, TessellatedMesh, minDist, maxDist, vertexDistances, vertexOrigPnts);

        timer.ShowAndReStart("PointCloudOffsetCreation - Measure Vertices To Tessellated");

        var boundaryVerts = new HashSet<int>();
        {
            var stringEdges = subdividedOffsetMesh.StringEdges;
            if (stringEdges != null)
            {
                foreach (var edge in stringEdges)
                {
                    boundaryVerts.Add(edge.m_startVertex);
                    boundaryVerts.Add(edge.m_endVertex);
                }
            }
        }
        // Corner test as in the simple pass: the first two string edges at a vertex, turned to the
        // same sense, mark a corner when they are more than 45 degrees apart.
        var corners = new HashSet<int>();
        foreach (var boundaryVert in boundaryVerts)
        {
            var edges = subdividedOffsetMesh.VertexGetStringEdges(boundaryVert);
            if (edges.Size > 1)
            {
                //corner verts check for sharp edges
                var edge1 = edges[0];
                var edge2 = edges[1];

                var p1 = subdividedOffsetMesh.VertexPoints[edge1.m_startVertex];
                var p2 = subdividedOffsetMesh.VertexPoints[edge1.m_endVertex];
                var p3 = subdividedOffsetMesh.VertexPoints[edge2.m_startVertex];
                var p4 = subdividedOffsetMesh.VertexPoints[edge2.m_endVertex];

                var v1 = p2 - p1;
                var v2 = p4 - p3;

                if (v1.Dot(v2) < 0)
                {
                    v2 *= -1;
                }

                if (v1.LengthSquared() < 1.0e-24) { continue; }
                if (v2.LengthSquared() < 1.0e-24) { continue; }

                var angle = v1.AngleBetweenInDegrees(v2);
                if (angle > 45)
                {
                    corners.Add(boundaryVert);
                }
            }

        }

        // Acceptance band from toleranceForOffset, kept positive by Math.Abs. Example:
        // |ShellDistance| 2 with tolerance 0.05 gives 1.95 to 2.05, and with tolerance 3 gives 1
        // to 5.
        var minDistPrecise =  Math.Abs(Math.Abs(ShellDistance) - toleranceForOffset);
        var maxDistPrecise =  Math.Abs(Math.Abs(ShellDistance) + toleranceForOffset);

        var distToUse = new IwTArray<int>();
        // The same in-place negation of normals for outward shells as in the simple pass.
        if (ShellDistance > 0)
        {
            var size = subdividedOffsetMesh.NormalVectors.Size;
            var norms = subdividedOffsetMesh.NormalVectors.DataArray;

            for (int i = 0; i < size; i++)
            {
                norms[i] = -norms[i];
            }

        }
        var goodVerts = new IwTArray<IwVector3d>();
        var goodVertsWeights = new IwTArray<double>();
        var vectorsToOriginal = new IwTArray<IwTArray<IwVector3d>>();
        var moreWorkIndices = new IwTArray<int>();
        Tracker.UpdateCurrentTaskPercentage(.25);

        // Points inside the precise band are accepted with their weight. Every other distance
        // above minDist goes to refinement, with no upper limit.
        for (int i = 0; i < vertexDistances.Size; i++)
        {
            var dist = vertexDistances[i];
            //add to point cloud
            if (dist > minDistPrecise && dist < maxDistPrecise)
            {
                goodVerts.Add(subdividedOffsetMesh.VertexPoints[i]);
                if (boundaryVerts.Contains(i) & useBoundary)
                {
                    if (corners.Contains(i))
                    {
                        goodVertsWeights.Add(100000);
                    }
                    else
                    {
                        goodVertsWeights.Add(1000);
                    }
                }
                else
                {
                    goodVertsWeights.Add(1.00);
                }
                var vec = new IwTArray<IwVector3d>(1);
                vec.Add(subdividedOffsetMesh.NormalVectors[i]);
                vectorsToOriginal.Add(vec);
            }
            else if (dist > minDist)
            {
                moreWorkIndices.Add(i);
            }
        }
        Tracker.UpdateCurrentTaskPercentage(.3);

        if (moreWorkIndices.Size > 0)
        {

            int countPoints = moreWorkIndices.Size;
            int processors = Environment.ProcessorCount;
            int rangeSize = Math.Max(1, countPoints / processors);


            var partitioner = Partitioner.Create(0, countPoints, rangeSize);

            // One slot per range: the Partitioner yields contiguous ranges that start at multiples
            // of rangeSize, so start / rangeSize is a unique slot, and the merge below runs in
            // range order whatever the thread timing. Example: 10 points with rangeSize 3 give 4
            // slots, for starts 0, 3, 6 and 9.
            var rangeResults = new (IwTArray<IwVector3d> vertices, IwTArray<double> weights, IwTArray<IwTArray<IwVector3d>>)[(countPoints + rangeSize - 1) / rangeSize];

            Parallel.ForEach(partitioner, (range, loopState) =>
            {
                var localGoodVerts = new IwTArray<IwVector3d>();
                var localGoodVertsWeights = new IwTArray<double>();
                var localVectorsToOriginal = new IwTArray<IwTArray<IwVector3d>>();

                int start = range.Item1;
                int end = range.Item2;
                for (int i = start; i < end; i++)
                {


                    var vert = moreWorkIndices[i];
                    var vDist = vertexDistances[vert];

                    // The same stepping as in the simple pass, except that only a result beyond
                    // maxDistPrecise moves the vertex to the midpoint of the trial move.
                    for (int j = 0; j < 30; j++)
                    {
                        var vertPoint = subdividedOffsetMesh.VertexPoints[vert];

                        var normDir = subdividedOffsetMesh.NormalVectors[vert];
                        normDir.Unitize();


                        var extraDistToOrig = vDist - Math.Abs(ShellDistance);
                        var newDir = normDir * extraDistToOrig;

                        var pointToTry = vertPoint + newDir;


                        var okTol = TessellatedMesh.Tolerance;

                        TessellatedMesh.ClosestPointAtDistance(pointToTry, okTol, minDist, maxDist, out var ok, out var pointOnMesh, out var faceIndex);
                        if (!ok)
                        {
                            break;
                        }

                        var dStd = pointOnMesh.DistanceBetween(pointToTry);
                        if (dStd > minDistPrecise && dStd < maxDistPrecise)
                        {
                            subdividedOffsetMesh.VertexPoints[vert] = pointToTry;
                            subdividedOffsetMesh.NormalVectors[vert] = pointOnMesh - pointToTry;


                            localGoodVerts.Add(subdividedOffsetMesh.VertexPoints[vert]);
                            if (boundaryVerts.Contains(vert) & useBoundary)
                            {
                                if (corners.Contains(vert))
                                {
                                    localGoodVertsWeights.Add(100000);
                                }
                                else
                                {
                                    localGoodVertsWeights.Add(1000);
                                }
                            }
                            else
                            {
                                localGoodVertsWeights.Add(1.00);
                            }
                            var vec = new IwTArray<IwVector3d>(1);
                            vec.Add(normDir);
                            localVectorsToOriginal.Add(vec);


                            break;
                        }
                        else if (dStd > maxDistPrecise)
                        {


                            var midPoint = (vertPoint + pointToTry) / 2.00;

                            vDist = pointOnMesh.DistanceBetween(midPoint);
                            subdividedOffsetMesh.VertexPoints[vert] = midPoint;
                            subdividedOffsetMesh.NormalVectors[vert] = pointOnMesh - midPoint;
                        }
                    }

                }
                // Each range writes only its own slot, so no lock is needed.
                rangeResults[start / rangeSize] = (localGoodVerts, localGoodVertsWeights, localVectorsToOriginal);
            });

            // Combine results after Parallel.ForEach
            foreach (var (localGoodVerts, localGoodVertsWeights, localVectorsToOriginal) in rangeResults)
            {
                goodVerts.Append(localGoodVerts);
                goodVertsWeights.Append(localGoodVertsWeights);
                vectorsToOriginal.Append(localVectorsToOriginal);
            }
        }

        if (goodVerts.Size != goodVertsWeights.Size || goodVerts.Size != vectorsToOriginal.Size)
        {
            IwAssert.Fails("Bad failure different size arrays goodVertsWeights, goodVerts, vectorsToOriginal");
        }
        timer.ShowAndReStart("PointCloudOffsetCreation - Phase 1 of Finding Good Verts Num = " + goodVerts.Size);

        //try to clean on the inside vertexes
        Tracker.UpdateCurrentTaskPercentage(.35);

        // Unless Thicken is set, each accepted point is classified against TessellatedMesh in
        // parallel. Only points on the shell's side are kept: inside for a negative ShellDistance,
        // outside for a positive one. Rejected points are counted as misclassified for the timer
        // output.
        if (!Thicken)
        {

            var vertCount = goodVerts.Size;
            var isInsideMesh = new IwTArray<bool>();
            isInsideMesh.SetSize(vertCount);
            int processorCount = Environment.ProcessorCount;

            if (vertCount > 0)
            {
                Parallel.ForEach(Partitioner.Create(0, vertCount, Math.Max(1, vertCount / processorCount)), range =>
                {
                    for (int i = range.Item1; i < range.Item2; i++)
                    {
                        isInsideMesh[i] = IsInsideMesh(goodVerts[i], TessellatedMesh, Thicken);
                    }
                });
            }

            var missCount = 0;
            // Copies are taken before the arrays are reset, because the loop rebuilds the arrays
            // in place from those copies.
            var oldGoodVerts = new IwTArray<IwVector3d>(goodVerts);
            goodVerts.ReSet();
            var oldGoodVertsWeights = new IwTArray<double>(goodVertsWeights);
            goodVertsWeights.ReSet();
            var oldVectorsToOriginal = new IwTArray<IwTArray<IwVector3d>>(vectorsToOriginal);
            vectorsToOriginal.ReSet();
            for (int i = 0; i < oldGoodVerts.Size; i++)
            {
                if (isInsideMesh[i])
                {
                    if (ShellDistance < 0)
                    {
                        goodVerts.Add(oldGoodVerts[i]);
                        goodVertsWeights.Add(oldGoodVertsWeights[i]);
                        vectorsToOriginal.Add(oldVectorsToOriginal[i]);
                    }
                    else
                    {
                        missCount++;
                    }
                }
                else
                {
                    if (ShellDistance > 0)
                    {
                        goodVerts.Add(oldGoodVerts[i]);
                        goodVertsWeights.Add(oldGoodVertsWeights[i]);
                        vectorsToOriginal.Add(oldVectorsToOriginal[i]);
                    }
                    else
                    {
                        missCount++;
                    }
                }
            }
            timer.ShowAndReStart("PointCloudOffsetCreation - Phase 2 of Finding Good Verts Num = " + goodVerts.Size + " Misclassified = " + missCount);
        }
        if (goodVerts.Size < 10)
        {
            OffsetPoly = null;
            return;
        }

        Tracker.UpdateCurrentTaskPercentage(.4);

        var totalEdgeLength = 0.00;

        subdividedOffsetMesh.CreateEdgeTopology();
        foreach (var edge in subdividedOffsetMesh.MeshEdges)
        {
            var dist = subdividedOffsetMesh.VertexPoints[edge.startVertex].DistanceBetween(subdividedOffsetMesh.VertexPoints[edge.endVertex]);
            totalEdgeLength += dist;
        }

        var averageLength = totalEdgeLength / subdividedOffsetMesh.MeshEdges.Size;

        var boundary = new IwPointCloud(goodVerts, vectorsToOriginal, averageLength, goodVertsWeights);

        // CollapseSize becomes two thirds of QuadSizeAbsolute, and the Voronoi limit is 2.1 times
        // that, or 2.5 times when boundary strings exist. Example: a quad size of 10 gives 6.667
        // and a limit of 14, or about 16.67.
        CollapseSize = 2.00 * QuadSizeAbsolute / 3.00;
        var maxVoronoi = 2.10 * CollapseSize;
        if (boundaryVerts.Count > 0)
        {
            maxVoronoi = 2.50 * CollapseSize;
        }

        Tracker.UpdateCurrentTaskPercentage(.45);
        var adjMatrix = boundary.CreateAdjacencyMatrixProgressive(maxVoronoi, CollapseSize); //makes collapse size
        // A null adjacency matrix leaves OffsetPoly null.
        if (adjMatrix == null)
        {
            OffsetPoly = null;
            return;
        }

        Tracker.UpdateCurrentTaskPercentage(.5);

        timer.ShowAndReStart("PointCloudOffsetCreation - CreateAdjacencyMatrixUniform");
        // The subdivided mesh is no longer needed once the point cloud holds its points.
        subdividedOffsetMesh.Dispose();

        // Normals are requested to look inward exactly when ShellDistance is positive, the same
        // condition under which the mesh normals were negated.
        var doNormalsLookInwards = ShellDistance > 0;

        adjMatrix.Normals = adjMatrix.ComputeAverageNormals(doNormalsLookInwards);

        timer.ShowAndReStart("PointCloudOffsetCreation - ComputeNormalsFromToVecs");
        Tracker.UpdateCurrentTaskPercentage(.55);

        adjMatrix.VoronoiTessellation();
        timer.ShowAndReStart("PointCloudOffsetCreation - VoronoiTessellation");
        Tracker.UpdateCurrentTaskPercentage(.6);

        var polyBrep = adjMatrix.BuildWirePolyBrepFromAdjacencyMatrix(bbox, out var poly2OrigNormal, out var polyVertexHashSet, out var laminaVertexHashSet);

        ReportDiagnosticStage("wire-adjacency", polyBrep);
        Tracker.UpdateCurrentTaskPercentage(.65);

        // Wires that join two lamina vertices are checked against TessellatedPoly before faces are
        // built.
        RemoveWiresBetweenWrongLaminaVertices(polyBrep, TessellatedPoly, poly2OrigNormal, laminaVertexHashSet);
        ReportDiagnosticStage("wire-boundary-cleanup", polyBrep);
        Tracker.UpdateCurrentTaskPercentage(.7);

        var face = new IwCreateFacesOnWirePolyBrep(polyBrep, TessellatedMesh, ShellDistance, ClearanceDistance, CollapseSize, Thicken, poly2OrigNormal, maxLength, polyVertexHashSet, laminaVertexHashSet);
        Tracker.UpdateCurrentTaskPercentage(.75);

        // Lamina vertices may be cleaned only when boundary strings existed.
        bool isOkToCleanLaminaVerts = boundaryVerts.Count > 0;
        face.BuildTriangleFacesOnWirePolyBrep(isOkToCleanLaminaVerts);
        ReportDiagnosticStage("triangle-faces-complete", polyBrep);
        Tracker.UpdateCurrentTaskPercentage(.8);

        if (skipSubdivisionAndSmoothing)
        {
            OffsetPoly = polyBrep;
            return;
        }

        // Subdivides at the same maxLength. The new mesh becomes a new polyBrep and the old poly
        // is disposed, so any earlier reference to it points at a disposed object.
        var allData = polyBrep.CreateMeshStructureFromPolyBrep(true, false);
        var mesh2 = allData.SubdivideTriangleMesh(maxLength);
        allData.Dispose();
        polyBrep.Dispose();

        polyBrep = mesh2.CreatePolyBrepFromMesh(false);


        ReportDiagnosticStage("triangle-subdivision", polyBrep);

        var tri = new IwTrianglePolygonSmoothing(polyBrep);
        var extraSmoothLevels2 = 30;

        tri.SmoothSharpVerticesOnly(15, false, false, 5, null, Math.Abs(ShellDistance));
        tri.SmoothSharpVerticesOnly(15, false, false, 5, null, Math.Abs(ShellDistance));
        tri.SmoothSharpVerticesOnly(15, false, false, 5, null, Math.Abs(ShellDistance));
        ReportDiagnosticStage("sharp-vertex-smoothing", polyBrep);

        // An empty result prints a message and raises ComputationError through IwAssert.Throw.
        if (polyBrep.GetNumberPolyFaces() == 0)
        {
            Console.WriteLine("No Faces Produced - Problem in BuildTriangleFacesOnWirePolyBrep");
            IwAssert.Throw(IwThrowExceptions.ComputationError);

        }

        tri.TriangleBrep = polyBrep;
        Tracker.UpdateCurrentTaskPercentage(.85);

        timer.ShowAndReStart("PointCloudOffsetCreation - BuildPolyBrepFromGraph");

        // Settings by QuadSizePercentage: 2 or more gives 5 extra levels at 45 degrees; from 1, 5
        // at 30; from 0.5, 5 at 20; from 0.25, 5 at 15; from 0.125, 5 at 10. Anything below 0.125
        // keeps 30 levels at 20 degrees.
        var sharpEdgeAngle = 20.00;
        if (QuadSizePercentage >= 2)
        {
            extraSmoothLevels2 = 5;
            sharpEdgeAngle = 45;
        }
        else if (QuadSizePercentage >= 1)
        {
            extraSmoothLevels2 = 5;
            sharpEdgeAngle = 30;
        }
        else if (QuadSizePercentage >= .5)
        {
            extraSmoothLevels2 = 5;
        }
        else if (QuadSizePercentage >= .25)
        {
            extraSmoothLevels2 = 5;
            sharpEdgeAngle = 15;
        }
        else if (QuadSizePercentage >= .125)
        {
            extraSmoothLevels2 = 5;
            sharpEdgeAngle = 10;
        }

        tri.SmoothSharpEdgesWithVertexAveraging(sharpEdgeAngle, 4.00 * tri.MeanEdgeLength, extraSmoothLevels2, 1, IsShellToInside, IsShellToOutside, null, Math.Abs(ShellDistance));
        tri.SmoothSharpEdgesWithVertexAveraging(sharpEdgeAngle, 4.00 * tri.MeanEdgeLength, extraSmoothLevels2, 1, IsShellToInside, IsShellToOutside, null, Math.Abs(ShellDistance));

        ReportDiagnosticStage("sharp-edge-smoothing", polyBrep);
        // Moves every vertex toward |ShellDistance| from the original through distance sliders;
        // see MeasureAndMoveMesh.
        MeasureAndMoveMesh(polyBrep.GetPolyVertices(), polyBrep, TessellatedMesh, 1.00);
        ReportDiagnosticStage("measured-offset-projection", polyBrep);

        Tracker.UpdateCurrentTaskPercentage(.9);

        // Three rounds of deleting folded faces, whose normals are more than 135 degrees apart,
        // and filling the holes that leaves. The first argument to the hole filling is 10 when
        // thickening and 20 otherwise.
        if (Thicken)
        {
            DeleteEdgesWithOppositeFaceingNormals(polyBrep);
            polyBrep.FillLaminaHolesWithCornerCutting(10, null, null, true);
            DeleteEdgesWithOppositeFaceingNormals(polyBrep);
            polyBrep.FillLaminaHolesWithCornerCutting(10, null, null, true);
            DeleteEdgesWithOppositeFaceingNormals(polyBrep);
            polyBrep.FillLaminaHolesWithCornerCutting(10, null, null, true);
        }
        else
        {
            DeleteEdgesWithOppositeFaceingNormals(polyBrep);
            polyBrep.FillLaminaHolesWithCornerCutting(20, null, null, true);
            DeleteEdgesWithOppositeFaceingNormals(polyBrep);
            polyBrep.FillLaminaHolesWithCornerCutting(20, null, null, true);
            DeleteEdgesWithOppositeFaceingNormals(polyBrep);
            polyBrep.FillLaminaHolesWithCornerCutting(20, null, null, true);
        }

        // Extra rounds of splitting and feature-preserving smoothing run only below 5,000,000
        // vertices, checked again before each round because splitting adds vertices. Otherwise one
        // lighter smoothing pass runs with 0.5 in place of 1.0.
        if (extraSmoothLevels > 0 && polyBrep.GetPolyVertices().Size < 5000000)
        {
            ReportDiagnosticStage("opposite-normal-hole-cleanup", polyBrep);
            for (int i = 0; i < extraSmoothLevels; i++)
            {
                if (polyBrep.GetPolyVertices().Size > 5000000)
                {
                    break;
                }
                var split = new IwPolySplitting(polyBrep);
                split.DoSplittingAndSmoothing();
                var smooth = new IwTrianglePolygonSmoothing(polyBrep);
                smooth.FeaturePreservingSmooth(polyBrep.GetPolyVertices(), 1.0, 1.0, false, false);
            }

        }
        else
        {
            ReportDiagnosticStage("opposite-normal-hole-cleanup", polyBrep);
            var smooth = new IwTrianglePolygonSmoothing(polyBrep);
            smooth.FeaturePreservingSmooth(polyBrep.GetPolyVertices(), 0.5, 0.5, false, false);
        }
        Tracker.UpdateCurrentTaskPercentage(.95);

        timer.ShowAndReStart("PointCloudOffsetCreation - SimpleTriangleSmooth");


        // Normals are refreshed last, so OffsetPoly ends with normals that match its final points.
        polyBrep.UpdateNormalInformation(polyBrep.GetPolyFaces());
        ReportDiagnosticStage("offset-final", polyBrep);

        timer.ShowAndReStart("PointCloudOffsetCreation - UpdateNormalInformation");

        Tracker.UpdateCurrentTaskPercentage(1.00);


        OffsetPoly = polyBrep;
    }

    /// <summary>
    /// Deletes both faces of every manifold edge whose face normals differ by more than 135
    /// degrees, such as a 170-degree fold. Normals are refreshed first. Each edge is seen from both
    /// sides, and the set keeps each face only once.
    /// </summary>
    internal void DeleteEdgesWithOppositeFaceingNormals(IwPolyBrep poly)
    {
        poly.UpdateNormalsAndPoints();
        var deleteFaceSet = new HashSet<IwPolyFace>();
        foreach (var edge in poly.GetPolyEdges())
        {
            if (edge.IsManifold())
            {
                var n1 = edge.PolyFace.GetNormal();
                var n2 = edge.Radial.PolyFace.GetNormal();

                var angle = n1.AngleBetweenInDegrees(n2);
                if (angle > 135)
                {
                    deleteFaceSet.Add(edge.PolyFace);
                    deleteFaceSet.Add(edge.Radial.PolyFace);
                }
            }
        }
        poly.DeletePolyFaces(deleteFaceSet, false, true, true);
    }
    /// <summary>
    /// Removes wires whose two ends are both lamina vertices when the wire's midpoint has no
    /// closest point on tessellatedPoly within 5 × |ShellDistance|, or lies farther than
    /// |ShellDistance| plus a fifth of the wire's length. Example: ShellDistance 2 and a wire of
    /// length 5 allow 3. Standalone vertices left behind are then removed. vertexNormals must hold
    /// both end vertices.
    /// </summary>
    internal void RemoveWiresBetweenWrongLaminaVertices(IwPolyBrep poly, IwPolyBrep tessellatedPoly, Dictionary<IwPolyVertex, IwVector3d> vertexNormals, HashSet<IwPolyVertex> laminaVertexHash)
    {
        var wires = new IwTArray<IwPolyEdge>();
        var polyEdges = poly.GetUniquePolyEdges();

        var badWires = new HashSet<IwPolyEdge>();

        var offsetDist = Math.Abs(ShellDistance);
        foreach (var edge in polyEdges)
        {
            if (laminaVertexHash.Contains(edge.StartVertex) && laminaVertexHash.Contains(edge.EndVertex))
            {
                var vec = vertexNormals[edge.StartVertex] + vertexNormals[edge.EndVertex];
                vec.Unitize();
                var pnt = edge.Evaluate(.5);
                if (!tessellatedPoly.ClosestPoint(pnt, offsetDist * 5.00, out var dist, out var pntOnTess))
                {
                    badWires.Add(edge);
                }
                var len = edge.Length();
                if (dist > offsetDist + len / 5.00)
                {
                    badWires.Add(edge);
                }

            }
        }
        foreach (var edge in badWires)
        {
            poly.DeleteWireEdge(edge);
        }
        foreach (var vert in poly.GetPolyVertices())
        {
            if (vert.IsStandaloneVertex())
            {
                poly.DeleteStandalonePolyVertex(vert);
            }
        }
    }

    /// <summary>
    /// Classifies a point against mesh. It counts as inside when the vector from the point to its
    /// closest mesh point has a positive dot product with that face's normal, that is, when the
    /// point lies behind the face. A failed closest-point search returns false.
    /// </summary>
    internal bool IsInsideMesh(IwVector3d pointToMeasure, IwMesh mesh, bool thicken)
    {
        var goodTest = true;

        mesh.ClosestPointFindFaceNormal(pointToMeasure, mesh.Tolerance, null, out var ok, out var closestPoint, out var attainedDist, out var faceIndex, out var normal);
        if (ok)
        {
            var distPoint = closestPoint.DistanceBetween(pointToMeasure);
            var v2 = closestPoint - pointToMeasure;



            if (v2.Dot(normal) > 0)
            {
                goodTest = true;
            }
            else
            {
                goodTest = false;
            }

            IwTrianglePolygonSmoothing.FireRayOnMeshToClassify(pointToMeasure, mesh, thicken, closestPoint, out var taken);

            if (goodTest && taken)
            {
                return true;
            }
            else if (!goodTest && !taken)
            {
                return false;
            }
            else if (goodTest)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Searches how far to slide vertex along its sliding vector, times the sign of ShellDistance,
    /// to bring it to |ShellDistance| from the original, and records that amount in distanceToMove
    /// only on success. A vertex already on the shell's side and at least 99.9% of the target away
    /// is left alone. Up to 20 tries re-measure a trial point and adjust the amount; a bad trial
    /// reverses the sliding vector once, and a second reversal ends the search. NeedsUpdating and
    /// any reversal stay on the slider.
    /// </summary>
    internal void FindOptimalSliderDistance(IwTrianglePolygonSmoothing smoother, IwPolyVertex vertex, IwOffsetDistanceSlider slider, IwMesh tessellatedMesh, Dictionary<IwPolyVertex, double> distanceToMove)
    {
        var originalSigned = slider.DistanceToOriginal;
        var dir = slider.SlidingVector * Math.Sign(ShellDistance);

        var usePositiveDistanceBehavior = false;
        // A vertex is on the wrong side when its signed distance has the opposite sign to
        // ShellDistance. The gap to close is then its distance plus the target; otherwise it is
        // the target minus its distance. Example: ShellDistance -2 with signed distance 1 gives 3,
        // and with signed distance -1.5 gives 0.5.
        if (ShellDistance < 0 && originalSigned > 0)
        {
            usePositiveDistanceBehavior = true;
        }
        else if (ShellDistance > 0 && originalSigned < 0)
        {
            usePositiveDistanceBehavior = true;
        }

        var targetDistance = Math.Abs(ShellDistance);
        var currentDistance = 0.00;
        if (usePositiveDistanceBehavior)
        {
            currentDistance = Math.Abs(originalSigned) + targetDistance;
        }
        else
        {
            currentDistance = targetDistance - Math.Abs(originalSigned);
        }

        var acceptableDistance = 0.00;
        if (usePositiveDistanceBehavior)
        {
            acceptableDistance = currentDistance;
        }
        else if (Math.Abs(originalSigned) < targetDistance * .999)
        {
            acceptableDistance = currentDistance;
        }
        else
        {
            return; //accept the current distance
        }


        slider.NeedsUpdating = true;
        var minimumAcceptableDistance = currentDistance;

        bool originalMinimumWasPositive = usePositiveDistanceBehavior;
        bool hasTriedOppositeDir = false;
        var foundGoodSlider = false;
        var bestTri = IwVector3d.Zero;
        double currWeightedSum = 0.00;
        // Worked trace: ShellDistance -2, start -1.5, amount 0.5. A trial measuring -1.9 is short
        // of 1.998 and its gap of 0.1 is not above 0.5, so the amount grows by 1.1 × 0.1 to 0.61.
        // A trial then measuring -2.05 lies between 1.998 and 2.2, so the search succeeds with
        // 0.61. A trial beyond 2.2 shrinks the amount by 0.9 times the excess.
        while (currWeightedSum < 20.00)
        {
            currWeightedSum += 1.00;
            bestTri = vertex.Point + (acceptableDistance * dir);
            var newSlider = new IwOffsetDistanceSlider(slider.SlidingVector);

            smoother.MeasurePointForSlider(bestTri, tessellatedMesh, ShellDistance, Thicken, newSlider);
            var newPnt = newSlider.PointOnOriginal + (newSlider.DistanceToOriginal * slider.SlidingVector);
            var newDist = newSlider.DistanceToOriginal;
            var isPos = false;
            if (ShellDistance < 0 && newDist > 0)
            {
                isPos = true;
            }
            else if (ShellDistance > 0 && newDist < 0)
            {
                isPos = true;
            }
            // Landing on the wrong side after starting on the right side reverses the slide, and a
            // second reversal ends the search with nothing recorded.
            if (isPos && !originalMinimumWasPositive)
            {
                if (hasTriedOppositeDir)
                {
                    return;
                }
                hasTriedOppositeDir = true;
                slider.SlidingVector = -slider.SlidingVector;
                dir = slider.SlidingVector * Math.Sign(ShellDistance);
            }
            else
            {
                var useIsPos = false;
                var cur = 0.00;
                if (isPos)
                {

                    cur = newDist + targetDistance;
                }
                else
                {
                    if (Math.Abs(newDist) < targetDistance * .999)
                    {
                        cur = targetDistance - Math.Abs(newDist);
                    }
                    else
                    {
                        cur = targetDistance - Math.Abs(newDist);
                        useIsPos = true;
                    }
                }
                // A remaining gap larger than the starting gap means the slide went the wrong way,
                // so the direction is reversed. useIsPos, set once the distance reaches 99.9% of
                // the target, prevents this.
                if (cur > minimumAcceptableDistance && !useIsPos)
                {
                    if (hasTriedOppositeDir)
                    {
                        return;
                    }
                    hasTriedOppositeDir = true;
                    slider.SlidingVector = -slider.SlidingVector;
                    dir = slider.SlidingVector * Math.Sign(ShellDistance);
                    //try opposite slide and try opposite size again
                }
                else if (Math.Abs(newDist) > targetDistance * 1.1)
                {
                    var dif = Math.Abs(Math.Abs(newDist) - targetDistance);
                    acceptableDistance = acceptableDistance - .9 * dif;
                }
                else if (Math.Abs(newDist) < targetDistance * .999)
                {
                    var dif = Math.Abs(targetDistance - Math.Abs(newDist));
                    acceptableDistance = acceptableDistance + 1.1 * dif;
                }
                else
                {
                    foundGoodSlider = true;
                    break;
                }
            }
        }

        // Only a slide that brought the vertex to the shell distance is recorded.
        if (foundGoodSlider)
        {
            distanceToMove.Add(vertex, acceptableDistance);
        }
    }
    /// <summary>
    /// Splits an edge when its slider's signed distance is positive while ShellDistance is
    /// negative, negative while ShellDistance exceeds 1, or smaller than 75% of |ShellDistance|.
    /// The edge's slider is removed and a vertex is inserted at the midpoint. The new vertex gets a
    /// slider along the sum of the averaged face normals at the edge's ends, which is measured and
    /// passed to FindOptimalSliderDistance. A null slider means nothing happens, and a failed split
    /// only raises an assertion.
    /// </summary>
    internal void FixEdgeWithSlider(IwTrianglePolygonSmoothing smoother, IwPolyBrep poly, IwPolyEdge edge, IwDictionary<object, IwOffsetDistanceSlider> sliders, IwMesh tessellatedMesh, Dictionary<IwPolyVertex, double> distanceToMove)
    {
        var slider = sliders[edge];
        if (slider == null)
        {
            return;
        }

        var needsBreak = false;
        var originalSigned = slider.DistanceToOriginal;
        if (originalSigned > 0 && ShellDistance < 0)
        {
            needsBreak = true;
        }
        if (originalSigned < 0 && ShellDistance > 1)
        {
            needsBreak = true;
        }
        if (needsBreak || Math.Abs(originalSigned) < Math.Abs(ShellDistance) * .75)
        {
            sliders.Remove(edge);
            var vec = smoother.GetVertexNormalFromAverageFaceNormals(edge.StartVertex) + smoother.GetVertexNormalFromAverageFaceNormals(edge.EndVertex);
            vec.Unitize();
            var pntToSplit = edge.Evaluate(.5);
            poly.MakeVertexSplitPolyEdge(edge, pntToSplit, out var newEdge, out var newVert);
            if (newVert != null)
            {
                var newSlider = new IwOffsetDistanceSlider(vec);

                sliders.Add(newVert, newSlider);

                smoother.MeasurePointForSlider(newVert.Point, tessellatedMesh, ShellDistance, Thicken, newSlider);

                FindOptimalSliderDistance(smoother, newVert, newSlider, tessellatedMesh, distanceToMove);
            }
            else
            {
                IwAssert.Fails();
            }
        }
    }

    /// <summary>
    /// Vertices move the way FindOptimalSliderDistance tried them (their sliding vector times the
    /// sign of the shell distance), and each moved slider is flagged for remeasurement.
    /// </summary>
    internal void ApplyMovements(Dictionary<IwPolyVertex, double> movements, IwDictionary<object, IwOffsetDistanceSlider> distanceSliders)
    {
        foreach (var move in movements)
        {
            var vert = move.Key;
            var dist = move.Value;
            var slider = distanceSliders[vert];
            var direction = slider.SlidingVector * Math.Sign(ShellDistance);

            // Example: distance 0.61 with ShellDistance -2 moves the vertex 0.61 along the negated
            // sliding vector.
            var newPoint = vert.Point + (dist * direction);
            vert.Point = newPoint;
            slider.NeedsUpdating = true;
        }
    }

    /// <summary>
    /// Runs three rounds of measure, solve and apply. Each round measures all vertices against
    /// originalMesh into distanceSliders, computes every vertex's slide while the mesh is still
    /// unmoved, and then applies all slides together. The last round re-measures so the sliders
    /// describe the final positions before SmoothVerticesWithDistanceSliders runs. Normals come
    /// from one SimpleSmoothComputeNormals pass at the start.
    /// </summary>
    internal void MeasureAndMoveMesh(IwTArray<IwPolyVertex> allVerts, IwPolyBrep poly, IwMesh originalMesh, double standardDeviationPosition)
    {
        HiPerfTimer vertDistStopWatch = new();
        vertDistStopWatch.Start();

        IwDictionary<object, IwOffsetDistanceSlider> distanceSliders = new();
        vertDistStopWatch.ShowAndReStart("SimpleSmoothComputeNormals in MeasureAndMove");
        var smoother = new IwTrianglePolygonSmoothing(poly);
        smoother.SimpleSmoothComputeNormals(1);
        for (int i = 0; i < 3; i++)
        {
            smoother.MeasureVerticesToTessellated(allVerts, originalMesh, ShellDistance, Thicken, distanceSliders);
            var toBeMovements = new Dictionary<IwPolyVertex, double>();
            foreach (var vert in allVerts)
            {
                // Read after MeasureVerticesToTessellated, which must have added a slider for each
                // vertex.
                var slider = distanceSliders[vert];


                FindOptimalSliderDistance(smoother, vert, slider, originalMesh, toBeMovements);

            }

            ApplyMovements(toBeMovements, distanceSliders);
            if (i == 2)
            {
                smoother.MeasureVerticesToTessellated(allVerts, originalMesh, ShellDistance, Thicken, distanceSliders);
            }
        }

        var smoother2 = new IwTrianglePolygonSmoothing(poly);
        smoother2.SmoothVerticesWithDistanceSliders(ShellDistance, 0.5, distanceSliders);

        vertDistStopWatch.ShowAndReStart("MeasureAndMoveMesh - Measure Vertices");
    }

    /// <summary>
    /// Keeps the largest distance requested for a vertex: an existing 0.3 becomes 0.5 when 0.5 is
    /// offered, and stays 0.3 when 0.2 is offered.
    /// </summary>
    internal void AddOrUpdateMovement(Dictionary<IwPolyVertex, double> movements, IwPolyVertex vert, double dist)
    {
        if (movements.ContainsKey(vert))
        {
            if (movements[vert] < dist)
            {
                movements[vert] = dist;
            }
        }
        else
        {
            movements.Add(vert, dist);
        }
    }
    /// <summary>
    /// Diagnostic only: raises an assertion for any wire edge with no end vertex and changes
    /// nothing.
    /// </summary>
    internal void TestWires(IwPolyBrep poly)
    {
        var wires = new IwTArray<IwPolyEdge>();
        poly.GetWirePolyEdges(wires);
        foreach (var edge in wires)
        {
            if (edge.EndVertex == null)
            {
                IwAssert.Fails();
            }
        }
    }
    /// <summary>
    /// Deletes the face of every lamina edge that starts at a vertex which is both a lamina vertex
    /// and surrounded by a closed disk of faces. Null entries are skipped, and all deletion happens
    /// once after the scan.
    /// </summary>
    internal static void FixNonManifoldVerticesByDeleteFace(IwPolyBrep poly, Dictionary<IwPolyVertex, IwVector3d> vertexNormals, double maxEdgeLengthForPoly)
    {

        //try to fix non-manifolds
        var vertices = poly.GetPolyVertices();
        var size = vertices.Size;
        var edges = new IwTArray<IwPolyEdge>();

        var polyDelArray = new HashSet<IwPolyFace>();

        for (int j = 0; j < size; j++)
        {
            var v = vertices[j];
            if (v == null)
            {
                continue;
            }
            if (v.IsLaminaVertex() && v.HasAClosedDiskOfFaces())
            {
                v.GetStartingPolyEdges(edges);
                foreach (var edge in edges)
                {
                    if (edge.IsLamina())
                    {
                        polyDelArray.Add(edge.PolyFace);
                    }
                }
            }
        }

        if (polyDelArray.Count > 0)
        {
            poly.DeletePolyFaces(polyDelArray, false, true, true);
        }


    }

    /// <summary>
    /// Creates OffsetPoly as a copy of TessellatedPoly with its tolerance divided by 100 and pairs
    /// their edges. It then splits the copy where vertex normals disagree, moves every vertex to
    /// its offset position, points edge normals back toward the original, and adds fill geometry at
    /// split edges and corners. With a near-zero ShellDistance it returns right after pairing and
    /// leaves the copy unmoved.
    /// </summary>
    public void BuildOffsetPoly()
    {
        var timer = new HiPerfTimer();
        timer.Start();
        OffsetPoly = TessellatedPoly.CopyWithPolyBrepData();
        OffsetPoly.SetTolerance(OffsetPoly.Tolerance / 100, true);
        var vertices = OffsetPoly.GetPolyVertices();
        timer.ShowAndReStart("Time to build Offset Poly using CopyWithPolyBrep()");

        var offsetEdges = OffsetPoly.GetPolyEdges();
        var tessEdges = TessellatedPoly.GetPolyEdges();

        // Pairing is by position, so the copy must list its edges in the same order as
        // TessellatedPoly. Dictionary.Add throws if this method runs twice on the same instance.
        for (int i = 0; i < offsetEdges.Size; i++)
        {
            TessToOffsetMap.Add(tessEdges[i], offsetEdges[i]);
            OffsetToTessMap.Add(offsetEdges[i], tessEdges[i]);
        }

        if (Math.Abs(ShellDistance) < 1.0e-12)
        {
            return;
        }
        var uniEdges = new HashSet<IwPolyEdge>();
        timer.ShowAndReStart("Time to to set up maps");
        foreach (var edge in offsetEdges)
        {
            // Marks one edge of each manifold pair for splitting when the normals disagree by more
            // than 1 degree at both ends. The radial edge runs the other way, so its end normal
            // sits at this edge's start and its start normal at this edge's end. Skipping an edge
            // whose radial is already marked keeps one edge per pair.
            if (edge.IsManifold())
            {
                var other = edge.Radial;
                if (!uniEdges.Contains(other))
                {
                    var startEdgeVector1 = GetEdgeStartNormal(edge);
                    var endEdgeVector1 = GetEdgeEndNormal(edge);
                    var startEdgeVector2 = GetEdgeStartNormal(other);
                    var endEdgeVector2 = GetEdgeEndNormal(other);


                    var angle = startEdgeVector1.AngleBetweenInDegrees(endEdgeVector2);
                    var angle2 = endEdgeVector1.AngleBetweenInDegrees(startEdgeVector2);

                    if (angle > 1 && angle2 > 1)
                    {
                        uniEdges.Add(edge);
                    }

                }
            }
        }
        timer.ShowAndReStart("Time to find Lamina Edges");
        var edgesNeedingProjOnTessellatedBoundaries = new IwTArray<IwPolyEdge>(uniEdges);

        // Splitting turns the marked edges into lamina boundaries, so each side can move along its
        // own normals.
        OffsetPoly.SplitMeshAtEdges(edgesNeedingProjOnTessellatedBoundaries);
        if (OriginalBrep != null)
        {
            // Keys are each face's UserIndex1, and lookups use each poly face's UserLong1, so the
            // tessellation must carry those numbers across. Duplicate UserIndex1 values throw on
            // Add.
            var indexToFaceMap = new Dictionary<int, IwFace>();
            foreach (var face in OriginalBrep.GetFaces())
            {
                indexToFaceMap.Add(face.UserIndex1, face);
            }



            vertices = OffsetPoly.GetPolyVertices();
            timer.ShowAndReStart("Time to SplitMeshesAtEdges");

            int size = vertices.Size;
            int processorCount = Environment.ProcessorCount;
            // Vertices are placed in parallel, and each range moves only its own vertices. A
            // lamina vertex takes the mean of its start point plus ShellDistance times each
            // starting edge's auxiliary normal. Other vertices take the mean of the offset surface
            // evaluated at each edge's UV when any exist, with the normal mean as a fallback.
            // Example: three edges with normals n1, n2, n3 and ShellDistance 2 give P + 2(n1 + n2
            // + n3)/3.
            Parallel.ForEach(Partitioner.Create(0, size, Math.Max(1, size / processorCount)), range =>
            {
                var edges = new IwTArray<IwPolyEdge>();
                
                for (int j = range.Item1; j < range.Item2; j++)
                {
                    var vert = vertices[j];
                    vert.GetStartingPolyEdges(edges);

                    var count = 0;
                    var countAl = 0;
                    var avePointTri = IwVector3d.Zero;
                    var avePoint = IwVector3d.Zero;
                    foreach (var edge in edges)
                    {
                        var origNorm = edge.GetAuxNormal();

                        avePoint += edge.StartPoint + ShellDistance * origNorm;
                        countAl++;
                        var face = edge.PolyFace;
                        if (face != null)
                        {
                            if (!indexToFaceMap.ContainsKey(face.UserLong1))
                            {
                                IwAssert.Fails("Problem With Index");
                            }
                            else
                            {
                                var polyFaceFace = indexToFaceMap[face.UserLong1];
                                if (polyFaceFace != null)
                                {
                                    var origSurface = polyFaceFace.Surface;
                                    // OffsetSurfaces is indexed directly, so a surface missing
                                    // from it throws.
                                    var offsetSurface = OffsetSurfaces[origSurface];
                                    if (offsetSurface != null)
                                    {


                                        var auxDataUv = edge.AuxillaryEdgeData as IwPolyVertAuxData;

                                        var buv = auxDataUv.m_vUV;
                                        offsetSurface.EvaluatePoint(buv, out var pPoint);
                                        avePointTri += pPoint;
                                        count++;
                                    }
                                }
                            }
                        }
                    }
                    if (countAl > 0 && vert.IsLaminaVertex())
                    {
                        var finalPoint = avePoint / countAl;
                        vert.Point = finalPoint;
                    }
                    else if (count > 0)
                    {
                        var finalPoint = avePointTri / count;
                        vert.Point.DistanceBetween(finalPoint);
                        vert.Point = finalPoint;
                    }
                    else if (countAl > 0)
                    {
                        var finalPoint = avePoint / countAl;
                        vert.Point = finalPoint;

                    }

                }

            });
            timer.ShowAndReStart("After offset each vertex Point");
        }
        else
        {
            // Without a B-rep, as after the mesh constructor, every vertex takes the normal-based
            // mean.
            var vertices2 = OffsetPoly.GetPolyVertices();
            var edges = new IwTArray<IwPolyEdge>();
            foreach (var vert in vertices2)
            {
                vert.GetStartingPolyEdges(edges);

                var count = 0;
                var avePoint = IwVector3d.Zero;
                foreach (var edge in edges)
                {
                    var origNorm = edge.GetAuxNormal();

                    avePoint += edge.StartPoint + ShellDistance * origNorm;
                    count++;
                }

                if (count > 0)
                {
                    var finalPoint = avePoint / count;
                    vert.Point = finalPoint;
                }
            }
            timer.ShowAndReStart(" Simple Offset");
        }

        // Each offset edge's normal is set to point from its start back to the original start. A
        // start vertex that did not move borrows the displacement of the edge's end, so the normal
        // is not zero; if neither end moved, an assertion is raised.
        foreach (var edge in OffsetPoly.GetPolyEdges())
        {
            var tessEdge = OffsetToTessMap[edge];
            if (tessEdge == null)
            {
                IwAssert.Fails();
            }
            else
            {
                var n = edge.StartPoint - tessEdge.StartPoint;


                if (n.LengthSquared() < 1.0e-24)
                {
                    n = edge.EndPoint - tessEdge.EndPoint;

                    if (n.LengthSquared() > 1.00e-24)
                    {
                        edge.StartVertex.Point = tessEdge.StartPoint + n;
                    }
                    else
                    {
                        IwAssert.Fails("BuildOffsetPoly - bad normal");
                    }
                }
                edge.SetNormal(tessEdge.StartPoint - edge.StartPoint);
            }
        }
        timer.ShowAndReStart("Set all normals");

        // The corners are vertices of TessellatedPoly, not of OffsetPoly; FillInConcaveVertices2
        // maps their edges through GetOffsetOfTess.
        var corners = FindConvexCorners();
        timer.ShowAndReStart("Find Concave Corners");


        // Edge bands go in before the corner spheres, and degenerate faces are removed last.
        FillInConcaveEdges(150);
        FillInConcaveVertices2(corners);

        OffsetPoly.RemoveDegenerateFaces(360);
        timer.ShowAndReStart("BuildOffsetPoly");

    }

    /// <summary>
    /// For each given original vertex that has a mapped offset edge whose start vertex starts a
    /// lamina edge with a traceable loop in OffsetPoly, copies a full sphere of radius
    /// |ShellDistance| centred on that vertex into OffsetPoly. Resolution is the circumference over
    /// half of MaximumEdgeLengthAbsolute, clamped to 12..100. Example: |ShellDistance| 2 and
    /// MaximumEdgeLengthAbsolute 5 give 2π·2/2.5 = 5.03, floored to 5 and raised to 12, with 6 as
    /// the second count.
    /// </summary>
    internal void FillInConcaveVertices2(IwTArray<IwPolyVertex> concaveCorners)
    {

        var lamaVerts = new IwTArray<IwPolyEdge>();
        var loopArray = new IwTArray<IwTArray<IwPolyEdge>>();
        var loopStartVerts = new IwTArray<IwPolyVertex>();
        var tessEdges = new IwTArray<IwPolyEdge>();
        foreach (var corner in concaveCorners)
        {
            corner.GetStartingPolyEdges(lamaVerts);
            IwPolyEdge lamaStart = null;
            foreach (var edge in lamaVerts)
            {
                var tessEdge = GetOffsetOfTess(edge);
                if (tessEdge != null)
                {

                    tessEdge.StartVertex.GetStartingPolyEdges(tessEdges);
                    foreach (var tess in tessEdges)
                    {
                        if (tess.IsLamina())
                        {
                            lamaStart = tess;
                            break;
                        }
                    }

                }

                if (lamaStart != null)
                {
                    break;
                }
            }

            if (lamaStart != null)
            {
                var allLamaEdges = new IwTArray<IwPolyEdge>();
                OffsetPoly.GetLaminaEdges(allLamaEdges);
                var laminaLoop = new IwTArray<IwPolyEdge>();
                var found = IwPolyBrep.FindLaminaLoop(allLamaEdges, lamaStart, laminaLoop, false);
                if (found)
                {
                    loopArray.Add(laminaLoop);
                    loopStartVerts.Add(corner);
                }
            }
        }

        for (int i = 0; i < loopArray.Size; i++)
        {
            var center = loopStartVerts[i];
            var toDropTo = Math.Abs(ShellDistance);
            var axis = new IwAxis2Placement(center.Point);
            var newBrep = new IwPolyBrep(OffsetPoly.Tolerance);
            var make = new IwPolyModelerPrimitives(newBrep);

            var usedNum = (int)Math.Floor((2 * Math.PI * toDropTo) / (MaximumEdgeLengthAbsolute / 2.00));
            usedNum = Math.Max(usedNum, 12);
            usedNum = Math.Min(usedNum, 100);
            make.CreateSphere(toDropTo, usedNum, usedNum / 2, axis);

            OffsetPoly.CopyFacesFrom(newBrep, newBrep.GetPolyFaces(), true, true, null, null, false, false);
            newBrep.Dispose();
        }

        // Normals and points are refreshed once, and only when at least one sphere was added.
        if (loopArray.Size > 0)
        {
            OffsetPoly.UpdateNormalsAndPoints();
        }

    }
    /// <summary>
    /// Alternative corner fill. For each corner with a traceable lamina loop, it makes a temporary
    /// face over the loop and quad-paves it against a dense sphere mesh of radius |ShellDistance|
    /// around the corner. It drops paved faces that touch the boundary, pushes the remaining
    /// interior vertices onto the sphere and points edge normals at the centre. The patches are
    /// copied into OffsetPoly, which is then sewn.
    /// </summary>
    internal void FillInConcaveVertices(IwTArray<IwPolyVertex> concaveCorners)
    {
        var lamaVerts = new IwTArray<IwPolyEdge>();
        var loopArray = new IwTArray<IwTArray<IwPolyEdge>>();
        var loopStartVerts = new IwTArray<IwPolyVertex>();
        var tessEdges = new IwTArray<IwPolyEdge>();
        foreach (var corner in concaveCorners)
        {
            corner.GetStartingPolyEdges(lamaVerts);
            IwPolyEdge lamaStart = null;
            foreach (var edge in lamaVerts)
            {
                var tessEdge = GetOffsetOfTess(edge);
                if (tessEdge != null)
                {

                    tessEdge.StartVertex.GetStartingPolyEdges(tessEdges);
                    foreach (var tess in tessEdges)
                    {
                        if (tess.IsLamina())
                        {
                            lamaStart = tess;
                            break;
                        }
                    }

                }

                if (lamaStart != null)
                {
                    break;
                }
            }

            if (lamaStart != null)
            {
                var allLamaEdges = new IwTArray<IwPolyEdge>();
                OffsetPoly.GetLaminaEdges(allLamaEdges);
                var laminaLoop = new IwTArray<IwPolyEdge>();
                var found = IwPolyBrep.FindLaminaLoop(allLamaEdges, lamaStart, laminaLoop, false);
                if (found)
                {
                    loopArray.Add(laminaLoop);
                    loopStartVerts.Add(corner);
                }
            }
        }

        var polyBreps = new IwTArray<IwPolyBrep>();

        for (int i = 0; i < loopArray.Size; i++)
        {
            var loop = loopArray[i];
            var center = loopStartVerts[i];
            var toDropTo = Math.Abs(ShellDistance);
            var axis = new IwAxis2Placement(center.Point);
            var newBrep = new IwPolyBrep(OffsetPoly.Tolerance);
            var make = new IwPolyModelerPrimitives(newBrep);
            make.CreateSphere(toDropTo, 200, 100, axis);

            newBrep.FixTriangulation(out var numTris);
            // The sphere brep is disposed once its mesh exists, and the mesh itself is disposed
            // when the using block ends.
            using (var mesh = newBrep.CreateMeshStructureFromPolyBrep(true, true))
            {
                newBrep.Dispose();

                var facesToFill = new IwTArray<IwPolyFace>();
                var pshell = loop[0].PolyFace.PolyShell;
                OffsetPoly.MakePolyFaceFromLaminaAndWireEdges(pshell, loop, out var fillFace);
                if (fillFace == null)
                {
                    continue;
                }

                IwPolyBrep makeQuad;
                try
                {
                    facesToFill.Add(fillFace);
                    IwQuadPaving.QuadFillFacesWithPaving(OffsetPoly, mesh, 10000, 3, facesToFill, true, false,
                        out var isOkToFixAtPointsInAndOut, out var isOkToFixSmallEdges, out makeQuad, out var delFac, false, false);
                }
                finally
                {
                    // The temporary fill face is removed even if paving throws.
                    OffsetPoly.DeletePolyFace(fillFace, false, true, true);
                }

                if (makeQuad == null)
                {
                    continue;
                }

                var boundaryFaces = new IwTArray<IwPolyFace>();
                var quadFaces = makeQuad.GetPolyFaces();
                var faceEdges = new IwTArray<IwPolyEdge>();
                foreach (var quadFace in quadFaces)
                {
                    quadFace.GetPolyEdges(faceEdges);
                    var touchesBoundary = false;
                    foreach (var edge in faceEdges)
                    {
                        if (edge.IsLamina())
                        {
                            touchesBoundary = true;
                        }
                        if (edge.StartVertex.IsLaminaVertex())
                        {
                            touchesBoundary = true;
                        }
                    }
                    if (touchesBoundary)
                    {
                        boundaryFaces.Add(quadFace);
                    }
                }
                makeQuad.DeletePolyFaces(boundaryFaces, false, true, true);

                foreach (var vert in makeQuad.GetPolyVertices())
                {
                    if (!vert.IsLaminaVertex())
                    {
                        // Moves an interior vertex to exactly |ShellDistance| from the corner
                        // along its current direction; a vertex 2.3 away with |ShellDistance| 2
                        // moves in to 2.
                        var dir = vert.Point - center.Point;
                        dir.Unitize();
                        dir *= Math.Abs(ShellDistance);
                        vert.Point = center.Point + dir;
                    }
                }

                makeQuad.FixTriangulation(out numTris);
                foreach (var edge in makeQuad.GetPolyEdges())
                {
                    edge.SetNormal(center.Point - edge.StartPoint);
                }
                polyBreps.Add(makeQuad);
            }
        }

        var anyAdded = false;
        foreach (var polyBrep in polyBreps)
        {
            OffsetPoly.CopyFacesFrom(polyBrep, polyBrep.GetPolyFaces(), true, true, null, null, false, false);
            anyAdded = true;
            polyBrep.Dispose();
        }

        if (anyAdded)
        {
            OffsetPoly.Sew(OffsetPoly.Tolerance, true, false, false, out _, out _, true, false, null, false);
            OffsetPoly.UpdateNormalsAndPoints();
        }
    }


    /// <summary>
    /// Adds rounded bands across split edges. A lamina edge of OffsetPoly qualifies when its mate
    /// across the same original edge exists and it is convex in the offset direction, with
    /// convexity inverted for inward shells. Arcs are then built around the original edge's start
    /// and end, and a triangle strip joins them. The strips are built in a separate poly, sewn, and
    /// copied into OffsetPoly; the done set stops an edge pair from being handled twice.
    /// </summary>
    internal void FillInConcaveEdges(double concaveAngle)
    {
        var poly = new IwPolyBrep(OffsetPoly.Tolerance);
        var newShell = new IwPolyShell(new IwPolyRegion(poly));

        var allLamaEdges = new IwTArray<IwPolyEdge>();
        OffsetPoly.GetLaminaEdges(allLamaEdges);
        var theStart = new IwTArray<IwVector3d>();
        var theStart2 = new IwTArray<IwVector3d>();
        var theEnd = new IwTArray<IwVector3d>();
        var theEnd2 = new IwTArray<IwVector3d>();
        var done = new HashSet<IwPolyEdge>();
        foreach (var edge in allLamaEdges)
        {
            if (!done.Contains(edge))
            {
                done.Add(edge);

                var edgeOther = GetLaminaMate(edge);
                var tessEdge = GetTessEdge(edge);
                var isConvex = IsEdgeOnOffsetConvex(edge);
                if (ShellDistance < 0)
                {
                    isConvex = !isConvex;
                }
                if (isConvex && edgeOther != null)
                {
                    done.Add(edgeOther);

                    // With the 5-degree minimum, smaller turns produce empty arcs and no strip.
                    ComputeCirclePointsAtEdgeStart(edge, edgeOther, true, 5, theStart, theStart2);
                    ComputeCirclePointsAtEdgeStart(edgeOther, edge, false, 5, theEnd, theEnd2);
                    if (theStart.Size > 0 && theEnd.Size > 0)
                    {
                        CreatePolyFacesForCircles(newShell, theStart, theEnd, theStart2, theEnd2);
                    }
                }
            }
        }
        poly.Sew(poly.Tolerance, true, false, false, out var att, out var acc, true, false, null, false);
        OffsetPoly.CopyFacesFrom(poly, null, false, true, null, null, false, false);
    }

    /// <summary>
    /// Returns vertices of TessellatedPoly where more than two starting edges are split in the
    /// offset and, among those, more than two test as not concave for an outward shell or as
    /// concave for an inward shell, at a 175-degree limit. A zero ShellDistance returns none.
    /// </summary>
    internal IwTArray<IwPolyVertex> FindConvexCorners()
    {
        var vertexs = new IwTArray<IwPolyVertex>();

        var tessVerts = TessellatedPoly.GetPolyVertices();
        var edges = new IwTArray<IwPolyEdge>();
        foreach (var vert in tessVerts)
        {
            vert.GetStartingPolyEdges(edges);
            var cnt = 0;
            var notConcaveCount = 0;
            var concaveCount = 0;
            foreach (var edge in edges)
            {

                if (IsTessEdgeSplitInOffset(edge))
                {
                    cnt++;

                    if (!IsTessEdgeConcave(edge, 175))
                    {
                        notConcaveCount++;
                    }
                    else
                    {
                        concaveCount++;
                    }
                }
            }

            if (cnt > 2)
            {
                if (ShellDistance > 0 && notConcaveCount > 2)
                {
                    vertexs.Add(vert);
                }
                else if (ShellDistance < 0 && concaveCount > 2)
                {
                    vertexs.Add(vert);
                }
            }
        }

        return vertexs;

    }
    /// <summary>
    /// True only for a manifold tessellated edge whose own offset and whose mate's offset both
    /// exist, are usable, and are no longer manifold, so the split has left both sides open.
    /// </summary>
    internal bool IsTessEdgeSplitInOffset(IwPolyEdge edge)
    {
        if (!edge.IsManifold())
        {
            return false;
        }

        var mate = edge.Radial;
        var tEdge = GetOffsetOfTess(edge);
        if (tEdge == null)
        {
            return false;
        }

        if (tEdge.IsManifold())
        {
            return false;
        }

        var tMate = GetOffsetOfTess(mate);
        if (tMate == null)
        {
            return false;
        }

        if (tMate.IsManifold())
        {
            return false;
        }
        return true;

    }

    /// <summary>
    /// For each side, averages the auxiliary normals at both ends and crosses the average with that
    /// side's edge direction, then measures the counterclockwise angle from the first result to the
    /// second about the edge direction; over 180 degrees counts as convex. A missing mate or any
    /// zero vector gives false.
    /// </summary>
    internal bool IsTessEdgeConvex(IwPolyEdge edge)
    {

        var mate = edge.Radial;
        if (mate == null)
        {
            return false;
        }
        var vec1 = edge.GetAuxNormal() + edge.CCWPolyEdge.GetAuxNormal();
        var vec2 = mate.GetAuxNormal() + mate.CCWPolyEdge.GetAuxNormal();
        vec1.UnitizeIfNonZero();
        vec2.UnitizeIfNonZero();

        var vec3 = edge.CCWVector;
        var vec4 = mate.CCWVector;

        var vec5 = vec1 * vec3;
        var vec6 = vec2 * vec4;

        if (vec3.LengthSquared() > 1.0e-24)
        {
            vec3.Unitize();
        }
        else
        {
            return false;
        }
        if (vec5.LengthSquared() > 1.0e-24)
        {
            vec5.Unitize();
        }
        else
        {
            return false;
        }
        if (vec6.LengthSquared() > 1.0e-24)
        {
            vec6.Unitize();
        }
        else
        {
            return false;
        }


        if (vec3.CCWPositiveAngleBetweenInDegrees(vec5, vec6) > 180)
        {
            return true;
        }
        return false;
    }
    /// <summary>
    /// Same construction as IsTessEdgeConvex, but the edge is concave when the angle is below
    /// testAngle; FindConvexCorners passes 175. A missing mate raises an assertion and gives false.
    /// </summary>
    internal bool IsTessEdgeConcave(IwPolyEdge edge, double testAngle)
    {

        var mate = edge.Radial;
        if (mate == null)
        {
            IwAssert.Fails();
            return false;
        }
        var vec1 = edge.GetAuxNormal() + edge.CCWPolyEdge.GetAuxNormal();
        var vec2 = mate.GetAuxNormal() + mate.CCWPolyEdge.GetAuxNormal();
        vec1.UnitizeIfNonZero();
        vec2.UnitizeIfNonZero();

        var vec3 = edge.CCWVector;
        var vec4 = mate.CCWVector;

        var vec5 = vec1 * vec3;
        var vec6 = vec2 * vec4;

        if (vec3.LengthSquared() > 1.0e-24)
        {
            vec3.Unitize();
        }
        else
        {
            return false;
        }
        if (vec5.LengthSquared() > 1.0e-24)
        {
            vec5.Unitize();
        }
        else
        {
            return false;
        }
        if (vec6.LengthSquared() > 1.0e-24)
        {
            vec6.Unitize();
        }
        else
        {
            return false;
        }


        if (vec3.CCWPositiveAngleBetweenInDegrees(vec5, vec6) < testAngle)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Classifies an offset edge by its tessellated edge; an unmapped edge throws from GetTessEdge.
    /// </summary>
    internal bool IsEdgeOnOffsetConvex(IwPolyEdge edge)
    {

        var tedge = GetTessEdge(edge);
        return (IsTessEdgeConvex(tedge));
    }

}
