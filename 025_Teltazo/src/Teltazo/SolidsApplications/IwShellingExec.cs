using Adjacency;
using Teltazo.SolidsSharp;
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
using System.Text;
using System.Threading.Tasks;

namespace Teltazo.SolidsApplications
{

    public partial class IwShellingExec : IwAObject
    {
        /// <summary>
        /// Signed offset distance for each face of OriginalBrep, filled by
        /// SetupFaceOffsetDistances. The sign already includes the face use orientation, and faces
        /// listed as zero-offset map to 0.
        /// </summary>
        public Dictionary<IwFace, double> FaceOffsetDistances = new Dictionary<IwFace, double>();
        /// <summary>
        /// Handed, keyed by surface, to IwOffsetTess.ConvertToPolyBrepUsingOffset when
        /// BuildTessellatedPoly tessellates OriginalBrep.
        /// </summary>
        public Dictionary<IwSurface, IwSurface> OffsetSurfaces = new Dictionary<IwSurface, IwSurface>();

        /// <summary>
        /// Brep constructor. BrepBoundingBox is created before OriginalBrep is assigned because the
        /// OriginalBrep setter writes the brep's box into it, and ObjectSize and every
        /// percentage-based size read that box.
        /// </summary>
        public IwShellingExec(IwBrep originalBrep, double shellDistance, double quadSizePercentage, int shrinkWrapLevels)
        {
            BrepBoundingBox = new IwExtent3d();
            HardEdgeMesh = true;
            OriginalBrep = originalBrep;
            ShellDistance = shellDistance;
            QuadSizePercentage = quadSizePercentage;
            ShrinkWrapLevels = shrinkWrapLevels;
        }

        /// <summary>
        /// Mesh constructor. OriginalBrep is never assigned here, so its setter does not run and
        /// the box comes from the mesh instead. TessellatedPoly is built directly from the mesh, so
        /// this path starts with both TessellatedMesh and TessellatedPoly set. ShrinkWrapLevels
        /// stays 0 and Thicken stays false.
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
        /// Sets only QuadSizePercentage. BrepBoundingBox stays the field-initialised extent until
        /// PointCloudToPoly or the OriginalBrep setter replaces it, so ObjectSize-based sizes are
        /// meaningful only after that.
        /// </summary>
        public IwShellingExec(double quadSizePercent)
        {
            QuadSizePercentage = quadSizePercent;
        }

        double shellDistance;
        /// <summary>
        /// Signed target distance: a negative value shells inward and a positive value shells
        /// outward. Most steps use its absolute value as the distance to reach and its sign to
        /// choose normal directions and which seeds survive.
        /// </summary>
        public double ShellDistance
        {
            get
            {
                return shellDistance;
            }
            set
            {
                shellDistance = value;
            }
        }

        /// <summary>
        /// A ShellDistance of exactly zero makes both IsShellToInside and IsShellToOutside false.
        /// </summary>
        public bool IsShellToInside
        {
            get
            {
                return ShellDistance < 0.0;
            }
        }

        public bool IsShellToOutside
        {
            get
            {
                return ShellDistance > 0.0;
            }
        }

        double collapseSize;
        /// <summary>
        /// Set inside PointCloudToPoly (2.5 × QuadSizeAbsolute) and inside PointCloudOffsetCreation
        /// (2/3 × QuadSizeAbsolute), then passed to the marching cubes step and to
        /// SolidOffsetParameters.
        /// </summary>
        public double CollapseSize
        {
            get
            {
                return collapseSize;
            }
            set
            {
                collapseSize = value;
            }
        }

        double clearanceDistance;
        /// <summary>
        /// In PointCloudOffsetCreationSimple, a clearance larger than |ShellDistance| raises the
        /// lower measuring band to 0.9 × ClearanceDistance.
        /// </summary>
        public double ClearanceDistance
        {
            get
            {
                return clearanceDistance;
            }
            set
            {
                clearanceDistance = value;
            }
        }


        /// <summary>
        /// Chord height tolerance, expressed as a percentage of ObjectSize.
        /// </summary>
        public double ChordHeightPercent = 1.0;

        /// <summary>
        /// Example: ChordHeightPercent 1 with ObjectSize 200 gives 1 × 200 / 100 = 2 model units.
        /// </summary>
        public double ChordHeightAbsolute
        {
            get
            {
                return ChordHeightPercent * ObjectSize / 100;
            }
        }

        /// <summary>
        /// Quad size as a percentage of ObjectSize. It also selects rows of the settings tables in
        /// BuildTessellatedPoly and PointCloudOffsetCreation.
        /// </summary>
        public double QuadSizePercentage = 5.0;

        /// <summary>
        /// Half the absolute quad size. With QuadSizePercentage 5 and ObjectSize 200,
        /// QuadSizeAbsolute is 10 and this property is 5.
        /// </summary>
        public double MaximumEdgeLengthAbsolute
        {
            get
            {
                return QuadSizeAbsolute / 2.0;
            }
        }
        public double QuadSizeAbsolute
        {
            get
            {
                return QuadSizePercentage * ObjectSize / 100;
            }
        }

        int shrinkWrapLevels;
        public int ShrinkWrapLevels
        {
            get
            {
                return shrinkWrapLevels;
            }
            set
            {
                shrinkWrapLevels = value;
            }
        }

        bool hardEdgeMesh;
        public bool HardEdgeMesh
        {
            get
            {
                return hardEdgeMesh;
            }
            set
            {
                hardEdgeMesh = value;
            }
        }

        public IwExtent3d BrepBoundingBox = new IwExtent3d();
        /// <summary>
        /// Largest component of the bounding box diagonal. For the default box from -50 to 50 that
        /// is used when OriginalBrep is null, this is 100.
        /// </summary>
        public double ObjectSize { get { return BrepBoundingBox.DiagonalVector.MaxDimension; } }

        bool thicken;

        public bool Thicken
        {
            get
            {
                return thicken;
            }
            set
            {
                thicken = value;
            }
        }

        IwBrep originalBrep;
        /// <summary>
        /// The setter keeps BrepBoundingBox in step with the brep. A non-null brep gets an accurate
        /// box; null gets a fixed cube from -50 to 50 on each axis, so ObjectSize never reads an
        /// empty extent.
        /// </summary>
        public IwBrep OriginalBrep
        {
            get
            {
                return originalBrep;
            }
            set
            {
                originalBrep = value;
                if (originalBrep != null)
                {
                    originalBrep.CalculateBoundingBox(ref BrepBoundingBox, bAccurate: true);
                }
                else
                {
                    // Init clears the previous extent before the two corners are added, so nothing
                    // from an earlier brep survives.
                    BrepBoundingBox.Init();
                    BrepBoundingBox.AddPoint3d(new IwVector3d(-50, -50, -50));
                    BrepBoundingBox.AddPoint3d(new IwVector3d(50, 50, 50));
                }
            }
        }

        IwPolyBrep tessellatedPoly;
        public IwPolyBrep TessellatedPoly
        {
            get
            {
                return tessellatedPoly;
            }
            set
            {
                tessellatedPoly = value;
            }
        }

        IwMesh tessellatedMesh;
        public IwMesh TessellatedMesh
        {
            get
            {
                return tessellatedMesh;
            }
            set
            {
                tessellatedMesh = value;
            }
        }

        IwPolyBrep offsetPoly;

        public IwPolyBrep OffsetPoly
        {
            get
            {
                return offsetPoly;
            }
            set
            {
                offsetPoly = value;
            }
        }

        IwMesh offsetMesh;
        public IwMesh OffsetMesh
        {
            get
            {
                return offsetMesh;
            }
            set
            {
                offsetMesh = value;
            }
        }

        /// <summary>
        /// Edge correspondence between TessellatedPoly and OffsetPoly. BuildOffsetPoly fills both
        /// maps together by edge position, so each map is the inverse of the other.
        /// </summary>
        public Dictionary<IwPolyEdge, IwPolyEdge> TessToOffsetMap = new Dictionary<IwPolyEdge, IwPolyEdge>();
        public Dictionary<IwPolyEdge, IwPolyEdge> OffsetToTessMap = new Dictionary<IwPolyEdge, IwPolyEdge>();

        /// <summary>
        /// Returns null when the tessellated edge has no mapped offset edge, when the mapped edge
        /// has been disposed, or when it is now a wire. Callers therefore only receive offset edges
        /// that are still live and not wires.
        /// </summary>
        public IwPolyEdge GetOffsetOfTess(IwPolyEdge tessEdge)
        {
            if (!TessToOffsetMap.ContainsKey(tessEdge))
            {
                return null;
            }
            IwPolyEdge res = TessToOffsetMap[tessEdge];
            if (res.IsDisposed)
            {
                return null;
            }

            if (res.IsWire())
            {
                return null;
            }

            return res;
        }

        /// <summary>
        /// For each face of shellFacesBrep, steps off the parameter midpoint of every edge use by
        /// 100 × tolerance and asks the topology solver for the nearest entity of shellBrep from
        /// each such point. The first face found over all of those points becomes that face's
        /// entry. A face with no face hit adds nothing, and the same shellBrep face can be added
        /// for several faces.
        /// </summary>
        public static IwTArray<IwFace> FindFaceCoincidences(IwBrep shellBrep, IwBrep shellFacesBrep)
        {
            IwTArray<IwFace> coincidenceFaces = new IwTArray<IwFace>();
            IwSolutionArray sols = new IwSolutionArray(5);
            IwVector3d startPoint = default(IwVector3d);
            IwVector3d startTangent = default(IwVector3d);
            IwVector3d fromPnt = default(IwVector3d);
            foreach (IwFace face in shellFacesBrep.GetFaces())
            {
                IwTArray<IwEdgeuse> upwardEdgeUses = face.GetUpwardEdgesuses();
                IwTArray<IwVector3d> startPoints = IwVector3d.CreateArray();
                IwTArray<IwVector3d> edgeTangents = IwVector3d.CreateArray();
                foreach (IwEdgeuse edgeUse in upwardEdgeUses)
                {
                    IwExtent1d edgeInterval = edgeUse.Edge.Interval;
                    // The step-off point and its tangent come back through the ref arguments. They
                    // are collected for every edge use before any solving is done.
                    int ok = edgeUse.EvaluateBinormalStepOff(edgeInterval.Evaluate(0.5), shellFacesBrep.Tolerance * 100, ref startPoint, ref startTangent, ref fromPnt);
                    startPoints.Add(startPoint);
                    edgeTangents.Add(startTangent);
                }
                IwFace firstFace = null;
                foreach (IwVector3d pnt in startPoints)
                {
                    // Minimising with a single requested solution and a very large distance bound
                    // finds the closest entity with no practical cut-off. Only solutions whose
                    // first object is an IwFace are kept.
                    IwTopologySolver.BrepPointSolveFacesFirst(shellBrep, pnt, IwSolverOperationType.IW_SO_MINIMIZE,
                        IwSolutionRequestedType.IW_SR_SINGLE, shellBrep.Tolerance, 1.7976931348623158e+307, null, sols);
                    foreach (IwSolution sol in sols)
                    {
                        IwSolutionObjectsStruct objects = sol.m_apObjects;
                        IwFace temp2 = objects[0] as IwFace;
                        if (temp2 != null)
                        {
                            if (firstFace == null)
                            {
                                firstFace = temp2;
                            }
                        }
                    }
                }
                if (firstFace != null)
                {
                    coincidenceFaces.Add(firstFace);
                }
            }
            return coincidenceFaces;
        }


        /// <summary>
        /// Uses Dictionary.Add, so calling it again without clearing FaceOffsetDistances throws for
        /// faces that are already present. OriginalBrep must be set.
        /// </summary>
        public void SetupFaceOffsetDistances(HashSet<IwFace> zeroOffsetFaces)
        {
            IwTArray<IwFace> faces = OriginalBrep.GetFaces();

            for (int i = 0; i < faces.Size; i++)
            {
                IwFace face = faces[i];
                IwFaceuse fu = face.UpwardFaceuse;
                // Picks the face use that does not bound the infinite region, so the sign applied
                // below is taken relative to the solid's own side of the face.
                if (fu.Shell.Region == OriginalBrep.InfiniteRegion)
                {
                    fu = fu.OtherFaceuse;
                };
                double uw = ShellDistance;
                // Example: ShellDistance 3 on a face whose chosen face use is reversed stores -3.
                // A face in zeroOffsetFaces stores 0 whatever its orientation.
                if (fu.Orientation == IwOrientationType.IW_TO_REVERSED)
                {
                    uw = -uw;
                }

                if (zeroOffsetFaces.Contains(face))
                {
                    uw = 0.0;
                }
                FaceOffsetDistances.Add(face, uw);

            }
        }

        /// <summary>
        /// Reads the normal stored in the edge's own auxiliary data, which must be an
        /// IwPolyVertNormal.
        /// </summary>
        IwVector3d GetTessNormalForOffset(IwPolyEdge tessEdge)
        {
            IwPolyVertNormal data = tessEdge.AuxillaryEdgeData as IwPolyVertNormal;
            return data.m_vNormal;
        }

        /// <summary>
        /// Reads the normal from the CCWPolyEdge's auxiliary data rather than from the edge itself.
        /// Paired with GetTessNormalForOffset, this gives the normals stored on two consecutive
        /// edges of a face.
        /// </summary>
        IwVector3d GetAuxNormalForOffset(IwPolyEdge offsetEdge)
        {
            IwPolyVertNormal data = offsetEdge.CCWPolyEdge.AuxillaryEdgeData as IwPolyVertNormal;
            return data.m_vNormal;
        }

        /// <summary>
        /// Maps an offset edge to its tessellated edge. The Dictionary indexer throws for an
        /// unmapped key, so the null check only catches a stored null.
        /// </summary>
        private IwPolyEdge GetTessToOffset(IwPolyEdge offsetEdge)
        {
            IwPolyEdge res = OffsetToTessMap[offsetEdge];
            if (res == null)
            {
                IwAssert.Fails();
            }
            return res;
        }

        /// <summary>
        /// Walks from the offset edge to its tessellated edge, then to that edge's radial partner,
        /// then to the partner's offset edge. It returns null at the first missing link: a lamina
        /// edge, no radial, or an offset edge that GetOffsetOfTess rejects.
        /// </summary>
        private IwPolyEdge GetOffsetRadialEdge(IwPolyEdge offsetEdge)
        {
            IwPolyEdge offsetTess = OffsetToTessMap[offsetEdge];
            if (offsetTess == null)
            {
                IwAssert.Fails();
                return null;
            }
            if (offsetTess.IsLamina()) return null;
            IwPolyEdge offsetTessRaxdial = offsetTess.Radial;
            if (offsetTessRaxdial == null) return null;
            IwPolyEdge offsetRadial = GetOffsetOfTess(offsetTessRaxdial);
            if (offsetRadial == null) return null;

            return offsetRadial;
        }

