/*
 * Keeps a vertex-level sub-object selection on a poly mesh, mapping IDs through the mesh's vertex
 * ID mapper. GetSelectionTransform averages face normals around the selected vertices and takes
 * its x reference from a lamina edge or from the line between two vertices. It takes the origin
 * and dimension from the UI callback's selection center when that call succeeds, and from the base
 * selection center otherwise. Grow walks edge-connected neighbours one ring at a time, and shrink
 * returns the selected vertices that have an unselected neighbour.
 */
using Teltazo.UnManagedEquivalents.Base;
using Teltazo.LicenseInterface;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Graphics;
using Teltazo.SolidsSharp.SubD.Core;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;

namespace Teltazo.VPGASubObjectCommands
{
    [System.Serializable]
    public class PolyVertexSelection : AbstractPolySelection
    {
        public PolyVertexSelection(SubDExecutive pExecutive, int maxUniqueId = 0) :
            base(pExecutive, TopologyType.Vertices, maxUniqueId)
        {
        }
        /// <summary>
        /// Rebuilds the ID mappers when the vertex mapper is missing, so the maximum is never read
        /// from an absent mapper.
        /// </summary>
        public override int GetMaxUniqueId()
        {
            if(PolyBrep.VertexIdMapper == null)
            {
                PolyBrep.IDMappersRegenerate();
            }
            return PolyBrep.VertexIdMapper.GetMaxUniqueID();
        }
        public override bool IsSubObjectHidden(int id)
        {
            IwPolyVertex polyEdge = PolyBrep.IDMappersGetPolyVertex(id);
            // An unknown ID reports as not hidden; only an existing vertex whose IsVisible is
            // false counts as hidden.
            return (polyEdge == null || polyEdge.IsVisible) ? false : true;
        }

        protected override IIdentifiable GetObjectFromID(int id)
        {
            return PolyBrep.IDMappersGetPolyVertex(id);
        }

        public IwTArray<IwPolyVertex> GetSelectedVertices()
        {
            return this.GetSelected<IwPolyVertex>();
        }
        /// <summary>
        /// Forwards to the base object overload, which stores the vertex's ID.
        /// </summary>
        public void AddReference(IwPolyVertex vertex)
        {
            Add(vertex);
        }
        public override int GetNumberOfVertices()
        {
            // Counts the selected vertices, since GetPolyVertices returns the explicit selection.
            return GetPolyVertices().Size;
        }

