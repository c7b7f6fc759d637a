/*
 * Records one pick in a view: screen position, pick ray, closest point, hit object and sub-object,
 * an optional construction plane and a lazily created list of auxiliary points. Its methods treat
 * the hit sub-object as a poly face, edge or vertex and derive neighbourhoods from it. They tell
 * whether the hit lies on a given mesh, which nearby elements to exclude from snapping, and which
 * adjacent faces have normals opposing a view vector. SetNoSnapArrays returns arrays in exactly
 * the form the two static selectable toggles accept.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    public class IwSelectedPoint
    {
        public IwVector3d ClosestPointOnObject
        {
            get;
            set;
        }

        public bool MouseUpOnPoint
        {
            get;
            set;
        }

        public int ScreenX
        {
            get;
            set;
        }

        public int ScreenY
        {
            get;
            set;
        }

        public IwVector3d RayStart
        {
            get;
            set;
        }

        public IwVector3d RayVector
        {
            get;
            set;
        }

        /// <summary>
        ///     Where the hit occurred along the ray start with reference to the ray vector
        /// </summary>
        public double RayHitParameter
        {
            get;
            set;
        }
/// <summary>
///     Construction plane associated with this point (if any)
/// </summary>
        public IwAxis2Placement Placement
        {
            get;
            set;
        }

        /// <summary>
        ///     The Object this point eventually relates to
        /// </summary>
        public object ObjectHit
        {
            get;
            set;
        }
        /// <summary>
        ///     The Variant sub-object this point related to
        /// </summary>
        public object SubObjectHit
        {
            get;
            set;
        }
        public object ClosestSubObjectHit
        {
            get;
            set;
        }

        /// <summary>
        ///     Array of locations retained for use in computing a future point or stamp
        /// </summary>
        public IwTArray<IwVector3d> AuxGeometry { get; set; }

        /// <summary>
        /// RayHitParameter stays 0, and the hit objects and AuxGeometry stay null until set.
        /// </summary>
        public IwSelectedPoint(int screenX, int screenY, IwVector3d rayStart, IwVector3d rayVector, IwVector3d point, IwAxis2Placement placement)
        {
            MouseUpOnPoint = false;
            ScreenY = screenY;
            ScreenX = screenX;
            RayStart = rayStart;
            RayVector = rayVector;
            ClosestPointOnObject = point;
            Placement = placement;
        }

        /// <summary>
        /// ClosestSubObjectHit and AuxGeometry start null in the copy.
        /// </summary>
        public IwSelectedPoint(IwSelectedPoint source)
        {
            MouseUpOnPoint = source.MouseUpOnPoint;
            ScreenY = source.ScreenY;
            ScreenX = source.ScreenX;
            RayStart = source.RayStart;
            RayVector = source.RayVector;
            RayHitParameter = source.RayHitParameter;
            ClosestPointOnObject = source.ClosestPointOnObject;
            Placement = source.Placement;
            ObjectHit = source.ObjectHit;
            SubObjectHit = source.SubObjectHit;
        }
        /// <summary>
        ///     forget auxialiary info
        /// </summary>
        public void ClearAux()
        {
            // Empties the array but keeps it; with no array yet, nothing happens.
            AuxGeometry?.ReSet();
        }

        /// <summary>
        ///     Add a point to the auxiliary array at a reference point or reference joint
        /// </summary>
        /// <param name="pnt">the point</param>
        public void AddAux(IwVector3d pnt)
        {
            // Created on first use, so AuxGeometry is null until a point is added.
            AuxGeometry ??= new IwTArray<IwVector3d>();
            AuxGeometry.Add(pnt);
        }

        /// <summary>
        /// Uses SubObjectHit only. Faces and edges compare their PolyBrep, and a vertex uses its
        /// first poly edge's PolyBrep. A vertex without edges, any other type, or a null hit gives
        /// false.
        /// </summary>
        public bool IsOnThisMesh(IwPolyBrep mesh)
        {
            if (SubObjectHit == null)
            {
                return false;
            }
            
            if (SubObjectHit is IwPolyFace face && face.PolyBrep == mesh)
            {
                return true;;
            }
            if (SubObjectHit is IwPolyEdge edge && edge.PolyBrep == mesh)
            {
                return true;
            }
            if (SubObjectHit is IwPolyVertex vertex && vertex.FirstPolyEdge is { } firstPolyEdge)
            {
                if (firstPolyEdge.PolyBrep == mesh)
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Null arrays are skipped, so the null outputs SetNoSnapArrays gives for a miss can be
        /// passed straight in.
        /// </summary>
        public static void MakeSnapArraysNotSelectable(IwTArray<IwPolyVertex> vertices, IwTArray<IwPolyEdge> edges, IwTArray<IwPolyFace> faces)
        {
            if (vertices != null)
            {
                foreach (var vertex in vertices)
                {
                    vertex.IsSelectable = false;
                }
            }

            if (edges != null)
            {
                foreach (var edge in edges)
                {
                    edge.IsSelectable = false;
                }
            }

            if (faces != null)
            {
                foreach (var face in faces)
                {
                    face.IsSelectable = false;
                }
            }
        }

        /// <summary>
        /// Undoes MakeSnapArraysNotSelectable for the same arrays by setting IsSelectable back to
        /// true.
        /// </summary>
        public static void MakeSnapArraysSelectable(IwTArray<IwPolyVertex> vertices, IwTArray<IwPolyEdge> edges, IwTArray<IwPolyFace> faces)
        {
            if (vertices != null)
            {
                foreach (var vertex in vertices)
                {
                    vertex.IsSelectable = true;
                }
            }

            if (edges != null)
            {
                foreach (var edge in edges)
                {
                    edge.IsSelectable = true;
                }
            }

            if (faces != null)
            {
                foreach (var face in faces)
                {
                    face.IsSelectable = true;
                }
            }
        }


        /// <summary>
        /// Collects the hit element and its neighbours. A face gives only itself; an edge gives all
        /// its radial edges, their faces and its end vertices; a vertex gives itself, its edges and
        /// its faces. A category left null is absent, and any other hit type leaves all three null.
        /// </summary>
        public void SetNoSnapArrays(out IwTArray<IwPolyVertex> vertices, out IwTArray<IwPolyEdge> edges, out IwTArray<IwPolyFace> faces)
        {
            vertices = null;
            edges = null;
            faces = null;
            if (SubObjectHit is IwPolyFace face)
            {
                faces = new IwTArray<IwPolyFace>();
                faces.Add(face);
                return;
            }
            if (SubObjectHit is IwPolyEdge edge)
            {
                faces = new IwTArray<IwPolyFace>();
                var radialPolyEdges = new IwTArray<IwPolyEdge>();
                edge.GetAllRadials(radialPolyEdges);
                edges = new IwTArray<IwPolyEdge>();
                vertices = new IwTArray<IwPolyVertex>();
                foreach (var radialEdge in radialPolyEdges)
                {
                    edges.AddUnique(radialEdge);
                    if (radialEdge.PolyFace != null)
                    {
                        faces.AddUnique(radialEdge.PolyFace);
                    }
                }
                vertices.Add(edge.StartVertex);
                // When both ends are the same vertex, it is listed once.
                vertices.AddUnique(edge.EndVertex);
                return;
            }
            if (SubObjectHit is IwPolyVertex vertex)
            {
                vertices = new IwTArray<IwPolyVertex>();
                vertices.Add(vertex);
                edges = new IwTArray<IwPolyEdge>();
                vertex.GetPolyEdges(edges);
                faces = new IwTArray<IwPolyFace>();
                vertex.GetPolyFaces(faces);
            }
        }

        /// <summary>
        /// Resets polyFaces, then fills it from SubObjectHit. A hit face is added with no facing
        /// test. For an edge or vertex, only adjacent faces whose normal has a negative dot product
        /// with viewVector are kept: normal (0,0,1) against view (0,0,-1) gives -1 and is kept.
        /// Edge results use AddUnique; vertex results add each face returned.
        /// </summary>
        public void GetAdjacentFrontFacingPolyFaces(IwTArray<IwPolyFace> polyFaces, IwVector3d viewVector)
        {
            polyFaces.ReSet();
            if (SubObjectHit is IwPolyFace face)
            {
                polyFaces.Add(face);
                return;
            }
            if (SubObjectHit is IwPolyEdge edge)
            {
                var radialPolyEdges = new IwTArray<IwPolyEdge>();
                edge.GetAllRadials(radialPolyEdges);
                foreach (var radialEdge in radialPolyEdges)
                {
                    if (radialEdge.PolyFace != null)
                    {
                        if (radialEdge.PolyFace.GetNormal().Dot(viewVector) < 0)
                        {
                            polyFaces.AddUnique(radialEdge.PolyFace);
                        }
                    }
                }
                return;
            }
            if (SubObjectHit is IwPolyVertex vertex)
            {
                var tempFaceArray = new IwTArray<IwPolyFace>();
                vertex.GetPolyFaces(tempFaceArray);
                foreach (var tmpFace in tempFaceArray)
                {
                    if (tmpFace.GetNormal().Dot(viewVector) < 0)
                    {
                        polyFaces.Add(tmpFace);
                    }
                }
            }
        }

        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            Type type = null;
            if (SubObjectHit != null)
            {
                type = SubObjectHit.GetType();
            }
            // Obj shows the sub-object's runtime type, or nothing when no sub-object was hit.
            sb.AppendFormat("X = {0}, Y= {1}, Obj = {2}, Pnt={3}", ScreenX, ScreenY, type, ClosestPointOnObject);
            return (sb.ToString());
        }
    }
}