        /// <summary>
        /// Tessellates OriginalBrep into TessellatedPoly. The edge-length and collapse limits are
        /// chosen from QuadSizePercentage, the pieces are sewn, and the faces next to any edge
        /// still too long are deleted. Only the final poly is assigned to the property.
        /// </summary>
        public void BuildTessellatedPoly()
        {
            // Topological edges and vertices are removed before the checks and ID generation, so
            // both operate on the cleaned brep.
            OriginalBrep.RemoveTopologicalEdgesAndVertices(false);

            HiPerfTimer tim = new HiPerfTimer();
            tim.Start();

            IwProgressPrinter progress = new IwProgressPrinter();
            foreach (IwFace face in OriginalBrep.GetFaces())
            {
                IwExtent2d faceTrimExtent = new IwExtent2d();
                faceTrimExtent.Init();
                face.CalculateUVDomainFromTrimCurves(ref faceTrimExtent);
                IwExtent2d surfDomain = face.Surface.NaturalUVDomain;
                // The trimmed UV extent must lie inside the surface's natural domain. A face that
                // breaks this only raises an assertion, and the loop goes on.
                if (!faceTrimExtent.IsContainedBy(surfDomain))
                {
                    IwAssert.Fails();

                }
            }

            OriginalBrep.IDMappersGenerateUniqueIDs();

            // Defaults that are kept when QuadSizePercentage lies strictly between 0.5 and 1.
            double minCollapse = ObjectSize / 200;

            double cseTopology = 15;
            

            // Coarser quads give a larger collapse length. At 2% or more the settings are 25 and
            // ObjectSize/50; from 1% up to 2% they are 20 and ObjectSize/100; at 0.5% or less they
            // are 15 and ObjectSize/200.
            if (QuadSizePercentage >= 2.0)
            {
                cseTopology = 25;
                minCollapse = ObjectSize / 50.0;
            }
            else if (QuadSizePercentage >= 1.0)
            {
                cseTopology = 20;
                minCollapse = ObjectSize / 100.0;
            }
            else if (QuadSizePercentage <= 0.5)
            {
                cseTopology = 15;
                minCollapse = ObjectSize / 200.0;
            }
            else if (QuadSizePercentage <= 0.25)
            {
                cseTopology = 10;
                minCollapse = ObjectSize / 400.0;
            }

            // Example: ObjectSize 200 and QuadSizePercentage 5 give MaximumEdgeLengthAbsolute 5,
            // so 5 / 2 = 2.5. Percentage 5 takes the ≥2 branch, giving minCollapse 4, so the limit
            // is max(2.5, 4) = 4.
            double maximumEdgeForPoly = Math.Max(MaximumEdgeLengthAbsolute / 2.0, minCollapse);

            double chordHeight = ChordHeightPercent * ObjectSize / 100;

            bool converted = false;
            IwPolyBrep tessellatedPoly = null;
            int conversionCount = 0;
            // The poly comes back through the ref argument. The lines that follow use it directly,
            // so the conversion must produce it.
            IwOffsetTess.ConvertToPolyBrepUsingOffset(OriginalBrep, OffsetSurfaces, chordHeight, cseTopology, maximumEdgeForPoly, 0, false, false,
                ref converted, ref tessellatedPoly, ref conversionCount);

            progress.printToConsole($"Tessellated poly has {tessellatedPoly.GetPolyEdges().Size} polyedges",
                tessellatedPoly.GetPolyEdges().Size, 1000);

            IwTArray<IwPolyEdge> polyedges = tessellatedPoly.GetPolyEdges();

            // Counts edges above maximumEdgeForPoly for the console report only; nothing below
            // depends on these totals.
            int countLong = 0;
            double avgLong = 0;
            foreach (IwPolyEdge e in polyedges)
            {
                double len = e.Length();
                if (len > maximumEdgeForPoly)
                {
                    avgLong += len;
                    countLong++;
                }
            }
            if (countLong > 0)
            {
                Console.WriteLine("Long Edges " + countLong + " of max size " + maximumEdgeForPoly + " with avg size " + avgLong / countLong);
            }

            tessellatedPoly.IDMappersGenerateUniqueIDs();
            int numberOfSeams = 0;
            int numberOfSewPrefs = 0;
            // Sewing joins the face-by-face tessellations along shared boundaries. The edges are
            // read again afterwards, so the long-edge test sees the sewn edges.
            tessellatedPoly.Sew(tessellatedPoly.Tolerance, true, false, false, ref numberOfSeams, ref numberOfSewPrefs, true, true, null, false);

            IwTArray<IwPolyEdge> polyEdgesNew = tessellatedPoly.GetPolyEdges();

            bool needsColapse = false;
            // The deletion threshold is three times minCollapse. With minCollapse 4, only edges
            // longer than 12 trigger it.
            foreach (IwPolyEdge pe in polyEdgesNew)
            {
                if (pe.Length() > 3.0 * minCollapse)
                {
                    needsColapse = true;
                    IwAssert.Message("Long Edges found to collapse");
                    break;
                }
            }

            if (needsColapse)
            {

                // A HashSet keeps a face that borders two long edges from being listed twice. Both
                // faces beside each long edge are taken, and the radial face only when the edge
                // has one.
                HashSet<IwPolyFace> facesToDelete = new HashSet<IwPolyFace>();
                foreach (IwPolyEdge pe in polyEdgesNew)
                {
                    if (pe.Length() > 3.0 * minCollapse)
                    {
                        bool good1 = facesToDelete.Add(pe.PolyFace);
                        if (pe.Radial != null)
                        {
                            bool good2 = facesToDelete.Add(pe.Radial.PolyFace);
                        }
                    }
                }

                // Removes the collected faces, leaving holes where the long edges were.
                tessellatedPoly.DeletePolyFaces(facesToDelete, false, true, true);
            }
            TessellatedPoly = tessellatedPoly;

            tim.ShowAndReStart("PolyBrep Tessellation Stats (should not count isolated edges)");
        }

        /// <summary>
        /// Fills circlePoints with an arc about the tessellated start point of e, running from e's
        /// start point to mate's end point, or the other way round when reverseDirection is set.
        /// circleOrigPoints receives one copy of that centre per arc point. The outputs are left
        /// empty when the two directions are parallel or the angle between them is below
        /// minAngleToMakePoints, and hold a single point when the two points coincide.
        /// </summary>
        public void ComputeCirclePointsAtEdgeStart(IwPolyEdge e, IwPolyEdge mate, bool reverseDirection,
            double minAngleToMakePoints,
            IwTArray<IwVector3d> circlePoints,
            IwTArray<IwVector3d> circleOrigPoints)
        {
            circlePoints.ReSet();
            circleOrigPoints.ReSet();

            IwPolyEdge tessE = GetTessToOffset(e);

            IwVector3d pe = e.StartPoint;
            // Within OffsetPoly's tolerance, the two offset points coincide, so no arc is needed
            // and one point with its centre is returned.
            double eDistance = pe.DistanceBetween(mate.EndPoint);
            if (eDistance < OffsetPoly.Tolerance)
            {
                circlePoints.Add(e.StartPoint);
                circleOrigPoints.Add(tessE.StartPoint);
                return;
            }

            IwVector3d v1, v2;
            v1 = (e.StartPoint - tessE.StartPoint);
            v2 = (mate.EndPoint - tessE.StartPoint);

            if (reverseDirection)
            {
                IwMath.Swap(ref v1, ref v2);
            }
            // A vanishing product of v1 and v2 means the two directions are parallel. The method
            // then returns with both outputs empty, and FillInConcaveEdges skips any pair with an
            // empty side.
            IwVector3d dir = v1 * v2;
            if (dir.LengthSquared() < 1e-24)
            {
                return; //Opposite Directions, nothing to do!!
            }

            dir.Unitize();
            // Angle from v1 to v2, measured counter-clockwise about dir, in degrees.
            double initialAngle = dir.CCWPositiveAngleBetweenInDegrees(v1, v2);

            if (initialAngle < minAngleToMakePoints) return;

            double dist = Math.Max(v1.Length(), v2.Length());

            // Example: dist 10 and ChordHeightAbsolute 2 give (10 - 2) / 10 = 0.8.
            double chordHeightForPoly = (dist - ChordHeightAbsolute) / dist;

            double angleForChordHeight = 0;
            // Lies outside [-1, 1] when ChordHeightAbsolute is more than twice dist, because the
            // ratio equals 1 - h/dist.
            if (chordHeightForPoly < -1.0 || chordHeightForPoly > 1.0) //Chordheight is so big that a simple arc is not possible
            {
                angleForChordHeight = 360.0;
            }
            else
            {
                // Continuing the example, Acos(0.8) ≈ 0.6435 radians, and half of that is ≈
                // 0.3218.
                angleForChordHeight = Math.Acos(chordHeightForPoly) / 2.0;
            }

            // Very large value meaning no edge-length limit, kept when half the maximum edge
            // length already reaches dist.
            double requestedAngleToKeepEdgeLength = 1.7976931348623158e+307;

            if (MaximumEdgeLengthAbsolute / 2.0 < dist)
            {
                // Example: MaximumEdgeLengthAbsolute 5 and dist 10 give 2 × asin(2.5 / 10) ≈
                // 0.5054 radians.
                requestedAngleToKeepEdgeLength = Math.Asin((MaximumEdgeLengthAbsolute / 2.0) / dist) * 2.0;
            }

            // The smaller limit wins. With the numbers above, min(0.3218, 0.5054) = 0.3218
            // radians, which is about 18.4 degrees.
            double requestedAngle = IwMath.RadiansToDegrees(Math.Min(angleForChordHeight, requestedAngleToKeepEdgeLength));

            // Example: an initialAngle of 90 degrees with a step of 18.4 gives 90 / 18.4 ≈ 4.89;
            // adding 1 and truncating yields 5 divisions.
            int ndivs = (int)(initialAngle / requestedAngle + 1.0);

            // Because v1 and v2 were swapped for the reversed case, starting from mate's end point
            // keeps the rotation about dir turning toward e's start point.
            if (reverseDirection)
            {
                circlePoints.Add(mate.EndPoint);
            }
            else
            {
                circlePoints.Add(e.StartPoint);
            }

            circleOrigPoints.Add(tessE.StartPoint);

            if (Math.Abs(initialAngle) < 1e-6)
            {
                return;
            }

            // Each step rotates by initialAngle / ndivs about dir through the tessellated start
            // point. With 90 and 5, that is 18 degrees per step. The loop adds ndivs - 1 = 4
            // interior points, so together with both ends the arc has 6 points, and each has a
            // matching entry in circleOrigPoints.
            IwAxis2Placement rotor = new IwAxis2Placement(false);
            rotor.RotateAboutAxisAtPointDegrees(initialAngle / ndivs, tessE.StartPoint, dir);
            for (int i = 0; i < ndivs - 1; i++)
            {
                IwVector3d temp = rotor.TransformPoint(circlePoints.LastElement);
                circlePoints.Add(temp);
                circleOrigPoints.Add(tessE.StartPoint);

            }

            if (reverseDirection)
            {
                circlePoints.Add(e.StartPoint);
            }
            else
            {
                circlePoints.Add(mate.EndPoint);
            }


            circleOrigPoints.Add(tessE.StartPoint);
        }

        /// <summary>
        /// Builds a triangle strip in shell between two arcs, turning each point into a standalone
        /// vertex of the shell's poly. Nothing happens when either arc is empty or when both are
        /// single points.
        /// </summary>
        public void CreatePolyFacesForCircles(IwPolyShell shell, IwTArray<IwVector3d> circle1,
            IwTArray<IwVector3d> circle2, IwTArray<IwVector3d> circle1OrigPnts, IwTArray<IwVector3d> circle2OrigPnts)
        {
            if (circle1.Size == 0 || circle2.Size == 0)
            {
                return;
            }
            if (circle1.Size <= 1 && circle2.Size <= 1) return;

            IwTArray<IwPolyVertex> verts1 = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyVertex> verts2 = new IwTArray<IwPolyVertex>();
            IwTArray<IwVector3d> vectors1 = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> vectors2 = new IwTArray<IwVector3d>();

            IwPolyBrep poly = shell.PolyBrep;
            double tol = poly.Tolerance;

            IwPolyVertex vrt = null;
            for (int i = 0; i < circle1.Size; i++)
            {
                IwVector3d pnt = circle1[i];
                poly.MakeStandalonePolyVertex(pnt, tol, ref vrt);
                verts1.Add(vrt);
                // Each vertex is paired with the vector from its point back to the tessellated
                // corner it came from. The strip builders receive these vectors together with the
                // vertices.
                vectors1.Add(circle1OrigPnts[i] - pnt);
            }
            IwPolyVertex vrt2 = null;
            for (int i = 0; i < circle2.Size; i++)
            {
                IwVector3d pnt = circle2[i];
                poly.MakeStandalonePolyVertex(pnt, tol, ref vrt2);
                verts2.Add(vrt2);
                vectors2.Add(circle2OrigPnts[i] - pnt);
            }
            IwPolyVertex vstart = verts1[0];

            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();

            // Arcs with equal point counts use the builder for matching vertices; unequal counts
            // use the general strip builder.
            if (verts1.Size == verts2.Size)
            {
                poly.CreateTriangleStripWithMatchingVertices(shell, verts1, verts2, vectors1, vectors2, edges);
            }
            else
            {
                poly.CreateTriangleStripWithVertices(shell, verts1, verts2, vectors1, vectors2, edges);
            }


        }

        /// <summary>
        /// Measures the listed vertices of offMesh against mesh in parallel. Distances and
        /// OrigPoints are sized to one slot per index before the pass starts, and the range handler
        /// writes into them.
        /// </summary>
        public void MeasureMeshVerticesToTessellated(IwMesh offMesh, IwTArray<int> vertexIndices, IwMesh mesh, double minDistance, double maxDistance,
            IwTArray<double> vertexDistances, IwTArray<IwVector3d> vertexOrigPnts)
        {
            MeasureVerticesContext context = new MeasureVerticesContext();
            context.Indices = vertexIndices;
            context.Owner = this;
            context.OffsetMesh2 = offMesh;
            context.TessellatedMesh2 = mesh;
            context.MinDistance = minDistance;
            context.MaxDistance = maxDistance;
            context.Distances = vertexDistances;
            context.OrigPoints = vertexOrigPnts;

            HiPerfTimer tim = new HiPerfTimer();
            tim.Start();
            IwBVHTree tree = context.TessellatedMesh2.BVHTree;
            context.Tolerance = context.TessellatedMesh2.Tolerance;
            int numVerts = context.Indices.Size;
            context.Distances.SetSize(numVerts);
            context.OrigPoints.SetSize(numVerts);
            int numThreads = System.Environment.ProcessorCount;
            // Example: 1000 indices on 8 processors give ranges of 125. With fewer indices than
            // processors the quotient is 0, and Math.Max raises it to 1 so Partitioner.Create
            // receives a valid range size.
            int chunkSize = numVerts / numThreads;
            Parallel.ForEach(Partitioner.Create(0, numVerts, Math.Max(1, chunkSize)), context.ProcessRange);
            tim.ShowAndReStart(EmbeddedResourceLoader.GetString(10882) + numVerts);
        }

