/*
 * Helpers that turn SolidWorks data into SolidsSharp geometry. Reference planes become trimmed
 * B-spline plane surfaces with a face in a target brep. SolidWorks tessellations become either a
 * polygonal brep for a single face or a subdivider-built mesh for the whole body. Planes are keyed
 * by a prefix plus the string form of their persist reference, and that key is checked against the
 * subd object's brep constraints to skip planes already present. Each tessellation method sets its
 * options and calls Tessellate before reading facets, fins and vertices, and a private helper
 * appends curves to a list, joining B-splines whose ends meet smoothly.
 */
using System;
using System.Linq;
using Teltazo.VPGA.Brep.Desktop.AApplication;
using Teltazo.VPGA.Graphics.Desktop.DComponent;
using Teltazo.VPGA.Graphics.DComponent;
using Teltazo.VPGA.Subd.DUserInterface;
using Teltazo.VPGATopLevelObjects;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Intersection;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Exchange;
using Teltazo.SolidsSharp.Brep;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Curve;
using System.IO;

namespace SolidWorksImporter
{
    public static partial class SwUtilities
    {
        /// <summary>
        /// Builds the same key format that CreateSurfaceFromSolidWorksPlane uses when not updating:
        /// the prefix followed by the string form of the plane's persist reference bytes.
        /// </summary>
        public static string CreateIDFromPlane(ModelDoc2 modDoc, IRefPlane plane, string prefixOfString)
        {
            byte[] persistId = modDoc.Extension.GetPersistReference3(plane);
            string idString = GetStringFromID(persistId);

            return prefixOfString + idString;
        }

