/*
 * Turns each input triangle mesh into a quad control mesh for a subdivision-surface object.
 * ExecuteInternal walks the input meshes, reuses or creates one output SubD object per mesh, and
 * calls CreateQuadWrapPolyBrepFromMesh. That method either hands the mesh to a curvature-following
 * quadizer through the global UI callback or runs bw_DoShrinkWrapFromMesh as a background job with
 * progress reporting. The command's settings live in registered parameter templates and are passed
 * down this chain as plain arguments. When CreateRevEngSubD is set, the control mesh is tied to
 * the source mesh as reference geometry and smoothed by FixUpAfterQuadWrap. DropAllPointsToMesh
 * and CleanupAfterShrinkWrap are separate repair routines that snap brep vertices onto a mesh or
 * delete and refill badly shaped faces.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Windows.Shapes;
using System.IO;
using System.Windows;
using System.Collections.Concurrent;

using Global = Teltazo.VPGASubObjectCommands.GlobalFramework;

using X = Teltazo.SolidsSharp;
using Y = Teltazo.SolidsSharp.Core;
using GraphManager = Teltazo.VPGAGraphManager;
using Teltazo.SolidsApplications;
using Teltazo.SolidsSharp;

using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGAGraphics;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using Teltazo.VPGASubObjectCommands.Resources;
using System.Threading;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// The command's inputs are mesh objects and its outputs are SubD objects, and ExecuteInternal
    /// pairs them up in order.
    /// </summary>
    [Serializable]
    public class QuadWrapMeshCmd : AbstractTopLevelCommand
    {

        /// <summary>
        /// Number of refinement passes handed to the background reconstruction; the template allows
        /// whole numbers from 0 through 7, default 2.
        /// </summary>
        public static readonly ParameterTemplate<int> QuadWrapRefinementsTemplate =
            ParameterTemplate.Register("QuadWrapRefinements", typeof(QuadWrapMeshCmd),
            defaultValue: 2, minRange: 0, maxRange: 7, increment: 1);
        public int QuadWrapRefinements { get => GetValue(QuadWrapRefinementsTemplate); set => SetValue(QuadWrapRefinementsTemplate, value); }

        /// <summary>
        /// Target quad size as a percentage, registered under the key ShrinkWrapPercentage rather
        /// than the property's own name; values run from 0.05 to 50 in steps of 0.25, default 0.5,
        /// and both construction paths receive it.
        /// </summary>
        public static readonly ParameterTemplate<double> QuadWrapPercentageTemplate =
            ParameterTemplate.Register("ShrinkWrapPercentage", typeof(QuadWrapMeshCmd),
            defaultValue: 0.5, minRange: 0.05, maxRange: 50, increment: .25);
        public double QuadWrapPercentage { get => (double)GetValue(QuadWrapPercentageTemplate); set => SetValue(QuadWrapPercentageTemplate, value); }

 
        /// <summary>
        /// When true, the background path drops points onto the source mesh, and ExecuteInternal
        /// later constrains every control vertex to that mesh and switches the SubD into
        /// reference-mesh display.
        /// </summary>
        public static readonly ParameterTemplate<bool> CreateRevEngSubDTemplate =
        ParameterTemplate.Register("CreateRevEngSubD", typeof(QuadWrapMeshCmd),
        defaultValue: false, minRange: false, maxRange: false, increment: false);
        public bool CreateRevEngSubD { get => GetValue(CreateRevEngSubDTemplate); set => SetValue(CreateRevEngSubDTemplate, value); }

        // value does not apply if followCurvature is selected
        public static readonly ParameterTemplate<bool> ConcaveRepavingTemplate =
        ParameterTemplate.Register("ConcaveRepaving", typeof(QuadWrapMeshCmd),
        defaultValue: false, minRange: false, maxRange: false, increment: false);
        public bool ConcaveRepaving { get => GetValue(ConcaveRepavingTemplate); set => SetValue(ConcaveRepavingTemplate, value); }

        
        /// <summary>
        /// Chooses the NonTriangular subdivision type instead of OsdCatmullClark, and is forwarded
        /// to the curvature quadizer as its five-sided flag.
        /// </summary>
        public static readonly ParameterTemplate<bool> ConvertTo5SidedTemplate =
        ParameterTemplate.Register("ConvertTo5Sided", typeof(QuadWrapMeshCmd),
        defaultValue: false, minRange: false, maxRange: false, increment: false);
        public bool ConvertTo5Sided { get => GetValue(ConvertTo5SidedTemplate); set => SetValue(ConvertTo5SidedTemplate, value); }

        /// <summary>
        /// Defaults to true, so unless it is changed the command takes the curvature-following path
        /// in CreateQuadWrapPolyBrepFromMesh rather than the background job.
        /// </summary>
        public static readonly ParameterTemplate<bool> FollowCurvatureTemplate =
        ParameterTemplate.Register("FollowCurvature", typeof(QuadWrapMeshCmd),
        defaultValue: true, minRange: false, maxRange: false, increment: false);
        public bool FollowCurvature { get => GetValue(FollowCurvatureTemplate); set => SetValue(FollowCurvatureTemplate, value); }

        /// <summary>
        /// Forwarded only to the curvature quadizer, as its not-a-solid flag.
        /// </summary>
        public static readonly ParameterTemplate<bool> NotASolidTemplate =
        ParameterTemplate.Register("NotASolid", typeof(QuadWrapMeshCmd),
        defaultValue: false, minRange: false, maxRange: false, increment: false);
        public bool NotASolid { get => GetValue(NotASolidTemplate); set => SetValue(NotASolidTemplate, value); }         

        // value does not apply unless followCurvature is selected
        [AngleParam(AngleUnits.Degrees,
            Title = "CreaseAngle", Default = 0d, Min = 0d, Max = 360d, Inc = 10d),
            DialogDefaultable]
        public X.Core.Angle CreaseAngle
        {
            // Read through the string key CreaseAngle; ExecuteInternal converts it with InDegrees
            // before use, so the range of 0 to 360 is in degrees.
            get => GetValue<X.Core.Angle>("CreaseAngle");
            set => SetValue("CreaseAngle", value);
        }

        /// <summary>
        /// Registers every mesh in the array as an input, in array order, and subscribes to
        /// property changes; ExecuteInternal later reads the inputs back through
        /// GetInputMeshObjects.
        /// </summary>
        public QuadWrapMeshCmd(X.Core.IwTArray<VPGAMeshObject> baseObjects)
        {
            foreach (VPGAMeshObject mesh in baseObjects)
            {
                AddInput(mesh);
            }
            this.PropertyChanged += OnPropertyChange;
        }

        public override bool IsSuppressInputsCommand()
        {
            return false;
        }

        public override void StartEditing()
        {
            base.StartEditing();
        }
        public override void CancelEditing()
        {
            if (AreEditingExistingCommand)
            {
                // Edit CANCEL, only for existing Commands!
                base.CancelEditing();
            }
        }
        public override void AcceptEditing()
        {
            if (AreEditingExistingCommand)
            {
                // Edit OK, only for existing Commands!
                base.AcceptEditing();
            }
        }

        /// <summary>
        /// Carries the inputs and the output of one background reconstruction job.
        /// CreateQuadWrapPolyBrepFromMesh fills an instance and passes it as the job argument.
        /// bw_DoShrinkWrapFromMesh writes resultQuadMesh back into that same instance, so the
        /// caller reads the result from it.
        /// </summary>
        public class ShrinkWrapArguments : BackgroundWorker
        {
            public X.Mesh.IwMesh inputBrep;
            public double shrinkWrapPercentage;
            public bool dropPointsToMesh;
            public int quadWrapRefinements;
            public bool concaveRepaving;
            public bool followCurvature;
            public double creaseAngle;
            /// <summary>
            /// Set by the worker from the out parameter of the reconstruction call.
            /// </summary>
            public X.Polygon.IwPolyBrep resultQuadMesh;
        }

        /// <summary>
        /// Runs as the worker's DoWork handler. It casts the event argument back to
        /// ShrinkWrapArguments, and casts the sender to the worker so that progress is reported to
        /// the job that is running.
        /// </summary>
        private static void bw_DoShrinkWrapFromMesh(object sender, DoWorkEventArgs e)
        {
            ShrinkWrapArguments arguments = e.Argument as ShrinkWrapArguments;
            BackgroundWorker bw = sender as BackgroundWorker;

            // The printer reports through the worker. The outer task spans 0 to 100 and the first
            // subtask is set up with 2 and 85, and progress 2 is reported at once so the job shows
            // movement before reconstruction starts.
            Y.IwProgressPrinter printer = new Y.IwProgressPrinter(bw);
            printer.SetCurrentOuterTask("Shrink Wrap", 0, 100);
            printer.SetCurrentTask("Initializing", 2, 85);
            bw.ReportProgress(2, "Initializing");

     
            X.Polygon.IwPolyBrep mesh;
  
                // The reconstruction receives only the mesh, the drop-points flag, the percentage,
                // the refinement count and the concave-repaving flag; the crease-angle and
                // curvature fields of the arguments are not passed here.
                IwQuadWrapWithOccTree.ReconstructSWPolyBrep(arguments.inputBrep, arguments.dropPointsToMesh,
                            arguments.shrinkWrapPercentage,
                            arguments.quadWrapRefinements, arguments.concaveRepaving,
                            printer,
                            out mesh);
    
            
      
            // DoWork returns nothing, so the result reaches the caller only through the shared
            // argument object.
            arguments.resultQuadMesh = mesh;

        }

        /// <summary>
        /// Moves every vertex of polyBrep onto mesh in two phases. A parallel pass computes one
        /// candidate point per vertex into newPoints and sets IsConstrainedToReference. A serial
        /// pass then writes the points and refuses any that moved too far. Each vertex index is
        /// written by only one range, so newPoints needs no locking.
        /// </summary>
        public void DropAllPointsToMesh(X.Polygon.IwPolyBrep polyBrep,
            X.Mesh.IwMesh mesh)
        {
            bool success = false;
            Y.IwVector3d closestPnt = default;
            Y.IwTArray<X.Polygon.IwPolyVertex> allVerts = polyBrep.GetPolyVertices();
            Y.IwTArray<Y.IwVector3d>newPoints = new Y.IwTArray<Y.IwVector3d>();
            newPoints.SetSize(allVerts.Size);

            double tol = mesh.Tolerance;
           

            mesh.ClosestPoint(allVerts[0].Point, tol, ref success, ref closestPnt);

            // The tolerances below scale with the brep's bounding-box diagonal: for a diagonal of
            // 200 the snap tolerance is 200 × 0.000001 = 0.0002, and the later move limit is 200 /
            // 100 = 2.
            Y.IwExtent3d extent = new Y.IwExtent3d();
            polyBrep.CalculateBoundingBox(ref extent);
            double subDSize = extent.DiagonalVector.Length();
         
            int arrayCount = allVerts.Size;
            int numberOfProcessors = Environment.ProcessorCount;

            // Each range holds about arrayCount / ProcessorCount vertices, with a floor of 1 so
            // that a brep with fewer vertices than processors still gets valid ranges; 1000
            // vertices on 8 processors give ranges of 125.
            Parallel.ForEach(Partitioner.Create(0, arrayCount, Math.Max(1, arrayCount / numberOfProcessors)),
            (range, loopState) =>
            {

                // The scratch edge list, success flag and closest point are declared per range, so
                // threads never share them.
                int i;
                Y.IwTArray<X.Polygon.IwPolyEdge> edges = new Y.IwTArray<X.Polygon.IwPolyEdge>();
                bool rangeSuccess = false;
                Y.IwVector3d rangeClosestPnt = default;


                for (i = range.Item1; i < range.Item2; i++)
                {
                    X.Polygon.IwPolyVertex polyVert = allVerts[i];
                    // The vertex's own position is the default candidate, and it is kept when no
                    // better point passes the checks below.
                    newPoints[i] = polyVert.Point;

                    mesh.ClosestPoint(polyVert.Point, tol, ref rangeSuccess, ref rangeClosestPnt);
                    // A vertex with no closest point, or farther from the mesh than the scaled
                    // tolerance, is released from its constraint first; projection below can
                    // constrain it again.
                    if (!rangeSuccess || polyVert.Point.DistanceBetween(rangeClosestPnt) > subDSize * .000001)
                    {
                        polyVert.IsConstrainedToReference = false;
                    }
                        if (rangeSuccess)
                        {
                            Y.IwVector3d perPnt = default;
                            double dist = 0;
                            // PerpendicularProjectVertex overwrites rangeSuccess, so the else
                            // branch below sees the projection's outcome while rangeClosestPnt
                            // still holds the closest point found above.
                            mesh.PerpendicularProjectVertex(polyVert, subDSize * .000001, 1, ref rangeSuccess, ref perPnt, ref dist);
                            if (rangeSuccess)
                            {
                                // The projected point is used only when the vertex lies less than
                                // twice the returned dist away from it.
                                if (polyVert.Point.DistanceBetween(perPnt) < dist * 2)
                                {
                                    // Refills the per-range edge list with this vertex's outgoing
                                    // edges.
                                    polyVert.GetStartingPolyEdges(edges);
                                    bool sizeBad = false;
                                    // Rejects the projected point if it would stretch or shrink
                                    // any outgoing edge too much. The distance from the new point
                                    // to each edge's far end must stay between half and one and a
                                    // half times the edge's current length, so an edge of length
                                    // 10 allows 5 to 15.
                                    foreach (X.Polygon.IwPolyEdge e in edges)
                                    {
                                        double newDist = perPnt.DistanceBetween(e.EndPoint);
                                        double len = e.StartPoint.DistanceBetween(e.EndPoint);
                                        if ((newDist < len / 2.0) || (newDist > len * 1.5))
                                        {
                                            sizeBad = true;
                                        }
                                    }
                                    if (!sizeBad)
                                    {
                                        // The vertex is constrained only when every outgoing edge
                                        // passes; otherwise it keeps its own position and whatever
                                        // flag it already had.
                                        polyVert.IsConstrainedToReference = true;
                                        newPoints[i] = perPnt;
                                    }
                                }
                            }
                            else
                            {
                                // When perpendicular projection fails, the plain closest point is
                                // used and the vertex is still marked constrained.
                                newPoints[i] = rangeClosestPnt;
                                polyVert.IsConstrainedToReference = true;
                            }
                    }

                }
            });


            // Serial pass. A candidate more than one hundredth of the diagonal from the vertex is
            // replaced by a fresh closest point if that point lies within the same limit;
            // otherwise the vertex is not moved and the assertion call is reached.
            double minDist = subDSize / 100.0;
            for (int index = 0; index < arrayCount; index++)
            {
                X.Polygon.IwPolyVertex polyVert = allVerts[index];
                Y.IwVector3d pnt = newPoints[index];
                if (pnt.DistanceBetween(polyVert.Point) > minDist)
                {
                    // The loop is serial, so the method-level success and closestPnt can be reused
                    // here.
                    mesh.ClosestPoint(polyVert.Point, tol, ref success, ref closestPnt);
                    if (closestPnt.DistanceBetween(polyVert.Point) < minDist)
                    {
                        polyVert.Point = closestPnt;
                    }
                    else
                    {
                        Y.IwAssert.Fails();
                    }
                }
                else
                {
                    polyVert.Point = pnt;
                }
            }
        }
        /// <summary>
        /// Repairs a reconstructed quad brep in stages, each working on the result of the one
        /// before. It frees vertices at sharp triangles and relaxes vertices with very uneven
        /// edges. It deletes folded and spiked faces and re-sews, then trims sharp boundary
        /// features until none remain. It removes faces with too many open sides, and finally tries
        /// to pave small holes.
        /// </summary>
        public static void CleanupAfterShrinkWrap(X.Polygon.IwPolyBrep result, X.Mesh.IwMesh mesh)
        {
            X.Polygon.IwPolyBrep poly = result;
            Y.IwTArray<X.Polygon.IwPolyFace> faces = poly.GetPolyFaces();
            Y.IwTArray<X.Polygon.IwPolyEdge> edges = new Y.IwTArray<X.Polygon.IwPolyEdge>();
            foreach (X.Polygon.IwPolyFace face in faces)
            {
                // Only triangles are examined. minAngle starts at the largest double, so a
                // triangle with no manifold edge never passes the 115 degree test.
                if (face.GetNumberOfPolyEdges() == 3)
                {
                    face.GetPolyEdges(edges);
                    double minAngle = 1.7976931348623158e+307;
                    foreach (X.Polygon.IwPolyEdge edge in edges)
                    {
                        if (edge.IsManifold())
                        {
                            // Both adjacent face normals are requested before the binormal angle
                            // is measured, and their return values are not used.
                            edge.PolyFace.GetNormal();
                            edge.Radial.PolyFace.GetNormal();
                            minAngle = Math.Min(edge.CalculateBinormalAngleInDegrees(), minAngle);
                        }
                    }
                    // A triangle whose sharpest manifold edge is under 115 degrees and whose
                    // smallest corner is under 45 degrees has all three corner vertices released
                    // from the reference constraint.
                    if (minAngle < 115)
                    {
                        double minCD = 1.7976931348623158e+307;
                        foreach (X.Polygon.IwPolyEdge edge in edges)
                        {
                            minCD = Math.Min(minCD, edge.CalculatePositiveCCWAngleDeg());
                        }
                        if (minCD < 45)
                        {
                            foreach (X.Polygon.IwPolyEdge edge in edges)
                            {
                                edge.StartVertex.IsConstrainedToReference = false;
                            }
                        }
                    }
                }
            }
            Y.IwTArray<X.Polygon.IwPolyVertex> allVerts = poly.GetPolyVertices();

            Y.IwTArray<X.Polygon.IwPolyEdge> adjEds = new Y.IwTArray<X.Polygon.IwPolyEdge>();
            int constrainedPointsFound = 0;
            foreach (X.Polygon.IwPolyVertex polyVert in allVerts)
            {
                // When the longest outgoing edge is more than three times the shortest, the vertex
                // moves to the average of itself and its neighbours and is released. With edges of
                // length 1, 2 and 4, 4 > 3 × 1, so the point becomes the mean of four points. A
                // vertex with no outgoing edges keeps max at 0 and never moves.
                polyVert.GetStartingPolyEdges(adjEds);
                double min = 1.7976931348623158e+307;
                double max = 0;
                foreach (X.Polygon.IwPolyEdge e in adjEds)
                {
                    double len = e.Length();
                    min = Math.Min(len, min);
                    max = Math.Max(len, max);
                }
                if (max > 3.0 * min)
                {
                    constrainedPointsFound++;
                    Y.IwVector3d avePnt = polyVert.Point;
                    foreach (X.Polygon.IwPolyEdge e in adjEds)
                    {
                        avePnt += e.EndPoint;
                    }
                    avePnt /= (adjEds.Size + 1);
                    polyVert.IsConstrainedToReference = false;
                    polyVert.Point = avePnt;
                }
            }
            Y.IwTArray<X.Polygon.IwPolyFace> killFaces = new Y.IwTArray<X.Polygon.IwPolyFace>();

            result.FixTwistedFaces();
            // Edges whose binormals are near zero length are skipped, because no angle can be
            // measured for them. If the two sides' binormals are within 20 degrees, both faces at
            // the edge are marked.
            foreach (X.Polygon.IwPolyEdge edge in result.GetPolyEdges())
            {
                if (edge.IsManifold())
                {
                    Y.IwVector3d bnorm1 = edge.ComputeBinormal();
                    Y.IwVector3d bnorm2 = edge.Radial.ComputeBinormal();
                    if (bnorm2.LengthSquared() < 1e-12 || bnorm1.LengthSquared() < 1e-24)
                    {
                        continue;
                    }
                    if (bnorm1.AngleBetweenInDegrees(bnorm2) < 20)
                    {
                        killFaces.AddUnique(edge.PolyFace);
                        killFaces.AddUnique(edge.Radial.PolyFace);
                    }
                    else
                    {
                        // Otherwise the corner between this edge and the previous edge of its face
                        // is measured, and a corner under 10 degrees counts as a spike. A triangle
                        // with a corner of 5 degrees or less is always marked. Between 5 and 10
                        // degrees it is marked only when min / max of the two lengths is 0.8 or
                        // less: lengths 4 and 5 are marked, 9 and 10 are kept. Other faces are
                        // always marked, and in each case with their neighbours across both edges.
                        Y.IwVector3d vec1 = edge.CCWVector;
                        Y.IwVector3d vec2 = edge.CWPolyEdge.CWVector;
                        double ang = vec1.AngleBetweenInDegrees(vec2);
                        if (ang < 10)
                        {
                            if (edge.PolyFace.GetNumberOfPolyEdges() == 3)
                            {
                                double len1 = edge.Length();
                                double len2 = edge.CWPolyEdge.Length();
                                double max = Math.Max(len1, len2);
                                double min = Math.Min(len1, len2);
                                if (ang <= 5)
                                {
                                    killFaces.AddUnique(edge.PolyFace);
                                    if (edge.Radial != null)
                                    {
                                        killFaces.AddUnique(edge.Radial.PolyFace);
                                    }
                                    if (edge.CWPolyEdge.Radial != null)
                                    {
                                        killFaces.AddUnique(edge.CWPolyEdge.Radial.PolyFace);
                                    }
                                }
                                else
                                {
                                    if (!(min / max > 0.8))
                                    {
                                        killFaces.AddUnique(edge.PolyFace);
                                        if (edge.Radial != null)
                                        {
                                            killFaces.AddUnique(edge.Radial.PolyFace);
                                        }
                                        if (edge.CWPolyEdge.Radial != null)
                                        {
                                            killFaces.AddUnique(edge.CWPolyEdge.Radial.PolyFace);
                                        }
                                    }
                                }
                            }
                            else
                            {
                                killFaces.AddUnique(edge.PolyFace);
                                if (edge.Radial != null)
                                {
                                    killFaces.AddUnique(edge.Radial.PolyFace);
                                }
                                if (edge.CWPolyEdge.Radial != null)
                                {
                                    killFaces.AddUnique(edge.CWPolyEdge.Radial.PolyFace);
                                }
                            }
                        }
                    }

                }
            }
            // Marked faces are deleted in one batch after the scan, so the scan never walks a brep
            // that is changing; the sew then joins open edges within the brep's tolerance.
            result.DeletePolyFaces(killFaces, false, true);
            result.Sew(result.Tolerance, true, false, true, out _, out _, false, false, null, true);

            // Second sweep on the sewn brep: any face that has a corner wider than 165 degrees is
            // deleted.
            killFaces.ReSet();
            foreach (X.Polygon.IwPolyEdge edge in result.GetPolyEdges())
            {
                if (edge.PolyFace != null)
                {
                    if (edge.CalculatePositiveCCWAngleDeg() > 165)
                    {
                        killFaces.AddUnique(edge.PolyFace);
                    }
                }
            }
            result.DeletePolyFaces(killFaces, false, true);

            // Only lamina loops of at most 40 edges are trimmed here or filled at the end; longer
            // loops are left alone.
            const int numMaxLaminaFaces = 40;
            bool allDone = false;

            // Repeats until a pass marks nothing, finding the lamina loops again on every pass,
            // because each deletion creates new boundary edges.
            while (!allDone)
            {
                killFaces.ReSet();
                allDone = true;
                Y.IwTArray<Y.IwTArray<X.Polygon.IwPolyEdge>> polyEdgeLoops = result.FindAllLaminaLoops();
                foreach (Y.IwTArray<X.Polygon.IwPolyEdge> loop in polyEdgeLoops)
                {
                    // Starting from the last element pairs each boundary edge with the one before
                    // it, including the pair that closes the loop.
                    X.Polygon.IwPolyEdge polyEdge1 = loop.LastElement;
                    for (int j = 0; j < loop.Size; j++)
                    {
                        if (loop.Size <= numMaxLaminaFaces)
                        {
                            X.Polygon.IwPolyEdge polyEdge2 = loop[j];
                            Y.IwVector3d vec1 = polyEdge2.CCWVector;
                            Y.IwVector3d vec2 = polyEdge1.CWVector;
                            // Consecutive boundary edges meeting at under 45 degrees form a spike.
                            // Faces whose other side at that corner is also open are removed
                            // first; if neither face has an open side there, both faces at the
                            // corner are removed.
                            if (vec1.AngleBetweenInDegrees(vec2) < 45)
                            {
                                bool aFaceHasAnInteriorSideThatIsLamina = false;
                                if (polyEdge1.CWPolyEdge.IsLamina())
                                {
                                    aFaceHasAnInteriorSideThatIsLamina = true;
                                    killFaces.AddUnique(polyEdge1.PolyFace);
                                }
                                if (polyEdge2.CCWPolyEdge.IsLamina())
                                {
                                    aFaceHasAnInteriorSideThatIsLamina = true;
                                    killFaces.AddUnique(polyEdge2.PolyFace);
                                }
                                if (!aFaceHasAnInteriorSideThatIsLamina)
                                {
                                    killFaces.AddUnique(polyEdge1.PolyFace);
                                    killFaces.AddUnique(polyEdge2.PolyFace);
                                }
                            }
                            polyEdge1 = polyEdge2;
                        }
                    }
                }
                // A pass with nothing marked ends the loop; otherwise the batch is deleted and the
                // loops are found again.
                if (killFaces.Size == 0)
                {
                    break;
                }
                result.DeletePolyFaces(killFaces, false, true);
                allDone = false;
            }

            Y.IwTArray<X.Polygon.IwPolyEdge> edges2 = new Y.IwTArray<X.Polygon.IwPolyEdge>();
            bool noBadFacesFound = false;

            // At most three passes run, and each one rebuilds the face list because the previous
            // pass deleted faces.
            int attemptCounter = 0;
            while (!noBadFacesFound)
            {
                noBadFacesFound = true;
                attemptCounter++;
                if (attemptCounter > 3)
                {
                    break;
                }
                killFaces.ReSet();
                Y.IwTArray<X.Polygon.IwPolyFace> arr = result.GetPolyFaces();
                Y.IwTArray<X.Polygon.IwPolyEdge> tempArr = new Y.IwTArray<X.Polygon.IwPolyEdge>();
                foreach (X.Polygon.IwPolyFace face in arr)
                {
                    int edCount = face.GetNumberOfPolyEdges();
                    face.GetPolyEdges(tempArr);
                    // Faces with no edges or fewer than three edges are queued for deletion,
                    // skipping any face that is already disposed.
                    if (tempArr.Size == 0)
                    {
                        if (!face.IsDisposed)
                        {
                            killFaces.AddUnique(face);
                        }
                        continue;
                    }
                    if (tempArr.Size < 3)
                    {
                        if (!face.IsDisposed)
                        {
                            killFaces.AddUnique(face);
                        }
                    }

                    int numInteriorLaminaSides = 0;
                    // v is the vector product of the first corner's two edge vectors. Any corner
                    // whose product has a negative dot with v turns the other way, and
                    // numInteriorLaminaSides is set to 10 so that the test below removes the face.
                    Y.IwVector3d v = tempArr[0].CCWVector * tempArr[0].CWPolyEdge.CWVector;
                    for (int i = 0; i < tempArr.Size; i++)
                    {
                        X.Polygon.IwPolyEdge edge = tempArr[i];
                        if ((edge.CCWVector * edge.CWPolyEdge.CWVector).Dot(v) < 0)
                        {
                            numInteriorLaminaSides = 10;
                        }
                    }

                    // Each boundary edge adds one to the count. Around its start vertex, a
                    // neighbouring face with a near-zero normal is queued directly. If the
                    // boundary edge's direction, projected into a neighbour's plane, falls inside
                    // that neighbour's corner sector, the count is forced to 10.
                    foreach (X.Polygon.IwPolyEdge edge in tempArr)
                    {
                        if (edge.IsLamina())
                        {
                            edge.StartVertex.GetStartingPolyEdges(edges2);
                            foreach (X.Polygon.IwPolyEdge edCW in edges2)
                            {
                                if (edCW.IsManifold())
                                {
                                    Y.IwVector3d faceNrm = edCW.PolyFace.GetNormal(true);

                                    if (faceNrm.LengthSquared() < 1e-24)
                                    {
                                        killFaces.AddUnique(edCW.PolyFace);
                                        break;
                                    }
                                    Y.IwVector3d cross = faceNrm * edCW.CCWVector;
                                    Y.IwVector3d projvec = default;
                                    Y.IwGeometryUtilities.VectorProjectToPlane(edge.CCWVector, faceNrm, ref projvec);
                                    if (projvec.IsInsideSector(edCW.CCWVector, cross, edCW.CWPolyEdge.CWVector))
                                    {
                                        numInteriorLaminaSides = 10;
                                    }
                                }
                            }
                            numInteriorLaminaSides++;
                        }
                    }

                    // A face needs four open sides to be removed if it has four or more edges, and
                    // two if it is a triangle. A quad with three boundary edges and no sector hit
                    // reaches 3 and stays; a triangle with two boundary edges reaches 2 and goes.
                    if ((edCount >= 4 && numInteriorLaminaSides >= 4)
                        || (edCount == 3 && numInteriorLaminaSides >= 2))
                    {
                        killFaces.AddUnique(face);
                    }
                }
                // A pass that deletes faces triggers another pass, up to the limit.
                if (killFaces.Size > 0)
                {
                    noBadFacesFound = false;
                    result.DeletePolyFaces(killFaces, false, true);
                    killFaces.ReSet();
                }
            }

            killFaces.ReSet();
       
            // For each vertex with an outgoing lamina edge, tmpVec sums the unit direction of that
            // edge and of the edge before it in the same face. If tmpVec, projected into a
            // manifold neighbour's plane, lies inside that neighbour's corner sector, both that
            // face and the lamina edge's face are queued.
            foreach (X.Polygon.IwPolyVertex polyVert in result.GetPolyVertices())
            {
                X.Polygon.IwPolyEdge edReduce = null;
                polyVert.GetStartingPolyEdges(edges2);
                foreach (X.Polygon.IwPolyEdge ed2 in edges2)
                {
                    if (ed2.IsLamina())
                    {
                        edReduce = ed2;
                        break;
                    }
                }
                if (edReduce != null)
                {
                    Y.IwVector3d nextPart = edReduce.CCWVector;
                    nextPart.Unitize();
                    Y.IwVector3d prevPart = edReduce.CWPolyEdge.CWVector;
                    prevPart.Unitize();
                    Y.IwVector3d tmpVec = nextPart + prevPart;
                    foreach (X.Polygon.IwPolyEdge ed2 in edges2)
                    {
                        if (ed2.IsManifold())
                        {
                            Y.IwVector3d faceNrm = ed2.PolyFace.GetNormal(true);
                            Y.IwVector3d cross = faceNrm * ed2.CCWVector;
                            Y.IwVector3d projvec = default;
                            Y.IwGeometryUtilities.VectorProjectToPlane(tmpVec, faceNrm, ref projvec);
                            if (projvec.IsInsideSector(ed2.CCWVector, cross, ed2.CWPolyEdge.CWVector))
                            {
                                killFaces.AddUnique(ed2.PolyFace);
                                killFaces.AddUnique(edReduce.PolyFace);
                            }
                        }
                    }
                }
            }
            if (killFaces.Size > 0)
            {
                result.DeletePolyFaces(killFaces, false, true);
            }

            // The body runs once. A small lamina loop is filled only if the angles between
            // consecutive boundary faces' normals add up to no more than 360 degrees. Eight edges
            // at 30 degrees give 240 and are filled; at 50 degrees they give 400 and are skipped.
            for (int diagCounter = 0; diagCounter < 1; diagCounter++)
            {
                Y.IwTArray<Y.IwTArray<X.Polygon.IwPolyEdge>> polyEdgeLoops2 = result.FindAllLaminaLoops();
                for (int i = 0; i < polyEdgeLoops2.Size; i++)
                {
                    Y.IwTArray<X.Polygon.IwPolyEdge> loop = polyEdgeLoops2[i];
                    if (loop.Size <= numMaxLaminaFaces)
                    {
                        double sumAngle = 0;
                        X.Polygon.IwPolyEdge polyEdge1 = loop.LastElement;
                        foreach (X.Polygon.IwPolyEdge polyEdge2 in loop)
                        {
                            X.Polygon.IwPolyFace polyFace1 = polyEdge1.PolyFace;
                            X.Polygon.IwPolyFace polyFace2 = polyEdge2.PolyFace;
                            Y.IwVector3d normal1 = polyFace1.GetNormal(true);
                            Y.IwVector3d normal2 = polyFace2.GetNormal(true);

                            double angleBetween = normal1.AngleBetweenInDegrees(normal2);
                            sumAngle += angleBetween;
                            polyEdge1 = polyEdge2;
                            if (!polyEdge2.IsLamina())
                            {
                                Y.IwAssert.Fails();
                            }
                        }
                        if (sumAngle > 360)
                        {
                            continue;
                        }
                        Y.IwTArray<X.Polygon.IwPolyFace> newFaces = new Y.IwTArray<X.Polygon.IwPolyFace>();
                        // FillLaminaHole creates the new faces, and paving then tries to quad them
                        // against the mesh; if paving reports failure the new faces are deleted
                        // again and the hole stays open.
                        result.FillLaminaHole(loop, newFaces, false);
                        bool success2 = false;
                        IwQuadPaving.QuadFillLaminaWithPaving(result, mesh, 1000, 1, newFaces, true, false, ref success2);

                        if (!success2)
                        {
                            result.DeletePolyFaces(newFaces, false, true);
                        }
                    }
                }

                // Removes valence-2 vertices and duplicate faces from the whole brep once the
                // holes have been handled.
                result.RemoveValence2VerticesAndDeleteDuplicateFaces();
            }
        }

        /// <summary>
        /// Returns the quad brep for one mesh, or null. With followCurvature the work goes to the
        /// global UI callback's curvature quadizer, which needs an executable in the application's
        /// base directory. Otherwise a BackgroundWorker runs bw_DoShrinkWrapFromMesh through
        /// RunJobWithProgress.
        /// </summary>
        public X.Polygon.IwPolyBrep CreateQuadWrapPolyBrepFromMesh(X.Mesh.IwMesh mesh, double dShrinkWrapPercentage,double creaseAngle,
            int quadWrapRefinements, bool concaveRepaving, bool followCurvature, bool convertTo5Sided, bool notASolid)
        {

            ShrinkWrapArguments wrapArguments = new ShrinkWrapArguments();
            wrapArguments.inputBrep = mesh;
            wrapArguments.shrinkWrapPercentage = dShrinkWrapPercentage;
            wrapArguments.quadWrapRefinements = quadWrapRefinements;
            wrapArguments.resultQuadMesh = null;

            // The drop-points flag comes from the CreateRevEngSubD property rather than from a
            // parameter.
            wrapArguments.dropPointsToMesh = CreateRevEngSubD;
            wrapArguments.concaveRepaving = concaveRepaving;

            wrapArguments.creaseAngle = creaseAngle;

            string path = AppDomain.CurrentDomain.BaseDirectory;
             if (followCurvature)
             {
// A missing executable shows a message box and returns null, so ExecuteInternal does not replace
// the SubD's control mesh.
if (!File.Exists(path + @"QuadizeWithCurvature.exe"))
{
    MessageBox.Show("Please move the necessary files (QuadizeWithCurvature.exe) into your working executable directory.", "Error: QuaizeWithCurvature.exe Not Found");
    return null;
}
var f = mesh.FaceSmoothingGroups;
Y.HiPerfTimer timer = new Y.HiPerfTimer();
timer.Start();
X.Polygon.IwPolyBrep quadMesh = null;

    // The info object carries both input and output: the callback fills m_quadizedResult on the
    // same instance. Following the boundary and using the new quad wrap are always turned on.
    UICallbackClass.QuadizeWithCurvatureInfo qInfo = new UICallbackClass.QuadizeWithCurvatureInfo();
    bool bUseNewQuadWrap = true;
    qInfo.m_meshToQuadize = mesh;
    qInfo.m_quadSizePercentage = dShrinkWrapPercentage;
    qInfo.m_bConvertToFiveSided = convertTo5Sided;
    qInfo.m_bUseNewQuadWrap = bUseNewQuadWrap;
    qInfo.m_bNotASolid = notASolid;
    qInfo.m_bFollowBoundary = true;
    qInfo.m_creaseAngle = creaseAngle;
    Global.UICallback.QuadizeWithCurvature(qInfo);

    quadMesh = qInfo.m_quadizedResult;
    // A null result is retried once after a one second pause, which blocks the calling thread; a
    // second null gives up and returns null.
    if(quadMesh == null)
    {
        Thread.Sleep(1000);
        Global.UICallback.QuadizeWithCurvature(qInfo);
        quadMesh = qInfo.m_quadizedResult;
        if (quadMesh == null)
            return null;
    }
    

// Reports the time spent on the curvature path and restarts the timer.
timer.ShowAndReStart("Quad Wrap----------------------");

return quadMesh;
             }
             else
             {
                // wrapArguments is passed as the job argument; that is how DoWork receives the
                // settings and writes the result back.
                BackgroundWorker bw = new BackgroundWorker();
                bw.DoWork += new DoWorkEventHandler(bw_DoShrinkWrapFromMesh);
                Global.UICallback.RunJobWithProgress(bw, wrapArguments, "Mesh Re-Construction", false);
            }

            // Reached only on the background path. The value is null if the job produced nothing,
            // because the field was cleared above.
            return wrapArguments.resultQuadMesh;

        }

        /// <summary>
        /// Builds one SubD output per input mesh. Output SubD objects that already exist are reused
        /// in order, so running the command again updates the same outputs instead of adding new
        /// ones. Inputs beyond the existing outputs get new SubD objects.
        /// </summary>
        protected override Teltazo.VPGASubObjectCommands.GeomCommandExecutionResult ExecuteInternal()
        {

            if (!Global.CheckLicenseCyborg())
            {
                MessageBox.Show("No valid Cyborg3D license.  Closing down Cyborg3D application.");
                System.Windows.Application.Current.Shutdown();
            }

            // If the geometry is still valid, the command returns at once and nothing is rebuilt.
            if (IsValid(ValidationTypes.Geometry))
                return new GeomCommandExecutionResult(GeomOperationTypes.Construction);

            X.Core.IwTArray<VPGAMeshObject> shrinkWrapInputList = GetInputMeshObjects();
            X.Core.IwTArray<VPGASubDObject> subDList = GetOutputSubDObjects();
            foreach (VPGAMeshObject mesh in shrinkWrapInputList)
            {
                X.Core.IwAxis2Placement meshPlacement = mesh.NodePlacement;
                VPGASubDObject subD = null;
                if (subDList.Size > 0)
                {
                    // Takes the first remaining output and removes it from the local list, so the
                    // next mesh gets the next output.
                    subD = subDList.FirstElement;
                    subDList.RemoveFirst();
                }
                else
                {
                    X.Core.IwExtent3d extent = mesh.LocalBoundingBox;
                    // A new SubD starts from an empty brep whose tolerance is 1e-8 of the mesh's
                    // local bounding-box diagonal, e.g. 1e-6 for a diagonal of 100, and it is
                    // created hidden.
                    X.Polygon.IwPolyBrep poly = new X.Polygon.IwPolyBrep(extent.DiagonalVector.Length() * 1e-8);
                    subD = new VPGASubDObject(Global.OpenContext.GraphicObjContainer,
                                poly, null);
                    subD.ObjectColor = Global.PlatformSettings.SubDDefaultColor;
                    subD.IsVisible = false;
                    subD.HideFaces = false;
                    subD.HideEdges = true;
                    subD.HideVertices = true;
                    AddOutput(subD);
                }
                // The SubD takes the source mesh's placement.
                subD.NodePlacement = meshPlacement;
                X.Mesh.IwMesh meshXMesh = mesh.Mesh;

                X.Polygon.IwPolyBrep quadMesh = null;
                quadMesh = CreateQuadWrapPolyBrepFromMesh(meshXMesh, QuadWrapPercentage, CreaseAngle.InDegrees(), QuadWrapRefinements,
                     ConcaveRepaving, FollowCurvature, ConvertTo5Sided, NotASolid);
                if (quadMesh != null)
                {
                    subD.SubDExec.ControlMesh = quadMesh;
                    X.Core.IwExtent3d extent = new X.Core.IwExtent3d();
                    quadMesh.CalculateBoundingBox(ref extent);
                    // Unique IDs are generated on the new control mesh, and its bounding box
                    // becomes the SubD's local bounds.
                    quadMesh.IDMappersGenerateUniqueIDs();
                    subD.LocalBoundingBox = extent;


                    // The subdivision scheme follows the five-sided option: NonTriangular when it
                    // is set, OsdCatmullClark otherwise.
                    if (ConvertTo5Sided)
                    {
                        subD.SubDExec.SubdivisionSurfaceType = X.Polygon.IwSubdivisionSurfaceType.NonTriangular;
                    }
                    else
                    {
                        subD.SubDExec.SubdivisionSurfaceType = X.Polygon.IwSubdivisionSurfaceType.OsdCatmullClark;
                    }


                    double dist = extent.DiagonalVector.Length();

                    // Geometry and rendering are invalidated before geometry is validated, so the
                    // SubD rebuilds from the new control mesh.
                    subD.Invalidate(ValidationTypes.Geometry | ValidationTypes.Rendering);
                    subD.Validate(ValidationTypes.Geometry);

                    // Reverse-engineering setup. Every control vertex is constrained to the
                    // reference, and the source mesh becomes the SubD's shown reference geometry
                    // while the mesh object itself is hidden. After that, the control mesh is
                    // smoothed and wire edges are added along its open boundaries.
                    if (CreateRevEngSubD)
                    {
                        foreach (X.Polygon.IwPolyVertex p in subD.SubDExec.ControlMesh.GetPolyVertices())
                        {
                            p.IsConstrainedToReference = true;
                        }
                        subD.SubDExec.IsConstrainedToReferenceGeometry = true;

                        subD.ZBufferEnabled = true;
                        subD.DisplayMode = Teltazo.VPGASubObjectCommands.DisplayMode.ControlMesh;
                        subD.HighlightSubDMesh = false;
                        subD.HideEdges = false;
                        subD.HideVertices = true;
                        subD.SnappingParameters = new IwSnappingParameters(IwSnappingConstraintType.NoConstraints);
                        subD.DrawOverReferenceMesh = true;
                        subD.inRefMeshMode = true;
                        subD.ReferenceGeometry = mesh;
                        subD.HideReferenceGeometry = false;
                        mesh.IsSuppressed = false;
                        mesh.IsVisible = false;

                        FixUpAfterQuadWrap(subD);
                        subD.SubDExec.ControlMesh.CreateWireEdgesOnLaminas();
                    }
                }
            }

            // Once all meshes are processed, the selection is cleared and the command itself is
            // validated; both exit paths return a Construction result.
            Global.OpenContext.ObjectExec.ClearSelection();
            this.Validate(ValidationTypes.Geometry);
            return new GeomCommandExecutionResult(GeomOperationTypes.Construction);
        }

        /// <summary>
        /// Smooths control vertices that sit at very wide corners, requesting face normals first. A
        /// vertex is collected once for each non-wire edge starting at it whose corner angle
        /// exceeds 150 degrees. It is then averaged once per collection, each time from its updated
        /// position.
        /// </summary>
        public void FixUpAfterQuadWrap(VPGASubDObject subdObj)
        {
            X.Polygon.IwPolyBrep brep = subdObj.SubDExec.ControlMesh;

            foreach(X.Polygon.IwPolyFace f in brep.GetPolyFaces())
            {
                f.GetNormal();
            }
            Y.IwTArray<X.Polygon.IwPolyEdge> allEdges = brep.GetPolyEdges();
            Y.IwHashArray<X.Polygon.IwPolyVertex> constrainedVertices = new Y.IwHashArray<X.Polygon.IwPolyVertex>(new Y.IwTArray<X.Polygon.IwPolyVertex>(), 20);
            foreach (X.Polygon.IwPolyEdge edge in allEdges)
            {
                if (!edge.IsWire())
                {
                    double angle = edge.CalculatePositiveCCWAngleDeg();
                    if (angle > 150)
                    {
                        constrainedVertices.AddUnique(edge.StartVertex);
                    }
                    if (angle < 35)
                    {
                        constrainedVertices.AddUnique(edge.StartVertex);
                        constrainedVertices.AddUnique(edge.CCWPolyEdge.EndVertex);
                        constrainedVertices.AddUnique(edge.CWPolyEdge.StartVertex);
                    }
                }
                
            }
            foreach (X.Polygon.IwPolyFace f in brep.GetPolyFaces())
            {
                f.GetNormal();
            }
            Y.IwTArray<X.Polygon.IwPolyVertex> badVerts = new Y.IwTArray<X.Polygon.IwPolyVertex>();
            foreach (X.Polygon.IwPolyEdge edge in allEdges)
            {
                if (!edge.IsWire() && edge.CalculatePositiveCCWAngleDeg() > 150)
                {
                    badVerts.Add(edge.StartVertex);
                }
            }
            Y.IwTArray<X.Polygon.IwPolyEdge> edgesConnected = new Y.IwTArray<X.Polygon.IwPolyEdge>();
            foreach (X.Polygon.IwPolyVertex bv in badVerts)
            {
                Y.IwVector3d aveLocation = bv.Point;
                bv.GetStartingPolyEdges(edgesConnected);
                foreach (X.Polygon.IwPolyEdge ed in edgesConnected)
                {
                    aveLocation += ed.EndPoint;
                }
                // Only vertices with more than three outgoing edges move, to the average of
                // themselves and their neighbours. A valence-4 vertex divides by 5; vertices of
                // valence 3 or less keep their place.
                if (edgesConnected.Size > 3)
                {
                    aveLocation /= (edgesConnected.Size + 1);
                    bv.Point = aveLocation;
                }
            }
        }
   
        /// <summary>
        /// Pack URI of the command's image resource inside the application assembly.
        /// </summary>
        public override Uri GetURI()
        {
            return new Uri(@"pack://application:,,,/Cyborg3D;component/Resources/S_AutoQuadMesh_24.png");
        }

        public override string ToString()
        {
            // Use this as a reference to the Command for debug purposes!
            return GetName();
        }
        /// <summary>
        /// The display name comes from the localized command label resources.
        /// </summary>
        public override string GetName()
        {
            return CommandLabels.QuadWrapMesh;
        }
    }
}