        /// <summary>
        /// Measures poly vertices against mesh in parallel, then copies the results into
        /// vertexDistances, keyed by vertex in input order. Dictionary.Add throws if a vertex is
        /// listed twice or is already in the dictionary.
        /// </summary>
        public void MeasurePolyVerticesToTessellated(IwTArray<IwPolyVertex> polyVertices, IwMesh mesh, Dictionary<IwPolyVertex, double> vertexDistances)
        {
            MeasurePolyVerticesContext context = new MeasurePolyVerticesContext();
            context.PolyVertices = polyVertices;
            context.Owner = this;
            context.Mesh = mesh;

            HiPerfTimer tim = new HiPerfTimer();
            tim.Start();
            IwBVHTree tree = context.Mesh.BVHTree;
            context.Tolerance = context.Mesh.Tolerance;
            int numVerts = context.PolyVertices.Size;
            context.Distances = new IwTArray<double>();
            context.Distances.SetSize(numVerts);
            int numThreads = System.Environment.ProcessorCount;
            int chunkSize = numVerts / numThreads;
            Parallel.ForEach(Partitioner.Create(0, numVerts, Math.Max(1, chunkSize)), context.ProcessRange);

            for (int i = 0; i < context.Distances.Size; i++)
            {
                double dist = context.Distances[i];
                IwPolyVertex vertex = context.PolyVertices[i];
                vertexDistances.Add(vertex, dist);
            }
            tim.ShowAndReStart(EmbeddedResourceLoader.GetString(10987) + numVerts);
        }

        /// <summary>
        /// Only faces whose every vertex lies within minDistance become candidates. The range
        /// handler fills RemovedFaces in parallel, and the collected faces are deleted afterwards
        /// on the calling thread.
        /// </summary>
        public void DeleteOffsetFacesCautious(double minDistance, Dictionary<IwPolyVertex, double> vertexDistanceMap)
        {
            DeleteFacesContext context = new DeleteFacesContext();
            context.Owner = this;
            context.MinDistance = minDistance;

            IwTArray<IwPolyFace> faces = OffsetPoly.GetPolyFaces();
            context.CandidateFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyVertex> faceVertices = new IwTArray<IwPolyVertex>();
            foreach (IwPolyFace face in faces)
            {
                face.GetPolyVertices(faceVertices);
                bool hasFarVertex = false;
                foreach (IwPolyVertex vertex in faceVertices)
                {
                    // vertexDistanceMap must hold every vertex of OffsetPoly, because the indexer
                    // throws for a missing key.
                    if (vertexDistanceMap[vertex] > context.MinDistance)
                    {
                        hasFarVertex = true;
                        break;
                    }
                }
                if (!hasFarVertex)
                {
                    context.CandidateFaces.Add(face);
                }
            }

            context.RemovedFaces = new IwTArray<IwPolyFace>();
            if (context.CandidateFaces.Size > 0)
            {
                int numFaces = context.CandidateFaces.Size;
                int numThreads = System.Environment.ProcessorCount;
                // Same range sizing as the other parallel passes: faces divided by processor
                // count, with a minimum of 1.
                Parallel.ForEach(Partitioner.Create(0, numFaces, Math.Max(1, numFaces / numThreads)), context.ProcessRange);
            }

            if (context.RemovedFaces.Size > 0)
            {
                OffsetPoly.DeletePolyFaces(context.RemovedFaces, false, true, true);
            }
        }

        /// <summary>
        /// Deletes every face that has any vertex closer than the limit. The limit is tightMinDist
        /// for vertices on an open boundary and minDistance for the rest.
        /// </summary>
        public void DeleteOffsetFacesAgressive(double minDistance, double tightMinDist, Dictionary<IwPolyVertex, double> vertexDistanceMap)
        {
            IwTArray<IwPolyFace> faces = OffsetPoly.GetPolyFaces();
            IwTArray<IwPolyFace> facesToDelete = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyVertex> faceVertices = new IwTArray<IwPolyVertex>();
            foreach (IwPolyFace face in faces)
            {
                face.GetPolyVertices(faceVertices);
                bool keepFace = true;
                foreach (IwPolyVertex vertex in faceVertices)
                {
                    double dist = vertexDistanceMap[vertex];
                    bool isLamina = vertex.IsLaminaVertex();
                    double limit = minDistance;
                    // Example: with minDistance 4 and tightMinDist 2, a boundary vertex at 3 keeps
                    // its face, while an interior vertex at 3 removes it.
                    if (isLamina)
                    {
                        limit = tightMinDist;
                    }
                    if (dist < limit)
                    {
                        keepFace = false;
                        break;
                    }
                }
                if (!keepFace)
                {
                    facesToDelete.Add(face);
                }
            }
            OffsetPoly.DeletePolyFaces(facesToDelete, false, true, true);
        }

        /// <summary>
        /// Resamples OffsetPoly through a subdivided mesh. It keeps faces whose vertices all
        /// measure within 1% of |ShellDistance|, and stores the result back in OffsetPoly, or null
        /// when fewer than 10 seeds remain. It shares its measuring and banding steps with
        /// PointCloudOffsetCreation but does no marching cubes.
        /// </summary>
        public void PointCloudOffsetCreationSimple(bool useBoundary, bool skipSubdivisionAndSmoothing = false,
            bool skipDroppingToMesh = false, int extraSmoothLevels = 0)
        {
            SimpleOffsetContext context = new SimpleOffsetContext();
            context.Owner = this;
            context.UseBoundary = useBoundary;

            HiPerfTimer tim1 = new HiPerfTimer();
            tim1.Start();

            int numV;
            // Triangulation is fixed before degenerate edges are removed, so the mesh built next
            // gets a valid triangle structure.
            OffsetPoly.FixTriangulation(out numV);

            IwTArray<IwPolyEdge> offsetPolyEdges = IwPolyEdge.CreateArray();
            IwTArray<IwPolyFace> offsetPolyFaces = IwPolyFace.CreateArray();
            OffsetPoly.RemoveDegenerateEdges(OffsetPoly.GetPolyEdges(), OffsetPoly.Tolerance, true, false, offsetPolyEdges, offsetPolyFaces);

            IwMesh m = OffsetPoly.CreateMeshStructureFromPolyBrep(true, false);
            if (useBoundary)
            {
                // Boundary edge strings are searched within 1.2 × |ShellDistance| of
                // TessellatedPoly; for ShellDistance -5 that is 6.
                m.CreateBoundaryEdgeStrings(TessellatedPoly, Math.Abs(ShellDistance) * 1.2);
            }
            IwExtent3d meshBox = m.GetOrCalculateBoundingBox(false, false);
            ((IwAObject)OffsetPoly).Dispose();
            OffsetPoly = null;
            tim1.ShowAndReStart(EmbeddedResourceLoader.GetString(11092));

            // Example: ObjectSize 200 with QuadSizePercentage 5 gives min(5, 200 / 100) = 2 as the
            // subdivision edge limit.
            double maximumEdgeLength = Math.Min(MaximumEdgeLengthAbsolute, ObjectSize / 100.0);
            IwMesh t1 = m.SubdivideTriangleMesh(maximumEdgeLength);
            context.SubdividedMesh = t1;

            // Edge strings have to move to the subdivided mesh before m is disposed, because the
            // vertex classification below reads them from t1.
            m.MoveEdgeStringsToSubdividedMesh(t1);
            ((IwAObject)m).Dispose();

            TessellatedPoly.FixTriangulation(out numV);

            // TessellatedMesh is built from TessellatedPoly only when the mesh constructor did not
            // already supply it.
            if (TessellatedMesh == null)
            {
                TessellatedMesh = TessellatedPoly.CreateMeshStructureFromPolyBrep(false, false);
            }
            tim1.ShowAndReStart(EmbeddedResourceLoader.GetString(11209) + t1.VertexPoints.Size +
                EmbeddedResourceLoader.GetString(11318) + t1.FaceVertexCounts.Size);

            // The measuring band is ±20% of |ShellDistance|: for a distance of 5 it runs from 4 to
            // 6.
            double minFacingDirection = Math.Abs(Math.Abs(shellDistance) - (Math.Abs(shellDistance) / (5.0)));
            double maxFacingDirection = Math.Abs(Math.Abs(shellDistance) + (Math.Abs(shellDistance) / (5.0)));
            if (ClearanceDistance > Math.Abs(ShellDistance))
            {
                minFacingDirection = 0.9 * ClearanceDistance;
            }
            // For a zero shell, the lower bound is made slightly negative so that distances of
            // exactly 0 still pass a strict greater-than test.
            if (Math.Abs(shellDistance) < 1e-12)
            {
                minFacingDirection = -1e-12;
            }
            context.LowerBand = minFacingDirection;
            context.UpperBand = maxFacingDirection;

            IwTArray<double> vertexDistances = new IwTArray<double>();
            context.VertexDistances = vertexDistances;
            IwTArray<IwVector3d> vertexOrigPnts = new IwTArray<IwVector3d>();
            // Only the indices returned here are measured. Entry i of vertexDistances is then read
            // as the distance of vertex i.
            IwTArray<int> ourVerts = t1.GetSemiRandomVertexIndices();
            //t1 is the measured mesh
            MeasureMeshVerticesToTessellated(t1, ourVerts, TessellatedMesh, minFacingDirection, maxFacingDirection,
                vertexDistances, vertexOrigPnts);

            // Collects both end vertices of every boundary string edge. The HashSet ignores
            // vertices shared by consecutive string edges.
            HashSet<int> endCapVertices = new HashSet<int>();
            context.StringVertexSet = endCapVertices;
            IwTArray<IwStringEdge> stringEdges = t1.StringEdges;
            if (stringEdges != null)
            {
                foreach (IwStringEdge se in stringEdges)
                {
                    bool success0 = endCapVertices.Add(se.m_startVertex);
                    bool success1 = endCapVertices.Add(se.m_endVertex);
                }
            }

            HashSet<int> endCapSplitVertices = new HashSet<int>();
            context.SharpVertexSet = endCapSplitVertices;
            foreach (int splitVert in endCapVertices)
            {
                // Only vertices with at least two string edges are tested, and only the first two
                // of those edges are compared.
                IwTArray<IwStringEdge> endCapSEs = t1.VertexGetStringEdges(splitVert);
                if (endCapSEs.Size > 1)
                {
                    IwStringEdge se1 = endCapSEs[0];
                    IwStringEdge se2 = endCapSEs[1];
                    IwVector3d se1v1 = t1.VertexPoints[se1.m_startVertex];
                    IwVector3d se1v2 = t1.VertexPoints[se1.m_endVertex];
                    IwVector3d se2v1 = t1.VertexPoints[se2.m_startVertex];
                    IwVector3d se2v2 = t1.VertexPoints[se2.m_endVertex];
                    IwVector3d se1Tan = se1v2 - se1v1;
                    IwVector3d se2Tan = se2v2 - se2v1;
                    // The second tangent is flipped to the same side as the first, so the angle
                    // lies between 0 and 90. Two edges meeting at 90 degrees are marked sharp
                    // (over 45); two meeting at 30 degrees are not.
                    if (se1Tan.Dot(se2Tan) < 0)
                    {
                        se2Tan = -se2Tan;
                    }
                    if (se1Tan.LengthSquared() < 1e-24) continue;
                    if (se2Tan.LengthSquared() < 1e-24) continue;
                    double angle = se1Tan.AngleBetweenInDegrees(se2Tan);
                    if (angle > 45)
                    { //Angle is so big, will be a concave vertex on the offset
                        bool success4 = endCapSplitVertices.Add(splitVert);
                    }

                }

            }

            // The seed band is ±1% of |ShellDistance|: for 5 it runs from 4.95 to 5.05.
            double offsetDistanceMin = Math.Abs(Math.Abs(ShellDistance)) - Math.Abs(ShellDistance) / 100.0;
            double offsetDistanceMax = Math.Abs(Math.Abs(ShellDistance)) + Math.Abs(ShellDistance) / 100.0;
            context.LowerShellBand = offsetDistanceMin;
            context.UpperShellBand = offsetDistanceMax;

            // For outward shells the normals of t1 are negated in place through DataArray, so the
            // seed normals point back toward the original.
            if (shellDistance > 0)
            {
                int n1 = t1.NormalVectors.Size;
                IwVector3d[] normals = t1.NormalVectors.DataArray;
                for (int n = 0; n < n1; n++)
                {
                    normals[n] = -normals[n];
                }
            }

            IwTArray<int> indsMarked1 = new IwTArray<int>();
            IwTArray<IwVector3d> trueInitialVertices1 = new IwTArray<IwVector3d>();
            IwTArray<double> initialDists1 = new IwTArray<double>();
            IwTArray<IwTArray<IwVector3d>> finalPointVectors = new IwTArray<IwTArray<IwVector3d>>();
            IwTArray<int> addedVertices = new IwTArray<int>();
            context.MarkedIndices = indsMarked1;
            context.SeedPoints = trueInitialVertices1;
            context.SeedWeights = initialDists1;
            context.SeedNormals = finalPointVectors;
            context.MidBandIndices = addedVertices;

            // Vertices inside the narrow shell band become seeds, each with a weight and a
            // one-element normal list. Vertices only inside the wider measuring band go to
            // MidBandIndices for the parallel pass.
            for (int i = 0; i < vertexDistances.Size; i++)
            {
                double vDist = vertexDistances[i];
                if (vDist > offsetDistanceMin && vDist < offsetDistanceMax)
                {
                    indsMarked1.Add(i);
                    trueInitialVertices1.Add(t1.VertexPoints[i]);
                    // With useBoundary set, boundary-string vertices weigh 1000 and sharp string
                    // vertices weigh 100000, against 1 for all others.
                    if (endCapVertices.Contains(i) & useBoundary)
                    {
                        if (endCapSplitVertices.Contains(i))
                        {
                            initialDists1.Add(100 * 1000);
                        }
                        else
                        {
                            initialDists1.Add(100 * 10);
                        }
                    }
                    else { initialDists1.Add(1); }

                    IwTArray<IwVector3d> oNormals = new IwTArray<IwVector3d>(1);
                    oNormals.Add(t1.NormalVectors[i]);
                    finalPointVectors.Add(oNormals);
                }
                else if (vDist > minFacingDirection && vDist < maxFacingDirection)
                {
                    addedVertices.Add(i);
                }
            }
            if (addedVertices.Size > 0)
            {
                int numVerts = addedVertices.Size;
                int numThreads = System.Environment.ProcessorCount;
                Parallel.ForEach(Partitioner.Create(0, numVerts, Math.Max(1, numVerts / numThreads)), context.ProcessRange);
            }

            // The seed points, weights and normals are parallel arrays and must keep equal
            // lengths.
            if (trueInitialVertices1.Size != initialDists1.Size || trueInitialVertices1.Size != finalPointVectors.Size)
            {
                IwAssert.Fails("Wrong number of initial vectors");
            }

            // With fewer than 10 seeds, OffsetPoly is left null; callers must handle that.
            if (trueInitialVertices1.Size < 10)
            {
                OffsetPoly = null;
                return;
            }

            double totLength = 0;
            // Edge topology must exist before MeshEdges can be walked to get the average edge
            // length.
            t1.CreateEdgeTopology();
            foreach (IwMeshEdge me in t1.MeshEdges)
            {
                double len;
                len = t1.VertexPoints[me.startVertex].DistanceBetween(t1.VertexPoints[me.endVertex]);
                totLength += len;
            }

            double averageMeshEdgeLength = totLength / t1.MeshEdges.Size;
            PointCloudRemesher fit = new PointCloudRemesher(trueInitialVertices1, finalPointVectors, (double)averageMeshEdgeLength, initialDists1);

            HashSet<int> uiSmoothHash = new HashSet<int>();
            foreach (int splitVert in indsMarked1)
            {
                bool success3 = uiSmoothHash.Add(splitVert);

            }

            // A triangle is marked for deletion as soon as one of its vertices is not a seed.
            // Indices are stored as i + 1, and each face is added once because of the break.
            IwTArray<int> indexOfTrianglesToKill = new IwTArray<int>();
            IwTArray<int> faceVertIndices = new IwTArray<int>();
            for (int i = 0; i < t1.NumberOfFaces; i++)
            {
                t1.GetVertexIndicesOfFaceIndex(i, faceVertIndices);
                foreach (int faceVert in faceVertIndices)
                {
                    if (!uiSmoothHash.Contains(faceVert))
                    {
                        indexOfTrianglesToKill.Add(i + 1); break;
                    }
                }

            }

            t1.DeleteFaces(indexOfTrianglesToKill);
            OffsetPoly = t1.CreatePolyBrepFromMesh(false);
        }