        // build a B-spline surface from a SolidWorks plane
        public static Teltazo.SolidsSharp.Surface.IwSurface CreateSurfaceFromSolidWorksPlane(Teltazo.VPGATopLevelObjects.VPGASubDObject subd,
            ModelDoc2 selectedDoc,
            Teltazo.SolidsSharp.Brep.IwBrep brep,
            IRefPlane plane,
            string prefixOfString,
            out string persistentId,
            bool isUpdateSurface)
        {
            Teltazo.SolidsSharp.Surface.IwSurface surf = null;
            ModelDoc2 myDoc = selectedDoc;
            // persistentId stays empty when there is no document; in that case the method returns
            // null without touching the brep.
            persistentId = "";

            Teltazo.SolidsSharp.Core.IwExtent3d myExtent = new IwExtent3d();
            myExtent.Init();


            if (myDoc != null)
            {


                string planID = null;
                byte[] persistId = myDoc.Extension.GetPersistReference3(plane);
                planID = GetStringFromID(persistId);
                // In update mode the key is only the prefix and no duplicate check runs, so the
                // surface attribute carries the bare prefix.
                persistentId = prefixOfString;
                if (!isUpdateSurface)
                {
                    persistentId = prefixOfString + planID;
                    // A plane counts as already imported if a brep constraint's tag equals the
                    // plane's id string, or if the tag resolves to a reference plane equal to this
                    // one; in the second case the tag is rewritten to the current id. Either way
                    // null is returned and no surface or face is created, though persistentId has
                    // already been set.
                    var constraints = subd != null ? subd.SubDExec.GetAllBrepConstraints() : null;
                    if (subd != null && constraints != null && constraints.Size > 0)
                    {
                        foreach (Teltazo.SolidsSharp.Polygon.BrepConstraintAttribute constraint in constraints)
                        {
                            if (constraint.TagString != null && constraint.TagString == planID)
                            {
                                return null;
                            }
                            if (constraint.TagString != null)
                            {
                                object obj = GetObjectFromString(constraint.TagString);
                                if (obj != null)
                                {
                                    IRefPlane existingPlane = obj as IRefPlane;
                                    if (existingPlane != null && existingPlane.Equals(plane))
                                    {
                                        constraint.TagString = planID;
                                        return null;
                                    }
                                }
                            }

                        }
                    }
                }


                MathTransform transform = plane.Transform;
                object vector = (object)null;
                object aX = (object)null;
                object aY = (object)null;
                object scale = (object)null;
                double aScale = 0.0;
                // GetData2 fills the X axis, Y axis, Z axis and the translation. The Z axis is
                // used below as the plane normal and the translation as the origin.
                transform.GetData2(ref vector, ref aX, ref aY, ref scale, ref aScale);

                // The output locals are named by declaration order, not content: vector receives
                // the X axis, aX the Y axis, aY the Z axis and scale the translation, and these
                // casts map them accordingly.
                MathVector origin = scale as MathVector;
                MathVector xVect = vector as MathVector;
                MathVector yVect = aX as MathVector;
                MathVector zVect = aY as MathVector;

                // ArrayData gives three doubles per vector; the translation becomes the plane's
                // point.
                double[] v = origin.ArrayData;
                Teltazo.SolidsSharp.Core.IwVector3d pt = new Teltazo.SolidsSharp.Core.IwVector3d(v[0], v[1], v[2]);

                double[] yArr = yVect.ArrayData;
                Teltazo.SolidsSharp.Core.IwVector3d ye = new Teltazo.SolidsSharp.Core.IwVector3d(yArr[0], yArr[1], yArr[2]);

                double[] xArr = xVect.ArrayData;
                Teltazo.SolidsSharp.Core.IwVector3d xe = new Teltazo.SolidsSharp.Core.IwVector3d(xArr[0], xArr[1], xArr[2]);

                double[] zArr = zVect.ArrayData;
                Teltazo.SolidsSharp.Core.IwVector3d ze = new Teltazo.SolidsSharp.Core.IwVector3d(zArr[0], zArr[1], zArr[2]);


                // The plane is defined by normal ze, point pt and in-plane X direction xe, with a
                // UV domain of -10000 to 10000 in both directions, which is kept when no subd
                // object is given.
                Teltazo.SolidsSharp.Surface.IwBSPlane bsRef = new Teltazo.SolidsSharp.Surface.IwBSPlane(ze, pt, xe, new Teltazo.SolidsSharp.Core.IwVector2d(1.0, 1.0),
                    new Teltazo.SolidsSharp.Core.IwExtent2d(new Teltazo.SolidsSharp.Core.IwVector2d(-10000, -10000), new Teltazo.SolidsSharp.Core.IwVector2d(10000, 10000)));

                // With a subd object the domain is fitted to its control mesh: the eight corners
                // of the mesh bounding box are projected onto the plane, their UV points are
                // gathered into a 2D extent, and that extent is enlarged by a factor of 1.5
                // relative to its size before trimming.
                if (subd != null)
                {
                    IwExtent3d bbox = new IwExtent3d();
                    subd.SubDExec.ControlMesh.CalculateBoundingBox(ref bbox);
                    Teltazo.SolidsSharp.Core.IwVector3d[] corners = new Teltazo.SolidsSharp.Core.IwVector3d[8];
                    bbox.ComputeEightCorners(corners);
                    Teltazo.SolidsSharp.Core.IwExtent2d ext = new Teltazo.SolidsSharp.Core.IwExtent2d();
                    ext.Init();
                    Teltazo.SolidsSharp.Core.IwVector2d outPoint = new Teltazo.SolidsSharp.Core.IwVector2d();
                    for (int i = 0; i < 8; i++)
                    {
                        bsRef.DropPoint(corners[i], ref outPoint);
                        ext.AddPoint2d(outPoint);
                    }
                    ext.ExpandRelative(1.5);
                    bsRef.TrimWithDomain(ext);
                }




                // The persistent id is attached to the surface as a string attribute, so the
                // returned surface carries its SolidWorks key.
                IwGenericAttribute idAttr = new Teltazo.SolidsSharp.Core.IwGenericAttribute(340, default(IwAttributeBehaviorType), null, null, null);
                idAttr.SetString(persistentId);
                bsRef.AddAttribute(idAttr);

                // The plane is converted to NURBS form before a face is built on its full natural
                // UV domain in the target brep; the face handle is not kept, and only the surface
                // is returned.
                bsRef.MakeNurb();
                IwFace face = null;
                brep.CreateFaceFromSurface(bsRef, bsRef.NaturalUVDomain, out face);
                surf = bsRef;
            }
            return surf;

        }


