/*
 * Base for SubD commands that tie selected control-mesh edges to reference geometry. Subclasses
 * build reference curves or surfaces with the static helpers, which put them into a B-rep built
 * from the executive's constraint brep. They then call AddAttributesToEdgesAndVertices, which runs
 * attribute operations on the control mesh and records them in the two persisted lists.
 * UndoInternal reverses those recorded operations.
 */
using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.BrepOperations;

namespace Teltazo.SubCommands
{
    [PersistedContract("psiw.subcommands.setedgesstyleabstract", 1)]
    [Serializable]
    public abstract class SetEdgesStyleAbstract : SubDCommand
    {
        /// <summary>
        /// Holds each edge-attribute operation run by AddAttributesToEdgesAndVertices, in run
        /// order, so UndoInternal can reverse them.
        /// </summary>
        [PersistedField(1)]
        protected IwTArray<IwUndoableOperation> m_setEdgeShapeAttributes = new IwTArray<IwUndoableOperation>();
        /// <summary>
        /// Holds the vertex-attribute operations in the same way, one for each edge operation.
        /// </summary>
        [PersistedField(2)]
        protected IwTArray<IwUndoableOperation> m_setVertexShapeAttributes = new IwTArray<IwUndoableOperation>();

        public SetEdgesStyleAbstract(SubDExecutive executive) :
            base(executive)
        {
        }
        /// <summary>
        /// Disposes each recorded operation before disposing the list that holds it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    if (m_setEdgeShapeAttributes != null)
                    {
                        m_setEdgeShapeAttributes.DisposeContents();
                        m_setEdgeShapeAttributes.Dispose();

                    }

