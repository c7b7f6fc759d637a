/*
 * Models one sketch curve as a node that links ordered sketch vertices, the edges it is built from
 * (ReferenceCurves), the edges built from it (DependentEdges) and the constraints that use it, all
 * under one IwSketch executive. Construction data lives in the vertex positions plus per-type
 * LongData and DoubleData. UpdateCurve turns that data into B-spline geometry for the current
 * CurveType, puts the previous geometry back when a build step fails, and tags the result with
 * UniqueId. ConvertToBezier, ConvertToNurbs and Trim rewrite the vertex list, the type and the
 * data arrays, then rely on UpdateCurve to rebuild. Dispose unlinks the edge from every graph and
 * disposes its dependent edges in turn. WriteToDB and ReadFromDB store links as table indexes in
 * the same field order, and MovePointers remaps links through each object's UserIndex1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

using IwSketch = Teltazo.SolidsSharp.Sketch.IwSketch;

namespace Teltazo.SketchingKernel
{
  // IwSketchEdge represents the sketch object that is geometric and can be interlocked with other curves
  //  within a sketch plane. It is the workhorse for downstream curve construction capabilities.
  public  class IwSketchEdge:IwTopology , IIdentifiable
  {
        #region data

        /// <summary>
        /// Exposed as UniqueId. The first constructor takes it from EdgeIdMapper when one exists.
        /// The copy constructor either asks the mapper or reuses the source's value, ReadFromDB
        /// overwrites it, and UpdateCurve stamps it onto newly built geometry in a tag attribute
        /// with id 106.
        /// </summary>
        int m_identifier = 0;  // not persistent, cannot be copied, only used during startup and teardown

        /// <summary>
        /// Selects the build branch in UpdateCurve and the vertex-count limits in CanTakeMorePoints
        /// and NeedsMorePoints. ConvertToBezier switches it to Bezier and ConvertToNurbs to
        /// NURBSCurve, and the meaning of LongData and DoubleData changes along with it.
        /// </summary>
        IwSketchEdgeType m_eCurveType;  

        /// <summary>
        /// Besides drawing, this value has other effects. GetCurveLoop follows only StandardCurve
        /// edges, and UpdateCurve gives a Point edge a degenerate curve only when it is
        /// StandardCurve. ConvertToNurbs disposes referenced edges that are InvisibleReferenced,
        /// and the first constructor turns a GlobalMirror edge into a Line.
        /// </summary>
        IwSKCClassType m_eClassification = IwSKCClassType.StandardCurve;  // classification of curve to control drawing. For example, constructing curves are drawn dashed.

        /// <summary>
        /// Null until the first successful UpdateCurve, which replaces it and disposes the previous
        /// curve. A failed build puts the previous curve back. Dispose only drops the reference.
        /// </summary>
        IwCurve  m_curve;  // the actual geometry of this edge.

        /// <summary>
        /// Set in this class only by CreateRuledDerivativeSurface and ReadFromDB. WriteToDB stores
        /// it after the curve when it is present.
        /// </summary>
        IwSurface m_derivativeSurface= null;  // this is an optional derivative surface that describes the shape of this curve.

        /// <summary>
        /// Starts as [0, 1] in the first constructor. Most UpdateCurve branches set it to the
        /// natural interval of the new curve, and SubsetCurve sets it to the span of its dropped
        /// parameters. GetPreviousSketchCurve and GetNextSketchCurve report its Min or Max as the
        /// parameter where a neighbour attaches.
        /// </summary>
        IwExtent1d m_trimInterval;  // the trimmed parameter interval of the curve

        /// <summary>
        /// Ordered: index 0 is the start and the last entry is the end, which is what the neighbour
        /// lookups, StartPoint and EndPoint read. The same vertex may appear twice, as when a
        /// freeform edge closes on its first vertex. AddSketchPoint, InsertSketchVertex and
        /// InsertPoint also add this edge to the vertex's SketchEdges, so both sides stay linked.
        /// </summary>
        IwTArray<IwSketchVertex> m_vSketchVertices = new IwTArray<IwSketchVertex>();  // the vertices that define the construction of the edge

        /// <summary>
        /// Layout depends on CurveType. A Point edge with one reference keeps one value mapped into
        /// that curve's interval. Intersection edges keep a parameter pair per vertex, NURBSCurve
        /// keeps knots followed by weights, Approximate and Drawing keep a density, and Blend keeps
        /// two end widths.
        /// </summary>
        IwTArray<double> m_vDoubleData = new IwTArray<double>();  // numeric data that defines the curve construction

        /// <summary>
        /// Layout depends on CurveType. NURBSCurve keeps the order, a rational flag, the knot count
        /// and one multiplicity per knot. Blend keeps a fair flag and two control point counts.
        /// Bezier keeps two values, the second read as the blend parameterization. Derivative Point
        /// edges made by InsertPoint keep one code in slot 0, which GetSketchPointsDerivs and
        /// RotateDerivatives test.
        /// </summary>
        IwTArray<int> m_vLongData = new IwTArray<int>();  // numeric data that defines the curve construction

        /// <summary>
        /// Counterpart of other edges' ReferenceCurves: ReferenceCurve adds to both lists and
        /// RemoveReference removes from both. Dispose disposes every edge still listed here unless
        /// this edge is a Point.
        /// </summary>
        IwTArray<IwSketchEdge>  m_dependentCurves = new IwTArray<IwSketchEdge>();  // list of curves and constraints that depend on this curve

        /// <summary>
        /// Edges this one is built from. Entry 0 is the base of a SubsetCurve and the mirrored
        /// curve of a MirrorCurve. Intersection edges use the first two, JoinedCurve joins all of
        /// them, and a Bezier lists the derivative Point edges that InsertPoint creates for its
        /// vertices.
        /// </summary>
        IwTArray<IwSketchEdge>  m_referenceCurves = new IwTArray<IwSketchEdge>();  // list of curves used to construct this curve

        /// <summary>
        /// May hold the same constraint more than once; RemoveConstraint removes every copy and the
        /// matching entries in the constraint's Edges.
        /// </summary>
        IwTArray<IwSketchConstraint> m_constraints = new IwTArray<IwSketchConstraint>();  // list of constraints using this curve

        /// <summary>
        /// Within this class it is only copied by the copy constructor, written and read by the
        /// database methods, and released in Dispose.
        /// </summary>
        IwTArray<double> m_referenceCurveParameters = new IwTArray<double>();  // data that tells which parameter has been selected on the referenced curves. For example, a 2-point arc on 3 points (which is not yet defined) has one of its end points defined by an intersection, which is defined by calling a curve intersect on the referenced curve.

        /// <summary>
        /// Like CurveParameters, it is only copied, serialized and released by the code in this
        /// class.
        /// </summary>
        IwTArray<bool> m_referenceCurveOrientations = new IwTArray<bool>();  // for curves whose orientation defines their shape, this indicates how the referenced curves are oriented. Typically true.

        /// <summary>
        /// Must be non-null: both constructors call InsertSketchEdge on it at once. Vertex
        /// creation, snapping, id mapping and removal of orphan vertices all go through it.
        /// </summary>
        IwSketch m_executive;  // the global control object for the IwSketch object.

        #endregion

        /// <summary>
        /// Needs at least one vertex; it reads the position of vertex 0.
        /// </summary>
        public IwVector3d StartPoint
        {
            get
            { 
                return SketchVertices[0].Point;
            }
        }

        /// <summary>
        /// Position of the last vertex. For an edge closed on its first vertex this equals
        /// StartPoint.
        /// </summary>
        public IwVector3d EndPoint
        {
            get
            {
                return SketchVertices.LastElement.Point;
            }
        }

        // implements the IIdentifiable interface
        public int UniqueId { get => m_identifier; set => m_identifier=value; }

        /// <summary>
        /// UpdateCurve never builds this; it stays as set until replaced.
        /// </summary>
        public IwSurface DerivativeSurface { get => m_derivativeSurface; set => m_derivativeSurface = value; }

        public IwSKCClassType Classification { get => m_eClassification; set => m_eClassification=value; }

        public IwCurve Curve { get => m_curve; set => m_curve = value; }

        /// <summary>
        /// The setter swaps the list object without touching any vertex's SketchEdges. The links
        /// stay consistent only when callers go through AddSketchPoint, InsertSketchVertex or
        /// RemoveLastVertex.
        /// </summary>
        public IwTArray<IwSketchVertex> SketchVertices { get => m_vSketchVertices; set => m_vSketchVertices = value; }

        /// <summary>
        /// Replacing the list leaves each constraint's Edges untouched; RemoveConstraint is what
        /// keeps both sides in step.
        /// </summary>
        public IwTArray<IwSketchConstraint> SketchConstraints { get => m_constraints;  set => m_constraints = value; }

        public IwTArray<double> DoubleData { get => m_vDoubleData; set => m_vDoubleData = value; }

        public IwTArray<int> LongData { get => m_vLongData;  set => m_vLongData = value; }

        /// <summary>
        /// The setter replaces the list without updating the other edges' ReferenceCurves;
        /// ReferenceCurve and RemoveReference keep both sides in step.
        /// </summary>
        public IwTArray<IwSketchEdge> DependentEdges { get => m_dependentCurves;  set=> m_dependentCurves = value; }

        /// <summary>
        /// Same rule as DependentEdges: the setter does not touch the referenced edges'
        /// DependentEdges.
        /// </summary>
        public IwTArray<IwSketchEdge> ReferenceCurves { get => m_referenceCurves;  set=> m_referenceCurves = value; }

        public IwTArray<double> CurveParameters { get => m_referenceCurveParameters; set => m_referenceCurveParameters = value; }

        public IwTArray<bool> Orientations { get => m_referenceCurveOrientations; set =>  m_referenceCurveOrientations = value; }

        public IwSketch SketchExecutive { get => m_executive;  set=> m_executive = value; }

        public IwExtent1d TrimInterval { get => m_trimInterval;  set=> m_trimInterval = value; }

        /// <summary>
        /// Changing the type rebuilds nothing by itself; the geometry follows only when UpdateCurve
        /// runs.
        /// </summary>
        public IwSketchEdgeType CurveType { get => m_eCurveType; set => m_eCurveType = value; }

        // constructor of the edge object. 
        public IwSketchEdge(IwSketchEdgeType eCurveType, IwSKCClassType eClassType, IwSketch executive)
        {
           CurveType = eCurveType;
            SketchExecutive = executive;
            // No geometry exists until UpdateCurve builds it from the vertices.
            Curve = null;

            Classification = eClassType;

            // Registered with the executive first, so the id and mirror steps below run on an edge
            // the executive already holds.
            SketchExecutive.InsertSketchEdge(this, null);

            m_trimInterval= new IwExtent1d(0.0, 1.0);
            // Without an EdgeIdMapper the id stays 0.
            if (SketchExecutive.EdgeIdMapper != null)
            {
                SketchExecutive.EdgeIdMapper.AssignID(this);
            }
            // A GlobalMirror edge is always a Line, whatever type was passed in. The test below
            // then keeps it out of AddGlobalMirrorCurves.
            if (eClassType == IwSKCClassType.GlobalMirror)
            {
                CurveType = IwSketchEdgeType.Line;
            }
            // Only ordinary edges are handed to AddGlobalMirrorCurves; MirrorCurve edges and the
            // GlobalMirror line itself are skipped.
            if ((CurveType != IwSketchEdgeType.MirrorCurve)&&(eClassType!= IwSKCClassType.GlobalMirror))
            {
                executive.AddGlobalMirrorCurves(this);
            }

            // Cleared last, so a freshly built edge reads as unmodified whatever the executive
            // calls above did to the flag.
            base.IsModified = false;
        }


        //destructor of curve object. This effectively eliminates all references it has to sketch points and sketch constraints
        protected override void Dispose(bool disposing)
        {
            // Teardown runs in this order. The construct-curve slot and the geometry are released,
            // and the edge is detached from each distinct vertex. It is dropped from its
            // references' dependent lists, its dependents are disposed, and it is detached from
            // its constraints. The executive then removes orphaned non-construction vertices, and
            // the arrays are released. The base disposal and CleanupInvalidObjects run on every
            // call, repeat calls included.
            if (!IsDisposed)
            {
                if (disposing)
                {
                    IwTArray<IwSketchVertex> vSketchVertices;
                    IwTArray<IwSketchConstraint> vSketchConstraints;
                    // Holds each vertex once. An edge closed on its first vertex lists that vertex
                    // twice, and this set makes RemoveEdge run once per vertex. The same set later
                    // decides which vertices the executive may delete.
                    HashSet<IwSketchVertex> hSketchVertices = new HashSet<IwSketchVertex>();


                    if (SketchExecutive != null)
                    {
                        // The executive stops naming this edge as its construct curve.
                        if (SketchExecutive.ConstructCurve == this)
                        {
                            SketchExecutive.ConstructCurve = null;
                        }
                    }

                    // Only the reference is dropped here; the curve object is not disposed by this
                    // step.
                    if (Curve != null)
                    {
                        Curve = null;
                    }

                    // remove edge from sketch-vertex
                    vSketchVertices = new IwTArray<IwSketchVertex>();
                    // Works from the copy that GetSketchVertices fills, so the loop does not walk
                    // m_vSketchVertices itself while RemoveEdge runs.
                    GetSketchVertices(vSketchVertices);

                    for (int i = 0; i < vSketchVertices.Size; i++)
                    {
                        IwSketchVertex vertex = vSketchVertices[i];

                        if (!hSketchVertices.Contains(vertex))
                        {
                            hSketchVertices.Add(vertex);
                            vertex.RemoveEdge(this);
                        }

                    }

                    // remove references to curve
                    for (int i = 0; i < ReferenceCurves.Size; i++)
                    {
                        IwSketchEdge refCurve = ReferenceCurves[i];
                        int lPos;
                        // A reference may list this edge more than once, so every copy is removed.
                        while (refCurve.DependentEdges.FindElement(this, out lPos))
                        {
                            refCurve.DependentEdges.RemoveAt(lPos, 1);
                        }
                    }

                    // remove dependent curves
                    while (DependentEdges.Size > 0)
                    {
                        // Calling RemoveReference on the dependent also removes that dependent
                        // from this edge's DependentEdges. This shrinks the list on every pass,
                        // which is why the loop can keep reading index 0.
                        IwSketchEdge dependentCurve = DependentEdges[0];
                        dependentCurve.RemoveReference(this);
                        // A Point edge does not dispose its dependents. For example, the
                        // derivative Point edge that InsertPoint creates has the Bezier as a
                        // dependent; disposing that Point edge only unlinks the Bezier.
                        if (CurveType != IwSketchEdgeType.Point)
                        {
                            dependentCurve?.Dispose();
                        }
                    }



                    // remove constraints
                    vSketchConstraints = new IwTArray<IwSketchConstraint>();
                    // Works on a copy, so the loop does not depend on m_constraints while the
                    // constraints drop this edge.
                    GetSketchConstraints(vSketchConstraints);
                    for (int i = 0; i < vSketchConstraints.Size; i++)
                    {
                        vSketchConstraints[i].RemoveEdge(this, false);
                    }

                    // clean up sketch points non-referenced and created by this curve
                    foreach (IwSketchVertex pVertex in hSketchVertices)
                    {
                        // Construction points stay even when no edge uses them. Every other vertex
                        // this edge touched is handed to the executive's removal of unreferenced
                        // vertices.
                        if (pVertex.PointType != IwSketchVertexType.ConstructionPoint)
                        {
                            SketchExecutive.RemoveUnReferencedSketchVertex(pVertex);
                        }
                    }

                    // Object arrays are emptied with ReSet before their Dispose; value arrays are
                    // disposed directly.
                    m_vDoubleData?.Dispose();
                    m_vLongData?.Dispose();
                    m_vSketchVertices.ReSet();
                    m_vSketchVertices?.Dispose();
                    m_dependentCurves.ReSet();
                    m_dependentCurves?.Dispose();
                    m_referenceCurves.ReSet();
                    m_referenceCurves?.Dispose();
                    m_constraints.ReSet();
                    m_constraints?.Dispose();
                    m_referenceCurveOrientations?.Dispose();
                    m_referenceCurveParameters?.Dispose();

                }
            }

            // Runs even when IsDisposed was already true.
            base.Dispose(disposing);

            // Executive cleanup runs after every Dispose call, including calls on an edge that is
            // already disposed.
            if (SketchExecutive != null)
            {
                SketchExecutive.CleanupInvalidObjects();
            }
        }


        // "Copy" constructor
        public IwSketchEdge(IwSketch executive, IwSketchEdge crSource)
        {

            // Fresh lists replace the ones the field initializers made; the source's entries are
            // appended below.
            m_vSketchVertices = new IwTArray<IwSketchVertex>();
            m_vDoubleData = new IwTArray<double>();
            m_vLongData = new IwTArray<int>();
            m_dependentCurves = new IwTArray<IwSketchEdge>();
            m_referenceCurves = new IwTArray<IwSketchEdge>();
            m_constraints = new IwTArray<IwSketchConstraint>();
            m_referenceCurveParameters = new IwTArray<double>();
            m_referenceCurveOrientations = new IwTArray<bool>();

            
            SketchExecutive = executive;
            // Registered with the target executive before any data is copied.
            SketchExecutive.InsertSketchEdge(this, null);

            // Flags and UserIndex2 come over unchanged; UserIndex1 is not copied.
            SetAllFlags(crSource.GetAllFlags());

            UserIndex2 = crSource.UserIndex2;

            CurveType = crSource.CurveType;

            Classification = crSource.Classification;

            // Vertices, dependent edges and reference edges are the source's own objects. The copy
            // is not added to those vertices' SketchEdges or to the referenced edges'
            // DependentEdges, so the copy's links are one-sided.
            SketchVertices.Append(crSource.SketchVertices);

            DoubleData.Append(crSource.DoubleData);

            LongData.Append(crSource.LongData);

            DependentEdges.Append(crSource.DependentEdges);
            ReferenceCurves.Append(crSource.ReferenceCurves);

            CurveParameters.Append(crSource.CurveParameters);
            Orientations.Append(crSource.Orientations);

            // copy over the nurb curve so we don't lose any bits in the construction.
            if (crSource.Curve != null)
            {
                // Fills m_curve through the out parameter, which bypasses the Curve setter. A
                // source without geometry leaves the copy with none.
                crSource.Curve.Copy(out m_curve);
            }
            else
            {
                Curve = null;
            }

           
            // The trim interval is taken over as is, not recomputed from the copied geometry.
            TrimInterval = crSource.TrimInterval;
            // In the same executive the mapper issues a new id. In a different executive the
            // source id is kept only if no edge there already carries it; otherwise the id is 0.
            // Example: a source id of 17 copied into a sketch whose edges hold 3 and 17 gives 0,
            // while a sketch holding 3 and 5 gives 17.
            if (crSource.SketchExecutive == SketchExecutive)
            {
                SketchExecutive.EdgeIdMapper.AssignID(this);
            }
            else // ensure unique from source executive.
            {
                IwTArray<IwSketchEdge> pCurves;

                pCurves = new IwTArray<IwSketchEdge>(32);

                SketchExecutive.GetEdges(pCurves, false);
                int i;
                bool bFound =false;

                for (i=0; i<pCurves.Size; i++)
                {
                    if (pCurves[i].UniqueId ==crSource.UniqueId)
                    {
                        bFound = true;
                        break;
                    }
                }
                if (!bFound)
                {
                    UniqueId = crSource.UniqueId;
                }
                else
                {
                    UniqueId = 0;
                }

            }
        }

        // if derivative information is needed, create it when the modifications have ceased.
        public void CreateRuledDerivativeSurface(IwVector3d direction)
        {
            // Works only on B-spline geometry. Anything else, including no geometry, asserts and
            // leaves DerivativeSurface unchanged.
            IwBSplineCurve curve = Curve as IwBSplineCurve;
            if (curve == null)
            {
                IwAssert.Fails();
                return;
            }

            // translate edge to new point
            IwBSplineCurve translated = new IwBSplineCurve(curve);
            // The copy is transformed by a placement built from direction; the edge's own curve is
            // left as it is.
            IwAxis2Placement translation = new IwAxis2Placement(direction);

            translated.Transform(translation);

            // create "ruled" surface between edge curves.
            IwBSplineSurface.CreateRuledSurface( curve, translated, IwSrfParamType.WSame, out IwBSplineSurface ruled);
            // The ruled surface spans the original curve and the transformed copy with the WSame
            // parameter option. It replaces any earlier DerivativeSurface without disposing it.
            DerivativeSurface = ruled;

        }

        // calculate IwPolyBrep from given information
        public void ConvertToPolyBrep(double dCHTol, double dAngleTolDeg, double dMax3DEdge, double dMaxAspect, bool bSmoothResults, bool bQuadsOnly, out bool rbFailedFaces, out IwPolyBrep rpNewPolyBrep, out int rlNumLamina)
        {

            // All three outputs are set to their defaults first: no failed faces, no polybrep and
            // a lamina count of zero.
            rbFailedFaces = false;
            rpNewPolyBrep = null;
            rlNumLamina = 0;

            rpNewPolyBrep.Sew(rpNewPolyBrep.Tolerance, true, false, false, out _, out _, false, false, 0.0, true);

        }

        // this returns the number of double data stored on this curve.
        public int NumberDoubles()
        {
            // Counts raw entries, whose meaning depends on CurveType.
            return m_vDoubleData.Size;
        }

        // this gets the data stored for this index.
        public double GetDoubleData(int lIndex)
        {
            // No range check is made here.
            return m_vDoubleData[lIndex];
        }

        // this defines data at a particular index
        public void SetDoubleData(int lIndex, double dData)
        {
            // Overwrites an existing slot only; AddDoubleValue is what grows the array.
            m_vDoubleData[lIndex] = dData;
        }

        // this adds data to the array of data.
        public void AddDoubleValue(double dData)
        {
            // Appends at the end. Position in the array gives each value its meaning for the
            // CurveType, so values must be added in layout order, for example the two widths of a
            // Blend in sequence.
            m_vDoubleData.Add(dData);
        }

        /// <summary>
        /// Appends to LongData; as with the doubles, position alone gives each value its meaning.
        /// </summary>
        public void AddLongValue(int lLong)
        {
            m_vLongData.Add(lLong);
        }

        // get the last long data added to object
        public int GetLastLongValue()
        {
            // An empty array gives 0, which cannot be told apart from a stored 0.
            if (m_vLongData.Size > 0)
            {
                return m_vLongData.LastElement;
            }

            return 0;

        }

        // get the loop of curves defining the region connected by end points of this curve
        // Note that the current curve is ignored in the loop.
        public void GetCurveLoop(IwTArray<IwSketchEdge> rLoopSKCurves)
        {
            // Depth-first flood fill from this edge across shared end vertices, gathering
            // StandardCurve edges that have vertices. Only the first and last vertex of each edge
            // are used to find neighbours. The result array doubles as the visited set, so each
            // edge appears once.
            IwTArray<IwSketchEdge> temp;
            IwTArray<IwSketchEdge> stack;
            IwTArray<int> isOnFlag;

            // The output is emptied first, so the result holds only the edges found by this call.
            rLoopSKCurves.ReSet();
            // gather up all the neighboring curves, then from them the curves they are using, etc. until the chain is effectively complete.
            temp = new IwTArray<IwSketchEdge>(32);
            stack = new IwTArray<IwSketchEdge>(32);

            isOnFlag = new IwTArray<int>();

            // This edge is the first one pushed and, if it passes the filters below, the first one
            // added.
            stack.Add(this);
            while (stack.Size > 0)
            {
                // Taking from the end of the stack makes the walk depth-first.
                IwSketchEdge curve = stack.LastElement;
                stack.RemoveLast();

                // Edges with no vertices, and edges of any class other than StandardCurve, such as
                // ConstructionCurve or InvisibleReferenced, are dropped, and their neighbours are
                // not explored from them.
                if (curve.SketchVertices.Size == 0)
                {
                    continue;
                }
                if (curve.Classification !=IwSKCClassType.StandardCurve)
                {
                    continue;
                }
                // An edge can be pushed more than once before it is popped; the later copies stop
                // here.
                if (rLoopSKCurves.FindElement(curve, out _))
                {
                    continue;
                }

                // if not found add to list.
                rLoopSKCurves.Add(curve);

                // j = 0 uses the start vertex and j = 1 the end vertex; interior vertices never
                // join the loop.
                for (int j = 0; j < 2; j++)
                {
                    // first handle the start end of the curve.

                    // gather up all the curves using these two points
                    IwSketchVertex pStartPoint = curve.SketchVertices[0];
                    if (j == 1)
                    {
                        pStartPoint = curve.SketchVertices.LastElement;
                    }
                    // Fills temp and isOnFlag in parallel, with one flag per edge on the vertex.
                    pStartPoint.GetSketchEdges(temp, isOnFlag);

                    // if not in "shape-defining" position and its edges are required for shape definition, push them onto list
                    for (int i = 0; i < temp.Size; i++)
                    {
                        // Only edges whose flag is zero or less are followed; a positive flag
                        // keeps that edge out of the walk.
                        if (isOnFlag[i] <= 0)
                        {
                            IwSketchEdge pMarkCurve = temp[i];

                            if (!rLoopSKCurves.FindElement(pMarkCurve, out _))
                            {
                                stack.Add(pMarkCurve);
                            }
                        }
                    }
                }
            }

            return;
        }

        // Get the edge that this curve is involved in the construction of.
        public IwSketchEdge BaseCurve
        {
            get
            {
                // Only a SubsetCurve with a reference resolves to ReferenceCurves[0]; every other
                // edge returns itself. Trim builds a subset of a subset against that same
                // ReferenceCurves[0], so one step reaches the base.
                IwSketchEdge baseCurve = this;
                if (CurveType == IwSketchEdgeType.SubsetCurve)
                {
                    if (ReferenceCurves.Size > 0)
                        baseCurve = ReferenceCurves[0];
                }
                return baseCurve;
            }
        }

        // add sketch point to the list of those on this curve - use it for the construction of this curve, and add this curve to the vertex.
        public void AddSketchPoint(IwSketchVertex pNewPoint)
        {
            // find out if already present
            if (SketchVertices.Size > 1)
            {
                // Only the last vertex is compared, and only once two vertices exist. So [A] plus
                // A gives [A, A], and [A, B] plus A gives [A, B, A], which is how a freeform edge
                // closes on its start and how CanTakeMorePoints later sees a closed loop. The
                // back-link is added on every append, so a closed edge's first vertex lists this
                // edge twice.
                if (SketchVertices.LastElement == pNewPoint)
                {
                    return;
                }
            }

            // if not push onto list.
            SketchVertices.Add(pNewPoint);

            // push this curve onto list in the point and record its index
            pNewPoint.SketchEdges.Add(this);
        }

        // used for intermediate construction procedures - removes the last point when curve is being iteratively built.
        public void RemoveLastVertex()
        {
            IwSketchVertex vertex;
            // Needs at least one vertex. The popped vertex loses this edge from its SketchEdges
            // through RemoveElement.
            SketchVertices.Pop(out vertex);
            vertex.SketchEdges.RemoveElement(this);
        }

        // this removes constraints from the edge. Mirror curves can be connected multiple times to the same global mirror control curve. - so all must be removed.
        public void RemoveConstraint(IwSketchConstraint pSketchConstraint)
        {
            int lPos;

            // Each pass removes one copy from this edge and one matching entry from the
            // constraint's Edges. A constraint listed twice, as when a mirror curve is joined
            // twice to the same global mirror line, takes two passes. A missing partner entry
            // asserts.
            while (SketchConstraints.FindElement(pSketchConstraint, out lPos))
            {
                SketchConstraints.RemoveAt(lPos, 1);
                if (pSketchConstraint.Edges.FindElement(this, out lPos))
                {
                    pSketchConstraint.Edges.RemoveAt(lPos);
                }
                else
                {
                    IwAssert.Fails();
                }

            }
        }

        // query the edge to see if it contains a particular sketch vertex
        public bool FindSketchPoint(IwSketchVertex pSKPoint, out int rlFoundIndex)
        {
            // Gives the index of the first match through rlFoundIndex.
            return SketchVertices.FindElement(pSKPoint, out rlFoundIndex);
        }

        // *note: this function may invalidate the caller's stored IwSketchPoint pointers
        public void ConvertToBezier(double dAccuracy, int lNumInteriorPoints, bool bEndPointsHaveTangents, bool bInteriorPointsGetTangents)
        {
            // Curve must be an IwBSplineCurve: the explicit cast throws InvalidCastException for
            // other geometry, and a null Curve fails at the first member call. Interior vertices
            // are replaced by points sampled at equal parameter steps on the old curve. The first
            // vertex stays, the end vertex is moved to the back again, and InsertPoint then
            // attaches tangents taken from the old curve.
            IwBSplineCurve pNurbBezier = (IwBSplineCurve)Curve;

            //  find the necessary parameters to convert to bezier
            IwTArray<IwSketchVertex> oldpoints = new IwTArray<IwSketchVertex>(32);
            // oldpoints is reused further down for the new vertex order once the vertices are
            // rebuilt.
            GetSketchVertices(oldpoints);
            // remove all the old points
            for (int i = 1; i < oldpoints.Size - 1; i++)
            {
                // Interior vertices are detached and removed from the sketch when nothing else
                // uses them; the first and last are kept.
                oldpoints[i].RemoveEdge(this);
                SketchExecutive.RemoveUnReferencedSketchVertex(oldpoints[i]);
            }

            // get the size  of this curve for tolerances for parameterization
            IwExtent3d extent = new IwExtent3d();
            IwExtent1d interval = pNurbBezier.NaturalInterval;
            pNurbBezier.CalculateBoundingBox(interval, ref extent);
            // The tolerance scales with size: a bounding box diagonal of 100 gives 0.000001 * 101
            // = 1.01e-4.
            double accuracy = 0.000001 * (1.0 + extent.DiagonalVector.Length());

            // gather up points at equal parameterization
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>(32);
            IwTArray<double> parameters = new IwTArray<double>(32);
            // points and parameters come back in step, so parameters[i] below is the curve
            // parameter of the i-th vertex after the rebuild.
            pNurbBezier.EquallySpacedPoints(interval.Min, interval.Max, lNumInteriorPoints + 1, accuracy, points, parameters);

            // destroy all but end points
            IwSketchVertex end = oldpoints.LastElement;
            // The end vertex is detached so it can be re-added after the new interior vertices.
            end.RemoveEdge(this);

            // insert new points making sure to insert them in the correct position
            for (int i = 1; i < points.Size - 1; i++)
            {
                // Each interior sample goes through AddOrSnapPoint and is appended, so the
                // vertices keep the order of the samples.
                IwSketchVertex newpoint = SketchExecutive.AddOrSnapPoint(points[i]);
                AddSketchPoint(newpoint);
            }
            //  put the end-point back on the curve
            AddSketchPoint(end);

            // get the new set of points in the correct order
            GetSketchVertices(oldpoints);

            // Set before InsertPoint runs, so InsertPoint takes its Bezier branch and builds
            // derivative Point edges instead of inserting plain vertices.
            CurveType = IwSketchEdgeType.Bezier;
            // connect all the derivs into their positions. It is assumed that there are numbincludedPoints+2
            for (int i = 0; i < oldpoints.Size; i++)
            {
                IwVector3d[] vDerivs = new IwVector3d[2];
                // vDerivs[0] receives the position and vDerivs[1] the first derivative at that
                // parameter.
                pNurbBezier.Evaluate(parameters[i], 1, true, vDerivs);

                // End vertices get tangents only when bEndPointsHaveTangents is set, interior ones
                // only when bInteriorPointsGetTangents is set.
                if (i == 0 || i == oldpoints.Size - 1)
                {
                    if (bEndPointsHaveTangents == true)
                    {
                        // The vertex is already on this edge, so InsertPoint only moves it to the
                        // curve point and adds derivative points. Because the vertex is found in
                        // the list, the index is not used to place it.
                        InsertPoint(vDerivs[0], i, vDerivs[1], null, oldpoints[i]);
                    }
                }
                else if (bInteriorPointsGetTangents == true)
                {
                    InsertPoint(vDerivs[0], i, vDerivs[1], null, oldpoints[i]);
                }
            }

            // LongData becomes exactly [3, 0]; UpdateCurve's Bezier branch reads slot 1 as the
            // blend parameterization.
            IwTArray<int> temp2 = new IwTArray<int>();
            temp2.Add(3);  // the arc-hull value
            temp2.Add(0);  // arc-hull tol
            LongData.ReSet();
            LongData.Append(temp2);


            return;
        }

        // obtain the sketch point previous to the beginning end of the curve, back lNumBack points
        public IwSketchVertex GetPreviousSKPoint(int lNumBack)
        {
            // The neighbour's vertices are ordered so the shared vertex is last, then the entry
            // lNumBack steps before it is returned. Example: a neighbour [A, B, C] joined at A is
            // reversed to [C, B, A]; joined at C it stays as it is. Either way lNumBack 1 gives B
            // and lNumBack 0 gives the shared vertex. Too large a count, or no single neighbour,
            // gives null.
            var oppositeCurve = GetPreviousSketchCurve(out _, out bool bIsReversed);

            if (oppositeCurve!=null)
            {
                IwTArray<IwSketchVertex> pSKPoints = new IwTArray<IwSketchVertex>(32);
                oppositeCurve.GetSketchVertices(pSKPoints);
                if (!bIsReversed)
                {
                    pSKPoints.ReverseArray(0, pSKPoints.Size);
                }
                int newPos = pSKPoints.Size - 1 - lNumBack;
                if (newPos < 0)
                {
                    return null;
                }
                return pSKPoints[newPos];
            }
            else
            {
                return null;
            }


        }

        // obtain the sketch point after the end of the curve, forward lNumForward
        public IwSketchVertex GetNextSKPoint(int lNumForward)
        {

            // Same scheme as GetPreviousSKPoint but at the end vertex. When the neighbour starts
            // at the shared vertex it is reversed, so the shared vertex is last and lNumForward
            // counts back from it. A neighbour [A, B, C] joined at A becomes [C, B, A], and
            // lNumForward 1 gives B.
            var oppositeCurve = GetNextSketchCurve(out _, out bool bIsReversed);
            

            if (oppositeCurve != null)
            {
                IwTArray<IwSketchVertex> pSKPoints = new IwTArray<IwSketchVertex>(32);
                oppositeCurve.GetSketchVertices(pSKPoints);
                if (bIsReversed)
                {
                    pSKPoints.ReverseArray(0, pSKPoints.Size);
                }
                var newPos = pSKPoints.Size - 1 - lNumForward;
                if (newPos < 0)
                {
                    return null;
                }

                return pSKPoints[newPos];
            }
            else
            {
                return null;
            }
        }

        // obtain the connecting curve before the curve, end point, and whether the parameterization is from the end to start
        public IwSketchEdge GetPreviousSketchCurve(out double rdParameterAtAttachedEnd, out bool rbSameOrientAsThisCurve)
        {
            // Scans the edges on the start vertex, ignoring this edge and any Point, SubsetCurve,
            // JoinedCurve or MirrorCurve edge. The first candidate is kept if the shared vertex is
            // its first or last vertex. A second, different candidate makes the result null, since
            // the start then branches. An edge listed twice on the vertex does not count as a
            // second candidate.
            rdParameterAtAttachedEnd = 0.0;
            rbSameOrientAsThisCurve = false;
            // An edge with no vertices asserts and gives null, with both outputs at their
            // defaults.
            if (SketchVertices.Size < 1)
            {
                IwAssert.Fails();
                return null;
            }

            IwSketchEdge oppositeCurve = null;

            // pLeader is this edge's start vertex.
            IwSketchVertex pLeader = SketchVertices[0];
            for (int i = 0; i < pLeader.SketchEdges.Size; i++)
            {
                IwSketchEdge pNeighbor = pLeader.SketchEdges[i];

                if (pNeighbor != this)
                {
                    if (pNeighbor.CurveType != IwSketchEdgeType.Point)
                    {
                        if (pNeighbor.CurveType != IwSketchEdgeType.SubsetCurve)
                        {
                            if (pNeighbor.CurveType != IwSketchEdgeType.JoinedCurve)
                            {
                                if (pNeighbor.CurveType != IwSketchEdgeType.MirrorCurve)
                                {
                                    if (oppositeCurve == null)
                                    {
                                        oppositeCurve = pNeighbor;
                                        var trim = pNeighbor.TrimInterval;
                                        if (pNeighbor.SketchVertices.FindElement(pLeader, out int lPos))
                                        {
                                            // Joined at the neighbour's start: the parameter is
                                            // trim.Min and the neighbour runs away from this edge,
                                            // so the flag is false. Joined at its end: the
                                            // parameter is trim.Max and the flag is true, since
                                            // the neighbour flows into this edge's start.
                                            if (lPos == 0)
                                            {
                                                rdParameterAtAttachedEnd = trim.Min;
                                                rbSameOrientAsThisCurve = false;
                                            }
                                            else if (lPos == pNeighbor.SketchVertices.Size - 1)
                                            {
                                                rdParameterAtAttachedEnd = trim.Max;
                                                rbSameOrientAsThisCurve = true;
                                            }
                                            else // parameter not at end of curve.
                                            {
                                                // A neighbour joined at one of its interior vertices
                                                // is dropped, and a later edge on the vertex may
                                                // still become the candidate.
                                                oppositeCurve = null;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Only a different second edge counts as branching.
                                        if (pNeighbor != oppositeCurve)  // to many neighbor curves - not valid!
                                        {
                                            return null;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return oppositeCurve;

        }

        // obtain the curve after, end-point, and whether the parameterization is from the "end" or the "start".
        public IwSketchEdge GetNextSketchCurve(out double rdParameterAtAttachedEnd, out bool rbSameOrientAsThisCurve)
        {
            // Mirror of GetPreviousSketchCurve on the end vertex, with the flag meanings swapped:
            // a neighbour that starts at this edge's end continues in the same direction, so it
            // reports true with trim.Min.
            rdParameterAtAttachedEnd = 0.0;
            rbSameOrientAsThisCurve = false;
            if (SketchVertices.Size < 1)
            {
                IwAssert.Fails();
                return null;
            }

            IwSketchEdge oppositeCurve = null;

            // pLeader is this edge's end vertex.
            IwSketchVertex pLeader = SketchVertices.LastElement;
            for (int i = 0; i < pLeader.SketchEdges.Size; i++)
            {
                IwSketchEdge pNeighbor = pLeader.SketchEdges[i];

                if (pNeighbor != this)
                {
                    if (pNeighbor.CurveType != IwSketchEdgeType.Point)
                    {
                        if (pNeighbor.CurveType != IwSketchEdgeType.SubsetCurve)
                        {
                            if (pNeighbor.CurveType != IwSketchEdgeType.JoinedCurve)
                            {
                                if (pNeighbor.CurveType != IwSketchEdgeType.MirrorCurve)
                                {
                                    if (oppositeCurve == null)
                                    {
                                        oppositeCurve = pNeighbor;
                                        var trim = pNeighbor.TrimInterval;
                                        if (pNeighbor.SketchVertices.FindElement(pLeader, out int lPos))
                                        {
                                            // Joined at the neighbour's start: trim.Min and true.
                                            // Joined at its end: trim.Max and false.
                                            if (lPos == 0)
                                            {
                                                rdParameterAtAttachedEnd = trim.Min;
                                                rbSameOrientAsThisCurve = true;
                                            }
                                            else if (lPos == pNeighbor.SketchVertices.Size - 1)
                                            {
                                                rdParameterAtAttachedEnd = trim.Max;
                                                rbSameOrientAsThisCurve = false;
                                            }
                                            else // parameter not at end of curve.
                                            {
                                                oppositeCurve = null;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (pNeighbor != oppositeCurve)  // to many neighbor curves - not valid!
                                        {
                                            return null;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return oppositeCurve;
        }

        // get list of sketch constraints - may have duplicates
        public void GetSketchConstraints(IwTArray<IwSketchConstraint> rSketchConstraints)
        {
            // Copies the list as is, duplicates included.
            rSketchConstraints.ReSet();

            rSketchConstraints.Append(SketchConstraints);

        }

        // get the xyz of all the sketch points on the curve - may have duplicates if this curve revolts on itself.
        public void GetPoints(IwTArray<IwVector3d> rPoints)
        {
            // One position per stored vertex, in order; a closed edge repeats its first position
            // at the end.
            rPoints.ReSet();
            IwTArray<IwSketchVertex> vpks= new IwTArray<IwSketchVertex>(32);

            GetSketchVertices(vpks);

            for (int i = 0; i < vpks.Size; i++)
            {
                IwSketchVertex pSKPoint = vpks[i];
                rPoints.Add(pSKPoint.Point);
            }
        }

        // get the xyz of the sketch points on the curve
        public void GetSketchVertices(IwTArray<IwSketchVertex> rSKPoints)

        {
            // The caller's array is reset first, so the same array can be passed repeatedly, as
            // ConvertToBezier does.
            rSKPoints.ReSet();
            if (SketchVertices.Size > 0)
            {
                rSKPoints.Append(SketchVertices);
            }
        }

        /// <summary>
        /// Each vertex is kept once via AddUnique, so a closed edge [A, B, A] contributes A and B.
        /// </summary>
        public void GetUniqueSketchPoints(IwTArray<IwSketchVertex> rSKPoints)
        {

            rSKPoints.ReSet();
            for (int i = 0; i < SketchVertices.Size; i++)
            {
                IwSketchVertex pSKPoint = SketchVertices[i];
                rSKPoints.AddUnique(pSKPoint);
            }
        }

        // get the sketch point at a particular index.
        public IwSketchVertex GetSketchPoint(int lIndex)
        {

            // No range check is made here.
            return SketchVertices[lIndex];
        }

        // this function returns the points and the 1st derivitives associated with the points on the sketch. One curve must have dependent curves.
        // note that this function returns every unique point. Shared points are asserted to be colinear.
        public void GetSketchPointsDerivs(IwTArray<IwVector3d> rPoints, IwTArray<int> rNumDerivs, IwTArray<IwVector3d> rDerivs)
        {

            // Works only on Bezier edges; any other type asserts and leaves the arrays empty. Each
            // vertex gives two entries in rPoints and rNumDerivs: the first counts incoming
            // derivatives and the second outgoing ones. The derivatives come from the derivative
            // Point edges that list this edge as a dependent. rDerivs receives them in the order
            // found, and UpdateCurve reads them back in that same order.
            rPoints.ReSet();
            rNumDerivs.ReSet();
            rDerivs.ReSet();

            if (CurveType != IwSketchEdgeType.Bezier)
            {
                IwAssert.Fails();
                return;
            }

            IwTArray<IwSketchVertex> pSKPoints = new IwTArray<IwSketchVertex>();
            GetSketchVertices(pSKPoints);

            for (int i = 0; i < pSKPoints.Size; i++)
            {
                IwSketchVertex pSKPoint = pSKPoints[i];

                // First slot for this vertex; below it is addressed as rNumDerivs.Size - 2.
                rPoints.Add(pSKPoint.Point);
                rNumDerivs.Add(0);

                // Second slot for this vertex; below it is addressed as rNumDerivs.Size - 1.
                rPoints.Add(pSKPoint.Point);
                rNumDerivs.Add(0);

                // Every edge on the vertex is checked, but only Point edges supply derivatives.
                for (int j = 0; j < pSKPoint.SketchEdges.Size; j++)
                {
                    IwSketchEdge skCurve = pSKPoint.SketchEdges[j];

                    // get only derivs from sketch curve types that have dependent points, frozen points
                    if (skCurve.CurveType == IwSketchEdgeType.Point)
                    {
                        // Only derivative edges that list this edge among their dependents count.
                        // A vertex shared with another Bezier therefore does not pick up that
                        // Bezier's derivatives.
                        if (skCurve.DependentEdges.FindElement(this, out _))
                        {

                            // Code 5, the value InsertPoint sets before any tangent is given, adds
                            // one zero vector to each of the two slots.
                            if (skCurve.LongData[0] == 5)
                            {
                                rDerivs.Add(new IwVector3d(0.0, 0.0, 0.0));

                                // Both slots of the vertex are incremented: Size - 2 is the
                                // incoming count and Size - 1 the outgoing count.
                                int ld = rNumDerivs.Size - 2;
                                int temp = rNumDerivs[ld];
                                rNumDerivs[ld] = temp + 1;

                                rDerivs.Add(new IwVector3d(0.0, 0.0, 0.0));

                                int temp2 = rNumDerivs.Size - 1;
                                ld = rNumDerivs[temp2];
                                rNumDerivs[temp2] = ld + 1;
                            }
                            else // accel deriv points must be set after the first deriv/second deriv points are known
                            {
                                // Index 0 of a derivative edge is the base vertex itself, so the
                                // scan starts at 1.
                                for (int k = 1; k < skCurve.SketchVertices.Size; k++)
                                {
                                    IwSketchVertex pFreezePoint = skCurve.SketchVertices[k];

                                    if (pFreezePoint.PointType == IwSketchVertexType.FirstDerivIn)
                                    {
                                        double factor = -1.0;
                                        // Incoming points lie behind the vertex, and the -1 factor
                                        // turns them forward. A vertex at the origin with an
                                        // incoming point at (-1, 0, 0) gives (3, 0, 0).
                                        rDerivs.Add(factor * 3.0 * (pFreezePoint.Point - pSKPoint.Point));

                                        int ldSKP = rNumDerivs.Size - 2;
                                        int temp = rNumDerivs[ldSKP];
                                        rNumDerivs[ldSKP] = temp + 1;
                                    }

                                    if (pFreezePoint.PointType == IwSketchVertexType.SecondDerivIn)
                                    {
                                        double factor = 3.0;
                                        // Second derivative points are scaled by 9: an offset of
                                        // (0, 0.1, 0) gives (0, 0.9, 0).
                                        rDerivs.Add(factor * 3.0 * (pFreezePoint.Point - pSKPoint.Point));

                                        int temp = rNumDerivs.Size - 2;
                                        int ldSKP = rNumDerivs[temp];
                                        rNumDerivs[temp] =  ldSKP + 1;
                                    }

                                    // An acceleration point adds 4 times its parameter along the
                                    // offset line to the derivative appended just before it, so it
                                    // must come after the point it adjusts.
                                    if (pFreezePoint.PointType == IwSketchVertexType.AccelDerivIn)
                                    {
                                        pFreezePoint.GetAccelOffsetPointAndDeriv(out IwVector3d offsetPoint, out IwVector3d offsetDir, this);
                                        IwGeometryUtilities.LineClosestPoint( offsetPoint, offsetDir, pFreezePoint.Point, out double parameter);

                                        IwVector3d temp2 = 4.0 * parameter * offsetDir;
                                        rDerivs[rDerivs.Size - 1]=rDerivs[rDerivs.Size - 1] + temp2;
                                    }
                                }

                                // scan for points that are defined relative to this points "first - deriv" - where the first deriv can also be shared.
                                for (int k = 1; k < skCurve.SketchVertices.Size; k++)
                                {
                                    IwSketchVertex pDerivPoint = skCurve.SketchVertices[k];

                                    if (pDerivPoint.PointType == IwSketchVertexType.FirstDeriv)
                                    {
                                        double factor = 1.0;
                                        // An outgoing point at (1, 0, 0) from a vertex at the
                                        // origin gives (3, 0, 0), the same vector as the matching
                                        // incoming point above.
                                        rDerivs.Add(factor * 3.0 * (pDerivPoint.Point - pSKPoint.Point));

                                        int temp = rNumDerivs.Size - 1;
                                        int ldSKP = rNumDerivs[temp];
                                        rNumDerivs[temp] =ldSKP + 1;
                                    }

                                    if (pDerivPoint.PointType == IwSketchVertexType.SecondDeriv)
                                    {
                                        double factor = 3.0;
                                        rDerivs.Add(factor * 3.0 * (pDerivPoint.Point - pSKPoint.Point));

                                        int temp = rNumDerivs.Size - 1;
                                        int ldSKP = rNumDerivs[temp];
                                        rNumDerivs[temp] = ldSKP + 1;
                                    }

                                    if (pDerivPoint.PointType == IwSketchVertexType.AccelDeriv )
                                    {
                                        pDerivPoint.GetAccelOffsetPointAndDeriv(out IwVector3d offsetPoint, out IwVector3d offsetDir, this);
                                        IwGeometryUtilities.LineClosestPoint(offsetPoint, offsetDir, pDerivPoint.Point, out double parameter);
                                        IwVector3d temp2 = 4.0 * parameter * offsetDir;
                                        rDerivs[rDerivs.Size - 1]=rDerivs[rDerivs.Size - 1] + temp2;
                                    }
                                }
                            }
                        }

                    }   // end if point with dependence found
                }  // end for each associated curve

            }  // End for each sketch point

        }

        // get all referenced curves traveling up to the tree
        public void GetAllReferencedCurves(IwTArray<IwSketchEdge> rSketchCurves)
        {
            // the pushed list of curves to check for their reference curves
            HashSet<IwSketchEdge> set = new HashSet<IwSketchEdge>();

            // The output is reset first, and the HashSet keeps any edge from being emitted twice.
            rSketchCurves.ReSet();

            IwTArray<IwSketchEdge> toVisit = new IwTArray<IwSketchEdge>(32);
            // The walk starts from this edge's own ReferenceCurves, so this edge is not visited at
            // the start.
            toVisit.Append(ReferenceCurves);

            while (toVisit.Size > 0)
            {
                IwSketchEdge pCommon = toVisit.LastElement;
                toVisit.RemoveLast();

                if (!set.Contains(pCommon))  // distinguish "very" common elements that can be created in some cases
                {
                    set.Add(pCommon);
                    rSketchCurves.Add(pCommon);

                    for (int j = 0; j < pCommon.ReferenceCurves.Size; j++)
                    {
                        IwSketchEdge child = pCommon.ReferenceCurves[j];
                        if (!set.Contains(child))
                        {
                            set.Add(child);
                            toVisit.Add(child);
                        }

                    }
                }
            }

            return;
        }

        // remove the last ref curve from the topo graph.
        public void RemoveLastReferenceCurve()
        {
            // Only this edge's list changes. Unlike RemoveReference, the referenced edge still
            // lists this one in its DependentEdges.
            ReferenceCurves.RemoveLast();
        }

        // this function returns the number of points in this sketch curve
        public int NumberSketchPoints()
        {
            return SketchVertices.Size;
        }

        // this function reports whether this curve depends on the passed in value
        public bool IsDependentOn(IwSketchEdge pTestCurve)
        {
            // Searches downstream: returns true when pTestCurve is in DependentEdges, or in the
            // DependentEdges of any of them, recursively. ReferenceCurve calls it before linking,
            // because referencing an edge that already depends on this one would make each depend
            // on the other.
            int ldummy;
            if (DependentEdges.FindElement(pTestCurve, out ldummy))
            {
                return true;
            }

            for (int i = 0; i < DependentEdges.Size; i++)
            {
                IwSketchEdge temp = DependentEdges[i];
                if (temp.IsDependentOn(pTestCurve))
                {
                    return true;
                }
            }


            return false;
        }

        // this function reports whether a particular curve can take another point - if this curve is closed, then let the caller know.
        public bool CanTakeMorePoints(out bool rbClosedLoop)
        {
            // Limits by type: Line, Blend, Fillet, Circle and MirrorCurve stop at 2 vertices, the
            // arc family and Ellipse at 3, Parabola and Conic at 4, and Point at 1. Freeform types
            // stop only when their last vertex is their first. A Circle with 2 vertices, or a
            // freeform edge like [A, B, A], reports rbClosedLoop as true. Types not listed return
            // false.
            rbClosedLoop = false;

            IwTArray<IwSketchVertex> pSKPts = new IwTArray<IwSketchVertex>(32);
            GetSketchVertices(pSKPts);

            IwSketchEdgeType eSKCType = CurveType;
            switch (eSKCType)
            {

                case IwSketchEdgeType.Line:
                case IwSketchEdgeType.Blend:
                case IwSketchEdgeType.Fillet:
                case IwSketchEdgeType.Circle:
                case IwSketchEdgeType.MirrorCurve:
                    // A Circle at two vertices is complete and closed; the other two-vertex types
                    // are complete but open.
                    if (pSKPts.Size == 2)
                    {
                        if (CurveType == IwSketchEdgeType.Circle)
                        {
                            rbClosedLoop = true;
                        }
                        return false;

                    }
                    return true;

                case IwSketchEdgeType.Arc:
                case IwSketchEdgeType.ThreePointArc:
                case IwSketchEdgeType.SubsetCurve:
                case IwSketchEdgeType.ArcWith2PointsAndCenter:
                case IwSketchEdgeType.ThreePointCircle:
                case IwSketchEdgeType.Ellipse:
                    if (pSKPts.Size == 3)
                    {
                        return false;
                    }

                    return true;

                case IwSketchEdgeType.Parabola:
                case IwSketchEdgeType.Conic:
                    if (pSKPts.Size == 4)
                    {
                        return false;
                    }

                    return true;

                case IwSketchEdgeType.Point:
                    if (pSKPts.Size >= 1)
                    {
                        return false;
                    }

                    return true;

                case IwSketchEdgeType.ControlNurbs:
                case IwSketchEdgeType.Bezier:
                case IwSketchEdgeType.Interpolate:
                case IwSketchEdgeType.Approximate:
                case IwSketchEdgeType.Drawing:
                case IwSketchEdgeType.FitNurbs:
                    // A freeform edge keeps accepting points until its last vertex is its first.
                    if (pSKPts.Size > 1)
                    {
                        if (pSKPts[0] == pSKPts.LastElement)
                        {
                            rbClosedLoop = true;
                            return false;
                        }
                    }

                    return true;

                // Types not listed, such as NURBSCurve or Imported, take no more points.
                default:
                    return false;
            }

        }

        // determines whether this curve can take more points - or with completely defined - rbClosedLoop tells if the resulting curve is closed.
        public bool NeedsMorePoints(int? pOptNumPts = null)
        {
            // When pOptNumPts is given it replaces the actual vertex count, so the answer is for
            // that count rather than the current one. Example: an Arc with pOptNumPts 2 returns
            // true, and with 3 returns false. Unlisted types return false.
            int lNumPts=0;

            IwTArray<IwSketchVertex> pSKPts = new IwTArray<IwSketchVertex>(32);

            GetSketchVertices(pSKPts);

            if (pOptNumPts!=null)
            {
                lNumPts = (int)pOptNumPts;
            }
            else
            {
                lNumPts = pSKPts.Size;
            }

            switch (CurveType)
            {
                // A Bezier needs only two vertices; tangents do not count toward this.
                case IwSketchEdgeType.Bezier:
                    int lCheckNumPts = 0;
                    for (int i = 0; i < pSKPts.Size; i++)
                    {
                        lCheckNumPts++;
                    }
                    if (lNumPts < 2)
                        return true;
                    else
                        return false;

                case IwSketchEdgeType.Point:
                    if (lNumPts == 0)
                    {
                        return true;
                    }
                    else
                    {
                        return false;

                    }

                case IwSketchEdgeType.Parabola:
                case IwSketchEdgeType.Conic:
                    if (lNumPts >= 4)
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }

                case IwSketchEdgeType.Line:
                case IwSketchEdgeType.Blend:
                case IwSketchEdgeType.Fillet:
                case IwSketchEdgeType.Circle:
                case IwSketchEdgeType.MirrorCurve:
                    if (lNumPts >= 2)
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }

                case IwSketchEdgeType.Arc:
                case IwSketchEdgeType.ThreePointArc:
                case IwSketchEdgeType.SubsetCurve:
                case IwSketchEdgeType.ArcWith2PointsAndCenter:
                case IwSketchEdgeType.ThreePointCircle:
                case IwSketchEdgeType.Ellipse:
                    if (lNumPts >= 3)
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }

                case IwSketchEdgeType.ControlNurbs:
                case IwSketchEdgeType.Interpolate:
                case IwSketchEdgeType.Approximate:
                case IwSketchEdgeType.Drawing:
                case IwSketchEdgeType.FitNurbs:
                    if (lNumPts >= 2)
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }

                default:
                    return false;
            }
        }

        // this function inserts a point and tangent into either a nurbs structure, or a single point natural edge, or bezier point.
        // pSKPoint can be supplied to bypass neighbor snapping by the curve.
        // cpTangent can be supplied to define 1st deriv points for geometric style curves
        // cpSecond can be supplied to define 2nd deriv points for geometric style curves
        public void InsertPoint(IwVector3d crPoint, int lIndex, IwVector3d? cpTangent = null, IwVector3d? cpSecond = null, IwSketchVertex pOptExistingPoint = null)
        {
            // Positions a vertex at crPoint and inserts it; pOptExistingPoint is moved rather than
            // replaced. For a Bezier, lIndex counts two slots per vertex, as GetSketchPointsDerivs
            // does, so lIndex 5 lands at vertex position 2, and tangent data goes onto a
            // derivative Point edge. Other types insert at lIndex directly and ignore the tangent
            // arguments.
            IwSketchVertex pSKPoint = pOptExistingPoint;

            if (pSKPoint == null)
            {
                pSKPoint = new IwSketchVertex(SketchExecutive);
            }

            // An existing vertex is moved to crPoint even if it was elsewhere.
            pSKPoint.SetPoint(crPoint, ListNodeBitFlags.NoBits);

            if (CurveType == IwSketchEdgeType.Bezier)
            {
                // insert a frozen tangent directly in, or not
                IwSketchEdge pDerivCurve;
                IwSketchVertex pDerivIn, pDeriv;
                // A vertex whose only edge is this one gets a new derivative Point edge. Otherwise
                // its second edge is taken as the existing derivative edge, with vertex 1 as the
                // outgoing and vertex 2 as the incoming derivative point.
                if (pSKPoint.SketchEdges.Size == 1)  // create new deriv curve
                {
                    // InvisibleReferenced, so GetCurveLoop skips it and ConvertToNurbs disposes
                    // it. Its vertex list becomes [base, outgoing, incoming]. The links are set by
                    // hand in the same shape ReferenceCurve would create.
                    pDerivCurve = new IwSketchEdge(IwSketchEdgeType.Point, IwSKCClassType.InvisibleReferenced, SketchExecutive);

                    pDerivCurve.AddSketchPoint(pSKPoint);
                    ReferenceCurves.Add(pDerivCurve);

                    pDerivCurve.DependentEdges.Add(this);

                    pDeriv = new IwSketchVertex(SketchExecutive);
                    pDerivCurve.AddSketchPoint(pDeriv);
                    pDerivIn = new IwSketchVertex(SketchExecutive);
                    pDerivCurve.AddSketchPoint(pDerivIn);

                    // Code 5 holds until a tangent or second derivative is given; until then
                    // GetSketchPointsDerivs reports zero derivatives for this vertex.
                    pDerivCurve.LongData.Add(5);

                }
                else
                {
                    pDerivCurve = pSKPoint.SketchEdges[1];

                    pDeriv = pDerivCurve.SketchVertices[1];
                    pDerivIn = pDerivCurve.SketchVertices[2];
                }
                if (cpTangent != null)
                {
                    // With a tangent given the code becomes 1, the outgoing point goes to crPoint
                    // + tangent and the incoming point to crPoint - tangent. Tangent (1, 0, 0) at
                    // the origin places them at (1, 0, 0) and (-1, 0, 0).
                    pDerivCurve.LongData[0] = 1;
                    pDeriv.SetPoint(crPoint + (IwVector3d)cpTangent, ListNodeBitFlags.NoBits);
                    pDeriv.PointType = IwSketchVertexType.FirstDeriv;

                    pDerivIn.SetPoint(crPoint - (IwVector3d)cpTangent, ListNodeBitFlags.NoBits);
                    pDerivIn.PointType = IwSketchVertexType.FirstDerivIn;

                }

                if (cpSecond != null)
                {
                    // With a second derivative given the code becomes 3, and a new point at
                    // crPoint + cpSecond / 10 is appended to the derivative edge. cpSecond (0, 5,
                    // 0) at the origin lands at (0, 0.5, 0).
                    pDerivCurve.LongData[0]= 3;
                    IwSketchVertex pSecondDeriv = new IwSketchVertex(SketchExecutive);
                    pSecondDeriv.SetPoint(crPoint + (IwVector3d)cpSecond / 10.0, ListNodeBitFlags.NoBits);
                    pSecondDeriv.PointType = IwSketchVertexType.SecondDeriv;

                    pDerivCurve.AddSketchPoint(pSecondDeriv);
                }


                // add point to the list.
                if (!SketchVertices.FindElement(pSKPoint, out _))
                {
                    // Only a vertex not yet on this edge is placed: it is appended when lIndex / 2
                    // is past the end, and inserted at that position otherwise.
                    if (lIndex / 2 >= SketchVertices.Size)
                    {
                        SketchVertices.Add(pSKPoint);
                        pSKPoint.SketchEdges.Add(this);
                    }
                    else
                    {
                        InsertSketchVertex(pSKPoint, (lIndex / 2));

                    }
                }


            }
            else
            {
                // Non-Bezier types insert at lIndex without halving.
                InsertSketchVertex(pSKPoint, lIndex);

            }
        }

        // this function inserts a sketch point into the proper position on the curve
        // it does not insert tangents into the list of points.
        public void InsertSketchVertex(IwSketchVertex pSketchPoint, int lIndex)
        {
            // An index past the end asserts, and InsertAt is still called afterwards.
            if (lIndex > SketchVertices.Size)
            {
                IwAssert.Fails();
            }

            SketchVertices.InsertAt(lIndex, pSketchPoint);
            // The back-link keeps the vertex's SketchEdges in step with this list.
            pSketchPoint.SketchEdges.Add(this);

        }

        // *note: all user data stored on this curve is removed.
        public void ReferenceCurve(IwSketchEdge pCurveToReference)
        {
            // Asserts when pCurveToReference already depends on this edge, a link that would close
            // a loop, and then links regardless.
            if (IsDependentOn(pCurveToReference))
            {
                IwAssert.Fails();
            }

            // Both sides are linked. Linking twice adds duplicate entries, which RemoveReference
            // clears together.
            ReferenceCurves.Add(pCurveToReference);
            pCurveToReference.DependentEdges.Add(this);
        }

        // this function removes all references to the given sketch curve
        // the caller is responsible for performing any calculation needed to re-construct the curve.
        public void RemoveReference(IwSketchEdge pSKC)
        {
            // Removes every copy of pSKC from ReferenceCurves. The inner loop clears every copy of
            // this edge from pSKC's DependentEdges on the first pass, and later passes find none.
            while (ReferenceCurves.FindElement(pSKC, out int ldummy))
            {
                ReferenceCurves.RemoveAt(ldummy, 1);  // remove reference

                while (pSKC.DependentEdges.FindElement(this, out ldummy))
                {
                    pSKC.DependentEdges.RemoveAt(ldummy, 1);  // remove dependence
                }
            }
        }

        // this function rotates the first deriv point and any second derivs through the amount given by crNewPoint.
        public void RotateDerivatives(IwSketchVertex pModified, IwVector3d crNewPoint)
        {
            // Runs on a derivative Point edge: vertex 0 is the base point and the rest are
            // derivative points. pModified moves to crNewPoint. First derivative points on the
            // other side are mirrored through the base, acceleration points keep their parameter
            // along their offset line, and second derivative points rotate by the same angle about
            // the base.
            IwSketchVertex pLeader = SketchVertices[0];

            // vOldDeriv is the dragged point's new offset from the base, and vTempDeriv its offset
            // before the move.
            IwVector3d vOldDeriv = crNewPoint - pLeader.Point;
            IwVector3d vTempDeriv = pModified.Point - pLeader.Point;

            // This product serves as the rotation axis. A squared length under 1e-6 means the
            // directions count as parallel, and the placement stays as it is set just below.
            IwVector3d rotCross = vOldDeriv * vTempDeriv;

            IwAxis2Placement tempTransform;
             tempTransform = new IwAxis2Placement();
             tempTransform.SetCanonical(new IwVector3d(0.0, 0.0, 0.0), new IwVector3d(1.0, 0.0, 0.0), new IwVector3d(0.0, 1.0, 0.0));
            if (rotCross.LengthSquared() > 0.000001)
            {
                rotCross.Unitize();
                double ang;
                // The angle is measured counter-clockwise about that axis, from the old direction
                // to the new one.
                rotCross.CCWAngleBetweenInDegrees(vTempDeriv, vOldDeriv, out ang);

                tempTransform.RotateAboutAxisAtPointDegrees(ang, pLeader.Point, rotCross);
            }

            IwVector3d offsetPoint;
            offsetPoint = new IwVector3d();
            IwVector3d offsetDir;
            offsetDir = new IwVector3d();

            double accelParm = 0.0;

            double tempAccelParm = 0.0;
            // Acceleration parameters are measured before any point moves, so they can be
            // reapplied after their offset lines change.
            for (int i = 1; i < SketchVertices.Size; i++)
            {
                IwSketchVertex pDerivPoint = SketchVertices[i];

                // The AccelDeriv parameter goes into accelParm and the AccelDerivIn parameter into
                // tempAccelParm; with several points of one kind, the last one found wins.
                if (pDerivPoint.PointType == IwSketchVertexType.AccelDeriv)
                {
                    pDerivPoint.GetAccelOffsetPointAndDeriv(out offsetPoint, out offsetDir,  this);

                    IwGeometryUtilities.LineClosestPoint( offsetPoint, offsetDir, pDerivPoint.Point, out accelParm);

                }

                if (pDerivPoint.PointType == IwSketchVertexType.AccelDerivIn)
                {
                    pDerivPoint.GetAccelOffsetPointAndDeriv(out offsetPoint, out offsetDir, this);

                    IwGeometryUtilities.LineClosestPoint(offsetPoint, offsetDir, pDerivPoint.Point, out tempAccelParm);

                }

            }

            bool bModifyFirst = true;
            bool bModifyFirstIn = true;

            // Code 5, or code 4 with an outgoing point dragged, leaves the incoming points alone.
            // The next test does the same for the outgoing points.
            if (((pModified.PointType == IwSketchVertexType.FirstDeriv) && (LongData[0] == 4))||LongData[0] == 5)
            {
                bModifyFirst = false;
            }

            if (((pModified.PointType == IwSketchVertexType.FirstDerivIn) && (LongData[0] == 4)) || LongData[0] == 5)
            {
                bModifyFirstIn = false;
            }
            for (int i = 1; i < SketchVertices.Size; i++)
            {
                IwSketchVertex pDerivPoint = SketchVertices[i];
                // The dragged point goes straight to crNewPoint, without a notification.
                if (pModified == pDerivPoint)
                {
                    // the point that is modified follows along
                    pModified.Point = crNewPoint;
                }
                else
                { // apply the rotation

                    if (!bModifyFirst)
                    {
                        // With bModifyFirst false, incoming first, acceleration and second
                        // derivative points are skipped.
                        if ((pDerivPoint.PointType == IwSketchVertexType.FirstDerivIn)
                                || (pDerivPoint.PointType == IwSketchVertexType.AccelDerivIn)
                                || (pDerivPoint.PointType == IwSketchVertexType.SecondDerivIn))
                        {
                            continue;
                        }
                    }
                    if (!bModifyFirstIn)
                    {
                        // With bModifyFirstIn false, outgoing first, acceleration and second
                        // derivative points are skipped.
                        if ((pDerivPoint.PointType == IwSketchVertexType.FirstDeriv)
                                || (pDerivPoint.PointType == IwSketchVertexType.AccelDeriv)
                                || (pDerivPoint.PointType == IwSketchVertexType.SecondDeriv))
                        {
                            continue;
                        }
                    }


                    if ((pDerivPoint.PointType == IwSketchVertexType.FirstDerivIn) || (pDerivPoint.PointType == IwSketchVertexType.FirstDeriv))
                    {
                        IwVector3d vDist = pDerivPoint.Point - pLeader.Point;
                        // Codes 2 and 6 keep the other point's own length. Example: base at the
                        // origin, drag to (2, 0, 0), other point at (-1, 0, 0). vOldDeriv is
                        // scaled to (1, 0, 0) and the point stays at (-1, 0, 0); with other codes
                        // it moves to (-2, 0, 0). The scaling is applied to vOldDeriv itself, so
                        // it carries over to later points.
                        if ((LongData[0] == 2)
                                || (LongData[0] == 6))
                        {
                            double lenOrig = vDist.Length();
                            double lenNew = vOldDeriv.Length();
                            if (lenNew > 0.000000000001)
                            {
                                vOldDeriv = vOldDeriv * (lenOrig / lenNew);
                            }

                        }

                        // Placed opposite the dragged point, through the base.
                        pDerivPoint.Point = pLeader.Point - vOldDeriv;
                        // Each moved point is announced through SketchNotify when one is
                        // installed.
                        if (SketchExecutive.SketchNotify != null)
                        {
                            SketchExecutive.SketchNotify.NotifyMe(IwSketchNotifyMessage.UpdateSketchPoint, SketchExecutive, pDerivPoint);
                        }
                    }

                    if (pDerivPoint.PointType == IwSketchVertexType.AccelDeriv)
                    {
                        pDerivPoint.GetAccelOffsetPointAndDeriv(out offsetPoint, out offsetDir, this);
                        // Re-placed at the parameter measured before the move, along the offset
                        // line as it is now.
                        pDerivPoint.Point = offsetPoint + accelParm * offsetDir;
                        if (SketchExecutive.SketchNotify != null)
                        {
                            SketchExecutive.SketchNotify.NotifyMe(IwSketchNotifyMessage.UpdateSketchPoint, SketchExecutive, pDerivPoint);
                        }
                    }

                    if (pDerivPoint.PointType == IwSketchVertexType.AccelDerivIn)
                    {
                        pDerivPoint.GetAccelOffsetPointAndDeriv(out offsetPoint, out offsetDir,  this);

                        pDerivPoint.Point = offsetPoint + tempAccelParm * offsetDir;
                        if (SketchExecutive.SketchNotify != null)
                        {
                            SketchExecutive.SketchNotify.NotifyMe(IwSketchNotifyMessage.UpdateSketchPoint, SketchExecutive, pDerivPoint);
                        }
                    }

                    // second derivative points follow the rotation
                    if ((pDerivPoint.PointType == IwSketchVertexType.SecondDeriv) || (pDerivPoint.PointType == IwSketchVertexType.SecondDerivIn))
                    {
                        IwVector3d temp;
                        temp = new IwVector3d();

                        // Rotated about the base by the angle found above. With parallel
                        // directions, the placement set earlier is applied unchanged.
                        tempTransform.TransformPoint(pDerivPoint.Point, out temp);
                        pDerivPoint.Point = temp;
                        if (SketchExecutive.SketchNotify != null)
                        {
                            SketchExecutive.SketchNotify.NotifyMe(IwSketchNotifyMessage.UpdateSketchPoint, SketchExecutive, pDerivPoint);
                        }
                    }
                }
            }
        }

        // get a reference curve at the given index
        public IwSketchEdge GetReferenceCurve(int lIndex)
        {
            IwSketchEdge temp = null;

            // An index at or past the end gives null instead of failing.
            if (lIndex < ReferenceCurves.Size)
            {
                temp = ReferenceCurves[lIndex];
            }

            return temp;
        }

        // get number of referenced curves from the table
        public int NumberReferenceCurves()
        {
            return ReferenceCurves.Size;
        }

        // Helper function to find the directional angle of baseVec in relation to angleVec. 
        // Warning: this doesn't account for vectors pointing up the y-axis or pointing exactly opposite of each other
        private double DirectionalAngle(IwVector3d baseVec, IwVector3d angleVec)
        {
            // Returns atan2(-z·(b×a), -b·a) + π, the counter-clockwise angle from baseVec to
            // angleVec seen from +Z, in the range 0 to 2π. Example: base (1, 0, 0), angle (0, 1,
            // 0): the dot is 0, the cross is (0, 0, 1), and atan2(-1, -0) = -π/2, so adding π
            // gives π/2. With angle (0, -1, 0) the result is 3π/2.
            double dot = baseVec.Dot(angleVec);
            IwVector3d z = new IwVector3d(0.0, 0.0, 1.0);

            IwVector3d cross = new IwVector3d();
            baseVec.CrossProduct(angleVec, out cross);

            return Math.Atan2(-z.Dot(cross), -dot) + Math.PI;
        }

        // update all the data in this curve to get its latest shape - clearly the shape evaluation routines must be in place
        public void UpdateCurve()
        {
            // Imported and VertexFillet edges are never rebuilt here. An Imported edge's curve
            // only gains a tag attribute with id 106 holding UniqueId when it has none, and the
            // method returns before the tagging step at the end.
            if (CurveType == IwSketchEdgeType.Imported||CurveType==IwSketchEdgeType.VertexFillet)
            {
                if (CurveType == IwSketchEdgeType.Imported)
                {
                    IwTagAttribute uid = (IwTagAttribute)Curve.FindAttribute(106);
                    if (uid == null)
                    {
                        // well, do this kind of on the fly, because if this is an existing legacy part, then the model will be cleaned up in the sketch conversion.
                        uid = new IwTagAttribute(106, UniqueId);

                        Curve.AddAttribute(uid);
                    }
                }
                // Imported curves are always up to date. They do not change. Fillet curves are from sketch vertices.
                return;

            }

            // Save-and-restore pattern: the old geometry is kept in pSavedCurve and Curve is
            // cleared. A failing branch puts it back and nulls the local, so the finally block
            // leaves it alone. On success, or on a return that does not put it back, finally
            // disposes the old geometry. New branches must follow the same steps.
            IwCurve pSavedCurve = Curve;
            try
            {
                IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
                // points and pSKPoints are parallel at this moment: points[i] is the position of
                // pSKPoints[i]. Some branches that move a vertex and keep building also patch
                // points to keep the two aligned.
                GetPoints(points);

               IwTArray<IwSketchVertex> pSKPoints= new IwTArray<IwSketchVertex>();
                GetSketchVertices(pSKPoints);

                // Curve is null while the switch runs, so any branch that ends without assigning
                // it leaves the edge with no geometry.
                Curve = null;

                switch (CurveType)
                {
                    case IwSketchEdgeType.Bezier:
                    {
                            IwTArray<IwVector3d> tempPoints = new IwTArray<IwVector3d>(32);
                            IwTArray<int> numDerivs = new IwTArray<int>(32);
                            IwTArray<IwVector3d> deriv = new IwTArray<IwVector3d>(32);


                            // Two counts come back per vertex, incoming then outgoing, with the
                            // derivative vectors in one flat list that is read in order below.
                            GetSketchPointsDerivs(tempPoints, numDerivs, deriv);

                            int numControlPoints = 0;
                            int numNeededComponents = 0;

                            int maxNumberComponents = 0;

                            int scan;
                            IwTArray<IwBlendPoint> blendPoints = new IwTArray<IwBlendPoint>();
                            IwTArray<IwVector3d> commonTangents = new IwTArray<IwVector3d>();
                            IwExtent3d extent = new IwExtent3d();
                            IwVector3d common = new IwVector3d();
                            // One blend point is made per vertex position, while
                            // numNeededComponents walks the flat derivative list.
                            for (scan = numControlPoints; scan < points.Size; scan++)
                            {
                                int derivCount = 0;
                                commonTangents.ReSet();
                                // A first derivative becomes the shared tangent, and the counter
                                // moves past it and one more slot.
                                if (numDerivs[scan * 2] >= 1)
                                {
                                    common = deriv[numNeededComponents];
                                    commonTangents.Add(deriv[numNeededComponents++]); // zero-identifier
                                    numNeededComponents++;  // optional second derivative data. Does not exist for bezier case

                                    derivCount = 1;
                                }

                                // A second derivative is rescaled along its own direction to 4.5
                                // times the tangent's squared length, divided by its own length.
                                // Example: a second derivative of length 2 and a tangent of length
                                // 3 give a vector of length 0.5 * 4.5 * 9 = 20.25.
                                if (numDerivs[scan] >= 2)  // there is a second deriv needed
                                {

                                    // for completely dependent curve, just pass the second deriv
                                    IwVector3d temp2 = deriv[numNeededComponents++];
                                    double length = temp2.Length();

                                    if (length > 0.000000000001)
                                    {
                                        temp2.Unitize();
                                        temp2 = temp2 / length;
                                        temp2 = 4.5 * common.LengthSquared() * temp2;
                                    }

                                    commonTangents.Add(new IwVector3d(temp2));

                                    derivCount = 2;
                                }
                                // A third count adds the next vector unchanged.
                                if (numDerivs[scan] >= 3)
                                {
                                    commonTangents.Add(deriv[numNeededComponents++]);

                                    derivCount = 3;
                                }

                                // The highest derivative count over all vertices sets the
                                // component count of the blend curve.
                                if (derivCount > maxNumberComponents)
                                {
                                    maxNumberComponents = derivCount;
                                }

                                extent.AddPoint3d(points[scan]);

                                IwBlendPoint newPoint = new IwBlendPoint(points[scan], commonTangents,  derivCount);
                                blendPoints.Add(newPoint);
                            }

                            // Fewer than two positions cannot form a blend, so the old geometry is
                            // kept.
                            if (blendPoints.Size < 2)
                            {
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }
                            // use iwBlendCurve to compose full curve from traversal of the various derivatives
                            IwBlendCurve pBlendCurve = new IwBlendCurve(IwBlendCurveType.iwOriginalShape, blendPoints, maxNumberComponents, 1.0, 3, 0.0, 0);
                            IwBSplineCurve pNewBezier;

                            // Slot 1 of LongData gives the parameterization; ConvertToBezier
                            // leaves 0 there.
                            int bezParam = LongData[1];

                            pBlendCurve.SetParameterization((IwCurveParameterizationType)bezParam);
                            double diagonal = extent.DiagonalVector.Length();
                            // A diagonal of 50 gives an accuracy of 0.000001 * 51 = 5.1e-5.
                            double accuracy = 0.000001 * (1.0 + diagonal);


                            pBlendCurve.SetAccuracy(accuracy);
                            pBlendCurve.SetFairBlend(false);

                            // The blend is created with 0.0 as its distance; a null result keeps
                            // the old geometry.
                            pBlendCurve.CreateBlendCurve(0.0, out pNewBezier);

                            if (pNewBezier == null)
                            {
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }

                            Curve = pNewBezier;
                            TrimInterval = pNewBezier.NaturalInterval;
                        }
                        break;
                    case IwSketchEdgeType.IntersectPoints:
                    case IwSketchEdgeType.IntersectionPoint:
                        {
                            // Needs exactly two reference curves; with any other count the case
                            // ends with no geometry.
                            if (ReferenceCurves.Size == 2)
                            {
                                IwCurve curve0, curve1;
                                curve0 = ReferenceCurves[0].Curve;
                                curve1 = ReferenceCurves[1].Curve;
                                // find combined scale - length of bounding box to distance accuracy.
                                double bnd0 = curve0.ApproximateLength(curve0.NaturalInterval, 5);
                                double bnd1 = curve1.ApproximateLength(curve1.NaturalInterval, 5);

                                // The tolerance is 1e-5 of the summed approximate lengths: lengths
                                // 10 and 30 give 4e-4.
                                double combinedScale = (bnd0 + bnd1) * 1.0e-6 * 10.0;
                                IwSolutionArray solutions = new IwSolutionArray(8);

                                curve0.GlobalCurveIntersect(curve0.NaturalInterval, curve1, curve1.NaturalInterval, combinedScale, solutions);

                                // Both intersection types return below without assigning Curve.
                                // Their result lives in vertex positions and in the parameter
                                // pairs in DoubleData, and the saved geometry is disposed.
                                if (this.CurveType == IwSketchEdgeType.IntersectPoints)
                                {
                                    // ensure there are enough points in the curve.
                                    if (solutions.Size > SketchVertices.Size)
                                    {
                                        // The vertex list is grown or shrunk to one vertex per
                                        // solution. Each new vertex is Derived and comes with a
                                        // placeholder parameter pair of 0.5, 0.5.
                                        int currentSize = SketchVertices.Size;
                                        for (int i = 0; i < solutions.Size - currentSize; i++)
                                        {
                                            IwSketchVertex pSketchPoint = new IwSketchVertex(SketchExecutive);

                                            pSketchPoint.PointType = IwSketchVertexType.Derived;
                                            AddSketchPoint(pSketchPoint);
                                            DoubleData.Add(0.5);
                                            DoubleData.Add(0.5);
                                        }
                                    }
                                    else if (solutions.Size < SketchVertices.Size)
                                    {
                                        for (int i = 0; i < SketchVertices.Size - solutions.Size; i++)
                                        {
                                            SketchVertices.LastElement.RemoveEdge(this);
                                            DoubleData.RemoveLast();
                                            DoubleData.RemoveLast();
                                        }
                                    }

                                    // DoubleData holds two values per solution: index 2i is the
                                    // parameter on the first curve and 2i + 1 the parameter on the
                                    // second. Vertex i is placed by evaluating the first curve.
                                    DoubleData.SetSize(solutions.Size * 2);
                                    for (int i = 0; i < solutions.Size; i++)
                                    {
                                        double dParam0 = solutions[i].m_vStart[0];
                                        double dParam1 = solutions[i].m_vStart[1];

                                        IwVector3d point = new IwVector3d();
                                        curve0.EvaluatePoint(dParam0, out point);

                                        SketchVertices[i].SetPoint(point,ListNodeBitFlags.NoBits);

                                        DoubleData[i * 2] = dParam0;
                                        DoubleData[i * 2 + 1] = dParam1;

                                    }

                                }
                                else // this is a real intersection point - don't know whether where the first curve is, so just take the intersection with the first one
                                {
                                    // get the existing intersection point.
                                    IwSketchVertex SKPoint = GetSketchPoint(0);
                                    // The single point follows whichever solution lies nearest its
                                    // current position, so it stays on the nearest crossing as the
                                    // curves move. With no solutions the vertex is left where it
                                    // was.
                                    IwVector3d oldPoint = SKPoint.Point;

                                    DoubleData.SetSize(2);
                                    double bestParam0 = 0.0;
                                    double bestParam1 = 0.0;
                                    // Starts near the largest double, so any real distance wins.
                                    double bestDist = 1.7976931348623158e+307;
                                    int i;
                                    for (i = 0; i < solutions.Size; i++)
                                    {
                                        double dParam0 = solutions[i].m_vStart[0];
                                        double dParam1 = solutions[i].m_vStart[1];

                                        IwVector3d point = new IwVector3d();
                                        curve0.EvaluatePoint(dParam0, out point);

                                        double len = point.DistanceBetween(oldPoint);

                                        if (len < bestDist)
                                        {
                                            bestParam0 = dParam0;
                                            bestParam1 = dParam1;
                                            bestDist = len;
                                        }
                                    }
                                    if (bestDist < 1.7976931348623158e+307)
                                    {
                                        DoubleData[0] = bestParam0;
                                        DoubleData[1] = bestParam1;

                                        var temp = new IwVector3d();
                                        curve0.EvaluatePoint(bestParam0, out temp);
                                        SKPoint.SetPoint(temp,ListNodeBitFlags.NoBits);

                                    }
                                }
                                return;

                            }
                        }
                        break;
                    case IwSketchEdgeType.Point:
                    {
                            // A Point edge with no vertex keeps its old geometry.
                            if (SketchVertices.Size < 1)
                            {
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }
                            // With one reference, DoubleData[0] is mapped into the reference
                            // curve's natural interval through interval.Evaluate, and the vertex
                            // is moved to that point on the curve. A DoubleData size other than 1
                            // asserts. The case returns with no geometry of its own.
                            if (ReferenceCurves.Size == 1)
                            {
                                IwCurve refCurve = ReferenceCurves[0].Curve;
                                if (refCurve == null)
                                {
                                    IwAssert.Fails();
                                }

                                IwExtent1d interval = refCurve.NaturalInterval;
                                double dLength = 0.0;
                                if (DoubleData.Size != 1)
                                {
                                    IwAssert.Fails();
                                }

                                dLength = interval.Evaluate(DoubleData[0]);

                                IwVector3d p = new IwVector3d();
                                refCurve.EvaluatePoint(dLength, out p);

                                pSKPoints[0].SetPoint(p, ListNodeBitFlags.NoBits);

                                return;

                            }
                            else
                            {
                                // derivatives define position
                                IwVector3d start = points[0];
                                // Otherwise each later vertex stores its offset from vertex 0 in
                                // PointData, so derivative points are kept relative to their base.
                                for (int i = 1; i < pSKPoints.Size; i++)
                                {
                                    IwVector3d vec = pSKPoints[i].Point - start;
                                    pSKPoints[i].PointData = vec;
                                }

                                // Only a StandardCurve Point gets a degenerate curve at its
                                // position. Derivative Point edges made by InsertPoint are
                                // InvisibleReferenced and end with no geometry.
                                if (Classification == IwSKCClassType.StandardCurve)
                                {
                                    // this curve is not inside another construction, so it must remain.
                                    IwBSplineCurve degenerate;
                                    IwBSplineCurve.CreateDegenerateCurve(3, start, out degenerate);
                                    Curve = degenerate;
                                    TrimInterval = degenerate.NaturalInterval;
                                }
                            }
                        }
                        break;

                    case IwSketchEdgeType.Line:
                    {
                            // Fewer than two positions keep the old geometry.
                            if (points.Size < 2)
                            {
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }

                            IwVector3d p0 = points[0];
                            IwVector3d p1 = points[1];

                            // Accuracy grows with coordinate size: a MaxDimension of 100 gives
                            // 1.01e-4. Endpoints closer than that keep the old geometry.
                            double accuracy = 0.000001 * (1.0 + p0.MaxDimension);
                            if (p0.DistanceBetween(p1) < accuracy)
                            {
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }
                            // check if the derivative data is provided. If so, then this line as oriented is defined in-constructions
                            IwSketchVertex point0 = pSKPoints[0];
                            IwSketchVertex point1 = pSKPoints[1];

                            // A PointData.y of 1.0 or 2.0 makes an endpoint follow a dependent
                            // curve. When both ends carry the same value they are solved together;
                            // otherwise a single flagged end is solved alone, the first end tested
                            // before the second. On the first point, 2.0 selects
                            // FormSurfacePointMatch and 1.0 selects TangentPointMatch.
                            if (((point0.PointData.y == 1.0) && (point1.PointData.y == 1.0)) || ((point0.PointData.y == 2.0) && (point1.PointData.y == 2.0)))
                            {
                                // the tangents are supplied as dependent curves as defined in the dependent curves, snap the points to the curves. End points are snapped in pairs.
                                IwSketchEdge skCurve0, skCurve1;
                                skCurve0 = point0.GetDependentCurve(this);
                                skCurve1 = point1.GetDependentCurve(this);

                                if (skCurve0 != null && skCurve1 != null)
                                {
                                    // find the projected locations of the 0 and 1 points onto the respective curve. Then do a tangent-connect using these points as unit tangents.
                                    IwCurve crv0 = skCurve0.Curve;
                                    IwCurve crv1 = skCurve1.Curve;

                                    // Each end is first dropped onto its curve to get a starting
                                    // parameter.
                                    crv0.DropPoint(crv0.NaturalInterval, point0.Point, null, accuracy, null, out bool bOK0, out double param0, out _);

                                    crv1.DropPoint(crv1.NaturalInterval, point1.Point, null, accuracy, null, out bool bOK1, out double param1, out _);

                                    if (bOK0 && bOK1)
                                    {
                                        IwSolution soln = new IwSolution();


                                        IwVector3d vNormal = new IwVector3d(0.0, 0.0, 1.0);

                                        IwVector3d[] guess = new IwVector3d[1];
                                        guess[0] = vNormal;

                                        var operation = IwSolverOperationType.TangentPointMatch;

                                        if (point0.PointData.y == 2.0)
                                        {
                                            operation = IwSolverOperationType.FormSurfacePointMatch;
                                        }

                                        bool bSolved = false;
                                        crv0.LocalCurveSolve(crv0.NaturalInterval,crv1, crv1.NaturalInterval, operation, accuracy, null, guess, param0, param1, ref bSolved, ref soln);

                                        // The solved parameters go into PointData.x. An endpoint
                                        // is moved only when it shifts by more than a thousandth
                                        // of the accuracy, so rounding noise does not rewrite
                                        // vertices.
                                        if (bSolved) // then replace points position
                                        {
                                            var pointNdx = point0.PointData;

                                            pointNdx.x = soln.m_vStart[0];
                                            var endPoint = new IwVector3d();
                                            crv0.EvaluatePoint(pointNdx.x, out endPoint);

                                            if (endPoint.DistanceBetween(point0.Point) > accuracy * 0.001)
                                            {
                                                point0.SetPoint(endPoint,ListNodeBitFlags.NoBits);
                                                point0.PointData = pointNdx;

                                            }

                                            var pointNdx2 = point1.PointData;

                                            pointNdx2.x = soln.m_vStart[1];

                                            crv1.EvaluatePoint(pointNdx2.x, out endPoint);

                                            if (endPoint.DistanceBetween(point1.Point) > accuracy * 0.001)
                                            {
                                                point1.SetPoint(endPoint,ListNodeBitFlags.NoBits);
                                                point1.PointData = pointNdx2;

                                            }

                                        }
                                    }
                                }

                            }
                            else if ((point0.PointData.y == 1.0) || (point0.PointData.y == 2.0))  // first point in freeze
                            {
                                // Only the first end is flagged: it is solved with
                                // LocalPropertyAnalysis, using the other end as the guess, with
                                // TangentPoint for 1.0 and FormPoint for 2.0.
                                var skCurve0 = point0.GetDependentCurve(this);
                                if (skCurve0 != null)
                                {
                                    // get other end point for 1st deriv direction
                                    IwVector3d otherCP = point1.Point;

                                    IwCurve crv0 = skCurve0.Curve;

                                    crv0.DropPoint(crv0.NaturalInterval, point0.Point, null, accuracy, null, out bool bOK0, out double param0, out _);

                                    if (bOK0)
                                    {
                                        IwSolution soln = new IwSolution();


                                        IwVector3d vNormal = new IwVector3d(0.0, 0.0, 1.0);

                                        IwVector3d[] guess = new IwVector3d[2];
                                        guess[0] = otherCP;
                                        guess[1] = vNormal;

                                        IwCurvePropertyType prop = IwCurvePropertyType.TangentPoint;

                                        if (point0.PointData.y == 2.0)
                                        {
                                            prop = IwCurvePropertyType.FormPoint;
                                        }

                                        bool bFound = false;
                                        crv0.LocalPropertyAnalysis(crv0.NaturalInterval, prop, param0, 1.7976931348623158e+307, guess, out bFound, ref soln);

                                        if (bFound) // then replace points position
                                        {
                                            var pointNdx = point0.PointData;

                                            pointNdx.x = soln.m_vStart[0];
                                            var endPoint = new IwVector3d();
                                            crv0.EvaluatePoint(pointNdx.x, out endPoint);

                                            if (endPoint.DistanceBetween(point0.Point) > accuracy * 0.001)
                                            {
                                                point0.SetPoint(endPoint, ListNodeBitFlags.NoBits);
                                                point0.PointData = pointNdx;

                                            }

                                        }
                                    }
                                }
                            }
                            else if ((point1.PointData.y == 1.0) || (point1.PointData.y == 2.0))  // first point is in control
                            {
                                // Only the second end is flagged; the same solve runs with the
                                // roles swapped.
                                var skCurve1 = point1.GetDependentCurve(this);
                                if (skCurve1 != null)
                                {
                                    // get other end point for 1st deriv direction
                                    IwVector3d otherCP = point0.Point;


                                    IwCurve crv1 = skCurve1.Curve;

                                    // invert the tangent direction - since it is no longer the end of curve, but the beginning.
                                    crv1.DropPoint(crv1.NaturalInterval, point1.Point, null, accuracy, null, out bool bOK, out double param1, out _);


                                    if (bOK)
                                    {
                                        IwSolution soln = new IwSolution();

                                        IwVector3d normal = new IwVector3d(0.0, 0.0, 1.0);
                                        IwVector3d[] guess = new IwVector3d[2];
                                        guess[0] = otherCP;
                                        guess[1] = normal;

                                        IwCurvePropertyType prop = IwCurvePropertyType.TangentPoint;

                                        if (point1.PointData.y == 2.0)
                                        {
                                            prop = IwCurvePropertyType.FormPoint;
                                        }

                                        bool bFound = false;
                                        crv1.LocalPropertyAnalysis(crv1.NaturalInterval, prop, param1, 1.7976931348623158e+307, guess, out bFound, ref soln);

                                        if (bFound) // then replace points position
                                        {
                                            var pointNdx = point1.PointData;

                                            pointNdx.x = soln.m_vStart[0];
                                            var endPoint = new IwVector3d();
                                            crv1.EvaluatePoint(pointNdx.x, out endPoint);

                                            if (endPoint.DistanceBetween(point1.Point) > accuracy * 0.001)
                                            {
                                                point1.SetPoint(endPoint, ListNodeBitFlags.NoBits);
                                                point1.PointData = pointNdx;

                                            }

                                        }
                                    }
                                }
                            }

                            // The segment uses the vertex positions after any snapping, not the
                            // entries in points.
                            var startPoint = point0.Point;
                            var endPoint1 = point1.Point;

                            if (startPoint.DistanceBetween(endPoint1) < accuracy)
                            {
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }


                            IwBSplineCurve.CreateLineSegment(3, startPoint, endPoint1, out IwBSplineCurve pSuccess);
                            Curve = pSuccess;
                            TrimInterval = pSuccess.NaturalInterval;

                        }
                        break;

                    case IwSketchEdgeType.Ellipse:
                    {
                            // Fewer than three positions keep the old geometry.
                            if (points.Size < 3)
                            {
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }

                            // Vertex order is centre, minor axis point, then major axis point.
                            var vCenter = points[0];
                            var vMinorAxis = points[1];
                            var vMajorAxis = points[2];
                            IwAxis2Placement placement;
                            placement = new IwAxis2Placement();

                            var vAvgZ = vMinorAxis - vCenter;

                            vAvgZ.Unitize();

                            // The major axis point loses its component along the minor direction,
                            // which makes the axes perpendicular. Example: centre at the origin,
                            // minor point (0, 2, 0), major point (3, 1, 0). The offset is (0, 1,
                            // 0), minorLen is 2, majorLen is 3, and vertex 2 is moved to (3, 0,
                            // 0).
                            var vOffset = vAvgZ.Dot(vMajorAxis - vCenter) * vAvgZ;
                            var vMinorAxisNew = vMajorAxis - vOffset - vCenter;

                            var minorLen = vMinorAxis.DistanceBetween(vCenter);

                            var majorLen = (vMajorAxis - vOffset).DistanceBetween(vCenter);

                            // A major length under 1e-12 builds nothing, and the case ends with no
                            // geometry.
                            if (majorLen >= 0.000000000001)
                            {
                                // if epsilon zero, abort routine to avoid divide-by-zero error.
                                vMinorAxisNew.Unitize();

                                // snap the major axis to this new location
                                pSKPoints[2].SetPoint(majorLen * vMinorAxisNew + vCenter, ListNodeBitFlags.NoBits);
                                // SetCanonical receives the minor direction, then the snapped
                                // major direction, and the full 0 to 360 degree ellipse is built
                                // on that placement.
                                placement.SetCanonical(vCenter, vAvgZ, vMinorAxisNew);

                                IwBSplineCurve pCircle = null;
                                IwBSplineCurve.CreateEllipseSegment(
                                    3,
                                    placement,
                                    minorLen,
                                    majorLen, 0.0, 360.0,
                                    IwNurbCircleParam.SketchStyle, ref pCircle);

                                Curve = pCircle;
                                TrimInterval = pCircle.NaturalInterval;
                            }
                        }
                        break;
                    case IwSketchEdgeType.Parabola:
                    {
                            // Fewer than four positions keep the old geometry.
                            if (points.Size < 4)
                            {
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }

                            var normal = new IwVector3d(0.0, 0.0, 1.0);

                            // Vertex order is start, end, apex, then off point.
                            var vStart = points[0];
                            var vEnd = points[1];
                            var vApex = points[2];
                            var vOff = points[3];

                            var vAvgZ = vEnd - vStart;

                            var majorLen = vEnd.DistanceBetween(vStart);

                            vAvgZ.Unitize();

                            var minorAxis = normal * vAvgZ;
                            minorAxis.Unitize();

                            IwExtent1d range = new IwExtent1d(-100.0, 100.0);
                            // The parabola is set up at vEnd along the start-to-end direction,
                            // with -majorLen as its shape value, over the parameter range -100 to
                            // 100.
                            IwBSParabola pParabola = new IwBSParabola(vEnd, vAvgZ, minorAxis, range, -majorLen, 3);

                            // Apex and off point are projected onto the parabola. Vertex 2 is
                            // moved to the point at the smaller parameter and vertex 3 to the
                            // larger, so the two may trade places relative to their input.
                            double parm1 = pParabola.ClosestPoint(vApex);
                            double parm2 = pParabola.ClosestPoint(vOff);

                            IwExtent1d hull = new IwExtent1d(parm1);
                            hull.AddValue(parm2);

                            var vEval0 = new IwVector3d();
                            var vEval1 = new IwVector3d();

                            pParabola.EvaluatePoint(hull.Min, out vEval0);
                            pParabola.EvaluatePoint(hull.Max, out vEval1);

                            // snap the given points to the parabola points
                            pSKPoints[2].SetPoint(vEval0, ListNodeBitFlags.NoBits);
                            pSKPoints[3].SetPoint(vEval1, ListNodeBitFlags.NoBits);

                            // The parabola is trimmed to that span unless the two parameters
                            // coincide.
                            if (Math.Abs(hull.Min - hull.Max) > 1.0e-12)
                            {
                                pParabola.Trim(ref hull);
                            }

                            Curve = pParabola;

                            TrimInterval = pParabola.NaturalInterval;

                        }
                        break;
                    case IwSketchEdgeType.Conic:
                    {
                            // Fewer than four positions keep the old geometry.
                            if (points.Size < 4)
                            {
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }

                            var normal = new IwVector3d(0.0, 0.0, 1.0);

                            var vStart = points[0];
                            var vEnd = points[1];
                            var vApex = points[2];
                            var vOff = points[3];

                            // The base midpoint is the centre. The off point is projected onto the
                            // line from the centre toward the apex, and epsilon is its distance
                            // over the apex distance. With an apex distance of 4, an off point at
                            // 2 gives 0.5, a parabola; at 3 it gives 0.75, a hyperbola; at 1 it
                            // gives 0.25, an ellipse. The parabola case needs exactly 0.5.
                            var vCenter = 0.5 * (vStart + vEnd);

                            var vAvgZ = vApex - vCenter;
                            vAvgZ.Unitize();

                            // Calculate the closest point on the ray starting at the center and pointing towards apex to the off point
                            IwGeometryUtilities.LineClosestPoint(vCenter, vAvgZ, vOff, out double param);
                            vOff = vCenter + vAvgZ * param;
                            var offDist = vOff.DistanceBetween(vCenter);
                            var apexDist = vApex.DistanceBetween(vCenter);

                            var epsilon = offDist / apexDist;

                            if (epsilon > 0.5)
                            {
                                // then construct as hyperbola (ae > 1)
                                var Y = vApex - vOff;
                                var X = vStart - vEnd;

                                var majorLen = vOff.DistanceBetween(vApex);

                                double[] parms = new double[2];
                                int lResult = 0;
                                IwGeometryUtilities.LineSegmentIntersect(vOff, X, vApex, vStart, 1.0e-12, out lResult, parms);

                                // further construct basis with a 2d-placement
                                IwAxis2Placement placement;
                                placement = new IwAxis2Placement();

                                placement.SetCanonical(vApex, Y, X);

                                // A degenerate axis returns with no geometry.
                                if (Y.Length() < 1.0e-12)
                                {
                                    return;
                                }

                                Y.Unitize();

                                if (X.Length() < 1.0e-12)
                                {
                                    return;
                                }

                                X.Unitize();

                                placement.InvertPoint3d(vOff);

                                var eval1 = placement.InvertPoint3d(vStart);
                                placement.InvertPoint3d(vEnd);
                                var eval2 = placement.InvertPoint3d(vApex);

                                var slope = (eval1.y - eval2.y) / (eval1.x - eval2.x);

                                var fX = eval1.x * eval1.x - eval1.y * eval1.x / slope;
                                var fY = fX * eval1.y * slope / eval1.x;

                                // The axis lengths are the square roots of fX and fY, which are
                                // worked out from the start and apex positions in the placement's
                                // frame.
                                majorLen = Math.Sqrt(fX);
                                var minorLen = Math.Sqrt(fY);

                                IwExtent1d interval = new IwExtent1d(-2.0, 2.0);
                                IwBSHyperbola pHyperbola = new IwBSHyperbola(vApex, Y, X, interval, majorLen, minorLen, 3);

                                pHyperbola.Transform(placement);

                                Curve = pHyperbola;
                                TrimInterval = pHyperbola.NaturalInterval;

                            }
                            else if (epsilon == 0.5)  // parabola
                            {
                                // a parabola consists of a completely different pre-transformation case
                                var Y = vEnd - vStart;
                                // The parabola case builds in a frame on the base line: Y runs
                                // from start to end, X is perpendicular to it in the sketch plane,
                                // and the shape value is the off point's distance from the base
                                // line.
                                Y.Unitize();

                                // find the projected unit vector to be the new X axis direction.
                                var X = Y * normal;
                                X.Unitize();

                                double distance = 0.0;
                                IwGeometryUtilities.LinePointDistance(vStart, Y, vOff, out distance);

                                // Pre transform the nurb's basis.
                                var vZ = vOff - vCenter;
                                vZ.Unitize();

                                var placement = new IwAxis2Placement();
                                // The curve is built at vOff, trimmed to the projections of start
                                // and end, then moved with this placement.
                                placement.SetCanonical(vStart, Y, vZ);

                                IwExtent1d range = new IwExtent1d(-100.0, 100.0);
                                IwBSParabola pParabola = new IwBSParabola(vOff, X, Y, range, distance, 3);

                                // clip the parabolic arc to these prescribed locations
                                double parm1 = pParabola.ClosestPoint(vStart);
                                double parm2 = pParabola.ClosestPoint(vEnd);

                                IwExtent1d hull = new IwExtent1d(parm1);
                                hull.AddValue(parm2);

                                if (Math.Abs(hull.Min - hull.Max) > 1.0e-12)
                                {
                                    pParabola.Trim(ref hull);
                                }

                                // transform back into position
                                pParabola.Transform(placement);

                                Curve = pParabola;
                                TrimInterval = pParabola.NaturalInterval;

                            }
                            else
                            {
                                // then construct as an ellipse (a2 = c2 + b2), (ae<1)
                                var baseStart = vStart - vApex;
                                var baseEnd = vEnd - vApex;

                                baseStart.Unitize();
                                baseEnd.Unitize();

                                var baseMid = baseStart * baseEnd;
                                baseMid.Unitize();

                                IwVector3d start;
                                IwVector3d end;

                                // Start and end are swapped when the unitized product of the two
                                // apex directions is not exactly +Z.
                                if (baseMid == normal)
                                {
                                    start = vStart;
                                    end = vEnd;
                                }
                                else
                                {
                                    start = vEnd;
                                    end = vStart;
                                }

                                // further construct basis with a 2d-placement
                                var vAxis1 = start - vApex;
                                var vAxis2 = end - vApex;

                                var diff = new IwVector3d(vAxis1.Length(), vAxis2.Length(), 1.0);

                                vAxis2 = normal * vAxis1;

                                vAxis1.Unitize();
                                vAxis2.Unitize();

                                IwAxis2Placement placement;
                                placement = new IwAxis2Placement();

                                placement.SetCanonical(vApex, vAxis1, vAxis2);

                                // The placement has its origin at the apex and its first axis
                                // toward the chosen start, and its scale is set from the two arm
                                // lengths. The off point is then expressed in that frame.
                                placement.Scale = diff;

                                // convert off point into transformed coordinate space
                                var offCoord = placement.InvertPoint3d(vOff);

                                // calculate the alpha value
                                var alpha = (-1.0 * offCoord.x * offCoord.x + 2.0 * offCoord.x - offCoord.y * offCoord.y + 2.0 * offCoord.y - 1.0) / (2.0 * offCoord.x * offCoord.y);

                                // a and b give the two foci, (a, b) and (b, a), mirror images
                                // about the frame's diagonal. The ellipse centre is their
                                // midpoint, the major length is half their distance, and the minor
                                // length is the distance from that centre to the off point.
                                var a = 0.5 * (-1.0 * Math.Sqrt(2.0) * Math.Sqrt(1.0 / (1.0 + alpha)) * alpha - Math.Sqrt(2.0) * Math.Sqrt(1.0 / (1.0 + alpha)) + 2.0) / (alpha + 1.0);
                                var b = 0.5 * (Math.Sqrt(2.0) * Math.Sqrt(1.0 / (1.0 + alpha)) * alpha + Math.Sqrt(2.0) * Math.Sqrt(1.0 / (1.0 + alpha)) + 2.0) / (alpha + 1.0);

                                var vFirstFocus = new IwVector3d(a, b, 0.0);
                                var vSecondFocus = new IwVector3d(b, a, 0.0);  // it's ok if these two are the same.
                                var vEllipseCenter = 0.5 * (vFirstFocus + vSecondFocus);

                                var majorLen = vFirstFocus.DistanceBetween(vSecondFocus) / 2.0;

                                var minorLen = vEllipseCenter.DistanceBetween(offCoord);

                                // The ellipse axes run along the diagonals (1, -1) and (1, 1). The
                                // trim angles are read from the unit X and Y points relative to
                                // the centre, before the result is moved back with the placement.
                                vAxis1 = new IwVector3d(1.0, -1.0, 0.0);
                                vAxis1.Unitize();
                                vAxis2 = new IwVector3d(1.0, 1.0, 0.0);
                                vAxis2.Unitize();

                                // use the global axes to find the trim angles
                                var e1 = IwVector3d.UnitY - vEllipseCenter;
                                var e2 = IwVector3d.UnitX - vEllipseCenter;

                                var start_angle = normal.CCWAngleBetweenInDegrees(vAxis1, e1);
                                var end_angle = normal.CCWAngleBetweenInDegrees(vAxis1, e2);

                                IwExtent1d interval = new IwExtent1d(start_angle, end_angle);

                                IwBSEllipse pEllipse = new IwBSEllipse(vEllipseCenter, vAxis1, vAxis2, interval, majorLen, minorLen, 3, null);

                                pEllipse.Transform(placement);

                                Curve = pEllipse;
                                TrimInterval = pEllipse.NaturalInterval;
                            }
                        }
                        break;
                    case IwSketchEdgeType.Circle:
                    {
                            if (points.Size < 2)
                            {
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }

                            var vZ = new IwVector3d(0.0, 0.0, 1.0);

                            // Vertex order is the centre, then a point on the circle, and the
                            // radius is their distance: (1, 1, 0) and (4, 5, 0) give 5.
                            var vCenter = points[0];
                            var vDiameter = points[1];
                            IwAxis2Placement placement;
                            placement = new IwAxis2Placement();

                            var vAvgZ = vDiameter - vCenter;
                            var radius = vAvgZ.Length();

                            // A squared distance below 1e-24 keeps the old geometry.
                            if (vAvgZ.LengthSquared() < 0.000000000000000000000001)
                            {
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }

                            vAvgZ.Unitize();

                            var vEvalZ = vZ * vAvgZ;
                            vEvalZ.Unitize();

                            // The circle starts at the rim vertex; the second axis is the product
                            // of +Z and the rim direction.
                            placement.SetCanonical(vCenter, vAvgZ, vEvalZ);

                            IwBSplineCurve pCircle = null;
                            IwBSplineCurve.CreateCircleSegment(3,
                                placement,
                                radius, 0.0, 360.0,
                                IwNurbCircleParam.SketchStyle, ref pCircle);

                            Curve = pCircle;
                            TrimInterval = pCircle.NaturalInterval;
                        }
                        break;
                    case IwSketchEdgeType.ThreePointCircle:
                    {
                            IwAxis2Placement pAxis;
                            pAxis = new IwAxis2Placement();

                            var vZ = new IwVector3d(0.0, 0.0, 1.0);
                            double param1 = 0.0, param2 = 0.0;

                            // Two vertices are the ends of a diameter: (0, 0, 0) and (6, 0, 0)
                            // give centre (3, 0, 0) and radius 3.
                            if (points.Size == 2)
                            {
                                var pnt0 = points[0];
                                var pnt1 = points[1];

                                if (pnt0.DistanceBetweenSquared(pnt1) < 0.000000000000000000000001)
                                {
                                    Curve = pSavedCurve;
                                    pSavedCurve = null;
                                    return;
                                }


                                var vAvg = (pnt0 + pnt1) / 2.0;
                                pAxis = new IwAxis2Placement();

                                var vRadius = pnt1 - pnt0;

                                var radius = vRadius.Length() * 0.5;
                                vRadius.Unitize();

                                var vZNew = vZ * vRadius;
                                vZNew.Unitize();

                                pAxis.SetCanonical(vAvg, vRadius, vZNew);

                                IwBSplineCurve pCircle = null;
                                IwBSplineCurve.CreateCircleSegment(3,
                                    pAxis,
                                    radius, 0.0, 360.0,
                                    IwNurbCircleParam.SketchStyle, ref pCircle);

                                Curve = pCircle;
                                TrimInterval = pCircle.NaturalInterval;
                            }
                            else if (points.Size == 3)
                            {
                                IwVector3d vCenter = new IwVector3d();

                                // Any two of the three vertices coinciding keeps the old geometry.
                                if (points[0].DistanceBetweenSquared( points[1]) < 0.000000000000000000000001 || points[1].DistanceBetweenSquared(points[2]) < 0.000000000000000000000001 || points[0].DistanceBetweenSquared(points[2]) < 0.000000000000000000000001)
                                {
                                    Curve = pSavedCurve;
                                    pSavedCurve = null;
                                    return;
                                }

                                // Handle Degenerate case - slope of two angles the same - just compare to angle of start<=>Mid; mid <=> end. Must be not 0 or PI.
                                // Note - the uTest variable is the second of the segment parameters..
                                // the parameters are simultaneously zero iff points are coincident.

                                IwGeometryUtilities.SegmentPointDistanceSquared(points[0], points[1], points[2], out param1, out param2);

                                // param1 below 1e-12 with param2 not exactly 1 is treated as the
                                // degenerate case, and the old geometry is kept.
                                if (param1 < 0.000000000001 && param2 != 1.0)
                                {
                                    Curve = pSavedCurve;
                                    pSavedCurve = null;
                                    return;
                                }
                                else
                                {
                                    bool bOk = false;
                                    // The circumcentre gives the centre and the distance to the
                                    // first vertex the radius; the full circle starts at the first
                                    // vertex.
                                    IwGeometryUtilities.CircleCenterFrom3Points3D(points[0], points[1], points[2],
                                        out bOk, out vCenter);

                                    var vRadius = vCenter - points[0];
                                    var radius = vRadius.Length();
                                    vRadius.Unitize();

                                    var vNew = vZ * vRadius;
                                    vNew.Unitize();

                                    pAxis.SetCanonical(vCenter, vRadius, vNew);

                                    IwBSplineCurve pCircle = null;
                                    IwBSplineCurve.CreateCircleSegment(3,
                                        pAxis,
                                        radius, 0.0, 360.0,
                                        IwNurbCircleParam.SketchStyle, ref pCircle);

                                    Curve = pCircle;
                                    TrimInterval = pCircle.NaturalInterval;
                                }
                            }
                            else
                            {
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }
                        }
                        break;

                    case IwSketchEdgeType.ThreePointArc:
                        {
                            // While only two vertices exist, the edge is shown as the straight
                            // segment between them.
                            if (points.Size == 2)
                            {
                                var pnt0 = points[0];
                                var pnt1 = points[1];

                                if (pnt0.DistanceBetweenSquared(pnt1) < 0.000000000000000000000001)
                                {
                                    Curve = pSavedCurve;
                                    pSavedCurve = null;
                                    return;
                                }


                                IwBSplineCurve.CreateLineSegment(3, pnt0, pnt1, out IwBSplineCurve pLine);
                                Curve = pLine;
                                TrimInterval = pLine.NaturalInterval;
                            }
                            else if (points.Size == 3)
                            {
                                IwVector3d vCenter = new IwVector3d();
                                double param1 = 0.0, param2 = 0.0;

                                if (points[0].DistanceBetweenSquared(points[1]) < 0.000000000000000000000001 || points[1].DistanceBetweenSquared(points[2]) < 0.000000000000000000000001 || points[0].DistanceBetweenSquared(points[2]) < 0.000000000000000000000001)
                                {
                                    Curve = pSavedCurve;
                                    pSavedCurve = null;
                                    return;
                                }

                                // Handle Degenerate case - slope of two angles the same - just compare to angle of start<=>Mid; mid <=> end. Must be not 0 or PI.
                                // Note - the uTest variable is the second of the segment parameters..
                                // the parameters are simultaneously zero iff points are coincident.
                                IwGeometryUtilities.SegmentPointDistanceSquared(points[0], points[1], points[2], out param1, out param2);

                                if (param1 < 0.000000000001 && param2 != 1.0)
                                {
                                    Curve = pSavedCurve;
                                    pSavedCurve = null;
                                    return;
                                }
                                else
                                {
                                    bool bOk = false;
                                    IwGeometryUtilities.CircleCenterFrom3Points3D(points[0], points[1], points[2],
                                        out bOk, out vCenter);
                                }

                                var vRadius = points[0] - vCenter;
                                var radius = vRadius.Length();
                                vRadius.Unitize();

                                // Calculate the orthonormality of the set of the vectors and the unit normal of the arc
                                var vMid = points[1] - vCenter;
                                // vNew is built from the radius and middle directions, so it lies
                                // on the middle vertex's side; a near-zero result asserts.
                                var vNew = (vRadius * vMid) * vRadius;

                                if (vNew.LengthSquared() < 0.000000000000000000000001)
                                {
                                    IwAssert.Fails();
                                }

                                vNew.Unitize();

                                var placement = new IwAxis2Placement();
                                placement.SetCanonical(vCenter, vRadius, vNew);

                                var vTest = points[2] - vCenter;

                                // The sweep is the counter-clockwise angle from the first vertex
                                // to the third about the placement's Z axis, moved into 0 to 360
                                // when negative; for example, -90 becomes 270.
                                var angle = placement.ZAxis.CCWAngleBetweenInDegrees(vRadius, vTest);

                                if (angle < 0.0)
                                {
                                    angle = 360.0 + angle;
                                }

                                IwBSplineCurve pNewCurve = null;
                                IwBSplineCurve.CreateCircleSegment(3,
                                    placement,
                                    radius, 0.0, angle,
                                    IwNurbCircleParam.SketchStyle,
                                    ref pNewCurve);

                                // reverse plane normal of arc so that the middle point is included and points 0 and 2 are correctly CCW and CW. 
                                double arcAccuracy = radius * 0.000001;
                                // If the middle vertex is not on the swept arc, the arc went the
                                // wrong way round. The normal is flipped and the sweep becomes 360
                                // minus itself, so 90 turns into 270 around the other side.
                                pNewCurve.DropPoint(pNewCurve.NaturalInterval, points[1], null, arcAccuracy, null, out bool bResult, out double param, out double dist);

                                if (!bResult)
                                {
                                    pNewCurve?.Dispose();


                                    vNew = -vNew;	// so that results add to 360 degrees
                                    placement.SetCanonical(vCenter, vRadius, vNew);

                                    angle = 360.0 - angle;

                                    IwBSplineCurve.CreateCircleSegment(3,
                                    placement,
                                    radius, 0.0, angle,
                                    IwNurbCircleParam.SketchStyle,
                                    ref pNewCurve);
                                }

                                Curve = pNewCurve;
                                TrimInterval = pNewCurve.NaturalInterval;
                            }
                            else
                            {
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }

                        }
                        break;

                    case IwSketchEdgeType.Arc:
                    {
                            // With two vertices the order is end point then centre, and a full
                            // circle is shown. This path sets Curve but leaves TrimInterval as it
                            // was.
                            if (points.Size == 2)
                            {
                                var end = points[0];

                                var center = points[1];

                                var vZ = new IwVector3d(0.0, 0.0, 1.0);

                                IwAxis2Placement arcCoordSys;
                                arcCoordSys = new IwAxis2Placement();

                                var vDiameter = end - center;
                                var radius = vDiameter.Length();

                                if (vDiameter.LengthSquared() < 0.000000000000000000000001)
                                {
                                    Curve = pSavedCurve;
                                    pSavedCurve = null;
                                    return;
                                }

                                vDiameter.Unitize();

                                var vEvalZ = vZ * vDiameter;
                                vEvalZ.Unitize();

                                arcCoordSys.SetCanonical(center, vDiameter, vEvalZ);

                                IwBSplineCurve pArc = null;
                                IwBSplineCurve.CreateCircleSegment(3,
                                    arcCoordSys,
                                    radius, 0.0, 360.0,
                                    IwNurbCircleParam.SketchStyle, ref pArc);

                                Curve = pArc;
                            }
                            else if (points.Size >= 3)
                            {
                                // With three vertices the order is start, centre, end. The radius
                                // is the start-to-centre distance, and the end vertex is moved
                                // onto the arc. Start equal to end, or a centre within 1e-6 of the
                                // end, keeps the old geometry.
                                var start = points[0];
                                var mid = points[1];
                                var end = points[2];

                                // if any two points are coincident don't construct it
                                if (start.DistanceBetweenSquared(end) < 0.000000000000000000000001 || mid.DistanceBetween(end) < 0.000001)
                                {
                                    Curve = pSavedCurve;
                                    pSavedCurve = null;
                                    return;
                                }

                                double t1 = 0.0, t2 = 0.0;
                                IwGeometryUtilities.SegmentPointDistance(start, end, mid,
                                    out t1, out t2);

                                var tol = 0.000001 * (1.0 + start.MaxDimension);

                                // t1 under tol, with t2 strictly between 0 and 1, as
                                // SegmentPointDistance reports them for the centre against the
                                // start-to-end segment, selects a half circle. A start
                                // MaxDimension of 10 gives tol 1.1e-5.
                                if (t1 < tol && t2 > 1.0e-12 && t2 < 1.0 - 1.0e-12)
                                {
                                    // the parameter is fine for a 180 degree arc

                                    var vZ = new IwVector3d(0.0, 0.0, 1.0);

                                    IwAxis2Placement arcCoordSys;
                                    arcCoordSys = new IwAxis2Placement();

                                    var vDiameter = start - mid;
                                    var radius = vDiameter.Length();

                                    if (vDiameter.LengthSquared() < 0.000000000000000000000001)
                                    {
                                        Curve = pSavedCurve;
                                        pSavedCurve = null;
                                        return;
                                    }


                                    vDiameter.Unitize();

                                    var vNew = vZ * vDiameter;
                                    vNew.Unitize();

                                    // The normal is flipped when it disagrees with the old curve's
                                    // starting direction, so the arc keeps turning the same way
                                    // across updates.
                                    if (pSavedCurve != null)
                                    {
                                        IwVector3d[] vDerivs = new IwVector3d[2];
                                        pSavedCurve.Evaluate(pSavedCurve.NaturalInterval.Min, 1, true, vDerivs);

                                        if (vDerivs[1].Dot(vNew) < 0.0)
                                        {
                                            vNew = -vNew;
                                        }

                                    }

                                    arcCoordSys.SetCanonical(mid, vDiameter, vNew);

                                    IwBSplineCurve pArc = null;
                                    // A 180 degree sweep from the start around the centre.
                                    IwBSplineCurve.CreateCircleSegment(3,
                                        arcCoordSys,
                                        radius, 0.0, 180.0,
                                        IwNurbCircleParam.SketchStyle, ref pArc);

                                    if (pArc != null)
                                    {
                                        pArc.GetEnds(out start, out end);

                                        // The end vertex is moved to the arc's end, which enforces
                                        // the radius.
                                        pSKPoints[2].SetPoint(end, ListNodeBitFlags.NoBits);

                                        Curve = pArc;
                                        TrimInterval = pArc.NaturalInterval;
                                    }
                                }
                                else
                                {
                                    IwAxis2Placement arcCoordSys;
                                    arcCoordSys = new IwAxis2Placement();

                                    var vDiameter = start - mid;

                                    var vZ = new IwVector3d(0.0, 0.0, 1.0);

                                    var radius = vDiameter.Length();

                                    if (vDiameter.LengthSquared() < 0.000000000000000000000001)
                                    {
                                        Curve = pSavedCurve;
                                        pSavedCurve = null;
                                        return;
                                    }


                                    vDiameter.Unitize();

                                    var vNew = vZ * vDiameter;
                                    vNew.Unitize();

                                    if (pSavedCurve != null)
                                    {
                                        IwVector3d[] vDerivs = new IwVector3d[2];
                                        pSavedCurve.Evaluate(pSavedCurve.NaturalInterval.Min, 1, true, vDerivs);

                                        if (vDerivs[1].Dot(vNew) < 0.0)
                                        {
                                            vNew = -vNew;
                                        }
                                    }

                                    arcCoordSys.SetCanonical(mid, vDiameter, vNew);

                                    var vStartDis = start - mid;
                                    var vEndDis = end - mid;

                                    vStartDis.Unitize();
                                    vEndDis.Unitize();

                                    // The sweep is DirectionalAngle from the start direction to
                                    // the end direction, in degrees: start (1, 0, 0) and end (0,
                                    // 1, 0) about the origin give 90. A zero sweep returns with no
                                    // geometry.
                                    var end_angle = IwMath.RadiansToDegrees(DirectionalAngle(vStartDis, vEndDis));

                                    if (Math.Abs(end_angle) < 1.0e-12)
                                    {
                                        return;
                                    }
                                    IwBSplineCurve pArc = null;
                                    IwBSplineCurve.CreateCircleSegment(3,
                                        arcCoordSys,
                                        radius, 0.0, end_angle,
                                        IwNurbCircleParam.SketchStyle, ref pArc);

                                    if (pArc != null)
                                    {
                                        pArc.GetEnds(out start, out end);

                                        pSKPoints[2].SetPoint(end, ListNodeBitFlags.NoBits);

                                        Curve = pArc;

                                        TrimInterval = pArc.NaturalInterval;
                                    }


                                }
                            }
                            else
                            {
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }
                        }
                        break;

                    case IwSketchEdgeType.ArcWith2PointsAndCenter:
                        {
                            if (points.Size == 2)
                            {
                                // Two vertices act as diameter ends and a full circle is shown.
                                // This path sets Curve but leaves TrimInterval as it was.
                                var pnt0 = points[0];
                                var pnt1 = points[1];
                                var vZ = new IwVector3d(0.0, 0.0, 1.0);

                                IwAxis2Placement placement;
                                placement = new IwAxis2Placement();

                                var v0 = pnt0 - pnt1;
                                var radius = v0.Length() * 0.5;

                                if (v0.LengthSquared() < 0.000000000000000000000001)
                                {
                                    Curve = pSavedCurve;
                                    pSavedCurve = null;
                                    return;
                                }

                                v0.Unitize();

                                var v1 = vZ * v0;
                                v1.Unitize();

                                var vCenter = (pnt0 + pnt1) * 0.5;

                                placement.SetCanonical(vCenter, v0, v1);

                                IwBSplineCurve pCircle = null;
                                IwBSplineCurve.CreateCircleSegment(3,
                                    placement,
                                    radius, 0.0, 360.0,
                                    IwNurbCircleParam.SketchStyle, ref pCircle);

                                Curve = pCircle;
                            }
                            else if (points.Size >= 3)
                            {
                                // The start and the second vertex are diameter ends, with the
                                // centre at their midpoint; the third vertex decides the arc.
                                var start = points[0];
                                var end = points[2];
                                var mid = points[1];

                                double t1 = 0.0, t2 = 0.0;
                                IwGeometryUtilities.SegmentPointDistance(start, mid, end, out t1, out t2);

                                var tol = 0.000001 * (1.0 + start.MaxDimension);

                                // With t1 under tol and t2 strictly between 0 and 1, as reported
                                // for the third vertex against the start-to-second segment, a half
                                // circle is built. The third vertex is then moved to the midpoint
                                // of the arc's ends, which for a half circle is the centre.
                                if (t1 < tol && t2 > 1.0e-12 && t2 < 1.0 - 1.0e-12)
                                {
                                    // the parameter is fine for a 180 degree arc

                                    var vZ = new IwVector3d(0.0, 0.0, 1.0);

                                    IwAxis2Placement arcCoordSys;
                                    arcCoordSys = new IwAxis2Placement();

                                    var v0 =  start - mid;
                                    var radius =  v0.Length() * 0.5;

                                    if (v0.LengthSquared() < 0.000000000000000000000001)
                                    {
                                        Curve = pSavedCurve;
                                        pSavedCurve = null;
                                        return;
                                    }


                                    v0.Unitize();

                                    var v1 =  vZ * v0;
                                    v1.Unitize();

                                    if (pSavedCurve != null)
                                    {
                                        IwVector3d[] vDerivs = new IwVector3d[2];
                                        pSavedCurve.Evaluate(pSavedCurve.NaturalInterval.Min, 1, true, vDerivs);

                                        if (vDerivs[1].Dot(v1) < 0.0)
                                        {
                                            v1 = -v1;
                                        }
                                    }

                                    var vCenter = (start + mid) * 0.5;

                                    arcCoordSys.SetCanonical(vCenter, v0, v1);

                                    IwBSplineCurve pArc = null;
                                    IwBSplineCurve.CreateCircleSegment(3,
                                        arcCoordSys,
                                        radius, 0.0, 180.0,
                                        IwNurbCircleParam.SketchStyle, ref pArc);

                                    if (pArc != null)
                                    {
                                        pArc.GetEnds(out start, out end);

                                        pSKPoints[2].SetPoint((end + start)/ 2.0,ListNodeBitFlags.NoBits);

                                        Curve = pArc;
                                        TrimInterval = pArc.NaturalInterval;
                                    }
                                }
                                else
                                {

                                    IwVector3d vCenter = (start + mid) * 0.5;

                                    // Note: this will not create a 180 degree arc, but that is the general idea. An arc may be simultaneously lasso-ed (ignoring orientation).. 
                                    IwVector3d vLine = mid - start;

                                    IwVector3d vOffset = end - start;

                                    // The third vertex is projected onto the line through the
                                    // centre along an in-plane perpendicular of the diameter, and
                                    // the arc is built through the projected point and the two
                                    // diameter ends. A near-zero perpendicular builds nothing.
                                    var normal = vLine * vOffset * vLine;

                                    if (normal.LengthSquared() > 0.000000000000000000000001)
                                    {
                                        normal.Unitize();

                                        IwGeometryUtilities.LineClosestPoint( vCenter, normal, end, out double dParam);

                                        end = vCenter + dParam * normal;

                                        IwBSplineCurve.CreateArcFromPoints(3, end, start, mid, IwNurbCircleParam.SketchStyle, out IwBSplineCurve pArc);

                                        if (pArc != null)
                                        {
                                            pArc.GetEnds(out start, out mid);

                                            // Vertex 2 is moved to its projection.
                                            pSKPoints[2].SetPoint(end, ListNodeBitFlags.NoBits);

                                            Curve = pArc;
                                            TrimInterval = pArc.NaturalInterval;
                                        }


                                    }

                                }
                            }
                            else
                            {
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }
                        }
                        break;

                    case IwSketchEdgeType.NURBSCurve:
                    case IwSketchEdgeType.ControlNurbs:
                        // handle dependence of curves
                        if (points.Size > 2)
                        {
                            // For NURBSCurve and ControlNurbs with more than two points, an end
                            // with PointData.y of 1.0 or 2.0 pulls the neighbouring control point
                            // onto a line at the matching point on its dependent curve. For 1.0
                            // the line follows that curve's tangent; for 2.0 its direction comes
                            // from the vector products of the first and second derivatives.
                            var point0 = pSKPoints[0];
                            var pointend = pSKPoints.LastElement;

                            if (point0.PointData.y == 1.0 || point0.PointData.y == 2.0)
                            {
                                var skCurve0 = point0.GetDependentCurve(this, true);
                                if (skCurve0 != null)
                                {
                                    var curve0 = skCurve0.Curve;

                                    if (curve0 != null)
                                    {
                                        // resnap to tangent direction
                                        var accuracy =  0.000001 * (1.0 + curve0.ApproximateLength(curve0.NaturalInterval, 5));
                                        // The tolerance is 1e-6 of one plus that curve's
                                        // approximate length: a length of 99 gives 1e-4.
                                        curve0.DropPoint(curve0.NaturalInterval, point0.Point, null, accuracy, null, out bool bOK, out double param, out _);

                                        if (bOK)
                                        {
                                            var vDerivs = new IwVector3d[3];
                                            curve0.Evaluate(param, 2, true, vDerivs);

                                            if (point0.PointData.y == 2.0)
                                            {
                                                var vCross = vDerivs[1] * new IwVector3d(0.0, 0.0, 1.0);
                                                if (vDerivs[2].LengthSquared() > 0.000000000000000000000001)
                                                {
                                                    vCross = vDerivs[1] * vDerivs[2] * vDerivs[1];
                                                }

                                                vDerivs[1] = vCross;
                                            }

                                            // locate the existing deriv-point
                                            var ctrlPoint = points[1];

                                            // The second vertex is projected onto that line and
                                            // moved when it shifts by more than a thousandth of
                                            // the tolerance, and points is patched so the build
                                            // below sees the new position.
                                            IwGeometryUtilities.LineClosestPoint(vDerivs[0], vDerivs[1], ctrlPoint, out double testParam);

                                            var vTestPointEval = vDerivs[0] + testParam * vDerivs[1];

                                            if (vTestPointEval.DistanceBetween(ctrlPoint) > accuracy * 0.001)
                                            {
                                                pSKPoints[1].SetPoint(vTestPointEval, ListNodeBitFlags.NoBits);

                                                points[1] = vTestPointEval;
                                            }

                                        }
                                    }
                                }
                            }

                            if (pointend.PointData.y == 1.0 || pointend.PointData.y == 2.0)
                            {
                                // For an edge closed on its first vertex with more than three
                                // points, the second-to-last vertex is projected onto the line
                                // through vertex 0 and vertex 1, so the closing direction matches
                                // the opening one.
                                if (point0 == pointend && points.Size > 3)  // forced end tangent at start - point set.
                                {
                                    double accuracy;
                                    // special case - the two points should be connected to a single point on the curve, if present.
                                    if (Curve != null)
                                    {
                                        accuracy = 0.000001 * (1.0 + Curve.ApproximateLength(Curve.NaturalInterval, 5));
                                    }
                                    else
                                    {
                                        accuracy = 0.000001;
                                    }

                                    IwSketchVertex testPoint = pSKPoints[1];
                                    var vEvalPoint = point0.Point;

                                    var vTestPointDir = testPoint.Point - point0.Point;
                                    if (vTestPointDir.LengthSquared() > 0.000000000000000000000001)
                                    {
                                        var vOtherPoint = pSKPoints[pSKPoints.Size - 2].Point;

                                        IwGeometryUtilities.LineClosestPoint(vEvalPoint, vTestPointDir, vOtherPoint, out double otherParam);

                                        var vOtherPointEval = vEvalPoint + otherParam * vTestPointDir;

                                        if (vOtherPointEval.DistanceBetween(vOtherPoint) > accuracy * 0.001)
                                        {
                                            pSKPoints[pSKPoints.Size - 2].SetPoint(vOtherPointEval, ListNodeBitFlags.NoBits);

                                            points[points.Size - 2] = vOtherPointEval;
                                        }
                                    }
                                }
                                else
                                {
                                    var skCurve0 = pointend.GetDependentCurve(this,true);
                                    if (skCurve0 != null)
                                    {
                                        var curve0 = skCurve0.Curve;

                                        if (curve0 != null)
                                        {
                                            // resnap to tangent direction
                                            var accuracy = 0.000001 * (1.0 + curve0.ApproximateLength(curve0.NaturalInterval, 5));
                                            curve0.DropPoint(curve0.NaturalInterval, pointend.Point, null, accuracy, null, out bool bOK,out double param, out _);

                                            if (bOK)
                                            {
                                                var vDerivs = new IwVector3d[3];
                                                curve0.Evaluate(param, 2, true, vDerivs);

                                                if (pointend.PointData.y == 2.0)
                                                {
                                                    var vCross = vDerivs[1] * new IwVector3d(0.0, 0.0, 1.0);
                                                    if (vDerivs[2].LengthSquared() > 0.000000000000000000000001)
                                                    {
                                                        vCross = vDerivs[1] * vDerivs[2] * vDerivs[1];
                                                    }

                                                    vDerivs[1] = vCross;
                                                }

                                                // locate the existing deriv-point
                                                var ctrlPoint = points[points.Size - 2];

                                                IwGeometryUtilities.LineClosestPoint(vDerivs[0], vDerivs[1], ctrlPoint, out double testParam);

                                                var vTestPointEval = vDerivs[0] + testParam * vDerivs[1];

                                                if (vTestPointEval.DistanceBetween(ctrlPoint) > accuracy * 0.001)
                                                {
                                                    pSKPoints[pSKPoints.Size - 2].SetPoint(vTestPointEval, ListNodeBitFlags.NoBits);

                                                    points[points.Size - 2] = vTestPointEval;
                                                }

                                            }
                                        }
                                    }
                                }
                            }
                        }


                        // ControlNurbs builds from the positions alone, while NURBSCurve also uses
                        // the stored knots and weights.
                        if (CurveType == IwSketchEdgeType.ControlNurbs)
                        {
                            var order = LongData[0];


                            bool bLastClosed;

                            // Consecutive positions closer than 1e-12 (a squared distance of
                            // 1e-24) are dropped one at a time, and the scan restarts after each
                            // removal. Only points changes, not the vertices.
                            var renegadeTolerance = 1.0e-24;
                            // Remove duplicate points in input set.
                            do
                            {
                                bool bRescan = false;

                                for (int i = 1; i < points.Size; i++)
                                {
                                    if (points[i - 1].DistanceBetweenSquared(points[i]) < renegadeTolerance)
                                    {
                                        points.RemoveAt(i);

                                        bRescan = true;
                                        break;
                                    }
                                }

                                if (!bRescan)
                                    break;
                            } while (true);

                            // Fewer than two distinct positions keep the old geometry.
                            if (points.Size < 2)
                            {

                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }

                            // The order is clamped to the point count minus one: order 4 with 3
                            // points becomes 2.
                            if (order > points.Size - 1)
                            {
                                order = points.Size - 1;
                            }

                            bLastClosed = false;

                            IwBSplineCurve pSplineCurve = null;
                            // An open control-point curve; the closed flag is always false here.
                            IwBSplineCurve.CreateControlPointCurve(3,
                                order,
                                points, null,
                                bLastClosed,
                                out pSplineCurve);

                            TrimInterval = pSplineCurve.NaturalInterval;
                            Curve = pSplineCurve;

                        }
                        else
                        {
                            if (points.Size < 2)
                            {
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }

                            // NURBSCurve layout as written by ConvertToNurbs. LongData holds the
                            // order, a rational flag, the knot count, then one multiplicity per
                            // knot. DoubleData holds the knots, then one weight per control point
                            // when the curve is rational.
                            var order = LongData[0];

                            if (points.Size < order + 1)
                            {
                                order = points.Size - 1;
                            }


                            var isRational = LongData[1] != 0;
                            var numberKnots = LongData[2];

                            IwTArray<int> lengths = new IwTArray<int>(32);
                            IwTArray<double> values = new IwTArray<double>(32);
                            IwTArray<double> weights = new IwTArray<double>(32);

                            for (int i = 0; i < numberKnots; i++)
                            {
                                lengths.Add(LongData[3 + i]);
                                values.Add(DoubleData[i]); // knot vector itself
                            }

                            // End multiplicities are forced to order + 1, here and again after
                            // duplicates are removed; order 3 gives end multiplicities of 4.
                            lengths[0] = order + 1;
                            lengths[lengths.Size - 1] = order + 1;

                            IwTArray<double> weightsPtr = null;
                            if (isRational)
                            {
                                for (int i = 0; i < points.Size; i++)
                                {
                                    weights.Add(DoubleData[i + numberKnots]);
                                }

                                weightsPtr = weights;
                            }

                            var renegadeTolerance = 1.0e-24;
                            bool bRescan;
                            do
                            {
                                bRescan = false;

                                for (int i = 1; i < points.Size; i++)
                                {
                                    if (points[i - 1].DistanceBetweenSquared(points[i]) < renegadeTolerance)
                                    {
                                        // A dropped duplicate also drops its weight, which keeps
                                        // the weights aligned with the points.
                                        points.RemoveAt(i);
                                        if (isRational)
                                        {
                                            weights.RemoveAt(i);
                                        }

                                        bRescan = true;
                                        break;
                                    }
                                }

                                if (!bRescan)
                                    break;
                            } while (true);

                            if (points.Size < 2)
                            {
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }

                            if (order > points.Size - 1)
                            {
                                order = points.Size - 1;
                            }

                            // protect for a bad set of knot vectors.
                            lengths[0] = order + 1;
                            lengths[lengths.Size - 1] = order + 1;

                            IwBSplineCurve pRawSpline = null;
                            IwBSplineCurve.CreateCanonical(3,
                                order,
                                points,
                                IwBSplineCurveForm.Open,
                                lengths,
                                values,
                                IwKnotType.Parametric,
                                weightsPtr, null,
                                ref pRawSpline);

                            // A failed build asserts and keeps the old geometry.
                            if (pRawSpline == null)
                            {
                                IwAssert.Fails();
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }
                            TrimInterval = pRawSpline.NaturalInterval;

                            Curve = pRawSpline;

                        }
                        break;

                    case IwSketchEdgeType.Approximate:
                    case IwSketchEdgeType.Drawing:
                        {
                            // Fewer than two positions keep the old geometry.
                            if (points.Size < 2)
                            {
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }

                            // The tolerance is 1e-10 of one plus the last point's MaxDimension. A
                            // last point this close to the one before it is dropped.
                            double tol = 0.0000000001 * (1.0 + points.LastElement.MaxDimension);

                            // trim off points that are coincident
                            if (points.LastElement.DistanceBetween(points[points.Size - 2]) < tol)
                            {
                                points.RemoveLast();
                            }

                            // After that, fewer than three positions keep the old geometry.
                            if (points.Size < 3)
                            {
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }

                            int order = LongData[0];
                            IwCurveParameterizationType param = (IwCurveParameterizationType)LongData[1];

                            // the data in the DoubleData memory is a point spacing value from 0 to 1. This conveys the approximate number
                            // of points allowed per segment.

                            double density = DoubleData[0];

                            // The control point budget is the point count over the density,
                            // rounded. 20 points with density 0.25 give (int)80.5 = 80, and with
                            // density 4 give (int)5.5 = 5. The budget is never below order + 1.
                            int cpointMax = (int)(0.5 + points.Size / density);

                            // The order is first clamped below the point count: order 5 with 4
                            // points becomes 3.
                            if (order >= points.Size)
                            {
                                order = points.Size - 1;
                            }
                            if (cpointMax < order + 1)
                            {
                                cpointMax = order + 1;
                            }

                            IwTArray<IwVector3d> cpoints = new IwTArray<IwVector3d>();

                            IwBSplineCurve pSplineCurve = null;
                            IwBSplineCurve.CreateApproximatingCurve(
                                   cpointMax,
                                   param,
                                   3,
                                   order,
                                   points,
                                   null,
                                   cpoints,
                                   null,
                                   out pSplineCurve,
                                   false);

                            TrimInterval = pSplineCurve.NaturalInterval;

                            Curve = pSplineCurve;

                        }
                        break;

                    case IwSketchEdgeType.FitNurbs:
                        {
                            // Fewer than three positions keep the old geometry.
                            if (points.Size < 3)
                            {
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }

                            bool bClosed;
                            var order = LongData[0];
                            double fairness = DoubleData[0];

                            bClosed = false;

                            // Ends closer than 1e-6 make a closed cardinal spline.
                            if (points[0].DistanceBetween(points.LastElement) < 0.000001)
                            {
                                bClosed = true;
                            }

                            IwTArray<double> vKnots = new IwTArray<double>(32);
                            // The knot array is filled with points.Size zeros and passed along
                            // with the points.
                            vKnots.InsertAt(0, 0.0, points.Size);

                            IwBSplineCurve pCardinal = null;
                            IwBSplineCurve.CreateCardinalSpline(points, vKnots, bClosed, out pCardinal);

                            TrimInterval = pCardinal.NaturalInterval;
                            Curve = pCardinal;

                        }
                        break;

                    case IwSketchEdgeType.Interpolate:
                        {
                            if (points.Size < 2)
                            {
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }

                            var order = LongData[0];
                            var param = LongData[1];

                            if (order > points.Size - 1)
                            {
                                order = points.Size - 1;
                            }

                            var closed = false;

                            // The curve is closed only when the first and last vertex are the same
                            // object, not merely at the same place.
                            if (pSKPoints[0] == pSKPoints.LastElement)
                            {
                                closed = true;
                            }

                            // Two coincident vertices keep the old geometry.
                            if (points.Size == 2)
                            {
                                if (points[0].DistanceBetween(points[1]) < 0.000000000001)
                                {
                                    Curve = pSavedCurve;
                                    pSavedCurve = null;
                                    return;
                                }
                            }

                            IwBSplineCurve pInterpolate = null;
                            IwBSplineCurve.InterpolatePoints(points, null, order, null, null, closed, (IwCurveParameterizationType)param, out pInterpolate);

                            // A failed interpolation keeps the old geometry.
                            if (pInterpolate == null)
                            {
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }

                            // now scan the "output" points and then adjust the stored values to these u-points

                            IwTArray<IwVector3d> vNewPoints = new IwTArray<IwVector3d>(32);
                            IwTArray<IwVector3d> tangent = new IwTArray<IwVector3d>(32);
                            IwTArray<double> vkNewParameters = new IwTArray<double>(32);
                            IwVector3d[] tempDerivs = new IwVector3d[2];

                            IwExtent1d curveRange = pInterpolate.NaturalInterval;
                            // The curve's start, position and tangent at the interval minimum,
                            // opens the resampled list.
                            pInterpolate.Evaluate(curveRange.Min, 1, true, tempDerivs);

                            var accuracy = 0.000001 * (1.0 + pInterpolate.ApproximateLength(curveRange, 5));

                            vNewPoints.Add(tempDerivs[0]);
                            tangent.Add(tempDerivs[1]);
                            vkNewParameters.Add(curveRange.Min);

                            // The interpolant is resampled: its ends plus each interior input
                            // point that drops onto it, each with position, tangent and parameter.
                            // A point that does not drop is left out.
                            for (int i = 1; i < points.Size - 1; i++)
                            {
                                pInterpolate.DropPoint(curveRange, points[i], null, accuracy, null, out bool bFoundPoint, out double dTestParam, out double dist);

                                if (bFoundPoint == true)
                                {
                                    pInterpolate.Evaluate(dTestParam, 1, true, tempDerivs);

                                    vNewPoints.Add(tempDerivs[0]);
                                    tangent.Add(tempDerivs[1]);
                                    vkNewParameters.Add(dTestParam);
                                }
                            }

                            // The curve's end at the interval maximum closes the list.
                            pInterpolate.Evaluate(curveRange.Max, 1, true, tempDerivs);

                            vNewPoints.Add(tempDerivs[0]);
                            tangent.Add(tempDerivs[1]);
                            vkNewParameters.Add(curveRange.Max);

                            // construct a new curve through these points and derivatives
                            IwBSplineCurve pNewCurve1 = null;

                            // The final curve interpolates those positions and tangents at those
                            // parameters.
                            IwCurve.CreateByInterpolateWithKnots(3, vNewPoints, tangent, vkNewParameters, out pNewCurve1);

                            TrimInterval = pNewCurve1.NaturalInterval;
                            Curve = pNewCurve1;

                        }
                        break;

                    case IwSketchEdgeType.Fillet:
                        {
                            // Exactly two vertices, start and end, are required.
                            if (points.Size != 2)
                            {
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }

                            var start = points[0];
                            var end = points[1];

                            // The fillet joins the incoming line at its start to the outgoing line
                            // at its end. pOldStart is the neighbour's vertex one step before the
                            // start, and pOldEnd is the one one step after the end. No previous
                            // neighbour asserts and keeps the old geometry.
                            var pOldStart = GetPreviousSKPoint(1);
                            var pOldEnd = GetNextSKPoint(1);

                            if (pOldStart == null)
                            {
                                IwAssert.Fails();
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }

                            var v0 = start - pOldStart.Point;

                            var needPointForHull = false;
                            var vOldEnd = new IwVector3d();

                            // With no next neighbour, vOldEnd is computed from v0 and the
                            // start-to-end vector, and needPointForHull keeps the end vertex where
                            // it is.
                            if (pOldEnd == null)
                            {
                                var v1 = end - start;

                                var vFirstCross = v0 * v1;

                                var vSecondCross = vFirstCross * v0;

                                vOldEnd = end + vSecondCross;

                                needPointForHull = true;
                            }
                            else
                            {
                                vOldEnd = pOldEnd.Point;
                            }

                            var bEndPoint = false;
                            // The end vertex may move only when the next neighbour vertex is not
                            // the executive's ConstructPoint.
                            if (pOldEnd != SketchExecutive.ConstructPoint)
                            {
                                bEndPoint = true;
                            }

                            var v3 = end - vOldEnd;

                            // A zero-length direction gives a plain segment, or keeps the old
                            // geometry when start and end coincide.
                            if (v0.LengthSquared() < 0.000000000000000000000001 || v3.LengthSquared() < 0.000000000000000000000001)
                            {
                                // two points coincide. assert line does not work because the nextpoint was deleted.

                                double lcl_tol = 0.000001 * (1.0 + end.MaxDimension);
                                // With an end MaxDimension of 100, lcl_tol is 1.01e-4.
                                if (start.DistanceBetween(end) < lcl_tol)
                                {
                                    Curve = pSavedCurve;
                                    pSavedCurve = null;
                                    return;
                                }
                                IwBSplineCurve.CreateLineSegment(3,
                                    start, end, out IwBSplineCurve pOut);

                                Curve = pOut;
                                TrimInterval = pOut.NaturalInterval;

                            }
                            else
                            {
                                v0.Unitize();
                                v3.Unitize();

                                var normal = v0 * v3;
                                IwVector3d center;

                                // Parallel directions make a half circle from the start to the
                                // foot of the start on the end line. The end vertex is moved to
                                // that foot, and its other curves are updated.
                                if (normal.Length() < 0.000001)
                                {
                                    // then colinear! Make a Semi-Circle joining the two points

                                    IwGeometryUtilities.LineClosestPoint(end, v0, start, out double dParam);

                                    center = end + dParam * v0;

                                    // lastly, form a placement to allow creation of this arc

                                    var vNormal = new IwVector3d(0.0, 0.0, 1.0);

                                    IwAxis2Placement arcCoordSys;
                                    arcCoordSys = new IwAxis2Placement();

                                    var vMid = (start + center) / 2.0;
                                    var vDiameter = start - vMid;
                                    var radius = vDiameter.Length();

                                    if (vDiameter.LengthSquared() < 0.000000000000000000000001)
                                    {
                                        Curve = pSavedCurve;
                                        pSavedCurve = null;
                                        return;
                                    }

                                    vDiameter.Unitize();

                                    var vNew = vNormal * vDiameter;
                                    vNew.Unitize();

                                    // The second axis is turned to agree with v0, so the arc
                                    // leaves the start vertex moving along the incoming direction.
                                    if (vNew.Dot(v0) < 0.0)
                                    {
                                        vNew = -vNew;
                                    }

                                    arcCoordSys.SetCanonical(vMid, vDiameter, vNew);

                                    IwBSplineCurve pCurve = null;
                                    IwBSplineCurve.CreateCircleSegment(3,
                                        arcCoordSys,
                                        radius, 0.0, 180.0,
                                        IwNurbCircleParam.SketchStyle, ref pCurve);

                                    if (pCurve != null)
                                    {
                                        if (!needPointForHull)
                                        {
                                            pCurve.GetEnds(out start, out end);

                                            pSKPoints[1].SetPoint(center, ListNodeBitFlags.NoBits);
                                            pSKPoints[1].UpdateCurves(this);
                                        }

                                        Curve = pCurve;
                                        TrimInterval = pCurve.NaturalInterval;

                                    }
                                    else
                                    {
                                        // No arc was built: Curve is left null and the saved
                                        // geometry is disposed.
                                        Curve = null;
                                        return;
                                    }
                                }
                                else
                                {
                                    // find the point normal to both lines

                                    IwGeometryUtilities.LineLineClosestPoint(start, v0, end, v3, out double p0, out double p1);

                                    // vMid steps back from the lines' meeting point along v3 by
                                    // the same distance the start lies from it. That gives the
                                    // equal tangent lengths a circle touching both lines needs,
                                    // and vMid lies on the end line when the lines meet.
                                    var vMid = start + p0 * v0 - p0 * v3;

                                    // get a point above the curve
                                    IwVector3d vUp = new IwVector3d(0.0, 0.0, 1.0);
                                    var v0New = vUp * v0;  // these two vectors now define the basis for constructing the slope eliminator for third point
                                    var v3New = vUp * v3;

                                    // The centre is where the perpendiculars at the start and at
                                    // vMid meet; its distance to the start is the radius.
                                    IwGeometryUtilities.LineLineClosestPoint(start, v0New, vMid, v3New, out p0, out p1);

                                    var vExterior = start + p0 * v0New;

                                    v0New = start - vExterior;
                                    v3New = vMid - vExterior;

                                    var vCross = -v0 * v0New;  // - v0 uses upward direction

                                    if (vCross.LengthSquared() < 0.000000000000000000000001)
                                    {
                                        Curve = pSavedCurve;
                                        pSavedCurve = null;
                                        return;
                                    }

                                    vCross.Unitize();

                                    // The sweep is the counter-clockwise angle between the two
                                    // radius vectors, moved into 0 to 360.
                                    var ang = vCross.CCWAngleBetweenInDegrees(v0New, v3New);

                                    if (ang < 0.0)
                                    {
                                        ang = 360.0 + ang;
                                    }

                                    // make an arc of this angle
                                    IwAxis2Placement arcCoordSys;
                                    arcCoordSys = new IwAxis2Placement();

                                    var scl = v0New;
                                    var radius = scl.Length();
                                    if (scl.LengthSquared() < 0.000000000000000000000001)
                                    {
                                        Curve = pSavedCurve;
                                        pSavedCurve = null;
                                        return;
                                    }

                                    scl.Unitize();

                                    var ncl = vCross * v0New;
                                    ncl.Unitize();

                                    arcCoordSys.SetCanonical(vExterior, scl, ncl);

                                    IwBSplineCurve pCurve = null;
                                    IwBSplineCurve.CreateCircleSegment(3,
                                        arcCoordSys,
                                        radius, 0.0, ang,
                                        IwNurbCircleParam.SketchStyle, ref pCurve);

                                    if (!needPointForHull)
                                    {
                                        pCurve.GetEnds(out start, out end);

                                        // The end vertex moves to vMid only when a next neighbour
                                        // exists and is not the construct point.
                                        if (bEndPoint)
                                        {
                                            pSKPoints[1].SetPoint(vMid, ListNodeBitFlags.NoBits);
                                            pSKPoints[1].UpdateCurves(this);
                                        }
                                    }

                                    TrimInterval = pCurve.NaturalInterval;
                                    Curve = pCurve;

                                }


                            }

                        }
                        break;

                    case IwSketchEdgeType.Blend:
                        {
                            // A Blend joins the previous and next neighbours. It accepts two
                            // vertices, to which it adds two handle vertices, or four, whose
                            // middle pair it moves.
                            if (points.Size != 2 && points.Size != 4)
                            {
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }

                            double p0C;
                            bool bSame0;
                            IwSketchEdge p0CC = GetPreviousSketchCurve(out p0C, out bSame0);

                            IwCurve p0CPtr = null;
                            if (p0CC != null)
                            {
                                p0CPtr = p0CC.Curve;
                            }

                            double p1C;
                            bool bSame1;
                            IwSketchEdge p1CC = GetNextSketchCurve(out p1C, out bSame1);

                            IwCurve p1CPtr = null;
                            if (p1CC != null)
                            {
                                p1CPtr = p1CC.Curve;
                            }

                            // With both neighbour curves present, each is evaluated up to the
                            // third derivative at its attachment. The derivatives are negated when
                            // the neighbour runs the other way, so both point along the blend.
                            if (p0CPtr != null && p1CPtr != null)
                            {
                                IwVector3d[] vCurve0Evals = new IwVector3d[4];
                                IwVector3d[] vCurve1Evals = new IwVector3d[4];

                                p0CPtr.Evaluate(p0C, 3, true, vCurve0Evals);
                                p1CPtr.Evaluate(p1C, 3, true, vCurve1Evals);

                                IwTArray<IwVector3d> vBlendDeriv0 = new IwTArray<IwVector3d>();
                                IwTArray<IwVector3d> vBlendDeriv1 = new IwTArray<IwVector3d>();

                                double sign0 = 1.0;
                                if (!bSame0)
                                {
                                    sign0 = -1.0;
                                }

                                vBlendDeriv0.Add(sign0 * vCurve0Evals[1]);
                                vBlendDeriv0.Add(sign0 * vCurve0Evals[2]);
                                vBlendDeriv0.Add(sign0 * vCurve0Evals[3]);

                                double sign1 = 1.0;
                                if (!bSame1)
                                {
                                    sign1 = -1.0;
                                }

                                vBlendDeriv1.Add(sign1 * vCurve1Evals[1]);
                                vBlendDeriv1.Add(sign1 * vCurve1Evals[2]);
                                vBlendDeriv1.Add(sign1 * vCurve1Evals[3]);

                                // LongData holds the fair flag, then the control point counts at
                                // each end, and DoubleData holds the two end widths. The degree is
                                // the larger count.
                                bool bFairBlend = LongData[0] != 0;

                                int lControlPoints0 = LongData[1];
                                int lControlPoints1 = LongData[2];

                                double dWidth1 = DoubleData[0];
                                double dWidth2 = DoubleData[1];


                                IwBlendPoint pPoint0 = new IwBlendPoint(vCurve0Evals[0], vBlendDeriv0, lControlPoints0, null, dWidth1, 0.0, 0.0);
                                IwBlendPoint pPoint1 = new IwBlendPoint(vCurve1Evals[0], vBlendDeriv1, lControlPoints1, null, dWidth2, 0.0, 0.0);

                                IwTArray<IwBlendPoint> allPoints = new IwTArray<IwBlendPoint>();
                                allPoints.Add(pPoint0);
                                allPoints.Add(pPoint1);

                                var degree = Math.Max(lControlPoints0, lControlPoints1);

                                IwBlendCurve blend = new IwBlendCurve(
                                    IwBlendCurveType.iwOriginalShape,
                                    allPoints, degree, 1.0, 3, 0.0);

                                var accuracy = 0.000001 * (1.0 + vCurve0Evals[0].MaxDimension);

                                blend.SetAccuracy(accuracy);

                                blend.SetFairBlend(bFairBlend);

                                IwBSplineCurve pOut = null;

                                // The distance between the two attachment points is passed to
                                // CreateBlendCurve.
                                var dist = vCurve0Evals[0].DistanceBetween(vCurve1Evals[0]);
                                blend.CreateBlendCurve(dist, out pOut);


                                IwVector3d[] vStart = new IwVector3d[2];
                                IwVector3d[] vEnd = new IwVector3d[2];

                                // modify the appropriate end points
                                var trim = pOut.NaturalInterval;
                                pOut.Evaluate(trim.Min, 1, true, vStart);
                                pOut.Evaluate(trim.Max, 1, true, vEnd);

                                // Handle vertices sit along the end tangents at width / 3.5 times
                                // the derivative, forward from the start and backward from the
                                // end; a width of 7 gives twice the tangent.
                                var epsilon = 3.5;

                                var derivScaleStart = dWidth2 / epsilon;
                                var derivScaleEnd = dWidth1 / epsilon;

                                vEnd[1] = -vEnd[1] * derivScaleStart;
                                vStart[1] = vStart[1] * derivScaleEnd;

                                vEnd[0]= vEnd[0] + vEnd[1];
                                vStart[0] = vStart[0] + vStart[1];

                                // Two vertices become [start, handle, handle, end]: Derived
                                // handles are inserted at 1 and 2, with back-links.
                                if (points.Size == 2)
                                {
                                    // add in extra points needed to support blend

                                    IwSketchVertex pInsertStart = new IwSketchVertex(SketchExecutive);
                                    pInsertStart.SetPoint(vStart[0], ListNodeBitFlags.NoBits);
                                    pInsertStart.PointType = IwSketchVertexType.Derived;
                                    pInsertStart.SketchEdges.Add(this);
                                    SketchVertices.InsertAt(1, pInsertStart);

                                    IwSketchVertex pInsertEnd = new IwSketchVertex(SketchExecutive);
                                    pInsertEnd.SetPoint(vEnd[0], ListNodeBitFlags.NoBits);
                                    pInsertEnd.PointType =IwSketchVertexType.Derived;
                                    SketchVertices.InsertAt(2, pInsertEnd);
                                    pInsertEnd.SketchEdges.Add(this);

                                }
                                else
                                {
                                    pSKPoints[1].SetPoint(vStart[0],
                                                       ListNodeBitFlags.NoBits);
                                    pSKPoints[2].SetPoint(vEnd[0],
                                                       ListNodeBitFlags.NoBits);
                                }

                                Curve = pOut;
                                TrimInterval = pOut.NaturalInterval;
                            }
                            else
                            {
                                // Without both neighbours the blend is shown as a segment between
                                // the first two vertices, or left without geometry when they
                                // coincide.
                                var pOld0 = points[0];
                                var pOld1 = points[1];

                                if (pOld0.DistanceBetween(pOld1) > 0.000000000001)
                                {
                                    IwBSplineCurve pLine;
                                    IwBSplineCurve.CreateLineSegment(3, pOld0, pOld1,
                                        out pLine);

                                    Curve = pLine;
                                    TrimInterval = pLine.NaturalInterval;
                                }
                            }
                        }
                        break;

                    case IwSketchEdgeType.SubsetCurve:
                        {
                            double dFirstParameter = 0.0;

                            // When the reference is missing it is rebuilt from the first
                            // references of the Point edges on vertex 1. Fewer than three vertices
                            // keeps the old geometry, and ending without exactly one reference
                            // asserts.
                            if (ReferenceCurves.Size != 1)     // de-serialization lost the pointers
                            {
                                if (SketchVertices.Size < 3)
                                {
                                    Curve = pSavedCurve;
                                    pSavedCurve = null;
                                    return;
                                }
                                IwSketchVertex pSecondPoint = SketchVertices[1];
                                for (int i = 0; i < pSecondPoint.SketchEdges.Size; i++)
                                {
                                    IwSketchEdge pVertexEdge = pSecondPoint.SketchEdges[i];
                                    if (pVertexEdge.CurveType == IwSketchEdgeType.Point)
                                    {
                                        if (pVertexEdge.ReferenceCurves.Size > 0)
                                        {
                                            ReferenceCurves.Add(pVertexEdge.ReferenceCurves[0]);
                                        }
                                    }
                                }
                                if (ReferenceCurves.Size != 1)
                                {
                                    IwAssert.Fails();
                                }

                            }

                            IwSketchEdge mainCurve = ReferenceCurves[0];
                            // The base is rebuilt first, so the subset trims current geometry.
                            mainCurve.UpdateCurve();
                            IwCurve curve = null;
                            mainCurve.Curve.Copy(out curve);

                            // The copy's tag attribute is removed so the subset does not carry the
                            // base's id; its own tag is added at the end.
                            var attribute = curve.FindAttribute(106);
                            if (attribute != null)
                            {
                                curve.RemoveAttribute(attribute);
                            }

                            IwExtent1d DroppedTrim = curve.NaturalInterval;
                            IwExtent1d SnapTrim = curve.NaturalInterval;
                            IwExtent1d PlaceTrim = curve.NaturalInterval;

                            // The accuracy is 1e-6 of the base's approximate length.
                            var accuracy = curve.ApproximateLength(DroppedTrim, 10) * 0.000001;

                            IwSolutionArray solnArray = new IwSolutionArray(8);

                            IwTArray<double> dropParameters = new IwTArray<double>(8);

                            for (int i = 0; i < SketchVertices.Size; i++)
                            {
                                IwSketchVertex pSketchPoint = SketchVertices[i];
                                // Each vertex is dropped onto the base at its nearest point,
                                // snapped to a knot within 0.0001 of the interval length, and
                                // moved there. Other curves on the vertex, except subset and
                                // joined ones, are rebuilt.
                                curve.GlobalPointSolve( SnapTrim, IwSolverOperationType.NearPointMatch,
                                    pSketchPoint.Point, accuracy, null, null, IwSolutionRequestedType.All, solnArray);

                                if (solnArray.Size == 0)
                                {
                                    IwAssert.Fails();
                                }

                                // Only the first solution is used.
                                IwSolution lcl_soln = solnArray[0];
                                var lclParameter = lcl_soln.m_vStart[0];

                                if (i == 0)
                                {
                                    dFirstParameter = lclParameter;
                                }

                                IwBSplineCurve pBSCurve = (IwBSplineCurve)curve;
                                IwVector3d curvePoint;
                                if (curve.IsClosed(SnapTrim) && i == 0)
                                {
                                    if (SketchVertices.Size > 1)
                                    {
                                        IwSketchVertex nextPoint = SketchVertices[1];
                                        IwVector3d firstCurvePoint = new IwVector3d();
                                        curve.EvaluatePoint(SnapTrim.Min, out firstCurvePoint);
                                        var temp2 = firstCurvePoint.DistanceBetween(nextPoint.Point);

                                    }

                                }
                                curvePoint = new IwVector3d();

                                curve.SnapToKnots(lclParameter, 0.0001 * SnapTrim.Length, out lclParameter);

                                curve.EvaluatePoint(lclParameter, out curvePoint);

                                // On a closed base the seam parameter is chosen by vertex order.
                                // With interval [0, 1], a later vertex landing at 0 takes 1, and a
                                // first vertex landing at 1 takes 0, so the span runs forward from
                                // the first vertex.
                                if (curve.IsClosed(SnapTrim))
                                {
                                    if (IwMath.AreSame(SnapTrim.Min, lclParameter) && i > 0)
                                    {
                                        lclParameter = SnapTrim.Max;
                                    }

                                    if (IwMath.AreSame(SnapTrim.Max, lclParameter) && i == 0)
                                    {
                                        lclParameter = SnapTrim.Min;
                                    }
                                }

                                dropParameters.Add(lclParameter);
                                pSketchPoint.SetPoint(curvePoint,ListNodeBitFlags.NoBits);

                                for (int k = 0; k < pSketchPoint.SketchEdges.Size; k++)
                                {
                                    IwSketchEdge pConstituentCurve = pSketchPoint.SketchEdges[k];
                                    if ((pConstituentCurve.CurveType != IwSketchEdgeType.SubsetCurve) && (pConstituentCurve.CurveType != IwSketchEdgeType.JoinedCurve))
                                    {
                                        pConstituentCurve.UpdateCurve();
                                    }
                                }

                                // The trim span starts at the first vertex's parameter and widens
                                // to include each later one.
                                if (i == 0)
                                    DroppedTrim.SetMinMax(lclParameter, lclParameter);
                                else
                                    DroppedTrim.AddValue(lclParameter);
                            }

                            // When used on a closed curve, the same snap property cannot be obtained independently because
                            // the fairness constraint shifts the location of the point far away. When this is being drawn a closed-loop
                            // type existence, the curve switches anywhere from -1 to +1 period status and the data can never be really obtained
                            // without additional loop of first and last point.
                            if (curve.IsClosed(SnapTrim))
                            {
                                PlaceTrim.Evaluate(0.01);

                                // areas where two points appear near the start of curve.
                                if (dropParameters.Size == 3)
                                {
                                    // With three vertices on a closed base, when the middle
                                    // parameter exceeds the last one, the span is set from the
                                    // last vertex's parameter to the end of the interval.
                                    if (dropParameters[1] > dropParameters[2])
                                    {
                                        DroppedTrim.SetMinMax(dropParameters[2], SnapTrim.Max);
                                    }
                                }
                            }

                            // A span shorter than 1e-12 keeps the old geometry.
                            if (DroppedTrim.Length < 0.000000000001)
                            {
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }

                            // The copy is trimmed; the base's own curve stays whole.
                            curve.Trim(ref DroppedTrim);

                            Curve = curve;
                            TrimInterval = DroppedTrim;
                        }
                        break;

                    case IwSketchEdgeType.MirrorCurve:
                        {
                            // get the axis - work backwards from the last point to the first
                            IwAxis2Placement axis;
                            axis = new IwAxis2Placement();
                            // Needs a reference curve, at least one vertex and at most two;
                            // anything else keeps the old geometry.
                            if (ReferenceCurves.Size == 0)
                            {
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }
                            if (points.Size == 0)
                            {
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }

                            if (pSKPoints.Size > 2)
                            {
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }

                            // One vertex places the mirror frame at that vertex with +Z and +Y
                            // axes. Two vertices set the first axis along them and complete the
                            // frame with +Z through MakeUnitOrthoVectors.
                            if (points.Size == 1)
                            {
                                axis.SetCanonical(points[0], new IwVector3d(0.0, 0.0, 1.0), new IwVector3d(0.0, 1.0, 0.0));
                            }
                            else
                            {
                                var a0 = pSKPoints[0].Point;
                                var a1 = pSKPoints[1].Point;

                                IwVector3d vx = a1 - a0;

                                if (vx.LengthSquared() < 0.000000000000000000000001)
                                {
                                    Curve = pSavedCurve;
                                    pSavedCurve = null;
                                    return;
                                }

                                vx.Unitize();

                                if (points.Size == 2)  // Special case - two points - use global Z-orientation.
                                {
                                    IwVector3d vZ = new IwVector3d(0.0, 0.0, 1.0);

                                    IwVector3d temp;
                                    temp = new IwVector3d();
                                    IwVector3d vy;
                                    vy = new IwVector3d();
                                    IwVector3d temp3;
                                    temp3 = new IwVector3d();

                                    vx.MakeUnitOrthoVectors(vZ, out temp, out vy, out temp3);
                                    axis.SetCanonical(a0, vx, vy);

                                }
                                else
                                {
                                    var a2 = pSKPoints[2].Point;

                                    var vy = a2 - a1;
                                    vy.Unitize();

                                    // rotate to make the z-axis perpendicular
                                    var vz = vy * vx;

                                    axis.SetCanonical(a0, vx, vz);
                                }
                            }

                            if (ReferenceCurves.Size == 0)
                            {
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }

                            // A reference without geometry keeps the old geometry.
                            IwCurve refCurvePtr = ReferenceCurves[0].Curve;
                            if (refCurvePtr == null)
                            {
                                // dead curve

                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }
                            IwCurve p_TempCurve = null;
                            // The mirrored curve becomes this edge's geometry, with its full
                            // natural interval as the trim.
                            refCurvePtr.CreateMirrorCurve(axis, out p_TempCurve);
                            Curve = p_TempCurve;
                            TrimInterval = Curve.NaturalInterval;

                        }
                        break;

                    case IwSketchEdgeType.JoinedCurve:
                        {

                            IwTArray<IwCurve> pExtractInput = new IwTArray<IwCurve>();

                            // determine the natural distance of curve and use 1/10000 deviation for fuzzy join

                            for (int i = 0; i < ReferenceCurves.Size; i++)
                            {
                                // Each reference's geometry is copied; a reference without
                                // geometry asserts and is skipped.
                                IwCurve curve = ReferenceCurves[i].Curve;
                                if (curve == null)
                                {
                                    IwAssert.Fails();
                                    continue;
                                }

                                IwCurve temp = null;
                                curve.Copy(out temp);
                                pExtractInput.Add(temp);
                            }

                            // No usable reference geometry keeps the old geometry.
                            if (pExtractInput.Size == 0)
                            {
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }

                            IwExtent3d extent = new IwExtent3d();

                            pExtractInput[0].CalculateBoundingBox(pExtractInput[0].NaturalInterval, ref extent);

                            var spaceDiagonal = extent.DiagonalVector.Length();

                            // The join tolerance is 1e-6 of one plus the first piece's bounding
                            // box diagonal.
                            var accuracy = 0.000001 * (1.0 + spaceDiagonal);

                            IwTArray<IwCompositeCurve> resultCurves = new IwTArray<IwCompositeCurve>();

                            IwCompositeCurve.BuildCompositesFromCurves(pExtractInput, true, accuracy, accuracy, 0.0, 0.0, 0.0, 0.0, resultCurves);

                            // More than one resulting chain keeps the old geometry.
                            if (resultCurves.Size > 1)
                            {
                                // output is too ambiguous
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }

                            IwBSplineCurve pNurb = null;
                            // The single chain becomes one NURBS curve; failure keeps the old
                            // geometry.
                            resultCurves[0].MakeCompositeNurb(out pNurb);
                            if (pNurb == null)
                            {
                                Curve = pSavedCurve;
                                pSavedCurve = null;
                                return;
                            }
                            Curve = pNurb;
                            TrimInterval = Curve.NaturalInterval;
                        }
                        break;
                    // ArcHull asserts. It, and any type without a case, leaves Curve null after
                    // the switch.
                    case IwSketchEdgeType.ArcHull:  // converted to a bezier already.
                        IwAssert.Fails();
                        break;
                    default:
                        break;
                }
            }
            finally
            {
                // Disposes the old geometry unless a branch handed it back to Curve and cleared
                // the local.
                pSavedCurve?.Dispose();
            }
            // Reached only when the switch finishes with break; the early returns skip tagging.
            // New geometry gets a tag attribute with id 106 holding UniqueId.
            if (Curve != null)
            {
                IwTagAttribute uid = new IwTagAttribute(106, UniqueId);

                Curve.AddAttribute(uid);
            }
            return;
        }


        // a write macro for the Arc-Hull code. Writes the tree of edges not in this instance of the program.
        public void WriteToDB(IwDatabaseIO rDB, int lDBVersionNumber)
        {
            // Field order must match ReadFromDB: id, type, class, vertex indexes, doubles, longs,
            // dependent and reference indexes, curve parameters, orientations, optional curve,
            // optional derivative surface, then trim bounds. Vertices and edges are written as
            // their UserIndex1, so they must be numbered by position in the tables ReadFromDB
            // receives. Constraints are not written.
            rDB.WriteInt(UniqueId);
            int curveType = (int)CurveType;

            rDB.WriteInt(curveType);

            int curveClassification = (int)Classification;
            rDB.WriteInt(curveClassification);

            // The vertex count comes first, then one UserIndex1 per vertex.
            rDB.WriteInt(SketchVertices.Size);

            for (int i = 0; i < SketchVertices.Size; i++)
            {
                IwSketchVertex pSKPoint = SketchVertices[i];

                rDB.WriteInt(pSKPoint.UserIndex1);
            }

            rDB.WriteInt(DoubleData.Size);

            if (DoubleData.Size > 0)
            {
                rDB.WriteDoubles(DoubleData.DataArray, DoubleData.Size);
            }

            rDB.WriteInt(LongData.Size);

            if (LongData.Size > 0)
            {
                rDB.WriteInts(LongData.DataArray, LongData.Size);
            }

            rDB.WriteInt(DependentEdges.Size);

            for (int i = 0; i < DependentEdges.Size; i++)
            {
                rDB.WriteInt(DependentEdges[i].UserIndex1);
            }

            rDB.WriteInt(ReferenceCurves.Size);

            for (int i = 0; i < ReferenceCurves.Size; i++)
            {
                rDB.WriteInt(ReferenceCurves[i].UserIndex1);
            }

            rDB.WriteInt(CurveParameters.Size);

            if (CurveParameters.Size > 0)
            {
                rDB.WriteDoubles(CurveParameters.DataArray, CurveParameters.Size);
            }

            rDB.WriteInt(Orientations.Size);
            for (int i = 0; i < Orientations.Size; i++)
            {
                rDB.WriteBoolean(Orientations[i]);
            }

            // A flag comes before each optional object, so the reader knows whether to read it.
            bool bHasCurve = (Curve != null);
            rDB.WriteBoolean(bHasCurve);

            if (bHasCurve)
            {
                IwTArray<IwAttribute> pParentAttribs = new IwTArray<IwAttribute>();
                Dictionary<IwAObject, int> c2i = new Dictionary<IwAObject, int>();
                // A new attribute list and object map are passed for the curve.
                IwBrepData.WriteCurveToDB(Curve, lDBVersionNumber, pParentAttribs, c2i, rDB);
            }

            bool bHasDerivativeSurface = (DerivativeSurface != null);

            rDB.WriteBoolean(bHasDerivativeSurface);

            if (bHasDerivativeSurface)
            {
                IwTArray<IwAttribute> pParentAttribs = new IwTArray<IwAttribute>();
                Dictionary<IwAObject, int> s2i = new Dictionary<IwAObject, int>();
                IwBrepData.WriteSurfaceToDB(DerivativeSurface, lDBVersionNumber, pParentAttribs, s2i, rDB);
            }

            // The trim bounds come last, Min then Max.
            rDB.WriteDouble(TrimInterval.Min);
            rDB.WriteDouble(TrimInterval.Max);
        }

        // A read macro for the Arc-Hull code.
        public void ReadFromDB(int lDBVersionNumber, IwDatabaseIO rDB, IwTArray<IwSketchVertex> crSketchPoints, IwTArray<IwSketchEdge> crSketchCurves)
        {
            // Reads the fields in WriteToDB's order. Counts are checked for being negative and
            // indexes for lying inside the given tables, and a failed check throws
            // InvalidDataException. Vertices and edges are appended without back-links, and lists
            // filled with Add keep any entries the edge already had ahead of the ones read.
            rDB.ReadInt(out m_identifier);
            rDB.ReadInt(out int curveType);

            CurveType = (IwSketchEdgeType)curveType;

            rDB.ReadInt(out int sketchclassification);

            Classification = (IwSKCClassType)sketchclassification;

            rDB.ReadInt(out int lSKPSize);
            CheckReadSize(lSKPSize);

            for (int i = 0; i < lSKPSize; i++)
            {
                rDB.ReadInt(out int lUserIndex);
                CheckReadIndex(lUserIndex, crSketchPoints.Size);

                IwSketchVertex pSKP = crSketchPoints[lUserIndex];

                SketchVertices.Add(pSKP);
            }

            rDB.ReadInt(out int lDoubleSize);
            CheckReadSize(lDoubleSize);

            // SetSize, then a bulk read straight into the backing array.
            DoubleData.SetSize(lDoubleSize);
            if (lDoubleSize > 0)
            {
                rDB.ReadDoubles(DoubleData.DataArray, lDoubleSize);
            }

            rDB.ReadInt(out int lLongSize);
            CheckReadSize(lLongSize);

            LongData.SetSize(lLongSize);

            if (lLongSize > 0)
            {
                rDB.ReadInts(LongData.DataArray, lLongSize);
            }

            rDB.ReadInt(out int size);
            CheckReadSize(size);

            for (int i = 0; i < size; i++)
            {
                rDB.ReadInt(out int lUserIndex);
                CheckReadIndex(lUserIndex, crSketchCurves.Size);

                IwSketchEdge skc = crSketchCurves[lUserIndex];

                DependentEdges.Add(skc);
            }

            rDB.ReadInt(out int size2);
            CheckReadSize(size2);

            for (int i = 0; i < size2; i++)
            {
                rDB.ReadInt(out int lUserIndex);
                CheckReadIndex(lUserIndex, crSketchCurves.Size);

                IwSketchEdge skc = crSketchCurves[lUserIndex];

                ReferenceCurves.Add(skc);
            }

            rDB.ReadInt(out int sz);
            CheckReadSize(sz);

            CurveParameters.SetSize(sz);

            if (sz > 0)
            {
                rDB.ReadDoubles(CurveParameters.DataArray, sz);
            }

            rDB.ReadInt(out int sz2);
            CheckReadSize(sz2);
            for (int i = 0; i < sz2; i++)
            {
                rDB.ReadBoolean(out bool bBool);

                Orientations.Add(bBool);
            }

            // Curve and DerivativeSurface are cleared first, so a false flag leaves them null.
            Curve = null;
            rDB.ReadBoolean(out bool bHasCurve);

            if (bHasCurve)
            {
                IwTArray<IwAttribute> pParentAttribs = new IwTArray<IwAttribute>();
                // The curve lands in m_curve through the out parameter, bypassing the setter.
                IwBrepData.ReadCurveFromDB(3, lDBVersionNumber, pParentAttribs, out m_curve, rDB);

            }

            DerivativeSurface = null;

            rDB.ReadBoolean(out bool bHasDerivativeSurface);

            if (bHasDerivativeSurface)
            {
                IwTArray<IwAttribute> pParentAttribs = new IwTArray<IwAttribute>();

                IwBrepData.ReadSurfaceFromDB(lDBVersionNumber, pParentAttribs, out m_derivativeSurface, rDB);

            }

            rDB.ReadDouble(out double dValue1);
            rDB.ReadDouble(out double dValue2);

            // The trim is rebuilt from the stored Min and Max.
            TrimInterval = new IwExtent1d(dValue1, dValue2);

        }

        // ensures a count read from the database is not negative
        private static void CheckReadSize(int lSize)
        {
            // Zero is allowed and reads nothing.
            if (lSize < 0)
            {
                throw new InvalidDataException("Invalid count in sketch edge data.");
            }
        }

        // ensures an index read from the database lies within the given table
        private static void CheckReadIndex(int lIndex, int lTableSize)
        {
            // Accepts 0 to lTableSize - 1, so an empty table rejects every index.
            if (lIndex < 0 || lIndex >= lTableSize)
            {
                throw new InvalidDataException("Invalid index in sketch edge data.");
            }
        }

        // a convenience routine to move the pointers from the "user index" places into their place in the final data.
        public void MovePointers(IwTArray<IwSketchVertex> crSketchPoints, IwTArray<IwSketchEdge> crSketchCurves, IwTArray<IwSketchConstraint> crSketchConstraints)
        {
            // vertices
            IwTArray<IwSketchVertex> temp = new IwTArray<IwSketchVertex>(32);

            // Each vertex is replaced by the table entry at its UserIndex1, and a vertex whose
            // UserIndex1 is 99999999 is dropped. No range check is made on the table lookups.
            for (int i = 0; i < SketchVertices.Size; i++)
            {
                int userIndex = SketchVertices[i].UserIndex1;
                if (userIndex != 99999999)
                {
                    temp.Add(crSketchPoints[userIndex]);
                }
            }

            SketchVertices.ReSet();
            SketchVertices.Append(temp);

            // curves
            IwTArray<IwSketchEdge> temp2 = new IwTArray<IwSketchEdge>(32);

            // References with UserIndex1 99999999 are kept as they are, and this edge is added to
            // their DependentEdges. The rest are swapped for table entries.
            for (int i = 0; i < ReferenceCurves.Size; i++)
            {
                int userIndex = ReferenceCurves[i].UserIndex1;
                if (userIndex != 99999999)
                {
                    temp2.Add(crSketchCurves[userIndex]);
                }
                else
                {
                    temp2.Add(ReferenceCurves[i]);
                    ReferenceCurves[i].DependentEdges.Add(this);
                }
            }

            ReferenceCurves.ReSet();
            ReferenceCurves.Append(temp2);

            temp2.ReSet();
            // Dependent edges, and the constraints below, are swapped for table entries, and
            // entries marked 99999999 are dropped.
            for (int i = 0; i < DependentEdges.Size; i++)
            {
                int userIndex = DependentEdges[i].UserIndex1;
                if (userIndex != 99999999)
                {
                    temp2.Add(crSketchCurves[userIndex]);
                }
            }

            DependentEdges.ReSet();
            DependentEdges.Append(temp2);


            IwTArray<IwSketchConstraint> temp3 = new IwTArray<IwSketchConstraint>();
            for (int i = 0; i < SketchConstraints.Size; i++)
            {
                int userIndex = SketchConstraints[i].UserIndex1;
                if (userIndex != 99999999)
                {
                    temp3.Add(crSketchConstraints[userIndex]);
                }
            }

            SketchConstraints.ReSet();
            SketchConstraints.Append(temp3);

        }

        /// <summary>
        /// Rewrites the edge as NURBSCurve data taken from B-spline geometry: cpOptCurve when it is
        /// a B-spline, otherwise the edge's own curve, built first if missing. The vertex list is
        /// matched to the control points and referenced edges are unlinked. LongData and DoubleData
        /// are then filled in the layout UpdateCurve's NURBSCurve branch reads, and UpdateCurve
        /// rebuilds the curve.
        /// </summary>
        public void ConvertToNurbs(IwCurve cpOptCurve = null)
        { 

            IwBSplineCurve curve = cpOptCurve as IwBSplineCurve;
            if (curve == null)
            {
                if (Curve == null)
                {
                    // force update
                    UpdateCurve();
                }

                curve = Curve as IwBSplineCurve;
            }


            int iKnots = 0;
            int iOrder = 0;
            IwTArray<IwVector3d> points = new IwTArray<IwVector3d>();
            IwBSplineCurveForm curveForm = 0;
            IwTArray<int> lengths = new IwTArray<int>();
            IwTArray<double> knots = new IwTArray<double>();
            IwKnotType knotType = 0;
            IwTArray<double> weights = new IwTArray<double>();

            // lengths and knots come back in step, one entry each per knot, the shape
            // CreateCanonical takes them in within UpdateCurve.
            curve.GetCanonical(out iKnots, out iOrder, points, out curveForm, lengths, knots, out knotType, weights);

            // An order below 2 re-reads the canonical data from a degree-elevated copy. curve
            // still names the original for the length and IsRational reads below.
            if (iOrder < 2)
            {
                // elevate it.
                IwBSplineCurve newCurve = new IwBSplineCurve(curve);
                newCurve.DegreeElevate(3);
                newCurve.GetCanonical(out iKnots, out iOrder, points, out curveForm, lengths, knots, out knotType, weights);
            }

            // The tolerance is 1e-6 of one plus the approximate length: a length of 99 gives 1e-4.
            var accuracy = 0.000001 * (1.0 + curve.ApproximateLength(curve.NaturalInterval, 5));

            // special case - circles should be explicitly snapped to the drop points when converted to a nurb.
            bool bIsCircle = false;

            if (CurveType == IwSketchEdgeType.Circle)
                bIsCircle = true;


            IwTArray<IwSketchVertex> oldSKPts = new IwTArray<IwSketchVertex>(32);
            GetSketchVertices(oldSKPts);

            // When the vertex count differs from the control point count, only the end vertices
            // are kept. Interior unique vertices are detached and removed if unused, and the ends
            // are moved to the curve's start and end.
            if (oldSKPts.Size != points.Size)
            {
                GetUniqueSketchPoints(oldSKPts);

                if (oldSKPts.Size > 0)
                {
                    // remove all the unique ones
                    for (int i = 1; i < oldSKPts.Size - 1; i++)
                    {
                        IwSketchVertex temp2 = oldSKPts[i];
                        temp2.RemoveEdge(this);
                        SketchExecutive.RemoveUnReferencedSketchVertex(temp2);
                    }

                    IwVector3d p0 = new IwVector3d();
                    IwVector3d p1 = new IwVector3d();

                    IwExtent1d interval = curve.NaturalInterval;
                    curve.EvaluatePoint(interval.Min, out p0);
                    curve.EvaluatePoint(interval.Max, out p1);

                    oldSKPts[0].SetPoint(p0,ListNodeBitFlags.NoBits);

                    oldSKPts.LastElement.SetPoint(p1, ListNodeBitFlags.NoBits);

                    // For a Circle, the first vertex is detached and removed if unused, and the
                    // last unique vertex is appended again through AddSketchPoint.
                    if (bIsCircle)
                    {
                        oldSKPts[0].RemoveEdge(this);
                        SketchExecutive.RemoveUnReferencedSketchVertex(oldSKPts[0]);

                        AddSketchPoint(oldSKPts[1]);
                    }
                }
                else
                {
                    // With no vertices at all, start and end vertices are made at the first and
                    // last control points.
                    IwSketchVertex pNewStart = SketchExecutive.AddOrSnapPoint(points[0]);
                    AddSketchPoint(pNewStart);

                    IwSketchVertex pNewEnd = SketchExecutive.AddOrSnapPoint(points.LastElement);
                    AddSketchPoint(pNewEnd);
                    GetSketchVertices(oldSKPts);
                }
            }
            // find any references to this curve in the list of child curves and purge
            IwTArray<IwSketchEdge> pRefs = new IwTArray<IwSketchEdge>(32);
            // Referenced edges are unlinked, and the InvisibleReferenced ones, such as Bezier
            // derivative edges, are disposed, since NURBS data does not use them.
            GetAllReferencedCurves(pRefs);

            for (int i = 0; i < pRefs.Size; i++)
            {
                IwSketchEdge reference = pRefs[i];

                RemoveReference(reference);

                if (reference.Classification == IwSKCClassType.InvisibleReferenced)
                {
                    reference.Dispose();
                }
            }

            CurveType = IwSketchEdgeType.NURBSCurve;

            // repopulate the long and double data for those things that need it
            LongData.ReSet();
            // Example layout: order 3, non-rational, knots k0 to k3 with multiplicities 4, 1, 1, 4
            // give LongData [3, 0, 4, 4, 1, 1, 4] and DoubleData [k0, k1, k2, k3]. Weights follow
            // the knots when the curve is rational.
            LongData.Add(iOrder);

            var isRational = curve.IsRational;

            var temp = 0;
            if (isRational)
                temp = 1;

            LongData.Add(temp);

            LongData.Add(knots.Size);

            DoubleData.ReSet();

            for (int i = 0; i < knots.Size; i++)
            {
                LongData.Add(lengths[i]);
                DoubleData.Add(knots[i]);
            }

            if (isRational)
            {
                for (int i = 0; i < weights.Size; i++)
                {
                    DoubleData.Add(weights[i]);
                }
            }

            // If the counts still differ, a vertex is made for each interior control point and
            // inserted before the last vertex. If they match, each vertex is moved to its control
            // point when it is farther away than the tolerance.
            if (oldSKPts.Size != points.Size)
            {
                // add points in between
                for (int i = 1; i < points.Size - 1; i++)
                {
                    IwSketchVertex pNewSKPt = new IwSketchVertex(SketchExecutive);
                    pNewSKPt.SetPoint(points[i],ListNodeBitFlags.NoBits);

                    // Inserting at Size - 1 each time keeps the last vertex at the end and the new
                    // ones in control-point order.
                    InsertSketchVertex(pNewSKPt, SketchVertices.Size - 1);
                }
            }
            else
            {
                for (int i = 0; i < oldSKPts.Size; i++)
                {
                    IwSketchVertex ptr = oldSKPts[i];
                    if (ptr.Point.DistanceBetween(points[i]) > accuracy)
                    {
                        ptr.SetPoint(points[i],ListNodeBitFlags.NoBits);
                    }
                }
            }
            // Rebuilds the geometry from the new type and data.
            UpdateCurve();
        }

        
        // this function trims off a curve at a given parameter range
        // the user has to ensure that the curve is a "nice" one before this function is called.
        // also, if the curve is being deleted, it is probably not appropriate to call this function.
        // 2 new points are created that define the Trim and are asserted to not already have points 
        // to the 100% and 0% points.
        public void Trim(ref IwExtent1d rTrimIvl, bool bCreateReferenceCurves, bool bUpdateCornerInfo = false)
        {
            // Works only on B-spline geometry. A trim interval that contains the whole domain does
            // nothing.
            IwCurve pBSCurve = Curve;
            IwBSplineCurve pBSTrim = pBSCurve as IwBSplineCurve;

            if (pBSTrim == null)
            {
                return;
            }

            IwExtent1d fullDomain = pBSTrim.NaturalInterval;

            if (fullDomain.IsContainedBy(rTrimIvl))  // which really means the same if they are all inclusive!
            {
                return;
            }

            // With bCreateReferenceCurves, this edge's vertices stay but it becomes a
            // ConstructionCurve. A new SubsetCurve over the base is then made, with Derived end
            // vertices snapped at this curve's full domain ends, and built.
            if (bCreateReferenceCurves)
            {
                // add a new subset sketch curve referencing the trimmed curve
                Classification = IwSKCClassType.ConstructionCurve;

                IwVector3d ceval = new IwVector3d();
                IwVector3d ceval2 = new IwVector3d();

                pBSTrim.EvaluatePoint(fullDomain.Min, out ceval);
                pBSTrim.EvaluatePoint(fullDomain.Max, out ceval2);

                IwSketchEdge intersectCurve = new IwSketchEdge(IwSketchEdgeType.SubsetCurve, IwSKCClassType.StandardCurve, SketchExecutive);

                // A subset of a subset references the same base, so BaseCurve reaches the base in
                // one step.
                if (CurveType == IwSketchEdgeType.SubsetCurve && ReferenceCurves.Size > 0)
                {
                    intersectCurve.ReferenceCurve(ReferenceCurves[0]);
                }
                else
                {
                    intersectCurve.ReferenceCurve(this);
                }

                IwSketchVertex intersectStart = SketchExecutive.AddOrSnapPoint(ceval);
                IwSketchVertex intersectEnd = SketchExecutive.AddOrSnapPoint(ceval2);

                intersectStart.PointType = IwSketchVertexType.Derived;
                intersectEnd.PointType = IwSketchVertexType.Derived;

                intersectCurve.AddSketchPoint(intersectStart);
                intersectCurve.AddSketchPoint(intersectEnd);

                intersectCurve.UpdateCurve();
                // Returns once the subset is built; this edge's geometry is not trimmed on this
                // path.
                return;
            }

            //   add new points at the location where the Trim occurs and then remove existing curve
            // note that the derivs are not preserved and will have to be reapplied elsewhere.
            IwTArray<IwSketchVertex> pKeepPoints = new IwTArray<IwSketchVertex>(32);
            // Otherwise each unique vertex is detached and removed if unused, and the geometry is
            // trimmed in place; pBSCurve and pBSTrim are the same object.
            GetUniqueSketchPoints(pKeepPoints);

            if (pKeepPoints.Size == 0)
            {
                return;
            }

            // The last vertex's corner type and radius are saved before the vertices go, or the
            // executive's current ones are taken when bUpdateCornerInfo is set. Both new ends
            // receive them.
            IwVertexCornerType endType = pKeepPoints.LastElement.CornerType;  // try to preserve the corner type.
            double endBlend = pKeepPoints.LastElement.CornerRadius;

            if (bUpdateCornerInfo)
            {
                endType = SketchExecutive.CornerType;
                endBlend = SketchExecutive.CornerRadius;
            }


            IwSketchVertex end0;  // at "front".
            IwSketchVertex end1;

            for (int i = 0; i < pKeepPoints.Size; i++)
            {
                IwSketchVertex point = pKeepPoints[i];
                point.RemoveEdge(this);
                SketchExecutive.RemoveUnReferencedSketchVertex(point);
            }

            // Trims the shared B-spline object, so the edge's Curve now holds the trimmed
            // geometry.
            pBSCurve.Trim(ref rTrimIvl);
            end0 = null;
            end1 = null;
            switch (CurveType)
            {
                // A Line gets new end vertices at the trimmed ends through AddOrSnapPoint and is
                // then rebuilt.
                case IwSketchEdgeType.Line:
                    IwVector3d p0 = new IwVector3d();
                    IwVector3d p1 = new IwVector3d();

                    pBSTrim.GetEnds(out p0, out p1);
                    end0 = SketchExecutive.AddOrSnapPoint(p0);
                    end1 = SketchExecutive.AddOrSnapPoint(p1);

                    AddSketchPoint(end0);
                    AddSketchPoint(end1);
                    UpdateCurve();
                    break;

                case IwSketchEdgeType.ControlNurbs:
                case IwSketchEdgeType.Arc:
                case IwSketchEdgeType.Bezier:
                case IwSketchEdgeType.Blend:
                case IwSketchEdgeType.Fillet:
                case IwSketchEdgeType.Circle:
                case IwSketchEdgeType.Interpolate:
                case IwSketchEdgeType.Approximate:
                case IwSketchEdgeType.Drawing:
                case IwSketchEdgeType.FitNurbs:
                case IwSketchEdgeType.ThreePointArc:
                case IwSketchEdgeType.SubsetCurve:
                case IwSketchEdgeType.JoinedCurve:
                case IwSketchEdgeType.NURBSCurve:
                case IwSketchEdgeType.ArcWith2PointsAndCenter:
                case IwSketchEdgeType.ThreePointCircle:
                case IwSketchEdgeType.Ellipse:
                case IwSketchEdgeType.Parabola:
                case IwSketchEdgeType.Conic:
                    // Curved types become NURBSCurve through ConvertToNurbs, which rebuilds the
                    // vertices from the trimmed geometry.
                    ConvertToNurbs(pBSTrim);

                    end0 = SketchVertices[0];
                    end1 = SketchVertices.LastElement;

                    break;

            }

            // Types outside both lists get no new vertices and no corner data.
            if (end0 != null)
            {
                end0.CornerType = endType;
                end0.CornerRadius = endBlend;
            }

            if (end1 != null)
            {
                end1.CornerType = endType;
                end1.CornerRadius = endBlend;
            }

        }

        /// <summary>
        /// Prints the type and classification, then the reference and dependent counts when they
        /// are nonzero.
        /// </summary>
        public override void Dump()
        {
            Console.WriteLine("IwSketchCurve -  Type = %d, Class = %d\n", CurveType, Classification);

            if (ReferenceCurves.Size > 0)
            {
                Console.WriteLine(" Ref Curves #=%ld,  [0] = ", ReferenceCurves.Size);

            }

            if (DependentEdges.Size > 0)
            {
                Console.WriteLine(" Dep Curves #=%ld,  [0] = ", DependentEdges.Size);
            }
        }
    }
}