        public static Teltazo.SolidsSharp.Polygon.IwPolyBrep GetTessellationMeshFromFace(Tessellation tess, Face2 swFace)
        {

            // All vertices are created in this poly brep with a 1e-12 tolerance; no shell is
            // created, so polyShell stays null when polygons are added.
            Teltazo.SolidsSharp.Polygon.IwPolyBrep outPolyBrep = new IwPolyBrep(1e-12);

            Teltazo.SolidsSharp.Polygon.IwPolyShell polyShell = null;

            // The face-facet map must be requested before Tessellate so that GetFaceFacets can
            // return the facet indices belonging to swFace.
            tess.NeedFaceFacetMap = true;
            tess.MatchType = 0;
            tess.Tessellate();

            int faceCount = (int)tess.GetFacetCount();
            int vertCount = (int)tess.GetVertexCount();

            int[] myFacets = tess.GetFaceFacets(swFace);
            int NumFacets = myFacets.Length;

            // The inner loop runs exactly once per facet, with j equal to i, so myFacets[j] is the
            // i-th facet of this face.
            for(int i = 0;i <NumFacets;i++)
            {
                Face2 myCheckFace = (Face2)tess.IGetFacetFace2(i);
                for (int j = i; j < i + 1; j++)
                {
                    Teltazo.SolidsSharp.Core.IwTArray<IwPolyVertex> pVertices = new IwTArray<IwPolyVertex>();

                    int[] fins = tess.GetFacetFins(myFacets[j]);
                    int[] vertices;
                    double[] facetNormal = myCheckFace.Normal;

                    // A triangle facet has three fins. Each corner is the end of one fin and the
                    // start of the next, so it is reached twice, and AddUnique adds a vertex only
                    // when that object is not already in the list.
                    for (int k = 0; k < 3; k++)
                    {



                        vertices = tess.GetFinVertices(fins[k]);

                        double[] p1 = tess.GetVertexPoint(vertices[0]);
                        double[] p2 = tess.GetVertexPoint(vertices[1]);
                        IwPolyVertex tr1 = null;
                        outPolyBrep.MakeStandalonePolyVertex(new IwVector3d(p1[0], p1[1], p1[2]), 1e-12, ref tr1);
                        pVertices.AddUnique(tr1);
                        IwPolyVertex tr2 = null;
                        outPolyBrep.MakeStandalonePolyVertex(new IwVector3d(p2[0], p2[1], p2[2]), 1e-12, ref tr2);
                        pVertices.AddUnique(tr2);




                    }

                    IwTArray<IwPolyEdge> pEdges = new IwTArray<IwPolyEdge>();
                    // The collected vertices, in fin order, form one polygon, whose edges are
                    // returned in pEdges.
                    outPolyBrep.CreateNGonFromVertices(polyShell, pVertices, ref pEdges);

                }
            }

            return outPolyBrep;

        }
        // the following function loops over all triangles of a solidworks tessellation and creates
        // an IwMesh from it
        public static Teltazo.SolidsSharp.Mesh.IwMesh GetTessellationMesh(Tessellation tess)
        {
            // Settings are applied before Tessellate: the surface-plane angle tolerance is set to
            // 45 degrees, and the distance tolerance is cut to a fifth of its current value, so
            // 0.01 becomes 0.002.
            tess.ImprovedQuality = true;
            double planarChord = tess.SurfacePlaneAngleTolerance;
            tess.SurfacePlaneAngleTolerance = Teltazo.SolidsSharp.Core.IwMath.DegreesToRadians(45.0);
            double tolerance = tess.SurfacePlaneTolerance;
            tess.SurfacePlaneTolerance = tolerance / 5.0;
            tess.NeedFaceFacetMap = true;
            tess.MatchType = 0;
            // Vertex normals must be requested here because GetVertexNormal is read for every
            // vertex below.
            tess.NeedVertexNormal = true;
            tess.ImprovedQuality = true;
            tess.Tessellate();

            int faceCount = (int)tess.GetFacetCount();
            int vertCount = (int)tess.GetVertexCount();
            double[] tVect;

            Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector3d> meshPoints = new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector3d>();
            Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector3d> pointNormals = new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector3d>();
            // Both arrays are sized to the vertex count, so tessellation vertex index i maps
            // straight to slot i and facet vertex indices can be used directly.
            meshPoints.SetSize(vertCount);
            pointNormals.SetSize(vertCount);

            IwExtent3d bbox = new IwExtent3d();
            bbox.Init();


            for (int i = 0; i < vertCount; i++)
            {
                tVect = tess.GetVertexPoint(i);
                Teltazo.SolidsSharp.Core.IwVector3d newpt = new Teltazo.SolidsSharp.Core.IwVector3d(tVect[0], tVect[1], tVect[2]);
                bbox.AddPoint3d(newpt);
                meshPoints[i] = newpt;
                tVect = tess.GetVertexNormal(i);
                Teltazo.SolidsSharp.Core.IwVector3d thisNormal = new Teltazo.SolidsSharp.Core.IwVector3d(tVect[0], tVect[1], tVect[2]);
                pointNormals[i] = thisNormal;
            }

            // The subdivider gets all points, their normals and the overall bounding box up front;
            // triangles are then added by index.
            Teltazo.SolidsSharp.Mesh.IwMeshSubdivider localSubdivider = new Teltazo.SolidsSharp.Mesh.IwMeshSubdivider(meshPoints, pointNormals, bbox, 1.7976931348623158e+307);
            var thisface = new Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Core.IwVector3d>();
            for (int i = 0; i < faceCount; i++)
            {
                int[] facetFins = tess.GetFacetFins(i);

                // The first fin supplies the first two corners, and the second fin starts at the
                // second corner, so its end vertex is the third corner. For a facet whose fins run
                // A to B, B to C and C to A, this gives A, B, C.
                int[] finVertices = tess.GetFinVertices(facetFins[0]);

                int ind1 = finVertices[0];
                int ind2 = finVertices[1];
                IwVector3d v1 = meshPoints[ind1];
                IwVector3d v2 = meshPoints[ind2];
                IwVector3d n1 = pointNormals[ind1];
                IwVector3d n2 = pointNormals[ind2];

                int[] facetFins2 = tess.GetFinVertices(facetFins[1]);

                int ind3 = facetFins2[1];
                var v3 = meshPoints[ind3];
                var n3 = pointNormals[ind3];

                // Each pair uses the same tessellation index for the point and its normal, since
                // both arrays share vertex numbering.
                Teltazo.SolidsSharp.Mesh.IwMeshSubdivider.IwPointIndexPair p1 = new Teltazo.SolidsSharp.Mesh.IwMeshSubdivider.IwPointIndexPair(v1, ind1, n1, ind1);
                Teltazo.SolidsSharp.Mesh.IwMeshSubdivider.IwPointIndexPair p2 = new Teltazo.SolidsSharp.Mesh.IwMeshSubdivider.IwPointIndexPair(v2, ind2, n2, ind2);
                Teltazo.SolidsSharp.Mesh.IwMeshSubdivider.IwPointIndexPair p3 = new Teltazo.SolidsSharp.Mesh.IwMeshSubdivider.IwPointIndexPair(v3, ind3, n3, ind3);
                localSubdivider.AddTriangle(ref p1, ref p2, ref p3);


            }
            // The mesh is taken out of the subdivider before Dispose releases it.
            Teltazo.SolidsSharp.Mesh.IwMesh outMesh = localSubdivider.GetAndRemoveMesh();
            localSubdivider.Dispose();
            return outMesh;
        }
        #region    
        private static void myAddOrMergeCurve(Teltazo.SolidsSharp.Curve.IwCurve curve, Teltazo.SolidsSharp.Core.IwTArray<Teltazo.SolidsSharp.Curve.IwCurve> curves)
        {
            // Non-B-spline curves, the first curve in an empty list, and any curve following a
            // non-B-spline are appended unchanged.
            Teltazo.SolidsSharp.Curve.IwBSplineCurve newBSCurve = curve as Teltazo.SolidsSharp.Curve.IwBSplineCurve;
            if (newBSCurve == null || curves.Size == 0)
            {

                curves.Add(curve);
                return;
            }

            Teltazo.SolidsSharp.Curve.IwBSplineCurve lastBSCurve = curves.LastElement as IwBSplineCurve;
            if (lastBSCurve == null)
            {
                curves.Add(curve);
                return;
            }
            IwVector3d start = new IwVector3d(), startT = new IwVector3d(), end = new IwVector3d(), endT = new IwVector3d();
            IwExtent1d int1 = newBSCurve.NaturalInterval;
            IwExtent1d int2 = lastBSCurve.NaturalInterval;
            // Compares the end point and tangent of the last curve with the start point and
            // tangent of the new one.
            lastBSCurve.Evaluate1st(int2.Max, true, ref end, ref endT);
            newBSCurve.Evaluate1st(int1.Min, true, ref start, ref startT);
            // The gap tolerance scales with curve size: approximate lengths of 40 and 60 give (40
            // + 60) * 1e-6 = 1e-4.
            double tol = (newBSCurve.ApproximateLength(15) + lastBSCurve.ApproximateLength(30)) * 1e-6;
            if (start.DistanceBetween(end) > tol)
            {
                curves.Add(curve);
                return;
            }
            // Ends that touch but turn by more than 10 degrees stay separate curves.
            if (startT.AngleBetweenInDegrees(endT) > 10.0)
            {
                curves.Add(curve);
                return;
            }

            // Otherwise the new curve is joined onto the last list element instead of being added,
            // so the list does not grow.
            lastBSCurve.JoinWith(1, newBSCurve, 0, false);
        }
        #endregion 

    }
}