        /// <summary>
        /// Rebuilds a surface from the vertex positions of pointCloud by two marching cubes passes
        /// and returns it through result. As a side effect it replaces BrepBoundingBox and
        /// CollapseSize.
        /// </summary>
        public void PointCloudToPoly(IwPolyBrep pointCloud, out IwPolyBrep result)
        {
            result = null;


            IwTArray<IwPolyVertex> allPolyVertices = pointCloud.GetPolyVertices();
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
            foreach (IwPolyVertex vertex in allPolyVertices)
            {
                points.Add(vertex.Point);
            }


            PointCloudRemesher file = new PointCloudRemesher(points);
            // The box must be replaced before CollapseSize is computed, because QuadSizeAbsolute
            // reads ObjectSize from it.
            BrepBoundingBox = file.boundingBox;
            CollapseSize = QuadSizeAbsolute * 2.5;
            MeshTopology marcher = file.GenerateMarchingCubes(10);
            file.VectorsToOriginal = new IwTArray<IwTArray<IwVector3d>>();
            // Each normal of the coarse pass is wrapped in its own one-element list, so
            // VectorsToOriginal has one entry per normal.
            for (int i = 0; i < marcher.Normals.Size; i++)
            {
                IwTArray<IwVector3d> normalsToOrginal = new IwTArray<IwVector3d>();
                normalsToOrginal.Add(marcher.Normals[i]);
                file.VectorsToOriginal.Add(normalsToOrginal);

            }
            int gridSize = 500000;
            // The second pass reuses the coarse result, with a grid size of 500000 and
            // QuadSizeAbsolute.
            marcher = file.GenerateMarchingCubes(marcher, gridSize, QuadSizeAbsolute);
            marcher.Compute();

            Dictionary<IwPolyVertex, IwVector3d> vertexNormals;
            HashSet<IwPolyVertex> laminaVertexHash;
            HashSet<IwPolyVertex> wireEdgeVerticesHash;
            IwPolyBrep poly = marcher.ConvertToOutputPoly(BrepBoundingBox, out vertexNormals,
                out laminaVertexHash, out wireEdgeVerticesHash);


            // Built with a weighting of 1.0 and told not to use fake clearance vectors; result is
            // the converted poly.
            SolidOffsetParameters filter = new SolidOffsetParameters(poly, TessellatedMesh, shellDistance, ClearanceDistance,
                CollapseSize, thicken, vertexNormals, 1.0, laminaVertexHash, wireEdgeVerticesHash);
            filter.SetToFakeClearancevectors(false);

            result = poly;
        }

        /// <summary>
        /// Measures the vertices of OffsetPoly against TessellatedMesh, then deletes from poly
        /// every face with no vertex farther than 90% of |ShellDistance|. PointCloudOffsetCreation
        /// calls it with OffsetPoly and TessellatedMesh.
        /// </summary>
        public void RemovePolyFacesTooCloseToMesh(IwPolyBrep poly, IwMesh mesh)
        {
            HiPerfTimer tim = new HiPerfTimer();
            tim.Start();
            IwTArray<IwPolyVertex> vertices = OffsetPoly.GetPolyVertices();
            Dictionary<IwPolyVertex, double> vertexDistances = new Dictionary<IwPolyVertex, double>();
            MeasurePolyVerticesToTessellated(vertices, TessellatedMesh, vertexDistances);

            IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyFace> faces = OffsetPoly.GetPolyFaces();
            // Example: ShellDistance 5 gives 4.5. A face whose vertices lie at 3, 4.2 and 4.4 is
            // deleted; one with a vertex at 4.6 is kept.
            double minAllowedDistance = Math.Abs(ShellDistance) - Math.Abs(ShellDistance) * 0.1;
            IwTArray<IwPolyFace> facesToDelete = new IwTArray<IwPolyFace>();
            foreach (IwPolyFace face in faces)
            {
                face.GetPolyEdges(faceEdges);
                double maxDist = 0;
                foreach (IwPolyEdge edge in faceEdges)
                {
                    // Every start vertex of every face edge must have been measured, because the
                    // indexer throws for a missing key.
                    double dist = vertexDistances[edge.StartVertex];
                    if (dist > maxDist)
                    {
                        maxDist = dist;
                        if (maxDist > minAllowedDistance)
                        {
                            break;
                        }
                    }
                }
                if (!(maxDist > minAllowedDistance))
                {
                    facesToDelete.Add(face);
                }
            }

            if (facesToDelete.Size > 0)
            {
                poly.DeletePolyFaces(facesToDelete, false, true, true);
            }
            tim.ShowAndReStart(EmbeddedResourceLoader.GetString(11501) + facesToDelete.Size +
                EmbeddedResourceLoader.GetString(11586) + faces.Size);
        }

