/*
 * Records one pick in a view: screen position, ray, hit point, placement, and the mesh object and
 * sub-object that were hit, along with optional auxiliary points. Its methods work from the hit
 * sub-object, which may be a poly face, edge or vertex. They tell whether the hit belongs to a
 * given mesh, gather the nearby vertices, edges and faces that snapping should ignore, and list
 * the adjacent faces that face the viewer. The static helpers switch the selectable flag on such
 * arrays on and off.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using System.Text;

namespace Teltazo.VPGASubObjectCommands
{
    public class IwSelectedPoint
    {
        public int screenX, screenY;
        public IwVector3d rayStart, rayVector;
        public IwVector3d point;
        public IwAxis2Placement placement;
        public Object objectHit;
        public Object subObjectHit;

        /// <summary>
        /// The list is created lazily by AddAux, so it stays null until the first point is added.
        /// ClearAux empties it but keeps the list.
        /// </summary>
        public IwTArray<IwVector3d> auxGeometry;

        public IwSelectedPoint(int screenX, int screenY,
                                IwVector3d rayStart, IwVector3d rayVector,
                                IwVector3d point,
                                IwAxis2Placement placement)
        {
            this.screenY = screenY;
            this.screenX = screenX;

            this.rayStart = rayStart;
            this.rayVector = rayVector;
            this.point = point;
            this.placement = placement;
        }

        /// <summary>
        /// Fields are copied one by one, and the copy shares the referenced objects with the
        /// source. auxGeometry is not copied, so the copy starts with none.
        /// </summary>
        public IwSelectedPoint(IwSelectedPoint source)
        {
            screenY = source.screenY;
            screenX = source.screenX;

            rayStart = source.rayStart;
            rayVector = source.rayVector;
            point = source.point;
            placement = source.placement;

            objectHit = source.objectHit;
            subObjectHit = source.subObjectHit;
        }

        public void ClearAux()
        {
            if(auxGeometry != null)
                auxGeometry.ReSet();
        }

        public void AddAux(IwVector3d pnt)
        {
            if(auxGeometry == null) 
                auxGeometry = new IwTArray<IwVector3d>();
            auxGeometry.Add(pnt);
        }

        /// <summary>
        /// A face or edge is checked through its PolyBrep. A vertex is judged by its first edge, so
        /// a vertex with no edges counts as being on no mesh. Any other sub-object type, or no hit,
        /// gives false.
        /// </summary>
        public bool IsOnThisMesh(IwPolyBrep mesh)
        {
            if(subObjectHit == null)
                return false;
            IwPolyFace face = subObjectHit as IwPolyFace;
            if(face!=null && face.PolyBrep == mesh)
                return true;
            IwPolyEdge edge = subObjectHit as IwPolyEdge;
            if(edge!=null && edge.PolyBrep == mesh)
                return true;
            IwPolyVertex vertex = subObjectHit as IwPolyVertex;
            if(vertex!=null)
            {
                IwPolyEdge firstEdge = vertex.FirstPolyEdge;
                if(firstEdge != null)
                {
                    if(firstEdge.PolyBrep == mesh)
                        return true;
                    else
                        return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Null arrays are skipped. The outputs of SetNoSnapArrays, where unused kinds stay null,
        /// can therefore be passed in directly.
        /// </summary>
        public static void MakeSnapArraysNotSelectable(IwTArray<IwPolyVertex> vertices,
                                                  IwTArray<IwPolyEdge> edges,
                                                  IwTArray<IwPolyFace> faces)
        {
            if(vertices != null)
                foreach(IwPolyVertex vertex in vertices)
                    vertex.IsSelectable = false;
            if(edges != null)
                foreach(IwPolyEdge edge in edges)
                    edge.IsSelectable = false;
            if(faces != null)
                foreach(IwPolyFace face in faces)
                    face.IsSelectable = false;
        }

        public static void MakeSnapArraysSelectable(IwTArray<IwPolyVertex> vertices,
                                                  IwTArray<IwPolyEdge> edges,
                                                  IwTArray<IwPolyFace> faces)
        {
            if(vertices != null)
                foreach(IwPolyVertex vertex in vertices)
                    vertex.IsSelectable = true;
            if(edges != null)
                foreach(IwPolyEdge edge in edges)
                    edge.IsSelectable = true;
            if(faces != null)
                foreach(IwPolyFace face in faces)
                    face.IsSelectable = true;
        }

        /// <summary>
        /// Which arrays are filled depends on the hit. A face gives only faces. An edge gives all
        /// its radial edges, their faces and its two end vertices. A vertex gives itself, its edges
        /// and its faces. Arrays that are not filled, or all three when nothing was hit, come back
        /// null.
        /// </summary>
        public void SetNoSnapArrays(out IwTArray<IwPolyVertex> vertices,
                                    out IwTArray<IwPolyEdge> edges,
                                    out IwTArray<IwPolyFace> faces)
        {
            vertices = null;
            edges = null;
            faces = null;

            IwPolyFace face = subObjectHit as IwPolyFace;
            if(face != null)
            {
                faces = new IwTArray<IwPolyFace>();
                faces.Add(face);
                return;
            }

            IwPolyEdge edge = subObjectHit as IwPolyEdge;
            if(edge != null)
            {
                faces = new IwTArray<IwPolyFace>();
                IwTArray<IwPolyEdge> allMyRadials = new IwTArray<IwPolyEdge>();
                edge.GetAllRadials(allMyRadials);
                edges = new IwTArray<IwPolyEdge>();
                vertices = new IwTArray<IwPolyVertex>();
                foreach(IwPolyEdge radEdge in allMyRadials)
                {
                    edges.AddUnique(radEdge);
                    if(radEdge.PolyFace != null)
                        faces.AddUnique(radEdge.PolyFace);
                }
                vertices.Add(edge.StartVertex);
                // AddUnique keeps a single entry when the edge's start and end vertex are the
                // same.
                vertices.AddUnique(edge.EndVertex);
                return;
            }

            IwPolyVertex vertex = subObjectHit as IwPolyVertex;
            if(vertex != null)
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
        /// polyFaces is cleared first, so it holds only this call's result. A hit face is added
        /// whatever its orientation.
        /// </summary>
        public void GetAdjacentFrontFacingPolyFaces(IwTArray<IwPolyFace> polyFaces,
                                                    IwVector3d viewVector)
        {
            polyFaces.ReSet();
            IwPolyFace face = subObjectHit as IwPolyFace;
            if(face != null)
            {
                polyFaces.Add(face);
                return;
            }
            IwPolyEdge edge = subObjectHit as IwPolyEdge;
            if(edge != null)
            {
                IwTArray<IwPolyEdge> allMyRadials = new IwTArray<IwPolyEdge>();
                edge.GetAllRadials(allMyRadials);
                foreach(IwPolyEdge radEdge in allMyRadials)
                {
                    if(radEdge.PolyFace != null)
                    {
                        // A face counts as front-facing when its normal points against the view
                        // vector. With view (0,0,-1), a normal of (0,0,1) gives a dot product of
                        // -1 and the face is kept. A normal of (0,0,-1) gives 1 and is skipped,
                        // and an edge-on face (dot 0) is skipped too.
                        if(radEdge.PolyFace.GetNormal().Dot(viewVector) < 0)
                            polyFaces.AddUnique(radEdge.PolyFace);
                    }
                }
                return;
            }
            IwPolyVertex vertex = subObjectHit as IwPolyVertex;
            if(vertex != null)
            {
                IwTArray<IwPolyFace> potentialPolyFaces = new IwTArray<IwPolyFace>();
                vertex.GetPolyFaces(potentialPolyFaces);
                foreach(IwPolyFace pface in potentialPolyFaces)
                {
                    if(pface.GetNormal().Dot(viewVector) < 0)
                    {
                        // Faces are added as GetPolyFaces lists them, with Add rather than
                        // AddUnique.
                        polyFaces.Add(pface);
                    }
                }
            }
        }

        public override string ToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            Type type = null;
            if(subObjectHit != null)
                type = subObjectHit.GetType();
            // With no sub-object, type is null and formats as empty text, so the Obj part stays
            // blank.
            sb.AppendFormat("X = {0}, Y= {1}, Obj = {2}, Pnt={3}", screenX, screenY, type, point);
            return sb.ToString();	
        }
    }

}
