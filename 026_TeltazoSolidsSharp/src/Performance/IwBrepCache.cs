/*
 * Builds and holds three spatial search trees over a brep or a polybrep: one for vertices, one for
 * curves or edges, and one for surfaces or faces. The constructor only records which kind of model
 * it was given. One Build method then fills the trees, and the three properties expose them.
 * `BuildTrees` walks the stored model itself. The `BuildPolyTrees` and `BuildBrepTrees` overloads
 * index only the caller's arrays and ignore the stored model. Each Build method asserts that no
 * tree exists yet, and `GetBBox` reads all three trees, so a Build call must come first.
 */
using System.Collections;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.SolidsSharp.Performance;

public class IwBrepCache : IwCacheObj
{
    /// <summary>
    /// Exactly one of these two is set when the constructor gets a brep or a polybrep. `BuildTrees`
    /// tests `m_cpPolyBrep` to choose its path, and `Dispose` clears both.
    /// </summary>
    private IwBrep m_cpBrep;
    private IwPolyBrep m_cpPolyBrep;

    /// <summary>
    /// All three trees stay null until a Build method assigns them together at its end. Until then
    /// the properties return null, and `GetBBox` cannot be used.
    /// </summary>
    private IwTree<IwAObject> m_vertexTree; // brep or polybrep vertices
    private IwTree<IwAObject> m_curveTree; // brep or polybrep edges
    private IwTree<IwAObject> m_surfaceTree; // brep or polybrep faces

    /// <summary>
    /// The object is tried as a brep first and then as a polybrep. If it is neither, only an assert
    /// message is raised, both references stay null, and the first assert in `BuildTrees` fails
    /// later.
    /// </summary>
    public IwBrepCache(IwAObject cpBrepOrPolyBrep)
    {
        m_cpBrep = cpBrepOrPolyBrep as IwBrep;
        if (m_cpBrep == null)
        {
            m_cpPolyBrep = cpBrepOrPolyBrep as IwPolyBrep;
            if (m_cpPolyBrep == null)
            {
                IwAssert.Message("Possible Problem");
            }
        }
    }