        /// <summary>
        /// Main resampling pass. It turns OffsetPoly into a subdivided mesh, keeps the vertices
        /// measured within toleranceForOffset of |ShellDistance| as weighted seeds, filters them by
        /// side unless Thicken is set, and rebuilds the surface by marching cubes. It then smooths
        /// the surface, slides vertices toward the target distance, and fills holes. OffsetPoly
        /// ends as the result, or null when seeds run out or marching cubes fails.
        /// </summary>
        public void PointCloudOffsetCreation(bool useBoundary, bool skipSubdivisionAndSmoothing, bool skipDroppingToMesh,
            int extraSmoothLevels, double toleranceForOffset)
        {
            OffsetCreationContext context = new OffsetCreationContext();
            context.Owner = this;
            context.UseBoundary = useBoundary;

            HiPerfTimer tim = new HiPerfTimer();
            tim.Start();

            int numV;
            OffsetPoly.FixTriangulation(out numV);

            IwTArray<IwPolyEdge> offsetPolyEdges = IwPolyEdge.CreateArray();
            IwTArray<IwPolyFace> offsetPolyFaces = IwPolyFace.CreateArray();
            OffsetPoly.RemoveDegenerateEdges(OffsetPoly.GetPolyEdges(), OffsetPoly.Tolerance, true, false, offsetPolyEdges, offsetPolyFaces);

            int numTessV;
            TessellatedPoly.FixTriangulation(out numTessV);
            if (TessellatedMesh == null)
            {
                TessellatedMesh = TessellatedPoly.CreateMeshStructureFromPolyBrep(false, false);
            }
            // Faces too close to the original are removed before the mesh conversion, so they
            // never produce seeds.
            RemovePolyFacesTooCloseToMesh(OffsetPoly, TessellatedMesh);

            IwMesh m = OffsetPoly.CreateMeshStructureFromPolyBrep(true, false);
            // Flat per-face normals are set up here; after subdivision, t1's normals become the
            // seed normals.
            m.CreateManyToOneFlatNormals();
            if (useBoundary)
            {
                m.CreateBoundaryEdgeStrings(TessellatedPoly, Math.Abs(ShellDistance) * 1.2);
            }
            // The bounding box is taken now, while the mesh still exists, and used much later to
            // convert the marching cubes result.
            IwExtent3d meshBox = m.GetOrCalculateBoundingBox(false, false);
            ((IwAObject)OffsetPoly).Dispose();
            OffsetPoly = null;
            tim.ShowAndReStart(EmbeddedResourceLoader.GetString(11092));

            double maximumEdgeLength = Math.Min(MaximumEdgeLengthAbsolute, ObjectSize / 100.0);
            IwMesh t1 = m.SubdivideTriangleMesh(maximumEdgeLength);
            context.SubdividedMesh = t1;
            m.MoveEdgeStringsToSubdividedMesh(t1);
            ((IwAObject)m).Dispose();
            tim.ShowAndReStart(EmbeddedResourceLoader.GetString(11209) + t1.VertexPoints.Size +
                EmbeddedResourceLoader.GetString(11318) + t1.FaceVertexCounts.Size);

            // Example: ShellDistance 4 gives a lower band of 0.4 and an upper band of 6. For a
            // zero shell the lower band becomes slightly negative so that zero distances still
            // pass.
            context.LowerBand = Math.Abs(ShellDistance) * 0.1;
            context.UpperBand = Math.Abs(Math.Abs(ShellDistance) + Math.Abs(ShellDistance) / 2.0);
            if (Math.Abs(ShellDistance) < 1e-12)
            {
                context.LowerBand = -1e-12;
            }

            context.VertexDistances = new IwTArray<double>();
            IwTArray<IwVector3d> vertexOrigPnts = new IwTArray<IwVector3d>();
            IwTArray<int> ourVerts = t1.GetSemiRandomVertexIndices();
            MeasureMeshVerticesToTessellated(t1, ourVerts, TessellatedMesh, context.LowerBand, context.UpperBand,
                context.VertexDistances, vertexOrigPnts);
            tim.ShowAndReStart(EmbeddedResourceLoader.GetString(11595));

            context.StringVertexSet = new HashSet<int>();
            IwTArray<IwStringEdge> stringEdges = t1.StringEdges;
            if (stringEdges != null)
            {
                foreach (IwStringEdge se in stringEdges)
                {
                    bool success0 = context.StringVertexSet.Add(se.m_startVertex);
                    bool success1 = context.StringVertexSet.Add(se.m_endVertex);
                }
            }

            context.SharpVertexSet = new HashSet<int>();
            foreach (int splitVert in context.StringVertexSet)
            {
                IwTArray<IwStringEdge> endCapSEs = t1.VertexGetStringEdges(splitVert);
                if (endCapSEs.Size > 1)
                {
                    IwStringEdge se1 = endCapSEs[0];
                    IwStringEdge se2 = endCapSEs[1];
                    IwVector3d se1v1 = t1.VertexPoints[se1.m_startVertex];
                    IwVector3d se1v2 = t1.VertexPoints[se1.m_endVertex];
                    IwVector3d se2v1 = t1.VertexPoints[se2.m_startVertex];
                    IwVector3d se2v2 = t1.VertexPoints[se2.m_endVertex];
                    IwVector3d se1Tan = se1v2 - se1v1;
                    IwVector3d se2Tan = se2v2 - se2v1;
                    if (se1Tan.Dot(se2Tan) < 0)
                    {
                        se2Tan = -se2Tan;
                    }
                    if (se1Tan.LengthSquared() < 1e-24) continue;
                    if (se2Tan.LengthSquared() < 1e-24) continue;
                    if (se1Tan.AngleBetweenInDegrees(se2Tan) > 45)
                    {
                        bool success4 = context.SharpVertexSet.Add(splitVert);
                    }
                }
            }

            // The seed band is |ShellDistance| ± toleranceForOffset: 4 with 0.5 gives 3.5 to 4.5.
            context.LowerShellBand = Math.Abs(Math.Abs(ShellDistance) - toleranceForOffset);
            context.UpperShellBand = Math.Abs(Math.Abs(ShellDistance) + toleranceForOffset);

            // Outward shells negate t1's normals in place, as in the simple variant.
            if (ShellDistance > 0)
            {
                int n1 = t1.NormalVectors.Size;
                IwVector3d[] normals = t1.NormalVectors.DataArray;
                for (int n = 0; n < n1; n++)
                {
                    normals[n] = -normals[n];
                }
            }

            context.SeedPoints = new IwTArray<IwVector3d>();
            context.SeedWeights = new IwTArray<double>();
            context.SeedNormals = new IwTArray<IwTArray<IwVector3d>>();
            context.FarIndices = new IwTArray<int>();

            for (int i = 0; i < context.VertexDistances.Size; i++)
            {
                double vDist = context.VertexDistances[i];
                if (vDist > context.LowerShellBand && vDist < context.UpperShellBand)
                {
                    context.SeedPoints.Add(t1.VertexPoints[i]);
                    if (context.StringVertexSet.Contains(i) & context.UseBoundary)
                    {
                        if (context.SharpVertexSet.Contains(i))
                        {
                            context.SeedWeights.Add(100000);
                        }
                        else
                        {
                            context.SeedWeights.Add(1000);
                        }
                    }
                    else
                    {
                        context.SeedWeights.Add(1);
                    }
                    IwTArray<IwVector3d> oNormals = new IwTArray<IwVector3d>(1);
                    oNormals.Add(t1.NormalVectors[i]);
                    context.SeedNormals.Add(oNormals);
                }
                else if (vDist > context.LowerBand)
                {
                    context.FarIndices.Add(i);
                }
            }
            if (context.FarIndices.Size > 0)
            {
                int numFar = context.FarIndices.Size;
                int numThreads = System.Environment.ProcessorCount;
                Parallel.ForEach(Partitioner.Create(0, numFar, Math.Max(1, numFar / numThreads)), context.ProcessRange);
            }

            if (context.SeedPoints.Size != context.SeedWeights.Size || context.SeedPoints.Size != context.SeedNormals.Size)
            {
                IwAssert.Fails("Wrong number of initial vectors");
            }
            tim.ShowAndReStart(EmbeddedResourceLoader.GetString(11712) + context.SeedPoints.Size);

            if (!Thicken)
            {
                // Without Thicken, the parallel pass sets one keep flag per seed, and seeds are
                // filtered by the sign of ShellDistance.
                ThickenFilterContext filterContext = new ThickenFilterContext();
                filterContext.State = context;
                int numSeeds = filterContext.State.SeedPoints.Size;
                filterContext.KeepFlags = new IwTArray<bool>();
                filterContext.KeepFlags.SetSize(numSeeds);
                int numThreads = System.Environment.ProcessorCount;
                if (numSeeds > 0)
                {
                    Parallel.ForEach(Partitioner.Create(0, numSeeds, Math.Max(1, numSeeds / numThreads)), filterContext.ProcessRange);
                }

                int removedCount = 0;
                // The old arrays are built from the seed arrays before those are reset, and the
                // seed arrays are then refilled from them by index.
                IwTArray<IwVector3d> oldPoints = new IwTArray<IwVector3d>(filterContext.State.SeedPoints);
                filterContext.State.SeedPoints.ReSet();
                IwTArray<double> oldWeights = new IwTArray<double>(filterContext.State.SeedWeights);
                filterContext.State.SeedWeights.ReSet();
                IwTArray<IwTArray<IwVector3d>> oldNormals = new IwTArray<IwTArray<IwVector3d>>(filterContext.State.SeedNormals);
                filterContext.State.SeedNormals.ReSet();
                // A flagged seed survives only for inward shells, and an unflagged seed only for
                // outward shells. A zero ShellDistance drops every seed, which then ends in the
                // fewer-than-10 return.
                for (int i = 0; i < oldPoints.Size; i++)
                {
                    if (filterContext.KeepFlags[i])
                    {
                        if (ShellDistance < 0)
                        {
                            filterContext.State.SeedPoints.Add(oldPoints[i]);
                            filterContext.State.SeedWeights.Add(oldWeights[i]);
                            filterContext.State.SeedNormals.Add(oldNormals[i]);
                        }
                        else
                        {
                            removedCount++;
                        }
                    }
                    else if (ShellDistance > 0)
                    {
                        filterContext.State.SeedPoints.Add(oldPoints[i]);
                        filterContext.State.SeedWeights.Add(oldWeights[i]);
                        filterContext.State.SeedNormals.Add(oldNormals[i]);
                    }
                    else
                    {
                        removedCount++;
                    }
                }
                tim.ShowAndReStart(EmbeddedResourceLoader.GetString(11839) + filterContext.State.SeedPoints.Size +
                    EmbeddedResourceLoader.GetString(11966) + removedCount);
            }

            // With fewer than 10 seeds, OffsetPoly is left null.
            if (context.SeedPoints.Size < 10)
            {
                OffsetPoly = null;
                return;
            }

            double totLength = 0;
            t1.CreateEdgeTopology();
            foreach (IwMeshEdge me in t1.MeshEdges)
            {
                double len;
                len = t1.VertexPoints[me.startVertex].DistanceBetween(t1.VertexPoints[me.endVertex]);
                totLength += len;
            }

            double averageMeshEdgeLength = totLength / t1.MeshEdges.Size;
            PointCloudRemesher remesher = new PointCloudRemesher(context.SeedPoints, context.SeedNormals, averageMeshEdgeLength, context.SeedWeights);
            // Example: QuadSizeAbsolute 6 gives a CollapseSize of 4 and a cube size of 8.4, or 10
            // when boundary strings exist.
            CollapseSize = QuadSizeAbsolute * 2.0 / 3.0;
            double cubeSize = 2.1 * CollapseSize;
            if (context.StringVertexSet.Count > 0)
            {
                cubeSize = 2.5 * CollapseSize;
            }
            MeshTopology marcher = remesher.GenerateMarchingCubes(cubeSize, CollapseSize);
            // A null marching cubes result leaves OffsetPoly null.
            if (marcher == null)
            {
                OffsetPoly = null;
                return;
            }
            tim.ShowAndReStart(EmbeddedResourceLoader.GetString(4192));
            ((IwAObject)t1).Dispose();

            // Normals are flipped for outward shells, matching the negated seed normals above.
            bool flipNormals = ShellDistance > 0;
            marcher.Normals = marcher.ComputeOrientedNormals(flipNormals);
            tim.ShowAndReStart(EmbeddedResourceLoader.GetString(4303));
            marcher.Compute();
            tim.ShowAndReStart(EmbeddedResourceLoader.GetString(4406));

            Dictionary<IwPolyVertex, IwVector3d> vertexNormals;
            HashSet<IwPolyVertex> laminaVertexHash;
            HashSet<IwPolyVertex> wireEdgeVerticesHash;
            IwPolyBrep poly = marcher.ConvertToOutputPoly(meshBox, out vertexNormals, out laminaVertexHash, out wireEdgeVerticesHash);
            // The wire-edge vertex set is passed as the parameter named laminaVertexHash.
            RemoveWiresBetweenWrongLaminaVertices(poly, TessellatedPoly, vertexNormals, wireEdgeVerticesHash);

            SolidOffsetParameters filter = new SolidOffsetParameters(poly, TessellatedMesh, ShellDistance, ClearanceDistance,
                CollapseSize, Thicken, vertexNormals, maximumEdgeLength, laminaVertexHash, wireEdgeVerticesHash);
            bool hasBoundaryStrings = context.StringVertexSet.Count > 0;
            filter.SetToFakeClearancevectors(hasBoundaryStrings);

            // Callers that skip subdivision and smoothing get the unsmoothed marching cubes poly.
            if (skipSubdivisionAndSmoothing)
            {
                OffsetPoly = poly;
                return;
            }

            IwTrianglePolygonSmoothing smoother2 = new IwTrianglePolygonSmoothing(poly);
            int maxEdgesToCollapse = 30;

            // Three identical passes that move only sharp vertices, each bounded by
            // |ShellDistance|.
            smoother2.SmoothSharpVerticesOnly(15, false, false, 5, null, Math.Abs(ShellDistance));
            smoother2.SmoothSharpVerticesOnly(15, false, false, 5, null, Math.Abs(ShellDistance));
            smoother2.SmoothSharpVerticesOnly(15, false, false, 5, null, Math.Abs(ShellDistance));

            // An empty poly at this stage throws a recoverable error.
            if (poly.GetNumberPolyFaces() == 0)
            {
                Console.WriteLine("Empty offset poly right before sharpning");
                IwAssert.Throw(IwThrowExceptions.IW_EXC_RECOVERABLE_ERROR);
            }
            smoother2.TriangleBrep = poly;
            tim.ShowAndReStart(EmbeddedResourceLoader.GetString(4499));

            double dihedralAngleForEdgeMove = 20;

            // Settings table: ≥2% gives 5 edges and 45 degrees; ≥1% gives 5 and 30; ≥0.5% gives 5
            // and 20; ≥0.25% gives 5 and 15; ≥0.125% gives 5 and 10. Below 0.125% the defaults
            // stay at 30 edges and 20 degrees.
            if (QuadSizePercentage >= 2.0)
            {
                maxEdgesToCollapse = 5;
                dihedralAngleForEdgeMove = 45;
            }
            else if (QuadSizePercentage >= 1.0)
            {
                maxEdgesToCollapse = 5;
                dihedralAngleForEdgeMove = 30;
            }
            else if (QuadSizePercentage >= 0.5)
            {
                maxEdgesToCollapse = 5;
            }
            else if (QuadSizePercentage >= 0.25)
            {
                maxEdgesToCollapse = 5;
                dihedralAngleForEdgeMove = 15;
            }
            else if (QuadSizePercentage >= 0.125)
            {
                maxEdgesToCollapse = 5;
                dihedralAngleForEdgeMove = 10;
            }

            // Two identical passes that average vertices along sharp edges, limited to 4 × the
            // mean edge length.
            IwTArray<IwPolyVertex> edgesA = smoother2.SmoothSharpEdgesWithVertexAveraging(
                dihedralAngleForEdgeMove, 4.0 * smoother2.MeanEdgeLength, maxEdgesToCollapse, 1,
                IsShellToInside, IsShellToOutside, null, Math.Abs(ShellDistance));

            IwTArray<IwPolyVertex> edgesB = smoother2.SmoothSharpEdgesWithVertexAveraging(
                dihedralAngleForEdgeMove, 4.0 * smoother2.MeanEdgeLength, maxEdgesToCollapse, 1,
                IsShellToInside, IsShellToOutside, null, Math.Abs(ShellDistance));

            // Slides every vertex along its normal until its measured distance to the original
            // falls within the accepted band (see FindOptimalSliderDistance).
            MeasureAndMoveMesh(poly.GetPolyVertices(), poly, TessellatedMesh, 1.0);

            // Three rounds, each deleting folded face pairs and then filling the resulting lamina
            // holes, using 10 as the hole-filling argument with Thicken and 20 without.
            if (Thicken)
            {
                DeleteEdgesWithOppositeFaceingNormals(poly);
                poly.FillLaminaHolesWithCornerCutting(10, null, null, true);
                DeleteEdgesWithOppositeFaceingNormals(poly);
                poly.FillLaminaHolesWithCornerCutting(10, null, null, true);
                DeleteEdgesWithOppositeFaceingNormals(poly);
                poly.FillLaminaHolesWithCornerCutting(10, null, null, true);
            }
            else
            {
                DeleteEdgesWithOppositeFaceingNormals(poly);
                poly.FillLaminaHolesWithCornerCutting(20, null, null, true);
                DeleteEdgesWithOppositeFaceingNormals(poly);
                poly.FillLaminaHolesWithCornerCutting(20, null, null, true);
                DeleteEdgesWithOppositeFaceingNormals(poly);
                poly.FillLaminaHolesWithCornerCutting(20, null, null, true);
            }

            // Each extra level splits and smooths the mesh again. The levels stop once the poly
            // passes 5,000,000 vertices, checked before each level.
            if (extraSmoothLevels > 0 && poly.GetPolyVertices().Size < 5000000)
            {
                for (int j = 0; j < extraSmoothLevels; j++)
                {
                    if (poly.GetPolyVertices().Size > 5000000)
                    {
                        break;
                    }
                    IwStatus status = new IwPolySplitting(poly).DoSplittingAndSmoothing();
                    IwTrianglePolygonSmoothing smoothing = new IwTrianglePolygonSmoothing(poly);
                    smoothing.FeaturePreservingSmooth(poly.GetPolyVertices(), 1.0, 1.0, false, false);
                }
            }
            else
            {
                // Without extra levels, one smoothing pass with weights of 0.5 runs instead.
                IwTrianglePolygonSmoothing smoothing = new IwTrianglePolygonSmoothing(poly);
                smoothing.FeaturePreservingSmooth(poly.GetPolyVertices(), 0.5, 0.5, false, false);
            }
            tim.ShowAndReStart(EmbeddedResourceLoader.GetString(12128));
            poly.UpdateNormalInformation(poly.GetPolyFaces());
            tim.ShowAndReStart(EmbeddedResourceLoader.GetString(12223));
            OffsetPoly = poly;
        }

        /// <summary>
        /// Updates normals, then deletes both faces of every manifold edge whose two face normals
        /// are more than 135 degrees apart.
        /// </summary>
        public void DeleteEdgesWithOppositeFaceingNormals(IwPolyBrep poly)
        {
            poly.UpdateNormalsAndPoints();
            HashSet<IwPolyFace> facesToDelete = new HashSet<IwPolyFace>();
            foreach (IwPolyEdge edge in poly.GetPolyEdges())
            {
                // Non-manifold edges are skipped, so Radial is present for every edge that is
                // tested.
                if (!edge.IsManifold()) continue; //Manifold check
                IwVector3d normFace = edge.PolyFace.GetNormal();
                IwVector3d normRad = edge.Radial.PolyFace.GetNormal();
                // Example: faces folded back onto each other at 150 degrees are both deleted; a 90
                // degree crease is kept.
                if (normFace.AngleBetweenInDegrees(normRad) > 135)
                {
                    bool firstFace = facesToDelete.Add(edge.PolyFace);
                    bool radialFace = facesToDelete.Add(edge.Radial.PolyFace);

                }
            }
            poly.DeletePolyFaces(facesToDelete, false, true, true);
        }

        /// <summary>
        /// Deletes wire edges whose two end vertices are both in laminaVertexHash when the edge
        /// midpoint lies too far from tessellatedPoly, then removes the vertices left standalone.
        /// </summary>
        public void RemoveWiresBetweenWrongLaminaVertices(IwPolyBrep poly, IwPolyBrep tessellatedPoly, Dictionary<IwPolyVertex, IwVector3d> vertexNormals,
             HashSet<IwPolyVertex> laminaVertexHash)
        {
            IwTArray<IwPolyEdge> wireEdgesToDelete = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyEdge> edges = poly.GetUniquePolyEdges();

            HashSet<IwPolyEdge> edgesToDelete = new HashSet<IwPolyEdge>();
            double offsetDist = Math.Abs(ShellDistance);
            double dist = 0;
            IwVector3d pnt = default(IwVector3d);
            foreach (IwPolyEdge e in edges)
            {
                if (laminaVertexHash.Contains(e.StartVertex))
                {
                    if (laminaVertexHash.Contains(e.EndVertex))
                    {

                        IwVector3d avgNormal = vertexNormals[e.StartVertex] + vertexNormals[e.EndVertex];
                        avgNormal.Unitize();
                        IwVector3d midPoint = e.Evaluate(0.5);
                        // No closest point within 5 × |ShellDistance| marks the edge for deletion.
                        if (!tessellatedPoly.ClosestPoint(midPoint, 5 * offsetDist, ref dist, ref pnt))
                        {
                            bool success = edgesToDelete.Add(e);
                        }
                        double len = e.Length();
                        // Example: |ShellDistance| 2 and an edge of length 1 give a limit of 2.2;
                        // a midpoint at 2.5 marks the edge.
                        if (dist > offsetDist + len / 5)
                        {
                            bool success2 = edgesToDelete.Add(e);
                        }
                    }
                }
            }

            foreach (IwPolyEdge edge in edgesToDelete)
            {
                poly.DeleteWireEdge(edge);
            }
            // Deleting wires can leave vertices with no edges, and these are removed here.
            foreach (IwPolyVertex vert in poly.GetPolyVertices())
            {
                if (vert.IsStandaloneVertex())
                {
                    poly.DeleteStandalonePolyVertex(vert);
                }
            }

        }