                    if (m_setVertexShapeAttributes != null)
                    {
                        m_setVertexShapeAttributes.DisposeContents();
                        m_setVertexShapeAttributes.Dispose();
                    }
                }
                base.Dispose(disposing);
            }
        }
        /// <summary>
        /// Unions each surface into one B-rep sheet. For each surface it records the first face
        /// whose UniqueId is still 0 into faces, so faces must be non-null whenever surfaces is.
        /// </summary>
        public static void MergeReferenceSurfaces(SubDExecutive subDExec, IwTArray<IwSurface> surfaces, IwTArray<IwFace> faces)
        {
            IwBrep mergeModel = subDExec.ConstraintBrep;
            // With no constraint brep, an empty one with tolerance 1E-6 is used instead.
            if (mergeModel == null)
            {
                mergeModel = new IwBrep();
                mergeModel.SetTolerance(1E-6, false);
            }
            IwBrep targetModel = new IwBrep(mergeModel);
            if (surfaces != null)
            {
                foreach (var surface in surfaces)
                {
                    // Each surface gets its own B-rep, using the merge tolerance, so it can be
                    // unioned with the target.
                    IwFace face = new IwFace();
                    IwBrep surfaceModel = new IwBrep();
                    surfaceModel.SetTolerance(mergeModel.Tolerance, false);
                    surfaceModel.CreateFaceFromSurface(surface, surface.NaturalUVDomain, out face);
                    //perform a Boolean union, joining reference surfaces into a single, large sheet
                    IwTArray<IwFace> outputFaces = new IwTArray<IwFace>();
                    targetModel.GetFaces(outputFaces);
                    // Merges with the target's tolerance and a 10 degree angle tolerance; the
                    // union's output replaces targetModel.
                    using (IwMerge merge = new IwMerge(targetModel, surfaceModel, targetModel.Tolerance, IwMath.DegreesToRadians(10.0)))
                    {
                        merge.ManifoldBoolean(IwBooleanOperationType.Union, out targetModel);
                    }
                    targetModel.GetFaces(outputFaces);
                    foreach (var f in outputFaces)
                    {
                        // A face that has not yet been given an ID is taken to be the face added
                        // in this pass.
                        if (f.UniqueId == 0) //only attach the newly added face to the original brep once
                        {
                            faces.Add(f);
                            break;
                        }
                    }
                    // IDs are given after each union, so on the next pass only the next new face
                    // still has UniqueId 0.
                    targetModel.IDMappersGenerateUniqueIDs();
                }
            }
            targetModel.IDMappersGenerateUniqueIDs();
        }

        /// <summary>
        /// Adds each surface as a face and each curve as a wire edge to a B-rep built from the
        /// constraint brep, and reports them in faces and edges. An output array may be null only
        /// when its input array is null.
        /// </summary>
        public static void CreateOrAddReferenceCurvesAndSurfaces(SubDExecutive subDExec, IwTArray<IwCurve> curves, IwTArray<IwSurface> surfaces, IwTArray<IwEdge> edges, IwTArray<IwFace> faces)
        {
            IwBrep mergeModel = subDExec.ConstraintBrep;
            if (mergeModel == null)
            {
                mergeModel = new IwBrep();
                mergeModel.SetTolerance(1E-6, false);
            }
            // The new entities belong to targetModel, so callers reach that B-rep through the
            // entity's Brep property.
            IwBrep targetModel = new IwBrep(mergeModel);

            IwFace face;
            if (surfaces != null)
            {
                foreach (var surface in surfaces)
                {
                    // Each surface uses its natural UV domain, and each curve below uses its
                    // natural interval.
                    targetModel.CreateFaceFromSurface(surface, surface.NaturalUVDomain, out face);
                    faces.Add(face);
                }
            }
            if (curves != null)
            {
                IwEdge edge;
                foreach (var curve in curves)
                {
                    targetModel.CreateWireEdgeFromCurve(curve, curve.NaturalInterval, out edge);
                    edges.Add(edge);
                }
            }
            // IDs are given before returning, so callers can read UniqueId on the new edges and
            // faces.
            targetModel.IDMappersGenerateUniqueIDs();
        }

        /// <summary>
        /// Adds the attribute to the selected poly edges, their radial partners, and every end
        /// vertex of those edges. It runs the change on the control mesh and records it for undo.
        /// </summary>
        protected void AddAttributesToEdgesAndVertices(IwTArray<IwPolyEdge> selectedPolyEdges, IwAttribute attribute)
        {
            // Starts from a copy of the selection, so adding radials does not change the array the
            // loop walks.
            IwTArray<IwPolyEdge> polyEdgesToBeModified = new IwTArray<IwPolyEdge>(selectedPolyEdges);
            foreach (var e in selectedPolyEdges)
            {
                if (e.Radial != null) //if the edge has a Radial - add it to the edges that will be modified
                {
                    polyEdgesToBeModified.AddUnique(e.Radial);
                }
            }

            // AddUnique keeps shared vertices once: edges a→b and b→c give only a, b and c.
            IwTArray<IwPolyVertex> verticesToBeModified = new IwTArray<IwPolyVertex>();
            foreach (var e in polyEdgesToBeModified)
            {
                verticesToBeModified.AddUnique(e.StartVertex);
                verticesToBeModified.AddUnique(e.EndVertex);
            }

            // The edge operation is executed before the vertex one. Each is stored right after it
            // runs.
            IwSetEdgesAttributePMO setEdgeAttributes = new IwSetEdgesAttributePMO(polyEdgesToBeModified, attribute, false);
            setEdgeAttributes.ExecuteCommand(SubDExec.ControlMesh);
            m_setEdgeShapeAttributes.Add(setEdgeAttributes);

            IwSetVerticesAttributePMO setVertexAttributes = new IwSetVerticesAttributePMO(verticesToBeModified, attribute, false);
            setVertexAttributes.ExecuteCommand(SubDExec.ControlMesh);
            m_setVertexShapeAttributes.Add(setVertexAttributes);
        }

        /// <summary>
        /// Edge operations are undone first and vertex operations second, each from the last
        /// recorded back to the first.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            if (m_setEdgeShapeAttributes != null)
            {
                // The casts hold because AddAttributesToEdgesAndVertices puts only these operation
                // types into each list.
                for (int i = m_setEdgeShapeAttributes.Size - 1; i >= 0; i--)
                {
                    ((IwSetEdgesAttributePMO)m_setEdgeShapeAttributes[i]).Undo(SubDExec.ControlMesh);
                }
            }

            if (m_setVertexShapeAttributes != null)
            {
                for (int i = m_setVertexShapeAttributes.Size - 1; i >= 0; i--)
                {
                    ((IwSetVerticesAttributePMO)m_setVertexShapeAttributes[i]).Undo(SubDExec.ControlMesh);
                }
            }

            return GeomOperationTypes.Topology | GeomOperationTypes.Topology | GeomOperationTypes.Geometry | GeomOperationTypes.Topology;
        }
        /// <summary>
        /// Every command derived from this class reports itself as geometric only.
        /// </summary>
        public override bool IsGeometricOnly
        {
            get { return true; }
        }
    }
}
