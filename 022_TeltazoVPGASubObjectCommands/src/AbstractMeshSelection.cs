/*
 * Shared logic for mesh vertex and face selections over a MeshExecutive's mesh, whose selected ids
 * are 1-based. GetSelectionCenter takes the vertex ids supplied by the subclass and turns them
 * into mesh points. It moves those points by the node transform, averages them, and classifies
 * their spread as a point, line, plane or volume. Soft selection lives in
 * m_MeshSoftVertexSelection. ComputeVertexWeights fills it, GetWeightedMeshVertices reads it or
 * falls back to weight 1.0 per vertex, and ClearVertexWeights drops it together with the secondary
 * selection.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public abstract class AbstractMeshSelection : AbstractTopologySelection
    {
        #region members

        /// <summary>
        /// Null until ComputeVertexWeights runs; while null, every selected vertex counts with full
        /// weight.
        /// </summary>
        protected MeshSoftVertexSelection m_MeshSoftVertexSelection;

        #endregion

        #region constructor

        protected AbstractMeshSelection(MeshExecutive pExecutive, TopologyType selectionType)
            : base(pExecutive, selectionType, 0)
        { }

        public AbstractMeshSelection Copy()
        {
            // The copy gets a new id set and the soft settings but no computed weights; its
            // m_MeshSoftVertexSelection stays null until ComputeVertexWeights is called on it.
            var copy = CreateSelection(MeshExecutive, SelectionType);
            copy.Selection = new HashSet<int>(Selection);
            copy.SoftSelectionEnabled = SoftSelectionEnabled;
            copy.SoftSelectionRings = SoftSelectionRings;
            return copy;
        }

        #endregion

        #region properties

        public MeshExecutive MeshExecutive { get { return AbsExecutive as MeshExecutive; } private set { AbsExecutive = value; } }

        public IwMesh Mesh { get { return MeshExecutive.Mesh; } }

        #endregion

        #region methods

        protected abstract IwTArray<IwMeshVertex> GetMeshVertices();

        /// <summary>
        /// A vertex or face is wrapped in a new selection holding just its UniqueId; any other
        /// object trips IwAssert.Fails.
        /// </summary>
        public static AbstractMeshSelection CreateSelection(MeshExecutive executive, IIdentifiable subObjectSelected)
        {
            var vertex = subObjectSelected as IwMeshVertex;

            AbstractMeshSelection meshSelection = null;

            if (vertex != null)
            {
                meshSelection = new MeshVertexSelection(executive);
            }

            if (subObjectSelected as IwMeshFace != null)
            {
                meshSelection = new MeshFaceSelection(executive);
            }

            if (meshSelection == null) IwAssert.Fails();

            meshSelection.Selection.Add(subObjectSelected.UniqueId);
            return meshSelection;
        }

        /// <summary>
        /// Only Vertices gives a vertex selection; every other type, Edges included, gives a face
        /// selection.
        /// </summary>
        public static AbstractMeshSelection CreateSelection(MeshExecutive executive, TopologyType selectionType)
        {
            if (selectionType == TopologyType.Vertices)
            {
                return new MeshVertexSelection(executive);
            }

            return new MeshFaceSelection(executive);
        }

        public override IwVector3d GetSelectionCenter(IwAxis2Placement nodeTransform, out int dimension, out IwVector3d dimensionVector)
        {
            // Dimension 3 with (1,1,1) is the result kept for an empty selection and for points
            // spread in all three directions.
            dimension = 3;
            dimensionVector = new IwVector3d(1.0, 1.0, 1.0);
            if (Selection.Count == 0)
            {
                return IwVector3d.Zero;
            }

            var extent = IwVector3d.Zero;
            var vertexIDs = GetVertexIDs();
            for (int index = 0; index < vertexIDs.Size; index++)
            {
                // GetVertexIDs returns 1-based ids; shifting them makes them direct indices into
                // VertexPoints, so id 1 reads points[0].
                vertexIDs[index] = vertexIDs[index] - 1; //offset index
            }

            int vertexCount = 0;
            var points = Mesh.VertexPoints.DataArray;

            IwTArray<IwVector3d> pointsTransformed = new IwTArray<IwVector3d>();
            foreach (int vertexID in vertexIDs)
            {
                var aPoint = nodeTransform.TransformPoint(points[vertexID]);
                pointsTransformed.Add(aPoint);
                extent += aPoint;
                vertexCount++;
            }

            var pntsPtr = pointsTransformed.DataArray;


            //if coplanar or collinear fit
            if (vertexIDs.Size == 1)
            {
                // A single point is dimension 0 with a zero vector.
                dimension = 0;
                dimensionVector = new IwVector3d(0.0, 0.0, 0.0);
            }
            else if (vertexIDs.Size == 2)
            {
                dimension = 1;
                // Two points form a line along p1 minus p0. The vector is unitized unless the
                // points coincide, in which case the zero vector is kept.
                dimensionVector = pntsPtr[1] - pntsPtr[0];

                if (dimensionVector.LengthSquared() > 1e-24)
                {
                    dimensionVector.Unitize();
                }
            }
            else
            {
                // For three or more points, the normal is the sum of the * products of consecutive
                // edge vectors at each corner of the closed loop p0..pn-1, taken in selection
                // order. For (0,0,0), (1,0,0), (0,1,0), each of the three corners gives (0,0,1),
                // and the sum (0,0,3) unitizes to (0,0,1).
                IwVector3d fitNormal = new IwVector3d(0.0, 0.0, 0.0);

                for (int index = 2; index < vertexIDs.Size; index++)
                {
                    var cross1 = pntsPtr[index - 1] - pntsPtr[index - 2];
                    var cross2 = pntsPtr[index] - pntsPtr[index - 1];
                    var cross = cross1 * cross2;

                    fitNormal += cross;

                    // squeeze loop adding two cross products
                    if (index == vertexIDs.Size - 1)
                    {
                        cross1 = pntsPtr[index] - pntsPtr[index - 1];
                        cross2 = pntsPtr[0] - pntsPtr[index];
                        cross = cross1 * cross2;
                        fitNormal += cross;
                    }
                }
                var crossConnect = pntsPtr[0] - pntsPtr[vertexIDs.Size - 1];
                var cross1Connect = pntsPtr[1] - pntsPtr[0];
                var cross2Connect = crossConnect * cross1Connect;
                fitNormal += cross2Connect;

                // A near-zero sum, as from collinear points, leaves dimension 3.
                if (fitNormal.LengthSquared() > 1e-24)
                {
                    fitNormal.Unitize();

                    var testPoint = pntsPtr[0];
                    //use medium tol for tight fit
                    var fitTol = 1.0e-06 * (1.0 + testPoint.MaxDimension);
                    double distanceFromPlane = 0.0;
                    for (int index = 1; index < vertexIDs.Size; index++)
                    {
                        IwGeometryUtilities.PlanePointDistance(testPoint, fitNormal, pntsPtr[index], ref distanceFromPlane);
                        if (distanceFromPlane > fitTol)
                        {
                            // Any point farther than fitTol from the plane through the first point
                            // means dimension 3, and the centroid is returned at once.
                            return extent / vertexCount; // is 3d selection & no need to reset any properties
                        }
                    }

                    // Every point lies within tolerance of the plane, so the selection is planar
                    // with the fitted normal.
                    dimension = 2;
                    dimensionVector = fitNormal;
                }
            }
            // Centroid of the transformed points.
            return extent / vertexCount;
        }

        public override IwExtent3d GetSelectionLocalBoundingBox()
        {
            if (Selection.Count == 0)
            {
                return IwExtent3d.Empty;
            }

            // Uses the untransformed vertex points, so the box is in the mesh's own coordinates,
            // unlike GetSelectionCenter.
            IwExtent3d extent = IwExtent3d.Empty;
            var vertices = GetMeshVertices();
            foreach (var vertex in vertices)
            {
                extent.AddPoint3d(vertex.Point);
            }

            return extent;
        }

        public IwTArray<WeightedMeshVertex> GetWeightedMeshVertices()
        {
            // Without computed weights, each vertex from GetMeshVertices gets weight 1.0.
            if (m_MeshSoftVertexSelection == null)
            {
                var veticesForSoft = new IwTArray<WeightedMeshVertex>();
                var vertices = GetMeshVertices();
                foreach (var vertex in vertices)
                {
                    veticesForSoft.Add(new WeightedMeshVertex(vertex, 1.0));
                }
                return veticesForSoft;
            }

            return m_MeshSoftVertexSelection.GetWeightedVertices();
        }

        public override void ClearVertexWeights()
        {
            if (m_MeshSoftVertexSelection != null)
            {
                m_MeshSoftVertexSelection = null;
            }

            // Also releases the secondary selection, disposing it before clearing the reference.
            if (SecondarySelection != null)
            {
                SecondarySelection.Dispose();
                SecondarySelection = null;
            }
        }

        public override void ComputeVertexWeights(IMeshVertexWeightingFunctor weightingFunctor)
        {
            m_MeshSoftVertexSelection = new MeshSoftVertexSelection(this, weightingFunctor);
        }

        public abstract IwTArray<int> GetVertexIDs();

        #endregion
    }
}