        /// <summary>
        /// Finds the closest mesh point and its face normal, tests which side of that face the
        /// point lies on, and casts a ray to classify it. It returns false when no closest point is
        /// found.
        /// </summary>
        public bool IsInsideMesh(IwVector3d pointToMeasure, IwMesh mesh, bool thicken)
        {
            IwVector3d pointOnMeshf = default(IwVector3d);
            bool success = false;
            IwVector3d pointToClassify = pointToMeasure;
            bool isOutwardFacingNormal = true;

            double u = 0;
            int faceIdx = 0;
            IwVector3d faceNormal = default(IwVector3d);
            mesh.ClosestPointFindFaceNormal(pointToClassify, mesh.Tolerance, null, ref success, ref pointOnMeshf, ref u,
                    ref faceIdx, ref faceNormal);
            if (success)
            {
                double distanceToMesh = pointOnMeshf.DistanceBetween(pointToClassify);
                IwVector3d ptToMeshVec = pointOnMeshf - pointToClassify;

                // A positive dot product of the point-to-mesh vector with the face normal puts the
                // point behind the face.
                if (ptToMeshVec.Dot(faceNormal) > 0)
                {
                    isOutwardFacingNormal = true;
                }
                else
                {
                    isOutwardFacingNormal = false;
                }
                bool inside = false;
                IwTrianglePolygonSmoothing.FireRayOnMeshToClassify(pointToClassify, mesh, thicken,
                    pointOnMeshf, ref inside);

                // Traced case by case, the four branches return true whenever
                // isOutwardFacingNormal is set and false otherwise.
                if (isOutwardFacingNormal & inside)
                {
                    return true;
                }

                else if (!isOutwardFacingNormal & !inside)
                {
                    return false;
                }
                else if (isOutwardFacingNormal)
                {
                    return true;
                }

                return false;
            }
            return false;
        }

        /// <summary>
        /// Searches for the distance along the slider's direction that brings the vertex's measured
        /// distance to the original into [0.999, 1.1] × |ShellDistance|. On success it records that
        /// distance in distanceToMove. A vertex already far enough on the correct side gets no
        /// entry.
        /// </summary>
        public void FindOptimalSliderDistance(IwTrianglePolygonSmoothing smoother, IwPolyVertex vertex, IwOffsetDistanceSlider slider, IwMesh tessellatedMesh, Dictionary<IwPolyVertex, double> distanceToMove)
        {
            double distance = slider.DistanceToOriginal;

            // The slider vector is scaled by the sign of ShellDistance, so positive moves push
            // outward shells out and inward shells in.
            IwVector3d slideDirection = slider.SlidingVector * Math.Sign(shellDistance);
            bool goingToFlip = false;
            if (shellDistance < 0)
            {
                if (distance > 0)
                {
                    goingToFlip = true;
                }
            }
            else
            {
                if (shellDistance > 0 && distance < 0)
                {
                    goingToFlip = true;
                }
            }

            double absShellDistance = Math.Abs(shellDistance);

            // Example with ShellDistance -5: a distance of -3 is on the correct side, so the move
            // is 5 - 3 = 2; a distance of +1 has flipped sides, so the move is 1 + 5 = 6.
            double maxDesiredMove = 0;
            if (goingToFlip)
            {
                maxDesiredMove = Math.Abs(distance) + absShellDistance;
            }
            else
            {
                maxDesiredMove = absShellDistance - Math.Abs(distance);
            }


            double toMove = 0;

            if (goingToFlip)
            {
                toMove = maxDesiredMove;
            }
            else
            {
                // A vertex already at 0.999 × |ShellDistance| or beyond on the correct side
                // returns without a movement.
                if (Math.Abs(distance) < absShellDistance * 0.999)
                {
                    toMove = maxDesiredMove;
                }
                else
                {
                    return;
                }

            }

            slider.NeedsUpdating = true;
            double initMaxDesiredMove = maxDesiredMove;
            bool initialTry = goingToFlip;
            bool reflected = false;
            bool goodMovement = false;

            IwVector3d position = IwVector3d.Zero;

            double count = 0;

            // At most 20 trials; each one remeasures a candidate position with a fresh slider.
            while (count < 20)
            {
                count++;
                position = vertex.Point + toMove * slideDirection;

                IwOffsetDistanceSlider newSlider = new IwOffsetDistanceSlider(slider.SlidingVector);
                smoother.MeasurePointForSlider(position, tessellatedMesh, shellDistance, thicken, newSlider);
                IwVector3d normalPoint = newSlider.PointOnOriginal + newSlider.DistanceToOriginal * slider.SlidingVector;

                double ndist = newSlider.DistanceToOriginal;

                bool isFlipping = false;

                if (shellDistance < 0 && ndist > 0)
                {
                    isFlipping = true;
                }
                else if (shellDistance > 0 && ndist < 0)
                {
                    isFlipping = true;
                }

                // A side flip that was not expected at the start reverses the slider direction
                // once. A second reversal abandons the vertex, and toMove carries over to the
                // reversed direction.
                if (isFlipping && !initialTry) //Try in the opposite direction
                {
                    if (reflected) { return; } //Already reflected, so fails
                    reflected = true;

                    slider.SlidingVector = -slider.SlidingVector;
                    slideDirection = slider.SlidingVector * Math.Sign(shellDistance);

                    continue;
                }
                else
                {
                    bool isFound = false;

                    double newMaxDesiredMove = 0;

                    if (isFlipping)
                    {
                        newMaxDesiredMove = ndist + absShellDistance;
                    }
                    else
                    {
                        if (Math.Abs(ndist) < absShellDistance * 0.999)
                        {
                            newMaxDesiredMove = absShellDistance - Math.Abs(ndist);
                        }
                        else
                        {
                            newMaxDesiredMove = absShellDistance - Math.Abs(ndist);
                            isFound = true;
                        }

                    }

                    // A remaining move larger than the initial one means the trial moved away from
                    // the target, so the direction is reversed once under the same rule.
                    if (newMaxDesiredMove > initMaxDesiredMove && !isFound) //Moving away from the ideal point, so try to reverse
                    {
                        if (reflected) { return; } //Already reflected, means that reflection was not fruitful
                        reflected = true;

                        slider.SlidingVector = -slider.SlidingVector;
                        slideDirection = slider.SlidingVector * Math.Sign(shellDistance);

                        continue;


                    }


                }


                // Too far. Example with |ShellDistance| 5: a measurement of 6 exceeds the limit of
                // 5.5, so toMove shrinks by 0.9 × 1 = 0.9.
                if (Math.Abs(ndist) > absShellDistance * 1.1) //Too tight, so need to reduce
                {
                    double moveAmount = Math.Abs(Math.Abs(ndist) - absShellDistance);
                    double newMove = 0.90 * moveAmount;
                    toMove -= newMove;



                    continue;
                }

                // Not far enough. Example: a measurement of 4 against 5 increases toMove by 1.1 ×
                // 1 = 1.1.
                if (Math.Abs(ndist) < absShellDistance * 0.999) //Need to expand distance
                {
                    double moveAmount = Math.Abs(absShellDistance - Math.Abs(ndist));
                    double newMove = 1.1 * moveAmount;
                    toMove += newMove;



                    continue;
                }

                goodMovement = true;
                break;
            }

            double moveDist = Math.Abs(toMove);

            // Only a converged search records its move. Dictionary.Add throws if the vertex
            // already has an entry.
            if (goodMovement)
            {
                distanceToMove.Add(vertex, toMove);
            }
        }

        /// <summary>
        /// If the edge's slider is on the wrong side, or closer than 75% of |ShellDistance|, the
        /// edge is split at its midpoint and the new vertex gets its own slider and search. The
        /// slider direction comes from the averaged normals of the two end vertices.
        /// </summary>
        public void FixEdgeWithSlider(IwTrianglePolygonSmoothing smoother, IwPolyBrep poly, IwPolyEdge edge, IwDictionary<object, IwOffsetDistanceSlider> sliders, IwMesh tessellatedMesh, Dictionary<IwPolyVertex, double> distanceToMove)
        {
            IwOffsetDistanceSlider slider = sliders[edge];
            if (slider == null) return; //Sanity check
            bool needsToMove = false;
            double ddist = slider.DistanceToOriginal;
            if (ddist > 0)
            {
                if (shellDistance < 0)
                {
                    needsToMove = true;
                }
            }

            if (ddist < 0)
            {
                if (shellDistance > 0)
                {
                    needsToMove = true;
                }
            }
            // Example: ShellDistance 4 marks edges measured below 3, or edges on the wrong side.
            if (needsToMove || Math.Abs(ddist) < Math.Abs(shellDistance) * 0.75)
            { //Bad accuracy, try fixing by dividing the edge and measuring the middle vertex
                // The edge's slider is removed before the split, and the new slider is keyed by
                // the new vertex, so ApplyMovements can find it.
                sliders.Remove(edge);
                IwVector3d averagedNormal = smoother.GetVertexNormalFromAverageFaceNormals(edge.StartVertex) + smoother.GetVertexNormalFromAverageFaceNormals(edge.EndVertex);
                averagedNormal.Unitize();
                IwVector3d pMid = edge.Evaluate(0.5);
                IwPolyEdge newLam;
                IwPolyVertex newVert;
                poly.MakeVertexSplitPolyEdge(edge, pMid, out newLam, out newVert);
                if (newVert != null)
                {
                    IwOffsetDistanceSlider newSlider = new IwOffsetDistanceSlider(averagedNormal);
                    sliders.Add(newVert, newSlider);
                    smoother.MeasurePointForSlider(newVert.Point, tessellatedMesh, shellDistance, thicken, newSlider);
                    FindOptimalSliderDistance(smoother, newVert, newSlider, tessellatedMesh, distanceToMove);
                }
                else
                {
                    IwAssert.Fails();
                }

            }
        }

        /// <summary>
        /// Moves each vertex by its recorded distance along its slider's current vector and marks
        /// the slider for updating. Every vertex in movements must have a slider in
        /// distanceSliders.
        /// </summary>
        public void ApplyMovements(Dictionary<IwPolyVertex, double> movements, IwDictionary<object, IwOffsetDistanceSlider> distanceSliders)
        {
            foreach (KeyValuePair<IwPolyVertex, double> pair in movements)
            {
                IwPolyVertex verticesToSmooth = pair.Key;
                double moveDist = pair.Value;
                IwOffsetDistanceSlider sliderOfVert = distanceSliders[verticesToSmooth];
                IwVector3d slideDirection = sliderOfVert.SlidingVector;
                IwVector3d oldPoint = verticesToSmooth.Point;
                IwVector3d newPoint = oldPoint + moveDist * slideDirection;

                verticesToSmooth.Point = newPoint;
                sliderOfVert.NeedsUpdating = true;

            }
        }

        /// <summary>
        /// Three passes of measuring, searching and moving, with edge splitting only in the first
        /// pass, followed by smoothing that uses the final sliders.
        /// </summary>
        public void MeasureAndMoveMesh(IwTArray<IwPolyVertex> allVerts, IwPolyBrep poly, IwMesh originalMesh, double standardDeviationPosition)
        {
            HiPerfTimer tim = new HiPerfTimer();
            tim.Start();
            IwDictionary<object, IwOffsetDistanceSlider> distanceSliders = new IwDictionary<object, IwOffsetDistanceSlider>();
            tim.ShowAndReStart(EmbeddedResourceLoader.GetString(12324));

            IwTrianglePolygonSmoothing smoother = new IwTrianglePolygonSmoothing(poly);
            smoother.SimpleSmoothComputeNormals(1.0);

            int numChanges = 0;
            for (int pass = 0; pass < 3; pass++)
            {
                // Measuring first fills distanceSliders, which the loop below indexes for every
                // vertex.
                smoother.MeasureVerticesToTessellated(allVerts, originalMesh, ShellDistance, Thicken, distanceSliders);
                Dictionary<IwPolyVertex, double> movements = new Dictionary<IwPolyVertex, double>();
                foreach (IwPolyVertex vert in allVerts)
                {
                    IwOffsetDistanceSlider slider = distanceSliders[vert];
                    FindOptimalSliderDistance(smoother, vert, slider, originalMesh, movements);
                }
                ApplyMovements(movements, distanceSliders);
                smoother.MeasureVerticesToTessellated(allVerts, originalMesh, ShellDistance, Thicken, distanceSliders);

                // In the first pass, edges are measured too, and poorly placed edges are split;
                // the moves found for the new vertices are applied after the triangulation fix.
                if (pass == 0)
                {
                    IwTArray<IwPolyEdge> edges = poly.GetPolyEdges();
                    smoother.MeasureEdgesToTessellated(edges, originalMesh, ShellDistance, Thicken, distanceSliders);
                    movements = new Dictionary<IwPolyVertex, double>();
                    foreach (IwPolyEdge edge in edges)
                    {
                        if (distanceSliders.ContainsKey(edge))
                        {
                            IwOffsetDistanceSlider slider = distanceSliders[edge];
                            FixEdgeWithSlider(smoother, poly, edge, distanceSliders, originalMesh, movements);
                        }
                    }
                    poly.FixTriangulationOptimally(ref numChanges);
                    ApplyMovements(movements, distanceSliders);
                }

                if (pass == 2)
                {
                    smoother.MeasureVerticesToTessellated(allVerts, originalMesh, ShellDistance, Thicken, distanceSliders);
                }
            }

            // A fresh smoother is built after the passes so it works on the poly as modified.
            IwTrianglePolygonSmoothing finalSmoother = new IwTrianglePolygonSmoothing(poly);
            finalSmoother.SmoothVerticesWithDistanceSliders(ShellDistance, 0.5, distanceSliders);
            tim.ShowAndReStart(EmbeddedResourceLoader.GetString(12413));
        }

        /// <summary>
        /// Keeps the larger distance when a vertex already has an entry, so repeated calls never
        /// reduce a recorded move.
        /// </summary>
        public void AddOrUpdateMovement(Dictionary<IwPolyVertex, double> movements, IwPolyVertex vert, double dist)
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
        /// Asserts on any wire edge that has no end vertex; the poly is not changed.
        /// </summary>
        public void TestWires(IwPolyBrep poly)
        {
            IwTArray<IwPolyEdge> wireEdges = new IwTArray<IwPolyEdge>();
            poly.GetWirePolyEdges(wireEdges);
            foreach (IwPolyEdge wire in wireEdges)
            {
                if (wire.EndVertex == null)
                {
                    IwAssert.Fails();
                }
            }
        }

