/*
 * Records selections of sketch faces, primitives, edges and vertices as IwSelectionTag entries,
 * and later resolves those tags back to entities of this sketch. The Add methods append one tag
 * per entity to selGroup.SelectionTags, storing the entity's UniqueId, its GUID and its
 * tessellated boundary. Face tags also store a copy of the tag attribute from each boundary curve.
 * The Get methods walk a group's tags and resolve vertices by ID or GUID, primitives by GUID, and
 * faces by scoring curve tags. They write a found or not-found TagStatus back onto each tag they
 * handle. Two helpers manage a pool of unattached vertices and move a vertex together with its
 * fixed-point constraints.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Sketch
{
    public partial class IwSketch : IwTopology
    {
        /// <summary>
        /// Resolves vertex tags of two kinds: VertexByVertexTag looks the vertex up by UniqueID,
        /// and VertexByGuid looks it up by GUID. Tags of any other type are skipped and their
        /// TagStatus is left unchanged. Each pair returned holds the vertex and the tag it came
        /// from, so callers can read the tag's stored data. A null group and a group where nothing
        /// resolves both return null, never an empty array.
        /// </summary>
        public IwTArray<System.Tuple<IwSketchVertex, IwSelectionTag>>
            GetSketchVerticesInSelectionGroup(IwSelectionGroup selGroup)
        {
            if (selGroup == null) return null;

            IwTArray<System.Tuple<IwSketchVertex, IwSelectionTag>> retverts =
                new IwTArray<System.Tuple<IwSketchVertex, IwSelectionTag>>();

            foreach (IwSelectionTag tag in selGroup.SelectionTags)
            {
                if (tag.SelectionTagType == IwSelectionTagType.VertexByVertexTag)
                {
                    IwSketchVertex vert = GetVertexFromID(tag.UniqueID);
                    if (vert != null)
                    {
                        tag.TagStatus = IwSelectionTagStatus.SelectionObjectIsFound;
                        retverts.Add(new System.Tuple<IwSketchVertex, IwSelectionTag>(vert, tag));
                    }
                    else
                    {
                        tag.TagStatus = IwSelectionTagStatus.SelectedObjectNotFound;
                    }
                }

                if (tag.SelectionTagType == IwSelectionTagType.VertexByGuid)
                {
                    IwSketchVertex vert = GetVertexFromGuid(tag.GuidIdentifier);
                    if (vert != null)
                    {
                        tag.TagStatus = IwSelectionTagStatus.SelectionObjectIsFound;
                        retverts.Add(new System.Tuple<IwSketchVertex, IwSelectionTag>(vert, tag));
                    }
                    else
                    {
                        tag.TagStatus = IwSelectionTagStatus.SelectedObjectNotFound;
                    }
                }
            }

            if (retverts.Size == 0)
                return null;

            return retverts;
        }

        /// <summary>
        /// Only SketchPrimitiveByGuid tags are handled, through
        /// FindSketchPrimitiveMatchingSelectionTag; the matching value it reports is ignored here.
        /// As in the vertex version, TagStatus is updated on each handled tag, and null is returned
        /// when nothing is found.
        /// </summary>
        public IwTArray<System.Tuple<IwSketchPrimitive, IwSelectionTag>>
            GetSketchPrimitivesInSelectionGroup(IwSelectionGroup selGroup)
        {
            if (selGroup == null) return null;

            IwTArray<System.Tuple<IwSketchPrimitive, IwSelectionTag>> retPrims =
                new IwTArray<System.Tuple<IwSketchPrimitive, IwSelectionTag>>();

            foreach (IwSelectionTag tag in selGroup.SelectionTags)
            {
                if (tag.SelectionTagType == IwSelectionTagType.SketchPrimitiveByGuid)
                {
                    double matchingValue;
                    IwSketchPrimitive prim = FindSketchPrimitiveMatchingSelectionTag(tag, out matchingValue);

                    if (prim != null)
                    {
                        tag.TagStatus = IwSelectionTagStatus.SelectionObjectIsFound;
                        retPrims.Add(new System.Tuple<IwSketchPrimitive, IwSelectionTag>(prim, tag));
                    }
                    else
                    {
                        tag.TagStatus = IwSelectionTagStatus.SelectedObjectNotFound;
                    }
                }
            }

            if (retPrims.Size == 0) return null;
            return retPrims;
        }

        /// <summary>
        /// Only FacesByEdgeTags tags are handled. Each one is resolved by
        /// FindSketchFaceMatchingSelectionTag, which can return a face that matches the tag only in
        /// part (score above 0.8). Null means no tag resolved.
        /// </summary>
        public IwTArray<System.Tuple<IwSketchFace, IwSelectionTag>>
            GetSketchFacesInSelectionGroup(IwSelectionGroup selGroup)
        {
            if (selGroup == null) return null;

            IwTArray<System.Tuple<IwSketchFace, IwSelectionTag>> retfaces =
                new IwTArray<System.Tuple<IwSketchFace, IwSelectionTag>>();

            foreach (IwSelectionTag tag in selGroup.SelectionTags)
            {
                if (tag.SelectionTagType == IwSelectionTagType.FacesByEdgeTags)
                {
                    double matchingValue;
                    IwSketchFace skf = FindSketchFaceMatchingSelectionTag(tag, out matchingValue);

                    if (skf != null)
                    {
                        tag.TagStatus = IwSelectionTagStatus.SelectionObjectIsFound;
                        retfaces.Add(new System.Tuple<IwSketchFace, IwSelectionTag>(skf, tag));
                    }
                    else
                    {
                        tag.TagStatus = IwSelectionTagStatus.SelectedObjectNotFound;
                    }
                }
            }

            if (retfaces.Size == 0) return null;
            return retfaces;
        }


        /// <summary>
        /// Scores how well a face's curves match a set of stored tag attributes. The score is the
        /// fraction of matching curves among the first min(tags, curves) curves, times min/max as a
        /// penalty for a count mismatch. A curve counts as matched if its attribute 106 matches any
        /// tag, not just the tag at the same position. Example: 3 tags and 4 curves, with the first
        /// 3 curves all matching, gives 3/3 × 3/4 = 0.75; the fourth curve is never examined. If
        /// either array is empty, the division 0/0 gives NaN, which later fails every comparison.
        /// </summary>
        public double ComputeCurvesTagsMatch(IwTArray<IwTagAttribute> tags, IwTArray<IwCurve> curves)
        {
            int minsize = Math.Min(tags.Size, curves.Size);

            int nmatches = 0;
            // Two curves that match the same tag are both counted, so duplicate tags do not lower
            // the score.
            for (int itag = 0; itag < minsize; itag++)
            {
                IwTagAttribute ctag = (curves[itag].FindAttribute(106) as IwTagAttribute);
                bool foundmatch = false;
                foreach (IwTagAttribute taga in tags)
                {
                    if (ctag != null && ctag.DoTagsMatch(taga))
                        foundmatch = true;
                }

                if (foundmatch)
                    nmatches++;
            }

            double retval = (1.0 * nmatches) / (1.0 * minsize);
            double penaltyval = (1.0 * minsize) / (1.0 * Math.Max(tags.Size, curves.Size));

            return retval * penaltyval;
        }


        /// <summary>
        /// Averages every point of every loop with equal weight, so a loop with more points pulls
        /// the centroid toward itself.
        /// </summary>
        public IwVector3d FindCentroidOfTessellation(IwTArray<IwTArray<IwVector3d>> tessellation)
        {
            IwVector3d sum = IwVector3d.Zero;
            int npnts = 0;
            foreach (IwTArray<IwVector3d> loop in tessellation)
            {
                foreach (IwVector3d pnt in loop)
                {
                    sum += pnt;
                    npnts++;
                }
            }

            sum = sum / (1.0 * npnts);
            return sum;
        }

        /// <summary>
        /// Returns the first primitive whose UniqueGUID equals the tag's GUID. matchingValue stays
        /// 0.0 even when a primitive is found. Tags of other types, and a null tag, yield null.
        /// </summary>
        public IwSketchPrimitive FindSketchPrimitiveMatchingSelectionTag(IwSelectionTag selTag, out double matchingValue)
        {
            matchingValue = 0.0;

            IwTArray<IwSketchPrimitive> prims = GetPrimitives();

            if (selTag == null)
                return null;


            if (selTag.SelectionTagType == IwSelectionTagType.SketchPrimitiveByGuid)
            {
                foreach (IwSketchPrimitive prim in prims)
                {
                    if (prim.UniqueGUID == selTag.GuidIdentifier)
                        return prim;
                }
            }

            return null;
        }


        /// <summary>
        /// Finds the face whose boundary curves best match the tag's stored attributes. If exactly
        /// one face scores 1.0, it wins. If several do, the one whose boundary centroid lies
        /// nearest the centroid of the tessellation stored in the tag wins. Otherwise the
        /// best-scoring face is returned only when its score exceeds 0.8. matchingValue reports the
        /// winning score, or 0.0 when null is returned.
        /// </summary>
        public IwSketchFace FindSketchFaceMatchingSelectionTag(IwSelectionTag selTag, out double matchingValue)
        {
            matchingValue = 0.0;

            IwTArray<IwSketchFace> shFaces = this.GetFaces();

            if (selTag == null)
                return null;


            if (selTag.SelectionTagType == IwSelectionTagType.FacesByEdgeTags)
            {
                int nTagAttribs = selTag.TagAttributes.Size;

                double maxmatch = 0.0;
                IwSketchFace bestFace = null;

                IwTArray<IwSketchFace> perfectMatchFaces = new IwTArray<IwSketchFace>();
                foreach (IwSketchFace skf in shFaces)
                {
                    // The curves are copies, so they are disposed right after scoring; the face's
                    // own curves are not touched.
                    IwTArray<IwCurve> curves = skf.GetCopiesOfCurves();

                    double currMatch = ComputeCurvesTagsMatch(selTag.TagAttributes, curves);

                    curves.DisposeContents();
                    curves.Dispose();

                    // An exact equality test is used here, so only a score of exactly 1.0 counts
                    // as perfect. That requires equal counts and every curve matching; for
                    // example, 4 of 4 gives 1.0 × 1.0.
                    if (currMatch == 1.0)
                        perfectMatchFaces.Add(skf);

                    // The strict greater-than keeps the earliest face among equal top scores. A
                    // NaN score never replaces the best face.
                    if (currMatch > maxmatch)
                    {
                        bestFace = skf;
                        maxmatch = currMatch;
                    }
                }

                if (perfectMatchFaces.Size == 1)
                {
                    matchingValue = 1.0;
                    return perfectMatchFaces.FirstElement;
                }
                else if (perfectMatchFaces.Size > 1)
                {
                    //find the one face closest to the centroid of tessellation
                    IwVector3d selPoint = this.FindCentroidOfTessellation(selTag.Tessellation);

                    // A large starting value, so that the first real distance always becomes the
                    // closest.
                    double closestSoFar = 1.7976931348623158e+307;
                    IwSketchFace closestFace = null;

                    foreach (IwSketchFace skf in perfectMatchFaces)
                    {
                        IwTArray<IwTArray<IwVector3d>> facetessellation = skf.GetTessellatedBoundary();

                        IwVector3d faceCentroid = this.FindCentroidOfTessellation(facetessellation);

                        facetessellation.DisposeContents();
                        facetessellation.Dispose();

                        double currDist = faceCentroid.DistanceBetween(selPoint);

                        // Strict less-than means that when two centroids are equally distant, the
                        // face listed first is kept.
                        if (currDist < closestSoFar)
                        {
                            closestSoFar = currDist;
                            closestFace = skf;
                        }
                    }

                    if (closestFace != null)
                    {
                        matchingValue = 1.0;
                        return closestFace;
                    }

                    // closestFace stays null only when no distance compares below the start value,
                    // for example when every distance is NaN. In that case execution falls
                    // through, maxmatch is 1.0, and bestFace is returned with matchingValue 1.0.
                    IwAssert.Fails();
                }


                // Partial matches need a score above 0.8. For example, 5 of 5 curves matching
                // against 6 tags scores 5/6 ≈ 0.83 and is accepted, while 4 of 5 against 5 tags
                // scores 0.8 and is rejected.
                if (maxmatch > 0.8)
                {
                    matchingValue = maxmatch;
                    return bestFace;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a FacesByEdgeTags tag that FindSketchFaceMatchingSelectionTag can later re-find.
        /// The tag holds one tag attribute per boundary curve, the face's UniqueId and GUID, and
        /// its tessellated boundary, which serves as the centroid tie-break when several faces
        /// match perfectly.
        /// </summary>
        public void AddFaceToSelectionGroup(IwSelectionGroup selGroup, IwSketchFace skf, IwVector3d pntSelected)
        {
            IwSelectionTag newSelTag = new IwSelectionTag();

            newSelTag.SelectedObjectName = "Sketch Face " + skf.UniqueId.ToString();
            newSelTag.SelectionTagType = IwSelectionTagType.FacesByEdgeTags;

            IwTArray<IwCurve> curves = skf.GetCopiesOfCurves();
            foreach (IwCurve crv in curves)
            {
                // Curves without attribute 106 trigger an assert and are skipped, so the tag may
                // end up with fewer attributes than the face has curves, which lowers its later
                // match score.
                IwTagAttribute myTagAttrib = (crv.FindAttribute(106) as IwTagAttribute);
                if (myTagAttrib == null)
                {
                    IwAssert.Fails();
                    continue;
                }

                // A new IwTagAttribute is built from each curve's attribute before the curve
                // copies are disposed below.
                newSelTag.AddTagAttribute(new IwTagAttribute(myTagAttrib));
            }

            curves.DisposeContents();
            curves.Dispose();

            bool success;
            double stdist;
            IwVector2d uvPoint;

            // The picked point is projected onto the face's surface, and the (u, v) result is
            // stored as (u, v, 0). If the projection fails, Parameters keeps whatever value a new
            // tag starts with.
            skf.Surface.ClosestPoint(pntSelected, out success, out stdist, out uvPoint);
            if (success)
                newSelTag.Parameters = new IwVector3d(uvPoint.x, uvPoint.y, 0.0);

            newSelTag.TagStatus = IwSelectionTagStatus.SelectionObjectIsFound;

            //accessory data for refinding objects....
            newSelTag.UniqueID = skf.UniqueId;
            newSelTag.GuidIdentifier = skf.UniqueGUID;
            newSelTag.Tessellation = skf.GetTessellatedBoundary();

            selGroup.SelectionTags.Add(newSelTag);

            return;
        }

        /// <summary>
        /// Finds the curve of the primitive nearest the picked point and returns a local frame at
        /// the nearest point on that curve. The primitive must have at least one curve, because
        /// curves[curveIndex] is read even when the loop finds nothing.
        /// </summary>
        public void AddPrimitiveToSelectionGroup(IwSelectionGroup selGroup, IwSketchPrimitive skp, IwVector3d pntSelected,
            out IwAxis2Placement newLocalPlace)
        {
            IwTArray<IwCurve> curves = skp.GetCopiesOfCurves();

            int curveIndex = 0;
            double closestDist = 1.7976931348623158e+307;
            double parameter = 0.0;
            for (int icurv = 0; icurv < curves.Size; icurv++)
            {
                IwCurve crv = curves[icurv];
                // Each copy is measured by projecting the point onto it and taking the distance to
                // the projected point. Ties keep the earlier curve, because the comparison is
                // strict.
                double curveParam = crv.ClosestPoint(pntSelected);
                IwVector3d cntPnt;
                crv.EvaluatePoint(curveParam, out cntPnt);

                double currDist = cntPnt.DistanceBetween(pntSelected);

                if (currDist < closestDist)
                {
                    closestDist = currDist;
                    curveIndex = icurv;
                    parameter = curveParam;
                }
            }

            IwVector3d curvPnt;
            IwVector3d curvDir;
            curves[curveIndex].Evaluate1st(parameter, true, out curvPnt, out curvDir);

            IwVector3d x;
            IwVector3d y;
            IwVector3d z;
            // Builds axes from the curve direction together with the global Z axis; only x and y,
            // with the curve point as origin, go into the returned placement.
            curvDir.MakeUnitOrthoVectorsFromZ(IwVector3d.UnitZ, out x, out y, out z);
            newLocalPlace = new IwAxis2Placement(curvPnt, x, y);


            IwSelectionTag newSelTag = new IwSelectionTag();

            // The curve index is stored as a double in X and the curve parameter in Y, so a reader
            // must convert X back to an integer index.
            newSelTag.Parameters = new IwVector3d(curveIndex, parameter, 0.0);

            newSelTag.SelectedObjectName = "Sketch Primitive " + skp.UniqueId.ToString();
            newSelTag.SelectionTagType = IwSelectionTagType.SketchPrimitiveByGuid;
            newSelTag.TagStatus = IwSelectionTagStatus.SelectionObjectIsFound;

            //accessory data for refinding objects....
            newSelTag.UniqueID = skp.UniqueId;
            newSelTag.GuidIdentifier = skp.UniqueGUID;
            newSelTag.Tessellation = skp.GetTessellatedBoundary();

            selGroup.SelectionTags.Add(newSelTag);

            // The curve copies are disposed only after the frame and the parameters have been
            // taken from them.
            curves.DisposeContents();
            curves.Dispose();

            return;
        }

        /// <summary>
        /// Projects the picked point onto the edge's own curve, not a copy. The resulting parameter
        /// is returned to the caller and also stored in the X component of Parameters. The tag type
        /// is EdgesByGuid.
        /// </summary>
        public void AddEdgeToSelectionGroup(IwSelectionGroup selGroup, IwSketchEdge ske, IwVector3d pntSelected, out double curveParam)
        {
            double parameter = ske.Curve.ClosestPoint(pntSelected);
            curveParam = parameter;

            IwSelectionTag newSelTag = new IwSelectionTag();

            newSelTag.Parameters = new IwVector3d(parameter, 0.0, 0.0);

            newSelTag.SelectedObjectName = "Sketch Edge " + ske.UniqueId.ToString();
            newSelTag.SelectionTagType = IwSelectionTagType.EdgesByGuid;
            newSelTag.TagStatus = IwSelectionTagStatus.SelectionObjectIsFound;

            //accessory data for refinding objects....
            newSelTag.UniqueID = ske.UniqueId;
            newSelTag.GuidIdentifier = ske.UniqueGUID;
            newSelTag.Tessellation = ske.GetTessellatedBoundary();
            
            selGroup.SelectionTags.Add(newSelTag);

            return;
        }


        /// <summary>
        /// Creates a VertexByGuid tag, which GetSketchVerticesInSelectionGroup resolves through
        /// GetVertexFromGuid.
        /// </summary>
        public void AddVertexToSelectionGroup(IwSelectionGroup selGroup, IwSketchVertex skv)
        {
            IwSelectionTag newSelTag = new IwSelectionTag();

            newSelTag.SelectedObjectName = "Sketch Vertex " + skv.UniqueId.ToString();
            newSelTag.SelectionTagType = IwSelectionTagType.VertexByGuid;
            newSelTag.TagStatus = IwSelectionTagStatus.SelectionObjectIsFound;

            //accessory data to find the object again.
            //it will help confirm....
            newSelTag.UniqueID = skv.UniqueId;
            newSelTag.GuidIdentifier = skv.UniqueGUID;
            newSelTag.Tessellation = skv.GetTessellatedBoundary();

            selGroup.SelectionTags.Add(newSelTag);

            return;
        }


        /// <summary>
        /// Does the same as AddFaceToSelectionGroup for each face, except that no picked point
        /// exists, so Parameters is not set.
        /// </summary>
        public void AddFacesToSelectionGroup(IwSelectionGroup selGroup, IwTArray<IwSketchFace> sketchFaces)
        {
            foreach (IwSketchFace skf in sketchFaces)
            {
                IwSelectionTag newSelTag = new IwSelectionTag();

                newSelTag.SelectedObjectName = "Sketch Face " + skf.UniqueId.ToString();
                newSelTag.SelectionTagType = IwSelectionTagType.FacesByEdgeTags;

                IwTArray<IwCurve> curves = skf.GetCopiesOfCurves();
                foreach (IwCurve crv in curves)
                {
                    IwTagAttribute myTagAttrib = (crv.FindAttribute(106) as IwTagAttribute);
                    if (myTagAttrib == null)
                    {
                        IwAssert.Fails();
                        continue;
                    }

                    newSelTag.AddTagAttribute(new IwTagAttribute(myTagAttrib));
                }

                curves.DisposeContents();
                curves.Dispose();

                newSelTag.TagStatus = IwSelectionTagStatus.SelectionObjectIsFound;

                //accessory data to find the object again.
                //it will help confirm....
                newSelTag.UniqueID = skf.UniqueId;
                newSelTag.GuidIdentifier = skf.UniqueGUID;
                newSelTag.Tessellation = skf.GetTessellatedBoundary();

                selGroup.SelectionTags.Add(newSelTag);
            }
        }

        /// <summary>
        /// Bulk form of the primitive tag; without a picked point, no curve index, parameter or
        /// local frame is recorded.
        /// </summary>
        public void AddPrimitivesToSelectionGroup(IwSelectionGroup selGroup, IwTArray<IwSketchPrimitive> sketchPrimitives)
        {
            foreach (IwSketchPrimitive skp in sketchPrimitives)
            {
                IwSelectionTag newSelTag = new IwSelectionTag();

                newSelTag.SelectedObjectName = "Sketch Primitive " + skp.UniqueId.ToString();
                newSelTag.SelectionTagType = IwSelectionTagType.SketchPrimitiveByGuid;
                newSelTag.TagStatus = IwSelectionTagStatus.SelectionObjectIsFound;

                //accessory data to find the object again.
                //it will help confirm....
                newSelTag.UniqueID = skp.UniqueId;
                newSelTag.GuidIdentifier = skp.UniqueGUID;
                newSelTag.Tessellation = skp.GetTessellatedBoundary();

                selGroup.SelectionTags.Add(newSelTag);
            }
        }

        /// <summary>
        /// Bulk form of the edge tag; no curve parameter is recorded.
        /// </summary>
        public void AddEdgesToSelectionGroup(IwSelectionGroup selGroup, IwTArray<IwSketchEdge> sketchEdges)
        {
            foreach (IwSketchEdge ske in sketchEdges)
            {
                IwSelectionTag newSelTag = new IwSelectionTag();

                newSelTag.SelectedObjectName = "Sketch Edge " + ske.UniqueId.ToString();
                newSelTag.SelectionTagType = IwSelectionTagType.EdgesByGuid;
                newSelTag.TagStatus = IwSelectionTagStatus.SelectionObjectIsFound;

                //accessory data to find the object again.
                //it will help confirm....
                newSelTag.UniqueID = ske.UniqueId;
                newSelTag.GuidIdentifier = ske.UniqueGUID;
                newSelTag.Tessellation = ske.GetTessellatedBoundary();

                selGroup.SelectionTags.Add(newSelTag);
            }
        }

        /// <summary>
        /// Bulk form of AddVertexToSelectionGroup, one VertexByGuid tag per vertex.
        /// </summary>
        public void AddVerticesToSelectionGroup(IwSelectionGroup selGroup, IwTArray<IwSketchVertex> sketchVerts)
        {
            foreach (IwSketchVertex skv in sketchVerts)
            {
                IwSelectionTag newSelTag = new IwSelectionTag();

                newSelTag.SelectedObjectName = "Sketch Vertex " + skv.UniqueId.ToString();
                newSelTag.SelectionTagType = IwSelectionTagType.VertexByGuid;
                newSelTag.TagStatus = IwSelectionTagStatus.SelectionObjectIsFound;

                //accessory data to find the object again.
                //it will help confirm....
                newSelTag.UniqueID = skv.UniqueId;
                newSelTag.GuidIdentifier = skv.UniqueGUID;
                newSelTag.Tessellation = skv.GetTessellatedBoundary();

                selGroup.SelectionTags.Add(newSelTag);
            }
        }

        /// <summary>
        /// Uses unattachedVertices as a pool of open endpoints. A point that coincides with the
        /// last or the first pooled vertex takes that vertex and removes it from the pool. Any
        /// other point gets a new vertex, which is appended to the pool and returned. Only the two
        /// ends of the list are checked, so a coincident vertex in the middle is not reused.
        /// </summary>
        public IwSketchVertex FindAndRemoveOrCreateAndAddVertex(IwTArray<IwSketchVertex> unattachedVertices, 
            IwVector3d newPoint)
        {
            if (unattachedVertices.Size == 0)
            {
                IwSketchVertex newvert1 = new IwSketchVertex(this, newPoint);
                unattachedVertices.Add(newvert1);

                return newvert1;
            }

            // The tolerance grows with the point's size: if newPoint.MaxDimension is 1000, the
            // tolerance is 1e-12 × 1001 ≈ 1.0e-9. The last element is tested before the first, so
            // in a one-element list a match always takes the RemoveLast path.
            if (newPoint.DistanceBetween(unattachedVertices.LastElement.Point) <
                1e-12 * (1.0 + newPoint.MaxDimension))
            {
                IwSketchVertex lastVert = unattachedVertices.LastElement;
                unattachedVertices.RemoveLast();
                return lastVert;
            }

            if (newPoint.DistanceBetween(unattachedVertices.FirstElement.Point) <
                1e-12 * (1.0 + newPoint.MaxDimension))
            {
                IwSketchVertex firstVert = unattachedVertices.FirstElement;
                unattachedVertices.RemoveFirst();
                return firstVert;
            }

            IwSketchVertex newvert = new IwSketchVertex(this, newPoint);
            unattachedVertices.Add(newvert);

            return newvert;
        }

        /// <summary>
        /// Every FixPoint constraint on the vertex is updated to the new point, so these
        /// constraints agree with the moved vertex; constraints of other types are left as they
        /// are.
        /// </summary>
        public void MovePointAndConstraint(IwSketchVertex vert, IwVector3d newPoint)
        {
            foreach (IwSketchConstraint ck in vert.Constraints)
            {
                if (ck.ConstraintType == IwConstraintType.FixPoint)
                {
                    ck.FixedPoint = newPoint;
                }
            }

            vert.Point = newPoint;
        }
    }
}