    /// <summary>
    /// Each tree is disposed only if a Build method created it. The model references are dropped
    /// but not disposed, because this cache only points at the model.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!this.IsDisposed)
        {
            if (disposing)
            {
                if (m_vertexTree != null)
                {
                    m_vertexTree.Dispose();
                }
                if (m_curveTree != null)
                {
                    m_curveTree.Dispose();
                }
                if (m_surfaceTree != null)
                {
                    m_surfaceTree.Dispose();
                }
                m_cpBrep = null;
                m_cpPolyBrep = null;
            }

            // The base class runs its own cleanup before the flag is set. The `IsDisposed` check
            // above makes a second call do nothing.
            base.Dispose(disposing);
            IsDisposed = true;
        }
    }

    /// <summary>
    /// These return the live trees, not copies. Each returns null until a Build method has run.
    /// </summary>
    public IwTree<IwAObject> VertexTree => m_vertexTree;
    public IwTree<IwAObject> CurveTree => m_curveTree;
    public IwTree<IwAObject> SurfaceTree => m_surfaceTree;

    /// <summary>
    /// Any of the three arrays may be null, and items whose `IsSelectable` is false are skipped.
    /// First a root box is grown to cover every selectable item. Then each item is inserted into
    /// its own tree with its own box.
    /// </summary>
    public void BuildPolyTrees(IwTArray<IwPolyFace> optPolyFaces, IwTArray<IwPolyEdge> optPolyEdges,
        IwTArray<IwPolyVertex> optPolyVertices)
    {
        // The trees are built only once. Calling any Build method a second time on the same cache
        // trips these asserts.
        IwAssert.IsTrue(this.m_vertexTree == null, "m_vertexTree == null", @"/Users/devuser/Developer/Avalonia_PwrSrf/SolidsSharp_Kernel/SolidsSharp/Performance/IwBrepCache.cs", 134);
        IwAssert.IsTrue(this.m_curveTree == null, "m_curveTree == null", @"/Users/devuser/Developer/Avalonia_PwrSrf/SolidsSharp_Kernel/SolidsSharp/Performance/IwBrepCache.cs", 135);
        IwAssert.IsTrue(this.m_surfaceTree == null, "m_surfaceTree == null", @"/Users/devuser/Developer/Avalonia_PwrSrf/SolidsSharp_Kernel/SolidsSharp/Performance/IwBrepCache.cs", 136);

        // The polyVertices and polyEdges lists below are created but not used by this method.
        IwExtent3d _bbox = new IwExtent3d();
        IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex>();
        IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
        if (optPolyFaces != null)
        {
            for (var pfIdx = 0; pfIdx < optPolyFaces.Size; pfIdx++)
            {
                var polyFace = optPolyFaces[pfIdx];
                if (!polyFace.IsSelectable)
                {
                    continue;
                }

                var expBbox = new IwExtent3d();
                polyFace.CalculateBoundingBox(ref expBbox);
                // The first face replaces the empty starting box instead of being unioned into it.
                // Later faces grow the box.
                if (pfIdx == 0)
                    _bbox = expBbox;
                else
                    _bbox.Union(expBbox, ref _bbox);
            }
        }

        if (optPolyEdges != null)
        {
            for (var peIdx = 0; peIdx < optPolyEdges.Size; peIdx++)
            {
                var polyEdge = optPolyEdges[peIdx];
                if (!polyEdge.IsSelectable)
                {
                    continue;
                }

                // For the root box only the two end points of an edge are added. The edge's full
                // box is used later, when the edge is inserted into its tree.
                _bbox.AddPoint3d(polyEdge.StartPoint);
                _bbox.AddPoint3d(polyEdge.EndPoint);
            }
        }

        if (optPolyVertices != null)
        {
            for (var pvIdx = 0; pvIdx < optPolyVertices.Size; pvIdx++)
            {
                var polyVertex = optPolyVertices[pvIdx];
                if (!polyVertex.IsSelectable)
                {
                    continue;
                }

                _bbox.AddPoint3d(polyVertex.Point);
            }
        }

        // The root box is padded by a tenth of its diagonal so that the tolerance-expanded item
        // boxes still fit inside it. For example, a 10×10×10 box has a diagonal of about 17.32, so
        // it gets 1.732 of padding.
        var diagonalLength = _bbox.DiagonalVector.Length();
        _bbox.ExpandAbsolute(0.1 * diagonalLength);

        // All three trees share the same padded root box, whether or not they will receive items.
        var vertexTree = new IwTree<IwAObject>(_bbox);
        var edgeTree = new IwTree<IwAObject>(_bbox);
        var faceTree = new IwTree<IwAObject>(_bbox);

        for (var pe = 0; optPolyEdges != null && pe < optPolyEdges.Size; pe++)
        {
            var polyEdge = optPolyEdges[pe];
            if (!polyEdge.IsSelectable)
            {
                continue;
            }

            var eb = new IwExtent3d();
            polyEdge.CalculateBoundingBox(ref eb);
            // Edge and vertex boxes are grown by the item's own tolerance. A query within that
            // tolerance of the geometry therefore still finds the item.
            eb.ExpandAbsolute(polyEdge.Tolerance);
            edgeTree.AddToSpatialTree(eb, polyEdge);
        }

        for (var pv = 0; optPolyVertices != null && pv < optPolyVertices.Size; pv++)
        {
            var polyVertex = optPolyVertices[pv];
            if (!polyVertex.IsSelectable)
            {
                continue;
            }

            var vb = new IwExtent3d(polyVertex.Point);
            vb.ExpandAbsolute(polyVertex.Tolerance);
            vertexTree.AddToSpatialTree(vb, polyVertex);
        }


        if (optPolyFaces != null)
        {
            for (var pf = 0; pf < optPolyFaces.Size; pf++)
            {
                var polyFace = optPolyFaces[pf];
                if (!polyFace.IsSelectable)
                {
                    continue;
                }

                // Face boxes are inserted as computed, without a tolerance expansion, unlike the
                // edge and vertex boxes above.
                var fb = new IwExtent3d();
                polyFace.CalculateBoundingBox(ref fb);
                faceTree.AddToSpatialTree(fb, polyFace);
            }
        }

        // The trees are assigned only after every insertion is finished. Readers of the properties
        // never see a partly filled tree from this method.
        m_vertexTree = vertexTree;
        m_curveTree = edgeTree;
        m_surfaceTree = faceTree;
    }

    /// <summary>
    /// Only faces are given, so the edges come from each selectable face through `GetPolyEdges`,
    /// and the vertices come from those edges' end points. The array must not be null, because its
    /// `Size` is read without a check.
    /// </summary>
    public void BuildPolyTrees(IwTArray<IwPolyFace> rPolyFaces)
    {
        IwAssert.IsTrue(this.m_vertexTree == null, "m_vertexTree == null", @"/Users/devuser/Developer/Avalonia_PwrSrf/SolidsSharp_Kernel/SolidsSharp/Performance/IwBrepCache.cs", 235);
        IwAssert.IsTrue(this.m_curveTree == null, "m_curveTree == null", @"/Users/devuser/Developer/Avalonia_PwrSrf/SolidsSharp_Kernel/SolidsSharp/Performance/IwBrepCache.cs", 236);
        IwAssert.IsTrue(this.m_surfaceTree == null, "m_surfaceTree == null", @"/Users/devuser/Developer/Avalonia_PwrSrf/SolidsSharp_Kernel/SolidsSharp/Performance/IwBrepCache.cs", 237);

        IwExtent3d _bbox = new IwExtent3d();
        var polyVertices = new IwTArray<IwPolyVertex>();
        var polyEdges = new IwTArray<IwPolyEdge>();
        // The root box covers only the faces. Edges and vertices taken from those faces lie within
        // their boxes, apart from any tolerance expansion.
        for (var pfIdx = 0; pfIdx < rPolyFaces.Size; pfIdx++)
        {
            var polyFace = rPolyFaces[pfIdx];
            if (!polyFace.IsSelectable)
            {
                continue;
            }

            var expBbox = new IwExtent3d();
            polyFace.CalculateBoundingBox(ref expBbox);
            if (pfIdx == 0)
                _bbox = expBbox;
            else
                _bbox.Union(expBbox, ref _bbox);

            // Each face's edges are appended one after another. An edge shared by two faces
            // therefore appears once for each face that lists it.
            var polyFaceEdges = new IwTArray<IwPolyEdge>();
            polyFace.GetPolyEdges(polyFaceEdges);
            polyEdges.Append(polyFaceEdges);
        }

        var diagonalLength = _bbox.DiagonalVector.Length();
        _bbox.ExpandAbsolute(0.1 * diagonalLength);

        var vertexTree = new IwTree<IwAObject>(_bbox);
        var edgeTree = new IwTree<IwAObject>(_bbox);
        var faceTree = new IwTree<IwAObject>(_bbox);

        // Each gathered edge is inserted along with its start and end vertex. A vertex used by
        // several edges is inserted once for each edge that reaches it.
        for (var pe = 0; pe < polyEdges.Size; pe++)
        {
            var polyEdge = polyEdges[pe];
            if (!polyEdge.IsSelectable)
            {
                continue;
            }

            var eb = new IwExtent3d();
            polyEdge.CalculateBoundingBox(ref eb);
            eb.ExpandAbsolute(polyEdge.Tolerance);
            edgeTree.AddToSpatialTree(eb, polyEdge);

            {
                // The vertex is inserted on behalf of its edge. The edge's `IsSelectable` check is
                // the only one applied, and the vertex's own flag is not read.
                var startVertex = polyEdge.StartVertex;
                var vb = new IwExtent3d(startVertex.Point);
                vb.ExpandAbsolute(startVertex.Tolerance);
                vertexTree.AddToSpatialTree(vb, startVertex);
            }

            {
                var endVertex = polyEdge.EndVertex;
                var vb = new IwExtent3d(endVertex.Point);
                vb.ExpandAbsolute(endVertex.Tolerance);
                vertexTree.AddToSpatialTree(vb, endVertex);
            }
        }


        // Faces are inserted last. The same `IsSelectable` filter as the first pass keeps the face
        // tree in step with the root box.
        for (var pf = 0; pf < rPolyFaces.Size; pf++)
        {
            var polyFace = rPolyFaces[pf];
            if (!polyFace.IsSelectable)
            {
                continue;
            }

            var fb = new IwExtent3d();
            polyFace.CalculateBoundingBox(ref fb);
            faceTree.AddToSpatialTree(fb, polyFace);
        }

        m_vertexTree = vertexTree;
        m_curveTree = edgeTree;
        m_surfaceTree = faceTree;
    }

    /// <summary>
    /// Only edges are given, so vertices come from their end points and the face tree is created
    /// but left empty. A non-null empty face tree lets `GetBBox` and other readers work without
    /// null checks.
    /// </summary>
    public void BuildPolyTrees(IwTArray<IwPolyEdge> rPolyEdges)
    {
        IwAssert.IsTrue(this.m_vertexTree == null, "m_vertexTree == null", @"/Users/devuser/Developer/Avalonia_PwrSrf/SolidsSharp_Kernel/SolidsSharp/Performance/IwBrepCache.cs", 318);
        IwAssert.IsTrue(this.m_curveTree == null, "m_curveTree == null", @"/Users/devuser/Developer/Avalonia_PwrSrf/SolidsSharp_Kernel/SolidsSharp/Performance/IwBrepCache.cs", 319);
        IwAssert.IsTrue(this.m_surfaceTree == null, "m_surfaceTree == null", @"/Users/devuser/Developer/Avalonia_PwrSrf/SolidsSharp_Kernel/SolidsSharp/Performance/IwBrepCache.cs", 320);

        IwExtent3d _bbox = new IwExtent3d();
        var polyVertices = new IwTArray<IwPolyVertex>();
        // The root box is the union of the selectable edges' boxes. As in the face overload, the
        // first index seeds the box instead of being unioned into it.
        for (var peIdx = 0; peIdx < rPolyEdges.Size; peIdx++)
        {
            var polyEdge = rPolyEdges[peIdx];
            if (!polyEdge.IsSelectable)
            {
                continue;
            }

            var expBbox = new IwExtent3d();
            polyEdge.CalculateBoundingBox(ref expBbox);
            if (peIdx == 0)
                _bbox = expBbox;
            else
                _bbox.Union(expBbox, ref _bbox);
        }

        var diagonalLength = _bbox.DiagonalVector.Length();
        _bbox.ExpandAbsolute(0.1 * diagonalLength);

        var vertexTree = new IwTree<IwAObject>(_bbox);
        var edgeTree = new IwTree<IwAObject>(_bbox);
        var faceTree = new IwTree<IwAObject>(_bbox);

        for (var pe = 0; pe < rPolyEdges.Size; pe++)
        {
            var polyEdge = rPolyEdges[pe];
            if (!polyEdge.IsSelectable)
            {
                continue;
            }

            var eb = new IwExtent3d();
            polyEdge.CalculateBoundingBox(ref eb);
            eb.ExpandAbsolute(polyEdge.Tolerance);
            // Each edge is inserted with a tolerance-grown box. Its two end vertices follow, each
            // in its own tolerance-grown box, and neither vertex's `IsSelectable` flag is checked.
            edgeTree.AddToSpatialTree(eb, polyEdge);

            var startVertex = polyEdge.StartVertex;
            var sb = new IwExtent3d(startVertex.Point);
            sb.ExpandAbsolute(startVertex.Tolerance);
            vertexTree.AddToSpatialTree(sb, startVertex);

            var endVertex = polyEdge.EndVertex;
            var eb2 = new IwExtent3d(endVertex.Point);
            eb2.ExpandAbsolute(endVertex.Tolerance);
            vertexTree.AddToSpatialTree(eb2, endVertex);
        }

        // Trees are assigned even when no edge was selectable. The caller then gets three empty
        // trees rather than null.
        m_vertexTree = vertexTree;
        m_curveTree = edgeTree;
        m_surfaceTree = faceTree;
    }

    /// <summary>
    /// Only vertices are given, so the edge and face trees stay empty. The root box is built from
    /// bare vertex points, without tolerance.
    /// </summary>
    public void BuildPolyTrees(IwTArray<IwPolyVertex> rPolyVerts)
    {
        IwAssert.IsTrue(this.m_vertexTree == null, "m_vertexTree == null", @"/Users/devuser/Developer/Avalonia_PwrSrf/SolidsSharp_Kernel/SolidsSharp/Performance/IwBrepCache.cs", 387);
        IwAssert.IsTrue(this.m_curveTree == null, "m_curveTree == null", @"/Users/devuser/Developer/Avalonia_PwrSrf/SolidsSharp_Kernel/SolidsSharp/Performance/IwBrepCache.cs", 388);
        IwAssert.IsTrue(this.m_surfaceTree == null, "m_surfaceTree == null", @"/Users/devuser/Developer/Avalonia_PwrSrf/SolidsSharp_Kernel/SolidsSharp/Performance/IwBrepCache.cs", 389);

        IwExtent3d _bbox = new IwExtent3d();
        var polyVertices = new IwTArray<IwPolyVertex>();
        for (var pvIdx = 0; pvIdx < rPolyVerts.Size; pvIdx++)
        {
            var polyVertex = rPolyVerts[pvIdx];
            if (!polyVertex.IsSelectable)
            {
                continue;
            }

            // A vertex's box is a single point. The root box grows only by whole points, and its
            // size comes entirely from the spread of the vertices plus the 10% padding below.
            var expBbox = new IwExtent3d(polyVertex.Point);
            if (pvIdx == 0)
                _bbox = expBbox;
            else
                _bbox.Union(expBbox, ref _bbox);
        }

        var diagonalLength = _bbox.DiagonalVector.Length();
        _bbox.ExpandAbsolute(0.1 * diagonalLength);

        var vertexTree = new IwTree<IwAObject>(_bbox);
        var edgeTree = new IwTree<IwAObject>(_bbox);
        // The edge and face trees are created only so that all three properties are non-null after
        // this call.
        var faceTree = new IwTree<IwAObject>(_bbox);

        for (var pv = 0; pv < rPolyVerts.Size; pv++)
        {
            var polyVertex = rPolyVerts[pv];
            if (!polyVertex.IsSelectable)
            {
                continue;
            }

            var vb = new IwExtent3d(polyVertex.Point);
            vb.ExpandAbsolute(polyVertex.Tolerance);
            vertexTree.AddToSpatialTree(vb, polyVertex);
        }

        m_vertexTree = vertexTree;
        m_curveTree = edgeTree;
        m_surfaceTree = faceTree;
    }

    /// <summary>
    /// This is the brep counterpart of the three-array poly overload. It has the same null-array
    /// and `IsSelectable` rules, but edge boxes come from the edge's curve over the edge's
    /// parameter interval.
    /// </summary>
    public void BuildBrepTrees(IwTArray<IwFace> optPolyFaces, IwTArray<IwEdge> optPolyEdges,
        IwTArray<IwVertex> optPolyVertices)
    {
        IwAssert.IsTrue(this.m_vertexTree == null, "m_vertexTree == null", @"/Users/devuser/Developer/Avalonia_PwrSrf/SolidsSharp_Kernel/SolidsSharp/Performance/IwBrepCache.cs", 449);
        IwAssert.IsTrue(this.m_curveTree == null, "m_curveTree == null", @"/Users/devuser/Developer/Avalonia_PwrSrf/SolidsSharp_Kernel/SolidsSharp/Performance/IwBrepCache.cs", 450);
        IwAssert.IsTrue(this.m_surfaceTree == null, "m_surfaceTree == null", @"/Users/devuser/Developer/Avalonia_PwrSrf/SolidsSharp_Kernel/SolidsSharp/Performance/IwBrepCache.cs", 451);

        IwExtent3d _bbox = new IwExtent3d();
        // Here the box is initialised first, and every item is unioned into it. No special case is
        // made for the first index, unlike the poly overloads.
        _bbox.Init();

        IwTArray<IwVertex> polyVertices = new IwTArray<IwVertex>();
        IwTArray<IwEdge> polyEdges = new IwTArray<IwEdge>();

        if (optPolyFaces != null)
        {
            for (var pfIdx = 0; pfIdx < optPolyFaces.Size; pfIdx++)
            {
                var polyFace = optPolyFaces[pfIdx];
                if (!polyFace.IsSelectable)
                {
                    continue;
                }

                var expBbox = new IwExtent3d();
                polyFace.CalculateBoundingBox(ref expBbox);
                _bbox.Union(expBbox, ref _bbox);
            }
        }

        if (optPolyEdges != null)
        {
            for (var peIdx = 0; peIdx < optPolyEdges.Size; peIdx++)
            {
                var polyEdge = optPolyEdges[peIdx];
                var expBbox = new IwExtent3d();
                if (!polyEdge.IsSelectable)
                {
                    continue;
                }

                // An edge's box is taken from its curve restricted to the edge's interval. The
                // result covers the trimmed part of the curve, not the whole curve.
                polyEdge.Curve.CalculateBoundingBox(polyEdge.Interval, ref expBbox);
                _bbox.Union(expBbox, ref _bbox);
            }
        }

        if (optPolyVertices != null)
        {
            for (var pvIdx = 0; pvIdx < optPolyVertices.Size; pvIdx++)
            {
                var polyVertex = optPolyVertices[pvIdx];
                if (!polyVertex.IsSelectable)
                {
                    continue;
                }

                _bbox.AddPoint3d(polyVertex.Point);
            }
        }

        // The root box gets the same padding of a tenth of its diagonal as the poly overloads.
        var diagonalLength = _bbox.DiagonalVector.Length();
        _bbox.ExpandAbsolute(0.1 * diagonalLength);

        var vertexTree = new IwTree<IwAObject>(_bbox);
        var edgeTree = new IwTree<IwAObject>(_bbox);
        var faceTree = new IwTree<IwAObject>(_bbox);

        for (var pe = 0; optPolyEdges != null && pe < optPolyEdges.Size; pe++)
        {
            var polyEdge = optPolyEdges[pe];
            if (!polyEdge.IsSelectable)
            {
                continue;
            }

            var eb = new IwExtent3d();
            // This is the same curve-over-interval box as in the sizing pass, now grown by the
            // edge's tolerance before insertion.
            polyEdge.Curve.CalculateBoundingBox(polyEdge.Interval, ref eb);
            eb.ExpandAbsolute(polyEdge.Tolerance);
            edgeTree.AddToSpatialTree(eb, polyEdge);
        }

        for (var pv = 0; optPolyVertices != null && pv < optPolyVertices.Size; pv++)
        {
            var polyVertex = optPolyVertices[pv];
            if (!polyVertex.IsSelectable)
            {
                continue;
            }

            var vb = new IwExtent3d(polyVertex.Point);
            vb.ExpandAbsolute(polyVertex.Tolerance);
            vertexTree.AddToSpatialTree(vb, polyVertex);
        }


        if (optPolyFaces != null)
        {
            for (var pf = 0; pf < optPolyFaces.Size; pf++)
            {
                var polyFace = optPolyFaces[pf];
                if (!polyFace.IsSelectable)
                {
                    continue;
                }

                var fb = new IwExtent3d();
                polyFace.CalculateBoundingBox(ref fb);
                faceTree.AddToSpatialTree(fb, polyFace);
            }
        }

        m_vertexTree = vertexTree;
        m_curveTree = edgeTree;
        m_surfaceTree = faceTree;
    }

    /// <summary>
    /// The trees are built from the model given to the constructor. A polybrep is indexed with
    /// parallel work and early return. A brep is indexed on one thread, and its curves and surfaces
    /// are stored instead of its edges and faces.
    /// </summary>
    public void BuildTrees()
    {
        // The constructor must have recognised the model, and no tree may exist yet.
        IwAssert.IsTrue(this.m_cpBrep != null || this.m_cpPolyBrep != null, "m_cpBrep != null || m_cpPolyBrep != null", @"/Users/devuser/Developer/Avalonia_PwrSrf/SolidsSharp_Kernel/SolidsSharp/Performance/IwBrepCache.cs", 547);
        IwAssert.IsTrue(this.m_vertexTree == null, "m_vertexTree == null", @"/Users/devuser/Developer/Avalonia_PwrSrf/SolidsSharp_Kernel/SolidsSharp/Performance/IwBrepCache.cs", 548);
        IwAssert.IsTrue(this.m_curveTree == null, "m_curveTree == null", @"/Users/devuser/Developer/Avalonia_PwrSrf/SolidsSharp_Kernel/SolidsSharp/Performance/IwBrepCache.cs", 549);
        IwAssert.IsTrue(this.m_surfaceTree == null, "m_surfaceTree == null", @"/Users/devuser/Developer/Avalonia_PwrSrf/SolidsSharp_Kernel/SolidsSharp/Performance/IwBrepCache.cs", 550);
        IwExtent3d bb = new IwExtent3d();
        if (m_cpBrep != null)
        {
            // A brep's box is grown by one hundred times the model tolerance before the
            // half-diagonal growth below.
            m_cpBrep.CalculateBoundingBox(ref bb, false);
            bb.ExpandAbsolute(m_cpBrep.Tolerance * 100);

            // The diagonal is captured before either point is added, so both sides grow by half of
            // the original diagonal. For example, an x range of 0..10 becomes −5..15, which
            // doubles the size on every axis.
            IwVector3d diagVec = bb.DiagonalVector;
            bb.AddPoint3d(bb.Max + 0.5 * diagVec);
            bb.AddPoint3d(bb.Min - 0.5 * diagVec);
        }
        else
        {
            // The polybrep path takes its box as computed, with no tolerance or diagonal padding.
            m_cpPolyBrep.CalculateBoundingBox(ref bb);
        }

        IwTArray<IwVertex> variableVertices;
        IwTArray<IwEdge> variableEdges;
        IwTArray<IwCEdge> variableCEdges;
        IwTArray<IwFace> variableFaces;
        IwTArray<IwCFace> variableCFaces;

        // The brep path uses leaf limits of 20, 20 and 10. The polybrep branch below raises all
        // three limits to 200 before any insertion.
        IwTree<IwAObject> pVertexTree = new IwTree<IwAObject>(bb);
        pVertexTree.MaxElementsPerNode = 20;
        IwTree<IwAObject> pCurveTree = new IwTree<IwAObject>(bb);
        pCurveTree.MaxElementsPerNode = 20;
        IwTree<IwAObject> pSurfaceTree = new IwTree<IwAObject>(bb);
        pSurfaceTree.MaxElementsPerNode = 10;

        // Build BVHs with multiple threads
        if (m_cpPolyBrep != null)
        {
            pVertexTree.MaxElementsPerNode = 200;
            pCurveTree.MaxElementsPerNode = 200;
            pSurfaceTree.MaxElementsPerNode = 200;
            // Three parallel tasks each fill a different tree, so no lock is needed between them.
            // `Parallel.For` returns only after all three tasks finish, which is why the trees can
            // be assigned right after it.
            Parallel.For(0, 3, (ii) =>
            {
                if (ii == 0)
                {
                    IwTArray<IwPolyVertex> polyVertex_a = new IwTArray<IwPolyVertex>();
                    m_cpPolyBrep.GetPolyVertices(polyVertex_a);
                    // The vertex tree is filled by this one task alone, in order, so its
                    // insertions need no lock.
                    for (int ii_1 = polyVertex_a.Size, polyVertexIdx = 0; polyVertexIdx < ii_1; ++polyVertexIdx)
                    {
                        IwPolyVertex pv = polyVertex_a[polyVertexIdx];
                        if (!pv.IsSelectable)
                        {
                            continue;
                        }

                        var vb = new IwExtent3d(pv.Point);
                        vb.ExpandAbsolute(pv.Tolerance);
                        pVertexTree.AddToSpatialTree(vb, pv);
                    }
                }

                if (ii == 1)
                {
                    IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                    m_cpPolyBrep.GetUniquePolyEdges(edges);

                    var nPolyCurves = edges.Size;
                    // Edges are boxed in parallel, but insertion into the single curve tree is
                    // serialised by locking on that tree. Insertion order can therefore differ
                    // from run to run.
                    Parallel.For(0, nPolyCurves, (j) =>
                    {
                        var pe = edges[j];
                        if (!pe.IsSelectable)
                        {
                            return;
                        }

                        IwExtent3d eb = new IwExtent3d();
                        pe.CalculateBoundingBox(ref eb);
                        eb.ExpandAbsolute(pe.Tolerance);

                        lock (pCurveTree)
                        {
                            pCurveTree.AddToSpatialTree(eb, pe);
                        }
                    });
                }

                if (ii == 2)
                {
                    IwTArray<IwPolyFace> sPolyFaces = new IwTArray<IwPolyFace>();
                    m_cpPolyBrep.GetPolyFaces(sPolyFaces);

                    var nPolyFaces = sPolyFaces.Size;
                    Parallel.For(0, nPolyFaces, (k) =>
                    {
                        var pf = sPolyFaces[k];
                        if (!pf.IsSelectable)
                        {
                            return;
                        }

                        var fb = new IwExtent3d();
                        pf.CalculateBoundingBox(ref fb);

                        // Only the insertion is locked. Computing the face box runs in parallel,
                        // outside the lock.
                        lock (pSurfaceTree)
                        {
                            pSurfaceTree.AddToSpatialTree(fb, pf);
                        }
                    });
                }
            });

            m_vertexTree = pVertexTree;
            m_curveTree = pCurveTree;
            m_surfaceTree = pSurfaceTree;

            // The early return keeps the brep code below from running with a null `m_cpBrep`.
            return;
        }

        variableVertices = new IwTArray<IwVertex>();
        m_cpBrep.GetVertices(variableVertices);


        // Every brep vertex is inserted. Brep vertices have no `IsSelectable` filter, unlike the
        // poly paths.
        for (int i = 0; i < variableVertices.Size; i++)
        {
            IwVertex pV = variableVertices[i];

            IwExtent3d vb = new IwExtent3d(pV.Point);
            vb.ExpandAbsolute(pV.Tolerance);
            pVertexTree.AddToSpatialTree(vb, pV);
        }

        variableEdges = new IwTArray<IwEdge>();
        m_cpBrep.GetEdges(variableEdges);

        for (int i = 0; i < variableEdges.Size; i++)
        {
            IwEdge pE = variableEdges[i];

            IwExtent3d eb = new IwExtent3d();
            IwCurve _curve = pE.Curve;

            // A curve is inserted only when this edge is its owner. The tree holds the curve
            // object, not the edge, and the edge's interval sets the box.
            if (_curve.Owner == pE)
            {
                _curve.CalculateBoundingBox(pE.Interval, ref eb);
                eb.ExpandAbsolute(pE.Tolerance);
                pCurveTree.AddToSpatialTree(eb, _curve);
            }
        }

        variableCEdges = new IwTArray<IwCEdge>();
        m_cpBrep.GetCEdges(variableCEdges);

        for (int i = 0; i < variableCEdges.Size; i++)
        {
            IwCEdge pE2 = variableCEdges[i];

            IwExtent3d eb = new IwExtent3d();
            IwCurve _curve = pE2.Curve;

            // Every `CEdge` curve is inserted with no owner check. Its box covers only the
            // `CEdge`'s interval, grown by its tolerance.
            _curve.CalculateBoundingBox(pE2.Interval, ref eb);
            eb.ExpandAbsolute(pE2.Tolerance);
            pCurveTree.AddToSpatialTree(eb, _curve);
        }

        // Surfaces
        variableFaces = new IwTArray<IwFace>();
        m_cpBrep.GetFaces(variableFaces);

        for (int i = 0; i < variableFaces.Size; i++)
        {
            IwFace pF = variableFaces[i];

            IwExtent3d fb = new IwExtent3d();
            IwSurface _surface = pF.Surface;

            // As with edges, a surface is inserted only by the face that owns it. Its box comes
            // from the face rather than from the whole surface.
            if (_surface.SurfaceOwner == pF)
            {
                pF.CalculateBoundingBox(ref fb);
                fb.ExpandAbsolute(pF.Tolerance);
                pSurfaceTree.AddToSpatialTree(fb, _surface);
            }
        }

        variableCFaces = new IwTArray<IwCFace>();
        m_cpBrep.GetCFaces(variableCFaces);

        for (int i = 0; i < variableCFaces.Size; i++)
        {
            IwCFace pF = variableCFaces[i];

            IwExtent3d fb = new IwExtent3d();
            IwSurface _surface = pF.Surface;

            // A `CFace`'s surface is boxed over the `CFace`'s UV domain, so only the used part of
            // the surface is covered.
            _surface.CalculateBoundingBox(pF.UVDomain, ref fb);
            fb.ExpandAbsolute(pF.Tolerance);
            pSurfaceTree.AddToSpatialTree(fb, _surface);
        }

        // Both paths store the trees only once every insertion is done.
        m_vertexTree = pVertexTree;
        m_curveTree = pCurveTree;
        m_surfaceTree = pSurfaceTree;

        return;
    }

    /// <summary>
    /// This returns the union of every element box in all three trees. If all three trees are
    /// empty it returns the unit cube from the origin to (1,1,1), so callers always get a box with
    /// non-zero size.
    /// </summary>
    public void GetBBox(out IwExtent3d bBox)
    {
        var bb = new IwExtent3d();
        bb.Init();
        ArrayList objList = this.m_vertexTree.GetObjectList();
        // All three trees must already exist, because each tree's object list is read without a
        // null check.
        if (objList.Count == 0 && this.m_curveTree.GetObjectList().Count == 0 && this.m_surfaceTree.GetObjectList().Count == 0)
        {
            bb.AddPoint3d(new IwVector3d(0.0, 0.0, 0.0));
            bb.AddPoint3d(new IwVector3d(1.0, 1.0, 1.0));
            bBox = bb;
            return;
        }

        for (var i = 0; i < objList.Count; i++)
        {
            // Each list entry is cast to a boxed node, and its stored box is read. The first
            // vertex entry seeds `bb` so that the box from `Init` is replaced rather than unioned.
            IwBoxedNode<IwAObject> treeNode = objList[i] as IwBoxedNode<IwAObject>;
            if (i == 0)
            {
                bb = treeNode.m_sBBox;
            }

            bb.Union(treeNode.m_sBBox, ref bb);
        }

        // Curve and surface boxes are unioned onto the running box. If the vertex tree was empty,
        // `bb` is still the box from `Init` at this point.
        objList = this.m_curveTree.GetObjectList();
        for (var j = 0; j < objList.Count; j++)
        {
            IwBoxedNode<IwAObject> treeNode = objList[j] as IwBoxedNode<IwAObject>;
            bb.Union(treeNode.m_sBBox, ref bb);
        }

        objList = this.m_surfaceTree.GetObjectList();
        for (var j = 0; j < objList.Count; j++)
        {
            IwBoxedNode<IwAObject> treeNode = objList[j] as IwBoxedNode<IwAObject>;
            bb.Union(treeNode.m_sBBox, ref bb);
        }

        bBox = bb;
    }

    public void Draw()
    {
    }
}