        /// <summary>
        /// For every lamina vertex that still has a closed disk of faces, deletes the face of each
        /// lamina edge starting there. All faces are collected first and then deleted in one call.
        /// </summary>
        public static void FixNonManifoldVerticesByDeleteFace(IwPolyBrep poly, Dictionary<IwPolyVertex, IwVector3d> vertexNormals, double maxEdgeLengthForPoly)
        {
            IwTArray<IwPolyVertex> verts = poly.GetPolyVertices();
            int nVert = verts.Size;
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();

            HashSet<IwPolyFace> facesToDelete = new HashSet<IwPolyFace>();

            for (int i = 0; i < nVert; i++)
            {
                IwPolyVertex v = verts[i];
                if (v != null)
                {
                    if (v.IsLaminaVertex())
                    {
                        if (v.HasAClosedDiskOfFaces())
                        {

                            v.GetStartingPolyEdges(edges);

                            foreach (IwPolyEdge e in edges)
                            {
                                if (e.IsLamina())
                                {
                                    bool success = facesToDelete.Add(e.PolyFace);
                                }
                            }
                        }

                    }
                }
            }

            if (facesToDelete.Count > 0)
            {
                poly.DeletePolyFaces(facesToDelete, false, true, true);
            }
        }

        /// <summary>
        /// Copies TessellatedPoly into OffsetPoly, maps edges by position, splits at creased edges,
        /// and moves vertices by the per-face distances or by averaged normals. It then gives every
        /// offset edge a normal pointing back to the original and bridges convex edges and corners
        /// with strips and spheres.
        /// </summary>
        public void BuildOffsetPoly()
        {
            HiPerfTimer tim = new HiPerfTimer();
            tim.Start();
            OffsetPoly = TessellatedPoly.CopyWithPolyBrepData();
            // The copy's tolerance is made 100 times tighter, so the small gaps opened by
            // splitting are not treated as coincident.
            OffsetPoly.SetTolerance(OffsetPoly.Tolerance / 100.0, true);
            IwTArray<IwPolyVertex> offsetVertices = OffsetPoly.GetPolyVertices();
            tim.ShowAndReStart(EmbeddedResourceLoader.GetString(12488));

            IwTArray<IwPolyEdge> offsetEdges = OffsetPoly.GetPolyEdges();
            IwTArray<IwPolyEdge> tessEdges = TessellatedPoly.GetPolyEdges();
            // Pairs the edges by index, which requires the copy to list its edges in the same
            // order as TessellatedPoly.
            for (int i = 0; i < offsetEdges.Size; i++)
            {
                TessToOffsetMap.Add(tessEdges[i], offsetEdges[i]);
                OffsetToTessMap.Add(offsetEdges[i], tessEdges[i]);
            }

            // For a zero shell the copy is left in place, and only the edge maps are filled.
            if (Math.Abs(ShellDistance) < 1e-12)
            {
                return;
            }

            HashSet<IwPolyEdge> edgesToSplitSet = new HashSet<IwPolyEdge>();
            tim.ShowAndReStart(EmbeddedResourceLoader.GetString(12589));
            // An edge is marked for splitting when both cross comparisons of its normals with its
            // radial's normals exceed 1 degree. Checking the radial first keeps both sides of one
            // crease from being added.
            foreach (IwPolyEdge edge in offsetEdges)
            {
                if (edge.IsManifold())
                {
                    IwPolyEdge radial = edge.Radial;
                    if (!edgesToSplitSet.Contains(radial))
                    {
                        IwVector3d edgeTessNormal = GetTessNormalForOffset(edge);
                        IwVector3d edgeAuxNormal = GetAuxNormalForOffset(edge);
                        IwVector3d radialTessNormal = GetTessNormalForOffset(radial);
                        IwVector3d radialAuxNormal = GetAuxNormalForOffset(radial);
                        double angle1 = edgeTessNormal.AngleBetweenInDegrees(radialAuxNormal);
                        double angle2 = edgeAuxNormal.AngleBetweenInDegrees(radialTessNormal);
                        if (angle1 > 1 && angle2 > 1)
                        {
                            bool added = edgesToSplitSet.Add(edge);
                        }
                    }
                }
            }
            tim.ShowAndReStart(EmbeddedResourceLoader.GetString(12634));

            IwTArray<IwPolyEdge> edgesToSplit = new IwTArray<IwPolyEdge>(edgesToSplitSet);
            OffsetPoly.SplitMeshAtEdges(edgesToSplit);

            if (OriginalBrep != null)
            {
                FaceIndexMapContext context = new FaceIndexMapContext();
                context.Owner = this;
                context.FaceByIndex = new Dictionary<int, IwFace>();
                foreach (IwFace face in OriginalBrep.GetFaces())
                {
                    // UserIndex1 must be unique across faces, because Dictionary.Add throws on a
                    // repeated index.
                    context.FaceByIndex.Add(face.UserIndex1, face);
                }
                context.Vertices = OffsetPoly.GetPolyVertices();
                tim.ShowAndReStart(EmbeddedResourceLoader.GetString(12685));
                int numVerts = context.Vertices.Size;
                int numThreads = System.Environment.ProcessorCount;
                Parallel.ForEach(Partitioner.Create(0, numVerts, Math.Max(1, numVerts / numThreads)), context.ProcessRange);
                tim.ShowAndReStart(EmbeddedResourceLoader.GetString(12738));
            }
            else
            {
                // Without a brep, each vertex moves to the average of its starting edges' points
                // offset along their normals. Example: two edges at the origin with normals
                // (0,0,1) and (1,0,0) and ShellDistance 2 give (0,0,2) and (2,0,0), which average
                // to (1,0,1).
                IwTArray<IwPolyVertex> vertices = OffsetPoly.GetPolyVertices();
                IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
                foreach (IwPolyVertex vertex in vertices)
                {
                    vertex.GetStartingPolyEdges(startingEdges);
                    int nAux = 0;
                    IwVector3d auxPoints = IwVector3d.Zero;
                    foreach (IwPolyEdge edge in startingEdges)
                    {
                        IwVector3d auxNormal = edge.GetAuxNormal();
                        auxPoints += edge.StartPoint + ShellDistance * auxNormal;
                        nAux++;
                    }
                    if (nAux > 0)
                    {
                        IwVector3d averagePoint = auxPoints / (double)nAux;
                        vertex.Point = averagePoint;
                    }
                }
                tim.ShowAndReStart(EmbeddedResourceLoader.GetString(12799));
            }

            foreach (IwPolyEdge offsetEdge in OffsetPoly.GetPolyEdges())
            {
                IwPolyEdge tessEdge = OffsetToTessMap[offsetEdge];
                if (tessEdge == null)
                {
                    IwAssert.Fails();
                }
                else
                {
                    IwVector3d offsetVector = offsetEdge.StartPoint - tessEdge.StartPoint;
                    // If the start point has not moved, the end point's displacement is applied to
                    // the start vertex instead; an edge with neither end moved raises an
                    // assertion.
                    if (offsetVector.LengthSquared() < 1e-24)
                    {
                        offsetVector = offsetEdge.EndPoint - tessEdge.EndPoint;
                        if (offsetVector.LengthSquared() > 1e-24)
                        {
                            offsetEdge.StartVertex.Point = tessEdge.StartPoint + offsetVector;
                        }
                        else
                        {
                            IwAssert.Fails(EmbeddedResourceLoader.GetString(12828));
                        }
                    }
                    // Each offset edge's normal points from its start point back to the matching
                    // tessellated start point.
                    offsetEdge.SetNormal(tessEdge.StartPoint - offsetEdge.StartPoint);
                }
            }
            tim.ShowAndReStart(EmbeddedResourceLoader.GetString(12885));

            double tolerance = OffsetPoly.Tolerance;
            // The corners are tessellated vertices; this list is what FillInConcaveVertices2
            // receives.
            IwTArray<IwPolyVertex> convexCorners = FindConvexCorners();
            tim.ShowAndReStart(EmbeddedResourceLoader.GetString(12916));
            // Edge strips are filled before corner spheres, and degenerate faces are removed last.
            FillInConcaveEdges(150.0);
            FillInConcaveVertices2(convexCorners);
            OffsetPoly.RemoveDegenerateFaces(360.0);
            tim.ShowAndReStart(EmbeddedResourceLoader.GetString(12957));
        }

        /// <summary>
        /// For each corner whose offset neighbourhood touches a lamina loop, copies a sphere of
        /// radius |ShellDistance| centred on the corner into OffsetPoly. Normals are updated only
        /// when at least one sphere was added.
        /// </summary>
        public void FillInConcaveVertices2(IwTArray<IwPolyVertex> concaveCorners)
        {
            IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwTArray<IwPolyEdge>> laminaLoops = new IwTArray<IwTArray<IwPolyEdge>>();
            IwTArray<IwPolyVertex> loopCorners = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyEdge> offsetStartingEdges = new IwTArray<IwPolyEdge>();

            foreach (IwPolyVertex corner in concaveCorners)
            {
                corner.GetStartingPolyEdges(startingEdges);
                IwPolyEdge laminaEdge = null;
                foreach (IwPolyEdge tessEdge in startingEdges)
                {
                    IwPolyEdge offsetEdge = GetOffsetOfTess(tessEdge);
                    if (offsetEdge != null)
                    {
                        offsetEdge.StartVertex.GetStartingPolyEdges(offsetStartingEdges);
                        foreach (IwPolyEdge candidate in offsetStartingEdges)
                        {
                            if (candidate.IsLamina())
                            {
                                laminaEdge = candidate;
                                break;
                            }
                        }
                        if (laminaEdge != null)
                        {
                            break;
                        }
                    }
                }

                if (laminaEdge != null)
                {
                    IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
                    // The lamina edges are gathered again for each corner, so loops found for
                    // earlier corners do not affect later ones.
                    OffsetPoly.GetLaminaEdges(laminaEdges);
                    IwTArray<IwPolyEdge> loop = new IwTArray<IwPolyEdge>();
                    if (IwPolyBrep.FindLaminaLoop(laminaEdges, laminaEdge, loop, false))
                    {
                        laminaLoops.Add(loop);
                        loopCorners.Add(corner);
                    }
                }
            }

            double maxEdgeLength = MaximumEdgeLengthAbsolute;
            for (int i = 0; i < laminaLoops.Size; i++)
            {
                IwTArray<IwPolyEdge> loop = laminaLoops[i];
                IwPolyVertex corner = loopCorners[i];
                double radius = Math.Abs(ShellDistance);
                IwAxis2Placement placement = new IwAxis2Placement(corner.Point);
                IwPolyBrep spherePoly = new IwPolyBrep(OffsetPoly.Tolerance);
                IwPolyModelerPrimitives primitives = new IwPolyModelerPrimitives(spherePoly);
                // Divisions aim at half the maximum edge length along the circumference, clamped
                // to 12 through 100. Example: radius 2 with a maximum edge length of 1 gives 4π /
                // 0.5 ≈ 25.1, so 25 divisions and 12 rows.
                int divisions = (int)Math.Floor(2.0 * Math.PI * radius / (maxEdgeLength / 2.0));
                divisions = Math.Max(divisions, 12);
                divisions = Math.Min(divisions, 100);
                primitives.CreateSphere(radius, divisions, divisions / 2, placement);
                OffsetPoly.CopyFacesFrom(spherePoly, spherePoly.GetPolyFaces(), true, true, null, null, false, false);
                ((IwAObject)spherePoly).Dispose();
            }
            if (laminaLoops.Size > 0)
            {
                OffsetPoly.UpdateNormalsAndPoints();
            }
        }

        /// <summary>
        /// Paves each lamina loop at a concave corner onto a finely tessellated sphere and drops
        /// faces touching the boundary. It projects interior vertices onto radius |ShellDistance|
        /// around the corner, then copies all fills into OffsetPoly and sews them.
        /// </summary>
        public void FillInConcaveVertices(IwTArray<IwPolyVertex> concaveCorners)
        {
            IwPolyFace holeFace = null;
            int numberOfSeams = 0;
            int numberOfSewPrefs = 0;
            IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
            IwTArray<IwTArray<IwPolyEdge>> laminaLoops = new IwTArray<IwTArray<IwPolyEdge>>();
            IwTArray<IwPolyVertex> loopCorners = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyEdge> offsetStartingEdges = new IwTArray<IwPolyEdge>();

            foreach (IwPolyVertex corner in concaveCorners)
            {
                corner.GetStartingPolyEdges(startingEdges);
                IwPolyEdge laminaEdge = null;
                foreach (IwPolyEdge tessEdge in startingEdges)
                {
                    IwPolyEdge offsetEdge = GetOffsetOfTess(tessEdge);
                    if (offsetEdge != null)
                    {
                        offsetEdge.StartVertex.GetStartingPolyEdges(offsetStartingEdges);
                        foreach (IwPolyEdge candidate in offsetStartingEdges)
                        {
                            if (candidate.IsLamina())
                            {
                                laminaEdge = candidate;
                                break;
                            }
                        }
                        if (laminaEdge != null)
                        {
                            break;
                        }
                    }
                }

                if (laminaEdge != null)
                {
                    IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
                    OffsetPoly.GetLaminaEdges(laminaEdges);
                    IwTArray<IwPolyEdge> loop = new IwTArray<IwPolyEdge>();
                    if (IwPolyBrep.FindLaminaLoop(laminaEdges, laminaEdge, loop, false))
                    {
                        laminaLoops.Add(loop);
                        loopCorners.Add(corner);
                    }
                }
            }

            IwTArray<IwPolyBrep> fillPolys = new IwTArray<IwPolyBrep>();
            for (int i = 0; i < laminaLoops.Size; i++)
            {
                IwTArray<IwPolyEdge> loop = laminaLoops[i];
                IwPolyVertex corner = loopCorners[i];
                double radius = Math.Abs(ShellDistance);
                IwAxis2Placement placement = new IwAxis2Placement(corner.Point);
                IwPolyBrep spherePoly = new IwPolyBrep(OffsetPoly.Tolerance);
                new IwPolyModelerPrimitives(spherePoly).CreateSphere(radius, 200, 100, placement);
                int numV;
                spherePoly.FixTriangulation(out numV);
                using (IwMesh sphereMesh = spherePoly.CreateMeshStructureFromPolyBrep(true, true))
                {
                    ((IwAObject)spherePoly).Dispose();
                    double totalLength = 0;
                    foreach (IwPolyEdge edge in loop)
                    {
                        totalLength += edge.Length();
                    }
                    double averageLength = totalLength / loop.Size;

                    IwTArray<IwPolyFace> holeFaces = new IwTArray<IwPolyFace>();
                    IwPolyShell shell = loop[0].PolyFace.PolyShell;
                    // A temporary face closes the loop so that paving has a region to fill; a loop
                    // that yields no face is skipped.
                    OffsetPoly.MakePolyFaceFromLaminaAndWireEdges(shell, loop, ref holeFace);
                    if (holeFace == null)
                    {
                        continue;
                    }

                    IwPolyBrep pavedPoly;
                    // The temporary hole face is deleted in finally, so it is removed even if
                    // paving throws.
                    try
                    {
                        holeFaces.Add(holeFace);
                        bool pavingDone;
                        bool pavingPartial;
                        IwTArray<IwPolyFace> pavedFaces;
                        IwQuadPaving.QuadFillFacesWithPaving(OffsetPoly, sphereMesh, 10000, 3.0, holeFaces, true, false,
                            out pavingDone, out pavingPartial, out pavedPoly, out pavedFaces, false);
                    }
                    finally
                    {
                        OffsetPoly.DeletePolyFace(holeFace, false, true, true);
                    }

                    if (pavedPoly == null)
                    {
                        continue;
                    }

                    IwTArray<IwPolyFace> facesToDelete = new IwTArray<IwPolyFace>();
                    IwTArray<IwPolyFace> pavedPolyFaces = pavedPoly.GetPolyFaces();
                    IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
                    // Faces with a lamina edge or a lamina start vertex are dropped, so only
                    // interior paving remains to be sewn.
                    foreach (IwPolyFace face in pavedPolyFaces)
                    {
                        face.GetPolyEdges(faceEdges);
                        bool touchesBoundary = false;
                        foreach (IwPolyEdge edge in faceEdges)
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
                            facesToDelete.Add(face);
                        }
                    }
                    pavedPoly.DeletePolyFaces(facesToDelete, false, true, true);

                    // Interior vertices are moved to exactly |ShellDistance| from the corner,
                    // along their direction from it.
                    foreach (IwPolyVertex vertex in pavedPoly.GetPolyVertices())
                    {
                        if (!vertex.IsLaminaVertex())
                        {
                            IwVector3d direction = vertex.Point - corner.Point;
                            direction.Unitize();
                            direction *= Math.Abs(ShellDistance);
                            vertex.Point = corner.Point + direction;
                        }
                    }
                    pavedPoly.FixTriangulation(out numV);
                    // Normals point from each edge's start back toward the corner, matching the
                    // offset edges set in BuildOffsetPoly.
                    foreach (IwPolyEdge edge in pavedPoly.GetPolyEdges())
                    {
                        edge.SetNormal(corner.Point - edge.StartPoint);
                    }
                    fillPolys.Add(pavedPoly);
                }
            }