        /// <summary>
        /// Gets an IwAxis2Placement that represents the orientation of where the centroid is and the largest dimension is
        /// </summary>
        /// <param name="nodeTransform">The parent's transform</param>
        /// <param name="dimension">Out parameter that indicates a dimension number, 3 indicates uniform dimension</param>
        /// <param name="dimensionVector">Out parameter that indicates the dimension in each direction</param>
        public override IwAxis2Placement GetSelectionTransform(IwAxis2Placement nodeTransform, 
            out int dimension, out IwVector3d dimensionVector)
        {
            dimension = 3; //3 indicates the dimension does not matter
            dimensionVector = new IwVector3d(1, 1, 1);
            IwVector3d normal = IwVector3d.Zero;
            IwVector3d xVector = IwVector3d.Zero;
            IwTArray<IwPolyVertex> vertices = GetSelectedVertices();
            if (vertices.Size == 0)
            {
                return new IwAxis2Placement(isNull: false);
            }

            IwTArray<IwVector3d> normals = new IwTArray<IwVector3d>();
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            // Normals are gathered only for fewer than 100 vertices; otherwise the normal stays
            // zero and becomes world Z below.
            if (vertices.Size < 100)
            {
                foreach (IwPolyVertex vertex in vertices)
                {
                    if (vertex != null)
                    {
                        vertex.GetPolyFaces(faces);

                        IwVector3d avgNormal = IwVector3d.Zero;
                        foreach (IwPolyFace face in faces)
                        {
                            avgNormal += nodeTransform.TransformVector(face.GetNormal());
                        }
                        // Each vertex contributes the mean of its transformed face normals, and
                        // the running sum adds these means.
                        avgNormal /= faces.Size;
                        normals.Add(avgNormal);
                        normal += avgNormal;
                    }
                }

                foreach(var vector in normals)
                {
                    // Any per-vertex normal more than 20 degrees from the sum switches to world Z;
                    // zero-length vectors are left out of the test.
                    if (vector.LengthSquared() > 1e-24 && normal.LengthSquared() > 1e-24 && vector.AngleBetweenInDegrees(normal) > 20)
                    {
                        normal = IwVector3d.UnitZ;
                        break;
                    }
                }
            }

            bool customXAxis = false;
            IwVector3d edgeVector = new IwVector3d(0, 0, 0);
            if (normal.LengthSquared() < 1e-24)
            {
                normal = new IwVector3d(0, 0, 1);
            }
            IwVector3d referenceAxis = IwVector3d.Zero;
            // A single vertex on a lamina takes its x reference from the first lamina edge that
            // starts there, in world coordinates, and falls back to the first starting edge.
            if (vertices.Size == 1)
            {
                IwPolyVertex vertex = vertices[0];
                //Tries to find one edge that is the laminal edge surrounding the vertex
                if(vertex.IsLaminaVertex())
                {
                    vertex.GetStartingPolyEdges(edges);
                    foreach (var edge in edges)
                    {
                        if(edge.IsLamina())
                        {
                            referenceAxis = nodeTransform.TransformPoint(edge.EndPoint)
                            - nodeTransform.TransformPoint(edge.StartPoint);
                            break;
                        }
                    }
                    
                    if(referenceAxis.LengthSquared() < 1e-24)
                    {
                        referenceAxis = nodeTransform.TransformPoint(edges[0].EndPoint)
                            - nodeTransform.TransformPoint(edges[0].StartPoint);
                    }
                }
            }
            if (vertices.Size == 2)
            {
                // Two vertices take their x reference from the first vertex toward the second.
                referenceAxis = nodeTransform.TransformPoint(vertices[1].Point)
                    - nodeTransform.TransformPoint(vertices[0].Point);
            }
            if (referenceAxis.LengthSquared() > 1e-24)
            {
                referenceAxis.Unitize();
                customXAxis = true;
                normal = referenceAxis * normal * referenceAxis; // Gets rid of normal components
                // When the normal is parallel to the reference axis, the cleaned normal is near
                // zero, so X is tried instead. Example: normal (0,0,1) with axis (0,0,1) leaves
                // zero, so (1,0,0) is used.
                if(normal.LengthSquared() < 1e-12)
                {
                    normal.Set(1, 0, 0);
                    normal = referenceAxis * normal * referenceAxis;
                }
                
                // The unit reference axis fixes the frame's orientation, producing xVector and
                // edgeVector as axes.
                normal.MakeUnitOrthoVectors(referenceAxis, out normal, out xVector, out edgeVector);
            }

            if(!customXAxis)
            {
                // With no reference axis, the frame is derived from the normal alone.
                normal.MakeUnitOrthoVectors(out normal, out xVector, out edgeVector);
            }

            IwVector3d dimVec = new IwVector3d();
            int dim = 0;
            IwVector3d point = new IwVector3d();
            // For one vertex, a successful UI callback supplies the center, dimension and
            // dimension vector, and the point is moved into world space.
            if (vertices.Size == 1 && GlobalFramework.UICallback.GetSubDSelectionCenter(((Node)SubDExecutive).Parent, 
                out point, out dim, out dimVec))
            {
                point = nodeTransform.TransformPoint(point);
                dimension = dim;
                dimensionVector = dimVec;
            }
            else
            {
                // Otherwise the base center is computed first, then the callback's point replaces
                // it when that call succeeds.
                point = GetSelectionCenter(nodeTransform, out dimension, out dimensionVector);
                IwVector3d meshDimVec = new IwVector3d();
                int meshDim = 0;
                IwVector3d meshDimension = new IwVector3d();
                if(GlobalFramework.UICallback.GetSubDSelectionCenter(((Node)SubDExecutive).Parent, 
                    out meshDimension, out meshDim, out meshDimVec))
                {
                    point = nodeTransform.TransformPoint(meshDimension);
                    // The callback's dimension values are used only when meshDim is below 3,
                    // because 3 means uniform and the base values are kept.
                    if(meshDim < 3)
                    {
                        dimension = meshDim;
                        dimensionVector = meshDimVec;
                    }
                }
            }

            return new IwAxis2Placement(point, xVector,  edgeVector);
        }
        public override IwTArray<IwPolyVertex> GetPolyVertices()
        {
            return this.GetSelected<IwPolyVertex>();
        }

