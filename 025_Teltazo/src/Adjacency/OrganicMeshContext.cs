/*
 * Builds the shared state for organic-mesh processing. It converts the input mesh to a poly brep
 * and keeps the source breps. Each brep is tessellated into a poly brep for trimming, and the
 * model size is taken as the larger of the mesh and brep bounding-box diagonals. That size scales
 * the tolerance, snapping distance, subdivision edge length and face-removal length. Finally every
 * brep receives an end-of-modification notification and has editing disabled. The classification
 * maps, lamina topology, lamina curves, shapes and result mesh are exposed as properties that the
 * constructor leaves unset. LaminaTopology reads OrganicMesh and PointClassificationsOnPoly
 * through its owner.
 */
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Brep;
using System;
using System.Collections.Generic;

namespace Adjacency
{
    internal sealed partial class OrganicMeshContext
    {
        private IwTArray<IwBrep> breps;
        private IwTArray<IwPolyBrep> polyBrepsForTrimming;
        private IwPolyBrep organicMesh;
        private IwMesh resultMeshWithStrings;
        private IwShape shape;
        private IwShape shapeWithEdges;
        private double tolerance;
        private double edgeCoincidenceSnappingDistance;
        private double subDEdgeLength;
        private double maxFaceRemovalLength;
        /// <summary>
        /// The default of 1 is overwritten by the constructor from smoothingFactor.
        /// </summary>
        private double edgeSmoothingFactor = 1d;
        /// <summary>
        /// Keyed by organic-mesh vertex. LaminaTopology uses it to decide which lamina edges
        /// qualify and how loops are marked.
        /// </summary>
        private IwDictionary<IwPolyVertex, PointClassification> pointClassificationsOnPoly;
        private IwDictionary<IwPolyFace, IwFace> faceClassifications;
        private LaminaTopology laminaTopology;
        private IwTArray<IwCurve> laminaCurves;

        internal OrganicMeshContext(IwMesh mesh, IwTArray<IwBrep> sourceBreps, double toleranceFactor, double snappingFactor, double edgeLengthFactor, double faceRemovalFactor, double smoothingFactor)
        {
            EdgeSmoothingFactor = smoothingFactor;

            OrganicMesh = mesh.CreatePolyBrepFromMesh(false);
            IwExtent3d meshBox = mesh.GetOrCalculateBoundingBox(true, false);
            double meshDiagonal = meshBox.DiagonalVector.Length();

            // Breps is a new array built from sourceBreps; the loops below iterate this property.
            Breps = new IwTArray<IwBrep>(sourceBreps);
            CreateAttributesForBreps(sourceBreps);

            PolyBrepsForTrimming = new IwTArray<IwPolyBrep>();
            IwExtent3d brepsBox = new IwExtent3d();
            brepsBox.Init();
            // With no breps the box falls back to the mesh box, so brepsDiagonal equals the mesh
            // diagonal instead of coming from an empty, initialized extent.
            if (Breps.Size == 0)
            {
                brepsBox = meshBox;
            }
            else
            {
                IEnumerator<IwBrep> enumeratorBreps = Breps.GetEnumerator();
                try
                {
                    while (enumeratorBreps.MoveNext())
                    {
                        IwBrep brep = enumeratorBreps.Current;
                        IwExtent3d bbox = new IwExtent3d();
                        brep.CalculateBoundingBox(ref bbox);
                        // The box accumulates the union of all brep boxes, so brepsDiagonal spans
                        // every brep together.
                        brepsBox.Union(bbox, ref brepsBox);
                        double bbDiag = bbox.DiagonalVector.Length();
                        // The maximum tessellation edge length scales with each brep's own
                        // diagonal: a diagonal of 200 gives 0.002.
                        double maxEdgeLength = bbDiag / 100000;
                        bool faceVoidStatus = default(bool);
                        IwPolyBrep periodic = default(IwPolyBrep);
                        IwTess tessellation = default(IwTess);
                        int numignored = 0;
                        brep.ConvertToPolyBrep(maxEdgeLength, 10, 0, 10, false, false, ref faceVoidStatus, ref periodic, ref tessellation, ref numignored);
                        // The tolerance set here is diag·1e-8, so a diagonal of 200 gives 2e-6.
                        periodic.SetTolerance(bbDiag * 1e-06 / 100, true);
                        periodic.RemoveCoPlanarEdges();
                        PolyBrepsForTrimming.Add(periodic);
                    }
                }
                finally
                {
                    // Disposes the enumerator in finally, so it is released even if conversion
                    // throws partway through.
                    if (enumeratorBreps != null)
                    {
                        ((IDisposable)enumeratorBreps).Dispose();
                    }
                }
            }

            double brepsDiagonal = brepsBox.DiagonalVector.Length();
            // With a brep diagonal of 200 and a mesh diagonal of 150, modelSize is 200.
            double modelSize = Math.Max(brepsDiagonal, meshDiagonal);

            // Each length is proportional to modelSize. With modelSize 200, a toleranceFactor of
            // 1e-6 gives a Tolerance of 2e-4, an edgeLengthFactor of 1 gives a SubDEdgeLength of
            // 200/150 ≈ 1.333, and a faceRemovalFactor of 0.5 gives about 0.667.
            Tolerance = modelSize * toleranceFactor;
            EdgeCoincidenceSnappingDistance = modelSize * snappingFactor;
            SubDEdgeLength = edgeLengthFactor * modelSize / 150;
            MaxFaceRemovalLength = faceRemovalFactor * modelSize / 150;
            // Runs as a second pass after every brep has been tessellated and the sizes computed,
            // so each brep is still open for editing during conversion and is closed for editing
            // only afterwards.
            IEnumerator<IwBrep> brepEnumerator = Breps.GetEnumerator();
            try
            {
                while (brepEnumerator.MoveNext())
                {
                    IwBrep brep = brepEnumerator.Current;
                    brep.Notify(IwNotifyOperation.EndModification, null, null);
                    brep.EditingEnabled = false;
                }
            }
            finally
            {
                if (brepEnumerator != null)
                {
                    ((IDisposable)brepEnumerator).Dispose();
                }
            }
        }