            bool addedFaces = false;
            foreach (IwPolyBrep fillPoly in fillPolys)
            {
                OffsetPoly.CopyFacesFrom(fillPoly, fillPoly.GetPolyFaces(), true, true, null, null, false, false);
                addedFaces = true;
                ((IwAObject)fillPoly).Dispose();
            }
            if (addedFaces)
            {
                OffsetPoly.Sew(OffsetPoly.Tolerance, true, false, false, ref numberOfSeams, ref numberOfSewPrefs, true, false, null, false);
                OffsetPoly.UpdateNormalsAndPoints();
            }
        }

        /// <summary>
        /// For each convex lamina offset edge with a radial partner, builds arcs at both edges'
        /// starts and joins them with a strip in a separate poly. That poly is sewn and copied into
        /// OffsetPoly.
        /// </summary>
        public void FillInConcaveEdges(double concaveAngle)
        {
            IwPolyBrep fillPoly = new IwPolyBrep(OffsetPoly.Tolerance);
            IwPolyShell shell = new IwPolyShell(new IwPolyRegion(fillPoly));
            IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();
            OffsetPoly.GetLaminaEdges(laminaEdges);
            IwTArray<IwVector3d> circle1 = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> circle2 = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> circle1OrigPnts = new IwTArray<IwVector3d>();
            IwTArray<IwVector3d> circle2OrigPnts = new IwTArray<IwVector3d>();
            HashSet<IwPolyEdge> visited = new HashSet<IwPolyEdge>();
            int edgeCount = 0;
            int numberOfSeams = 0;
            int numberOfSewPrefs = 0;
            foreach (IwPolyEdge edge in laminaEdges)
            {
                edgeCount++;
                // Marking both the edge and its radial ensures each crease is bridged only once.
                if (!visited.Contains(edge))
                {
                    bool addedEdge = visited.Add(edge);
                    IwPolyEdge radial = GetOffsetRadialEdge(edge);
                    IwPolyEdge tessEdge = GetTessToOffset(edge);
                    bool isConvex = IsEdgeOnOffsetConvex(edge);
                    // Convexity is tested on the tessellated edge and inverted for inward shells,
                    // so gaps are bridged on the side the offset opens.
                    if (ShellDistance < 0)
                    {
                        isConvex = !isConvex;
                    }
                    if (isConvex && radial != null)
                    {
                        bool addedRadial = visited.Add(radial);
                        // The two calls produce opposite orientations from each side, with a 5
                        // degree minimum angle. The arc arrays are reused, and
                        // ComputeCirclePointsAtEdgeStart resets them on every call.
                        ComputeCirclePointsAtEdgeStart(edge, radial, true, 5.0, circle1, circle1OrigPnts);
                        ComputeCirclePointsAtEdgeStart(radial, edge, false, 5.0, circle2, circle2OrigPnts);
                        if (circle1.Size > 0 && circle2.Size > 0)
                        {
                            CreatePolyFacesForCircles(shell, circle1, circle2, circle1OrigPnts, circle2OrigPnts);
                        }
                    }
                }
            }
            fillPoly.Sew(fillPoly.Tolerance, true, false, false, ref numberOfSeams, ref numberOfSewPrefs, true, false, null, false);
            OffsetPoly.CopyFacesFrom(fillPoly, null, false, true, null, null, false, false);
        }

        /// <summary>
        /// A tessellated vertex is a corner when more than two of its starting edges were split in
        /// the offset and more than two of those match the shell direction: convex for outward
        /// shells, concave for inward ones.
        /// </summary>
        public IwTArray<IwPolyVertex> FindConvexCorners()
        {
            IwTArray<IwPolyVertex> corners = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyVertex> tessVertices = TessellatedPoly.GetPolyVertices();
            IwTArray<IwPolyEdge> startingEdges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyVertex vertex in tessVertices)
            {
                vertex.GetStartingPolyEdges(startingEdges);
                int splitCount = 0;
                int convexCount = 0;
                int concaveCount = 0;
                foreach (IwPolyEdge edge in startingEdges)
                {
                    if (IsTessEdgeSplitInOffset(edge))
                    {
                        splitCount++;
                        // Any split edge that is not concave under 175 degrees counts as convex,
                        // so angles between 175 and 180 also count as convex here.
                        if (!IsTessEdgeConcave(edge, 175.0))
                        {
                            convexCount++;
                        }
                        else
                        {
                            concaveCount++;
                        }
                    }
                }
                // Example: three split edges, all convex, with a positive ShellDistance include
                // the vertex; two split edges never do.
                if (splitCount > 2)
                {
                    if (ShellDistance > 0 && convexCount > 2)
                    {
                        corners.Add(vertex);
                    }
                    else if (ShellDistance < 0 && concaveCount > 2)
                    {
                        corners.Add(vertex);
                    }
                }
            }
            return corners;
        }

        /// <summary>
        /// True only when the tessellated edge is manifold and the offset copies of both it and its
        /// radial exist and are no longer manifold.
        /// </summary>
        public bool IsTessEdgeSplitInOffset(IwPolyEdge edge)
        {
            if (!edge.IsManifold())
            {
                return false;
            }
            IwPolyEdge radial = edge.Radial;
            IwPolyEdge offsetEdge = GetOffsetOfTess(edge);
            if (offsetEdge == null)
            {
                return false;
            }
            if (offsetEdge.IsManifold())
            {
                return false;
            }
            IwPolyEdge offsetRadial = GetOffsetOfTess(radial);
            if (offsetRadial == null)
            {
                return false;
            }
            if (offsetRadial.IsManifold())
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a side vector for each of the two faces from the averaged normals of the edge and
        /// its CCW neighbour, combined with the edge's CCWVector. The edge is convex when the
        /// counter-clockwise angle between the two side vectors exceeds 180 degrees. A missing
        /// radial, or a zero-length vector, gives false.
        /// </summary>
        public bool IsTessEdgeConvex(IwPolyEdge edge)
        {
            IwPolyEdge radial = edge.Radial;
            if (radial == null)
            {
                return false;
            }
            IwVector3d edgeNormal = edge.GetAuxNormal() + edge.CCWPolyEdge.GetAuxNormal();
            IwVector3d radialNormal = radial.GetAuxNormal() + radial.CCWPolyEdge.GetAuxNormal();
            edgeNormal.UnitizeIfNonZero();
            radialNormal.UnitizeIfNonZero();
            IwVector3d edgeVector = edge.CCWVector;
            IwVector3d radialVector = radial.CCWVector;
            IwVector3d edgeSide = edgeNormal * edgeVector;
            IwVector3d radialSide = radialNormal * radialVector;
            if (edgeVector.LengthSquared() > 1e-24)
            {
                edgeVector.Unitize();
            }
            else
            {
                return false;
            }
            if (edgeSide.LengthSquared() > 1e-24)
            {
                edgeSide.Unitize();
            }
            else
            {
                return false;
            }
            if (radialSide.LengthSquared() > 1e-24)
            {
                radialSide.Unitize();
            }
            else
            {
                return false;
            }
            if (edgeVector.CCWPositiveAngleBetweenInDegrees(edgeSide, radialSide) > 180.0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the same construction as IsTessEdgeConvex, but returns true when the
        /// counter-clockwise angle is below testAngle. A missing radial raises an assertion and
        /// returns false.
        /// </summary>
        public bool IsTessEdgeConcave(IwPolyEdge edge, double testAngle)
        {
            IwPolyEdge radial = edge.Radial;
            if (radial == null)
            {
                IwAssert.Fails();
                return false;
            }
            IwVector3d edgeNormal = edge.GetAuxNormal() + edge.CCWPolyEdge.GetAuxNormal();
            IwVector3d radialNormal = radial.GetAuxNormal() + radial.CCWPolyEdge.GetAuxNormal();
            edgeNormal.UnitizeIfNonZero();
            radialNormal.UnitizeIfNonZero();
            IwVector3d edgeVector = edge.CCWVector;
            IwVector3d radialVector = radial.CCWVector;
            IwVector3d edgeSide = edgeNormal * edgeVector;
            IwVector3d radialSide = radialNormal * radialVector;
            if (edgeVector.LengthSquared() > 1e-24)
            {
                edgeVector.Unitize();
            }
            else
            {
                return false;
            }
            if (edgeSide.LengthSquared() > 1e-24)
            {
                edgeSide.Unitize();
            }
            else
            {
                return false;
            }
            if (radialSide.LengthSquared() > 1e-24)
            {
                radialSide.Unitize();
            }
            else
            {
                return false;
            }
            if (edgeVector.CCWPositiveAngleBetweenInDegrees(edgeSide, radialSide) < testAngle)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps the offset edge back to its tessellated edge and tests convexity there.
        /// </summary>
        public bool IsEdgeOnOffsetConvex(IwPolyEdge edge)
        {
            IwPolyEdge tessEdge = GetTessToOffset(edge);
            return IsTessEdgeConvex(tessEdge);
        }

        private sealed partial class MeasureVerticesContext
        {
            /// <summary>
            /// Vertex indices of OffsetMesh2 to measure; Distances and OrigPoints have one slot per
            /// entry.
            /// </summary>
            public IwTArray<int> Indices;
            public IwShellingExec Owner;
            public IwMesh OffsetMesh2;
            public IwMesh TessellatedMesh2;
            public double Tolerance;
            public double MinDistance;
            public double MaxDistance;
            public IwTArray<double> Distances;
            public IwTArray<IwVector3d> OrigPoints;
        }

        private sealed partial class MeasurePolyVerticesContext
        {
            public IwTArray<IwPolyVertex> PolyVertices;
            public IwShellingExec Owner;
            public IwMesh Mesh;
            public double Tolerance;
            public IwTArray<double> Distances;
        }

        private sealed partial class DeleteFacesContext
        {
            /// <summary>
            /// Faces whose vertices all lie within MinDistance, as chosen by
            /// DeleteOffsetFacesCautious.
            /// </summary>
            public IwTArray<IwPolyFace> CandidateFaces;
            public IwShellingExec Owner;
            public double MinDistance;
            /// <summary>
            /// Filled by the range handler; deleted from OffsetPoly after the parallel pass.
            /// </summary>
            public IwTArray<IwPolyFace> RemovedFaces;
        }

        private sealed partial class SimpleOffsetContext
        {
            /// <summary>
            /// Indices of vertices inside the wide measuring band but outside the seed band.
            /// </summary>
            public IwTArray<int> MidBandIndices;
            public IwTArray<double> VertexDistances;
            public IwMesh SubdividedMesh;
            public IwShellingExec Owner;
            public double LowerBand;
            public double UpperBand;
            public double LowerShellBand;
            public double UpperShellBand;
            /// <summary>
            /// End vertices of boundary string edges on the subdivided mesh.
            /// </summary>
            public HashSet<int> StringVertexSet;
            public bool UseBoundary;
            /// <summary>
            /// String vertices whose first two string edges meet at more than 45 degrees.
            /// </summary>
            public HashSet<int> SharpVertexSet;
            public IwTArray<IwVector3d> SeedPoints;
            public IwTArray<int> MarkedIndices;
            /// <summary>
            /// Seed weights, parallel to SeedPoints and SeedNormals.
            /// </summary>
            public IwTArray<double> SeedWeights;
            public IwTArray<IwTArray<IwVector3d>> SeedNormals;
        }

        private sealed partial class OffsetCreationContext
        {
            /// <summary>
            /// Vertices beyond LowerBand that are not seeds, processed in parallel.
            /// </summary>
            public IwTArray<int> FarIndices;
            public IwTArray<double> VertexDistances;
            public IwMesh SubdividedMesh;
            public IwShellingExec Owner;
            public double LowerBand;
            public double UpperBand;
            public double LowerShellBand;
            public double UpperShellBand;
            public HashSet<int> StringVertexSet;
            public bool UseBoundary;
            public HashSet<int> SharpVertexSet;
            public IwTArray<IwVector3d> SeedPoints;
            public IwTArray<double> SeedWeights;
            public IwTArray<IwTArray<IwVector3d>> SeedNormals;
        }

        private sealed partial class ThickenFilterContext
        {
            /// <summary>
            /// One flag per seed, set by the range handler and read when the seeds are filtered by
            /// side.
            /// </summary>
            public IwTArray<bool> KeepFlags;
            /// <summary>
            /// The offset state whose seed arrays are filtered in place.
            /// </summary>
            public OffsetCreationContext State;
        }

        private sealed partial class FaceIndexMapContext
        {
            public IwTArray<IwPolyVertex> Vertices;
            /// <summary>
            /// Faces of OriginalBrep keyed by UserIndex1.
            /// </summary>
            public Dictionary<int, IwFace> FaceByIndex;
            public IwShellingExec Owner;
        }
    }
}