        public override IwTArray<IwPolyEdge> GetEdgesSurroundingSelection()
        {
            //Add all edges starting at each selected polyvertex
            IwTArray<IwPolyEdge> edgeNoDups = new IwTArray<IwPolyEdge>();
            IwHashArray<IwPolyEdge> hashCheck = new IwHashArray<IwPolyEdge>(edgeNoDups);
            IwTArray<IwPolyVertex> vertices = GetSelectedVertices();
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
            foreach (var vertex in vertices)
            {
                vertex.GetStartingPolyEdges(edges);
                foreach(var edge in edges)
                {
                    hashCheck.AddUnique(edge);
                }
            }
            return edgeNoDups;
        }
        public override IwTArray<IIdentifiable> GetTopologyForSelectionGrow(int numberRings, double maximumAngle)
        {
            IwTArray<IIdentifiable> polyToModify = new IwTArray<IIdentifiable>();
            //Probably faster to directory iterate through the explicit selection
            PolyVertexSelection vertexSelection = this as PolyVertexSelection;
            if (vertexSelection != null)
            {
                IwTArray<IwPolyVertex> seedVertices = vertexSelection.GetSelectedVertices();
                IwTArray<IwPolyVertex> newVertices = new IwTArray<IwPolyVertex>();
                for (int i = 0; i < numberRings; i++)
                {
                    // Each ring collects the vertices joined by an edge to a current seed, with
                    // duplicates removed, and these become the next ring's seeds.
                    newVertices = new IwTArray<IwPolyVertex>();
                    IwHashArray<IwPolyVertex> hashArray = new IwHashArray<IwPolyVertex>(newVertices);
                    foreach (IwPolyVertex vertex in seedVertices)
                    {
                        IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                        vertex.GetPolyEdges(edges);
                        foreach (IwPolyEdge polyEdge in edges)
                        {
                            // GetOtherVertex returns the edge's far end from this vertex; a null
                            // result adds nothing.
                            IwPolyVertex edgeVertex = polyEdge.GetOtherVertex(vertex);
                            if (edgeVertex != null)
                            {
                                hashArray.AddUnique(edgeVertex);
                            }
                        }
                    }
                    seedVertices.ReSet();
                    seedVertices.Append(newVertices);
                }

                foreach (var vertex in seedVertices)
                {
                    polyToModify.Add(vertex);
                }
            }
            return polyToModify;
        }
        public override IwTArray<IIdentifiable> GetTopologyForSelectionShrink()
        {
            IwTArray<IIdentifiable> polyToModify = new IwTArray<IIdentifiable>();
            IwHashArray<IIdentifiable> hashCheck = new IwHashArray<IIdentifiable>(polyToModify);
            Dictionary<IwPolyVertex, int> indexMap = new Dictionary<IwPolyVertex, int>();
            PolyVertexSelection vertexSelection = this as PolyVertexSelection;
            if (vertexSelection != null)
            {
                IwTArray<IwPolyVertex> selectedVertices = vertexSelection.GetSelected<IwPolyVertex>();
                foreach (IwPolyVertex current in selectedVertices)
                {
                    IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                    current.GetPolyEdges(edges);
                    foreach (var polyEdge in edges)
                    {
                        IwPolyVertex other = polyEdge.GetOtherVertex(current);
                        // A selected vertex is listed once, at its first neighbour outside the
                        // selection, because the loop breaks after the first hit. The same
                        // indexMap is shared by every containment lookup.
                        if (other != null && !selectedVertices.DoesContainElement(other, indexMap))
                        {
                            hashCheck.AddUnique(current);
                            break;
                        }
                    }
                }
                // If every selected vertex is on the border, the result is cleared, so a shrink
                // step never removes the whole selection.
                if (polyToModify.Size == selectedVertices.Size)
                {
                    polyToModify.ReSet();
                }
            }

            return polyToModify;
        }
    }
}