        internal IwTArray<IwBrep> Breps
        {
            get { return breps; }
            set { breps = value; }
        }

        internal IwTArray<IwPolyBrep> PolyBrepsForTrimming
        {
            get { return polyBrepsForTrimming; }
            set { polyBrepsForTrimming = value; }
        }

        internal IwPolyBrep OrganicMesh
        {
            get { return organicMesh; }
            set { organicMesh = value; }
        }

        internal IwMesh ResultMeshWithStrings
        {
            get { return resultMeshWithStrings; }
            set { resultMeshWithStrings = value; }
        }

        internal IwShape Shape
        {
            get { return shape; }
            set { shape = value; }
        }

        internal IwShape ShapeWithEdges
        {
            get { return shapeWithEdges; }
            set { shapeWithEdges = value; }
        }

        internal double Tolerance
        {
            get { return tolerance; }
            set { tolerance = value; }
        }

        internal double EdgeCoincidenceSnappingDistance
        {
            get { return edgeCoincidenceSnappingDistance; }
            set { edgeCoincidenceSnappingDistance = value; }
        }

        internal double SubDEdgeLength
        {
            get { return subDEdgeLength; }
            set { subDEdgeLength = value; }
        }

        internal double MaxFaceRemovalLength
        {
            get { return maxFaceRemovalLength; }
            set { maxFaceRemovalLength = value; }
        }

        internal double EdgeSmoothingFactor
        {
            get { return edgeSmoothingFactor; }
            set { edgeSmoothingFactor = value; }
        }

        internal IwDictionary<IwPolyVertex, PointClassification> PointClassificationsOnPoly
        {
            get { return pointClassificationsOnPoly; }
            set { pointClassificationsOnPoly = value; }
        }

        internal IwDictionary<IwPolyFace, IwFace> FaceClassifications
        {
            get { return faceClassifications; }
            set { faceClassifications = value; }
        }

        internal LaminaTopology LaminaTopology
        {
            get { return laminaTopology; }
            set { laminaTopology = value; }
        }

        internal IwTArray<IwCurve> LaminaCurves
        {
            get { return laminaCurves; }
            set { laminaCurves = value; }
        }
    }
}
