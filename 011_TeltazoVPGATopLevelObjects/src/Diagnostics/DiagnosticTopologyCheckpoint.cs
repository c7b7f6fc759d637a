/*
 * Records a canonical description of a solid's topology and geometry into a
 * DiagnosticShapeCheckpoint, covering B-reps, sketches, subdivision poly-breps and meshes, with
 * names that do not depend on the order in which objects are enumerated. Brep first gives every
 * topology object a path-like name taken from unique ids or sorted content. It names them in a
 * fixed order so that later names can build on earlier ones. It then writes each object's links as
 * those names, and throws InvalidDataException when topology is missing, owned twice, outside the
 * inventory or orphaned. SubD and Mesh reduce their faces to cycles of vertex ids and share
 * ConnectivityCounts, a union-find pass that derives edge, boundary, non-manifold and component
 * counts. Nothing is kept between calls; all output goes to the checkpoint argument.
 */
#nullable enable

using System.Globalization;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SolidsSharp.Surface;

namespace Teltazo.VPGATopLevelObjects.Diagnostics;

internal static class DiagnosticTopologyCheckpoint
{
    /// <summary>
    /// Naming must finish before any record calls Ref, because Ref throws for unnamed objects. The
    /// passes therefore name vertices and edges, then faces and faceuses, shells, regions, loops
    /// with their loopuses and edgeuses, wire edgeuses and vertexuses, and only then write records
    /// and counts. Sorting by content keeps indices such as Shell[0] stable when the kernel returns
    /// the same topology in another order.
    /// </summary>
    internal static void Brep(DiagnosticShapeCheckpoint r, IwBrep? brep)
    {
        r.Text("Brep/Present", brep is not null);
        if (brep is null)
            return;
        using var vertices = brep.GetVertices();
        using var edges = brep.GetEdges();
        using var faces = brep.GetFaces();
        using var shells = brep.GetShells();
        using var regions = brep.GetRegions();
        using var compositeEdges = brep.GetCEdges();
        using var compositeFaces = brep.GetCFaces();
        // Keyed by object identity rather than Equals, so each topology object gets one entry
        // however its type defines equality; the faceuse count is later taken from these keys.
        var names = new Dictionary<object, string>(ReferenceEqualityComparer.Instance);
        // Naming an object again with the same name does nothing, so passes that reach one object
        // by different routes must derive identical names; a different name means two owners claim
        // it and throws.
        void Name(object? obj, string name)
        {
            if (obj is null)
                throw new InvalidDataException(name + ": missing topology.");
            if (names.TryGetValue(obj, out var old)) {
                if (old != name)
                    throw new InvalidDataException($"{name}: topology occurs under multiple owners ({old}).");
            }
            else names.Add(obj, name);
        }
        // A null link is written as "<null>" so optional links still produce a record, while a
        // non-null object that was never named throws.
        string Ref(object? obj)
        {
            if (obj is null)
                return "<null>";
            if (!names.TryGetValue(obj, out var name))
                throw new InvalidDataException("Topology reference points outside the Brep inventory: " + obj.GetType().Name);
            return name;
        }
        // A region's key is its void flag plus its shell names sorted ordinally, e.g.
        // "False:Shell[0],Shell[2]"; because it calls Ref, it can only run after every shell is
        // named.
        string RegionSignature(IwRegion region)
        {
            using var signatureShells = region.GetShells();
            return region.IsVoidRegion + ":" + string.Join(",", signatureShells.Select(Ref).Order(StringComparer.Ordinal));
        }

        // Vertices and edges take their names straight from UniqueId, so their enumeration order
        // does not matter.
        foreach (var v in vertices)
            Name(v, $"Vertex[{v.UniqueId}]");
        foreach (var e in edges)
            Name(e, $"Edge[{e.UniqueId}]");
        // Used both to register faceuses and, inside ShellSignature, to describe shells before the
        // shells themselves have names.
        string FaceuseName(IwFaceuse faceuse) => $"Face[{faceuse.Face.UniqueId}]/{faceuse.Orientation}";
        // A shell's content key is "vertex:" plus the vertex id for a vertex shell, "wire:" plus
        // sorted edge ids for a wire shell, and otherwise its ordinally sorted faceuse names; it
        // avoids Ref so it can run before shells are named.
        string ShellSignature(IwShell shell)
        {
            if (shell.IsVertexShell())
                return "vertex:" + shell.GetVertex().UniqueId;
            if (shell.IsWireShell()) {
                using var wireEdges = new IwTArray<IwEdge>();
                shell.GetWireEdges(wireEdges);
                return "wire:" + string.Join(",", wireEdges.Select(e => e.UniqueId).Order());
            }
            using var shellFaceuses = new IwTArray<IwFaceuse>();
            shell.GetFaceuses(shellFaceuses);
            return string.Join(",", shellFaceuses.Select(FaceuseName).Order(StringComparer.Ordinal));
        }
        // Each face must yield both a front and a rear faceuse; if either is null, Name throws
        // "missing topology".
        foreach (var face in faces) {
            Name(face, $"Face[{face.UniqueId}]");
            IwFaceuse front = default!, rear = default!;
            face.GetFaceuses(out front, out rear);
            Name(front, FaceuseName(front));
            Name(rear, FaceuseName(rear));
        }

        // Shells are indexed in ShellSignature order; OrderBy is stable, so shells with equal
        // signatures keep their relative inventory order.
        int shellIndex = 0;
        foreach (var shell in shells.OrderBy(ShellSignature, StringComparer.Ordinal))
            Name(shell, $"Shell[{shellIndex++}]");
        // Regions get indices only after every shell is named, since RegionSignature resolves
        // shell names through Ref.
        int regionIndex = 0;
        foreach (var region in regions.OrderBy(RegionSignature, StringComparer.Ordinal))
            Name(region, $"Region[{regionIndex++}]");
        foreach (var region in regions) {
            using var regionShells = region.GetShells();
            r.Text(Ref(region) + "/Shells", string.Join(",", regionShells.Select(Ref).Order(StringComparer.Ordinal)));
            r.Text(Ref(region) + "/Void", region.IsVoidRegion);
            r.Text(Ref(region) + "/BrepOwner", ReferenceEquals(region.Brep, brep));
        }
        foreach (var shell in shells) {
            r.Text(Ref(shell) + "/Region", Ref(shell.Region));
            r.Text(Ref(shell) + "/Contents", ShellSignature(shell));
        }

        // These sets gather loops and uses reached through faces, wires and vertices. The record
        // passes and the Count entries iterate them, and the orphan checks test membership in
        // them.
        var loops = new HashSet<IwLoop>();
        var loopuses = new HashSet<IwLoopuse>();
        var edgeuses = new HashSet<IwEdgeuse>();
        var vertexuses = new HashSet<IwVertexuse>();
        // Faces are visited in UniqueId order and their loops in LoopSignature order, so a name
        // such as "Face[3]/Loop[1]" depends only on content; LoopSignature is a local function
        // declared at the end of Brep and is callable here.
        foreach (var face in faces.OrderBy(f => f.UniqueId)) {
            using var faceLoops = face.GetLoops();
            int index = 0;
            foreach (var loop in faceLoops.OrderBy(LoopSignature, StringComparer.Ordinal)) {
                string faceuse = Ref(face) + "/Loop[" + index++ + "]";
                Name(loop, faceuse);
                loops.Add(loop);
                // Both loopuses of a loop are named under the loop and told apart by the
                // orientation of the faceuse each belongs to.
                loop.GetLoopuses(out var first, out var second);
                foreach (var loopuse in new[] { first, second }) {
                    var orientation = loopuse.Faceuse.Orientation;
                    string orientationName = orientation.ToString();
                    Name(loopuse, faceuse + "/" + orientationName);
                    loopuses.Add(loopuse);
                    using var loopEdgeuses = loopuse.GetEdgeuses();
                    // Edgeuses are numbered after sorting by edge id, then by their vertexuse's
                    // vertex id, then by orientation, not by cycle position; the cycle itself is
                    // recorded later through Next, Previous and the canonical Edges record.
                    var ordered = loopEdgeuses.OrderBy(e => e.Edge.UniqueId).ThenBy(e => e.Vertexuse.Vertex.UniqueId).ThenBy(e => e.Orientation).ToArray();
                    for (int i = 0; i < ordered.Length; i++) {
                        Name(ordered[i], $"{faceuse}/{orientationName}/Edgeuse[{i}]");
                        edgeuses.Add(ordered[i]);
                    }
                    // A vertex loopuse carries a single vertexuse instead of an edge cycle, so
                    // that vertexuse is named under the loopuse here.
                    if (loopuse.IsVertexLoopuse()) {
                        Name(loopuse.Vertexuse, faceuse + "/" + orientationName + "/Vertexuse");
                        vertexuses.Add(loopuse.Vertexuse);
                    }
                }
            }
        }
        // Loop edgeuses are already registered at this point. This pass adds each edge's
        // shell-owned uses, numbered by orientation, and then requires every use of the edge to be
        // in the collected set.
        foreach (var edge in edges) {
            using var wireEdgeuses = new IwTArray<IwEdgeuse>();
            edge.GetEdgeuses(wireEdgeuses);
            int index = 0;
            foreach (var edgeuse in wireEdgeuses.Where(e => e.IsShellEdgeuse()).OrderBy(e => e.Orientation)) {
                Name(edgeuse, Ref(edge) + "/WireUse[" + index++ + "]");
                edgeuses.Add(edgeuse);
            }
            foreach (var edgeuse in wireEdgeuses)
                if (!edgeuses.Contains(edgeuse))
                    throw new InvalidDataException(Ref(edge) + ": orphan edgeuse.");
        }
        // Each collected edgeuse names its vertexuse after itself; Name throws if the vertexuse is
        // null or was already named under another owner.
        foreach (var edgeuse in edgeuses) {
            Name(edgeuse.Vertexuse, Ref(edgeuse) + "/Vertexuse");
            vertexuses.Add(edgeuse.Vertexuse);
        }
        // Shell-owned vertexuses are the last unnamed kind. After naming them, every vertexuse of
        // a vertex must have been reached through an edgeuse, a vertex loopuse or a shell, or the
        // vertex is reported as holding an orphan.
        foreach (var vertex in vertices) {
            using var owned = new IwTArray<IwVertexuse>();
            vertex.GetVertexuses(owned);
            foreach (var vertexuse in owned) {
                if (vertexuse.IsShellVertexuse()) {
                    Name(vertexuse, Ref(vertexuse.Shell) + "/Vertexuse");
                    vertexuses.Add(vertexuse);
                }
                if (!vertexuses.Contains(vertexuse))
                    throw new InvalidDataException(Ref(vertex) + ": orphan vertexuse.");
            }
            r.Point(Ref(vertex) + "/Position", vertex.Point);
            r.Numbers(Ref(vertex) + "/Tolerance", new[] { vertex.Tolerance });
            r.Text(Ref(vertex) + "/Uses", string.Join(",", owned.Select(Ref).Order(StringComparer.Ordinal)));
        }

        // Each face writes both faceuses with their face, mate, shell, orientation and loopuse
        // names, then the face's tolerance, parameter domain, surface definition and surface
        // samples.
        foreach (var face in faces) {
            string faceRef = Ref(face);
            IwFaceuse front = default!, rear = default!;
            face.GetFaceuses(out front, out rear);
            foreach (var faceuse in new[] { front, rear }) {
                using var owned = new IwTArray<IwLoopuse>();
                faceuse.GetLoopuses(owned);
                r.Text(Ref(faceuse) + "/Face", Ref(faceuse.Face));
                r.Text(Ref(faceuse) + "/Mate", Ref(faceuse.OtherFaceuse));
                r.Text(Ref(faceuse) + "/Shell", Ref(faceuse.Shell));
                r.Text(Ref(faceuse) + "/Orientation", faceuse.Orientation);
                r.Text(Ref(faceuse) + "/Loops", string.Join(",", owned.Select(Ref).Order(StringComparer.Ordinal)));
            }
            r.Numbers(faceRef + "/Tolerance", new[] { face.Tolerance });
            r.Domain(faceRef + "/Domain", face.UVDomain);
            // When a face has no surface, the label ends after "SurfaceID " and SurfaceSamples
            // returns without sampling.
            r.Labels[faceRef + "/Surface"] = "IwSurface SurfaceID " + face.Surface?.SurfaceID;
            DiagnosticGeometryDefinition.Append(r, faceRef + "/Surface", face.Surface);
            SurfaceSamples(r, faceRef + "/Surface", face.Surface, face.UVDomain);
        }
        foreach (var loopuse in loopuses) {
            string name = Ref(loopuse);
            r.Text(name + "/Loop", Ref(loopuse.Loop));
            r.Text(name + "/Faceuse", Ref(loopuse.Faceuse));
            r.Text(name + "/Mate", Ref(loopuse.OtherLoopuse));
            r.Text(name + "/Orientation", loopuse.Orientation);
            r.Text(name + "/VertexLoop", loopuse.IsVertexLoopuse());
            using var owned = loopuse.GetEdgeuses();
            // CanonicalCycle keeps the order of the loopuse's edgeuses but removes any dependence
            // on which edgeuse GetEdgeuses lists first.
            r.Text(name + "/Edges", CanonicalCycle(owned.Select(Ref).ToArray()));
        }
        foreach (var edgeuse in edgeuses) {
            string name = Ref(edgeuse);
            r.Text(name + "/Edge", Ref(edgeuse.Edge));
            r.Text(name + "/Mate", Ref(edgeuse.Mate));
            r.Text(name + "/Radial", Ref(edgeuse.Radial));
            r.Text(name + "/Orientation", edgeuse.Orientation);
            // The owner is the loopuse for loop edgeuses and the shell otherwise; Next and
            // Previous are written only for loop edgeuses.
            r.Text(name + "/Owner", edgeuse.IsLoopEdgeuse() ? Ref(edgeuse.Loopuse) : Ref(edgeuse.Shell));
            r.Text(name + "/Vertexuse", Ref(edgeuse.Vertexuse));
            if (edgeuse.IsLoopEdgeuse()) {
                r.Text(name + "/Next", Ref(edgeuse.CCWEdgeuse));
                r.Text(name + "/Previous", Ref(edgeuse.CWEdgeuse));
            }
            DiagnosticGeometryDefinition.Append(r, name + "/UVTrim", edgeuse.UVTrimCurvePointer);
        }
        foreach (var vertexuse in vertexuses) {
            r.Text(Ref(vertexuse) + "/Vertex", Ref(vertexuse.Vertex));
            // Ownership is tested in the order edgeuse, loopuse, then shell, and the first match
            // is written.
            r.Text(Ref(vertexuse) + "/Owner", vertexuse.IsEdgeVertexuse() ? Ref(vertexuse.Edgeuse) : vertexuse.IsLoopVertexuse() ? Ref(vertexuse.Loopuse) : Ref(vertexuse.Shell));
        }
        foreach (var edge in edges) {
            string name = Ref(edge);
            r.Text(name + "/Start", Ref(edge.StartVertex));
            r.Text(name + "/End", Ref(edge.EndVertex));
            r.Numbers(name + "/Tolerance", new[] { edge.Tolerance });
            DiagnosticGeometryDefinition.Append(r, name + "/Curve", edge.Curve);
            DiagnosticGeometryDefinition.CurveSamples(r, name + "/Curve", edge.Curve, edge.Interval);
        }
        // Faceuses have no inventory of their own, so their count is taken from the objects
        // registered in the name map.
        r.Text("Count/Regions", regions.Count);
        r.Text("Count/Shells", shells.Count);
        r.Text("Count/Faces", faces.Count);
        r.Text("Count/Faceuses", names.Keys.OfType<IwFaceuse>().Count());
        r.Text("Count/Loops", loops.Count);
        r.Text("Count/Loopuses", loopuses.Count);
        r.Text("Count/Edges", edges.Count);
        r.Text("Count/Edgeuses", edgeuses.Count);
        r.Text("Count/Vertices", vertices.Count);
        r.Text("Count/Vertexuses", vertexuses.Count);
        // A curve or surface shared by several edges or faces counts once, under the objects'
        // default equality.
        r.Text("Count/Curves", edges.Where(e => e.Curve is not null).Select(e => e.Curve!).Distinct().Count());
        r.Text("Count/Surfaces", faces.Where(f => f.Surface is not null).Select(f => f.Surface!).Distinct().Count());
        r.Text("Count/CompositeEdges", compositeEdges.Count);
        r.Text("Count/CompositeFaces", compositeFaces.Count);
        var compositeEdgeMembers = new List<string>();
        // Composite edge member ids are joined in GetSortedEdges order without re-sorting, while
        // composite face members below are sorted numerically; in both cases the per-composite
        // strings are then sorted ordinally and joined with ";".
        foreach (var cedge in compositeEdges) {
            using var members = cedge.GetSortedEdges();
            compositeEdgeMembers.Add(string.Join(",", members.Select(e => e.UniqueId)));
        }
        r.Text("CompositeEdges/Members", string.Join(";", compositeEdgeMembers.Order(StringComparer.Ordinal)));
        var compositeFaceMembers = new List<string>();
        foreach (var cface in compositeFaces) {
            using var members = new IwTArray<IwFace>();
            cface.GetFaces(members);
            compositeFaceMembers.Add(string.Join(",", members.Select(f => f.UniqueId).Order()));
        }
        r.Text("CompositeFaces/Members", string.Join(";", compositeFaceMembers.Order(StringComparer.Ordinal)));
        // Looks only at the first loopuse: a vertex loop gives "vertex:" plus its vertex id, and
        // any other loop gives its edge ids sorted numerically, e.g. edges 9, 2, 5 give "2,5,9".
        string LoopSignature(IwLoop loop)
        {
            loop.GetLoopuses(out var a, out _);
            if (a.IsVertexLoopuse())
                return "vertex:" + a.Vertexuse.Vertex.UniqueId;
            using var useEdges = a.GetEdgeuses();
            return string.Join(",", useEdges.Select(e => e.Edge.UniqueId).Order());
        }
    }
    /// <summary>
    /// Rotates a cycle to start at its ordinally smallest item while keeping the order:
    /// ["b","a","c"] gives first index 1 and "a,c,b". Ties pick the earliest index because OrderBy
    /// is stable, and an empty cycle gives "".
    /// </summary>
    private static string CanonicalCycle(string[] items)
    {
        if (items.Length == 0)
            return "";
        int first = Enumerable.Range(0, items.Length).OrderBy(i => items[i], StringComparer.Ordinal).First();
        return string.Join(",", Enumerable.Range(0, items.Length).Select(i => items[(first + i) % items.Length]));
    }
    /// <summary>
    /// Samples a 5×5 grid at fractions 0, 0.25, 0.5, 0.75 and 1 in each direction; domain.Evaluate
    /// turns each fraction pair into a parameter pair on the face's domain.
    /// </summary>
    private static void SurfaceSamples(DiagnosticShapeCheckpoint r, string path, IwSurface? surface, IwExtent2d domain)
    {
        if (surface is null) return;
        for (int iu = 0; iu <= 4; iu++)
            for (int iv = 0; iv <= 4; iv++) {
                var uv = domain.Evaluate(iu / 4d, iv / 4d);
                // By how the results are written, [0,0] holds the point, [1,0] the u partial and
                // [0,1] the v partial.
                var derivatives = new IwVector3d[2, 2];
                // The two boolean arguments are false on the first row or column of the grid (iu
                // or iv zero) and true everywhere else.
                surface.Evaluate(uv, 1, 1, iu != 0, iv != 0, true, derivatives);
                string sample = $"{path}/Sample[{iu},{iv}]";
                r.Point(sample + "/Point", derivatives[0, 0]);
                r.Point(sample + "/Du", derivatives[1, 0]);
                r.Point(sample + "/Dv", derivatives[0, 1]);
                var cross = derivatives[1, 0] * derivatives[0, 1];
                // A product of the partials with squared length at most 1e-12 (length at most
                // 1e-6) marks the sample as not regular, and no normal is written for it.
                bool regular = cross.LengthSquared() > 1e-12;
                r.Text(sample + "/Regular", regular);
                if (regular) {
                    cross.Unitize();
                    r.Point(sample + "/Normal", cross);
                }
            }
    }
    /// <summary>
    /// Unlike Brep, Sketch has no naming pass: each vertex, edge and face is keyed directly by its
    /// UniqueId, and a null start or end vertex is passed on as a null id.
    /// </summary>
    internal static void Sketch(DiagnosticShapeCheckpoint r, IwSketch? sketch)
    {
        r.Text("Sketch/Present", sketch is not null);
        if (sketch is null) return;
        using var vertices = sketch.GetVertices();
        using var edges = sketch.GetEdges();
        using var faces = sketch.GetFaces();
        r.Text("Count/Vertices", vertices.Count);
        r.Text("Count/Edges", edges.Count);
        r.Text("Count/Faces", faces.Count);
        using var constraints = sketch.GetConstraints();
        using var dimensions = sketch.GetDimensions();
        using var primitives = sketch.GetPrimitives();
        r.Text("Count/Constraints", constraints.Count);
        r.Text("Count/Dimensions", dimensions.Count);
        r.Text("Count/Primitives", primitives.Count);
        foreach (var vertex in vertices) r.Point($"Vertex[{vertex.UniqueId}]/Position", vertex.Point);
        foreach (var edge in edges) {
            string name = $"Edge[{edge.UniqueId}]";
            r.Text(name + "/Start", edge.StartVertex?.UniqueId);
            r.Text(name + "/End", edge.EndVertex?.UniqueId);
            DiagnosticGeometryDefinition.Append(r, name + "/Curve", edge.Curve);
            DiagnosticGeometryDefinition.CurveSamples(r, name + "/Curve", edge.Curve, edge.TrimInterval);
        }
        int loops = 0;
        foreach (var face in faces) {
            string name = $"Face[{face.UniqueId}]";
            r.Text(name + "/Loops", string.Join(",", face.Loops));
            loops += face.Loops.Count;
            // Each referenced GUID resolves first to a sketch edge's UniqueId and otherwise to
            // "primitive:" plus a primitive's UniqueId; if neither lookup succeeds, the throw
            // expression raises InvalidDataException.
            r.Text(name + "/Edges", string.Join(",", face.ReferenceEdgeIDs.Select(id =>
                sketch.GetEdgeFromGuid(id)?.UniqueId.ToString() ??
                (sketch.GetPrimitiveFromGuid(id)?.UniqueId is int primitive ? "primitive:" + primitive : throw new InvalidDataException(name + ": unresolved edge/primitive.")))));
            r.Text(name + "/Orientations", string.Join(",", face.ReferenceCurveOrientations));
            r.Text(name + "/PrimitiveIndices", string.Join(",", face.ReferenceEdgePrimitiveIndex));
            using var intervals = face.ReferenceCurveIntervals;
            for (int i = 0; i < intervals.Count; i++)
                r.Interval(name + "/Interval[" + i + "]", intervals[i]);
        }
        r.Text("Count/Loops", loops);
    }

    /// <summary>
    /// Writes counts, vertex positions, each stored directed edge's links by id and each face loop,
    /// then derives connectivity twice: from vertex cycles through ConnectivityCounts, and from
    /// radial traversal of the stored edges.
    /// </summary>
    internal static void SubD(DiagnosticShapeCheckpoint r, IwPolyBrep? mesh)
    {
        r.Text("SubD/Present", mesh is not null);
        if (mesh is null) return;
        using var vertices = mesh.GetPolyVertices();
        using var edges = mesh.GetPolyEdges();
        using var faces = mesh.GetPolyFaces();
        using var regions = new IwTArray<IwPolyRegion>();
        mesh.GetPolyRegions(regions);
        using var shells = mesh.GetPolyShells();
        r.Text("Count/Vertices", vertices.Count);
        r.Text("Count/DirectedEdges", edges.Count);
        r.Text("Count/Faces", faces.Count);
        r.Text("Count/Regions", regions.Count);
        r.Text("Count/Shells", shells.Count);
        foreach (var vertex in vertices) {
            r.Point($"Vertex[{vertex.UniqueId}]/Position", vertex.Point);
            using var outgoing = new IwTArray<IwPolyEdge>();
            vertex.GetStartingPolyEdges(outgoing);
            r.Text($"Vertex[{vertex.UniqueId}]/OutgoingEdges", string.Join(",", outgoing.Select(e => e.UniqueId).Order()));
        }
        foreach (var edge in edges) {
            string name = $"Edge[{edge.UniqueId}]";
            r.Text(name + "/Start", edge.StartVertex?.UniqueId);
            r.Text(name + "/End", edge.EndVertex?.UniqueId);
            r.Text(name + "/Next", edge.CCWPolyEdge?.UniqueId);
            r.Text(name + "/Radial", edge.Radial?.UniqueId);
            r.Text(name + "/Previous", edge.CWPolyEdge?.UniqueId);
            r.Text(name + "/Face", edge.PolyFace?.UniqueId);
        }
        // Each face loop contributes the start vertex ids of its edges, in the loop's edge order,
        // as one cycle for ConnectivityCounts.
        var loopSignatures = new List<int[]>();
        int loopCount = 0;
        foreach (var face in faces) {
            using var faceLoops = face.GetPolyLoops();
            loopCount += faceLoops.Count;
            int index = 0;
            foreach (var loop in faceLoops) {
                string name = $"Face[{face.UniqueId}]/Loop[{index++}]";
                using var boundary = new IwTArray<IwPolyEdge>();
                loop.GetPolyEdges(boundary);
                r.Text(name + "/Boundary", CanonicalCycle(boundary.Select(e => e.UniqueId.ToString()).ToArray()));
                r.Text(name + "/Orientation", loop.Orientation);
                r.Text(name + "/Closed", loop.m_bClosed);
                r.Text(name + "/VertexLoop", loop.IsVertexLoop());
                if (loop.IsVertexLoop())
                    r.Text(name + "/Vertex", loop.GetSingleLoopVertex()?.UniqueId);
                loopSignatures.Add(boundary.Select(e => e.StartVertex.UniqueId).ToArray());
            }
        }
        r.Text("Count/Loops", loopCount);
        // Wire edges have no face, so each one is added as a two-vertex cycle that
        // ConnectivityCounts walks both ways: [5,7] adds (5,7) and then (7,5), both under key
        // (5,7) with count 2, so a lone wire edge is not tallied as a boundary edge.
        loopSignatures.AddRange(edges.Where(e => e.IsWire()).Select(e => new[] { e.StartVertex.UniqueId, e.EndVertex.UniqueId }));

        ConnectivityCounts(r, vertices.Select(v => v.UniqueId), loopSignatures);

        // IMPORTANT: edges may already contain their radial owner. Count one undirected edge once
        // by traversing every radial of every unvisited directed storage record.
        var seen = new HashSet<IwPolyEdge>();
        // The classification is exclusive and is checked in the order wire, lamina, non-manifold;
        // an edge that matches none of these only adds to unique.
        int unique = 0, wire = 0, boundaryEdges = 0, nonManifold = 0;
        foreach (var edge in edges) {
            if (seen.Contains(edge)) continue;
            using var radials = new IwTArray<IwPolyEdge>();
            edge.GetAllRadials(radials);
            seen.Add(edge); seen.UnionWith(radials);
            unique++;
            if (edge.IsWire())
                wire++;
            else if (edge.IsLamina())
                boundaryEdges++;
            else if (edge.IsNonManifold())
                nonManifold++;
        }
        // These radial-based counts go straight into Structure under the same key names that
        // ConnectivityCounts passes to r.Text, while the wire count goes through r.Text.
        r.Structure["Count/UniqueEdges"] = unique.ToString(CultureInfo.InvariantCulture);
        r.Structure["Count/BoundaryEdges"] = boundaryEdges.ToString(CultureInfo.InvariantCulture);
        r.Structure["Count/NonManifoldEdges"] = nonManifold.ToString(CultureInfo.InvariantCulture);
        r.Text("Count/WireEdges", wire);
    }

    /// <summary>
    /// Reads body.Mesh, dumps the vertex positions and face count, feeds each face's vertex-index
    /// list into ConnectivityCounts with vertex ids 0 to count-1, and records the face groups with
    /// their implicit surfaces.
    /// </summary>
    internal static void Mesh(DiagnosticShapeCheckpoint r, VPGAMeshObject body)
    {
        IwMesh? mesh = body.Mesh;
        r.Text("Mesh/Present", mesh is not null);
        if (mesh is null) return;
        r.Text("Count/Vertices", mesh.VertexPoints.Count);
        r.Text("Count/Faces", mesh.NumberOfFaces);
        // Positions are flattened into one array, e.g. two vertices give six numbers: x0, y0, z0,
        // x1, y1, z1.
        r.Numbers("VertexPositions/Coordinates", mesh.VertexPoints.SelectMany(p => new[] { p.x, p.y, p.z }).ToArray());
        var loops = new List<int[]>();
        using var positions = new IwTArray<IwVector3d>();
        using var indices = new IwTArray<int>();
        // The positions and indices arrays are reused for every face; ToArray copies the indices
        // so that later calls refilling the array do not change loops already stored.
        for (int i = 0; i < mesh.NumberOfFaces; i++) {
            mesh.GetFacePointsAndIndices(i, positions, indices);
            loops.Add(indices.ToArray());
        }
        ConnectivityCounts(r, Enumerable.Range(0, mesh.VertexPoints.Count), loops);
        // A group whose FacesInGroup is null sorts as an empty membership string, and groups with
        // equal membership keep their discovery order.
        if (mesh.FaceGroupContainer is not null) {
            // Sort by membership so equivalent containers with different node
            // discovery order are not seen as changed geometry.
            var groups = mesh.FaceGroupContainer.GetChildrenRecursive<MeshFaceGroup>()
                .OrderBy(g => string.Join(",", (g.FacesInGroup ?? new HashSet<int>()).Order()), StringComparer.Ordinal).ToArray();
            r.Text("Count/FaceGroups", groups.Length);
            for (int i = 0; i < groups.Length; i++)
                DiagnosticGeometryDefinition.Append(r, "FaceGroup[" + i + "]/Surface", groups[i].ImplicitSurface);
        }
    }
    /// <summary>
    /// Union-find with path halving over the given vertex ids: each consecutive pair in a face
    /// cycle, including last to first, is one occurrence of an undirected edge and joins the two
    /// vertices' sets. For faces [0,1,2] and [2,1,3], the edges are (0,1), (1,2) twice, (0,2),
    /// (1,3) and (2,3), giving 5 unique, 4 boundary, 0 non-manifold and 1 component.
    /// </summary>
    private static void ConnectivityCounts(DiagnosticShapeCheckpoint r, IEnumerable<int> vertexIds, List<int[]> faces)
    {
        // Every vertex starts as its own root, and vertices never named by a face stay separate
        // components; duplicate ids make ToDictionary throw ArgumentException.
        var parent = vertexIds.ToDictionary(v => v, v => v);
        // Throws for an id not among vertexIds; otherwise each step points v at its grandparent,
        // which flattens the path for later lookups.
        int Find(int v) { if (!parent.ContainsKey(v)) throw new InvalidDataException("Face references missing vertex " + v); while (parent[v] != v) { parent[v] = parent[parent[v]]; v = parent[v]; } return v; }
        var edgeCounts = new Dictionary<(int A, int B), int>();
        foreach (var face in faces)
            for (int i = 0; i < face.Length; i++) {
                // The wrap-around index closes the cycle, so a one-vertex face yields the key
                // (a,a) and an empty face adds nothing.
                int a = face[i], b = face[(i + 1) % face.Length], ra = Find(a), rb = Find(b);
                if (ra != rb) parent[ra] = rb;
                // The key is ordered smallest id first, so (7,5) and (5,7) count as one undirected
                // edge.
                var key = a <= b ? (a, b) : (b, a);
                edgeCounts[key] = edgeCounts.GetValueOrDefault(key) + 1;
            }
        r.Text("Count/UniqueEdges", edgeCounts.Count);
        // A count of exactly 2 is an ordinary two-sided edge; 1 is a boundary edge and anything
        // above 2 is non-manifold.
        r.Text("Count/BoundaryEdges", edgeCounts.Count(e => e.Value == 1));
        r.Text("Count/NonManifoldEdges", edgeCounts.Count(e => e.Value > 2));
        // Keys are copied first because Find rewrites parent entries while the roots are
        // collected.
        r.Text("Count/ConnectedComponents", parent.Keys.ToArray().Select(Find).Distinct().Count());
    }

    /// <summary>
    /// Gives the same string as FaceuseName inside Brep.
    /// </summary>
    internal static string DescribeFaceuse(IwFaceuse faceuse)
        => "Face[" + faceuse.Face.UniqueId + "]/" + faceuse.Orientation;
    /// <summary>
    /// Gives the same content key as ShellSignature inside Brep: the vertex id, the sorted wire
    /// edge ids, or the sorted faceuse names.
    /// </summary>
    internal static string DescribeShell(IwShell shell)
    {
        if (shell.IsVertexShell())
            return "vertex:" + shell.GetVertex().UniqueId;
        if (shell.IsWireShell())
        {
            using var wire = new IwTArray<IwEdge>();
            shell.GetWireEdges(wire);
            return "wire:" + string.Join(",", wire.Select(e => e.UniqueId).Order());
        }
        using var faceuses = new IwTArray<IwFaceuse>();
        shell.GetFaceuses(faceuses);
        return string.Join(",", faceuses.Select(DescribeFaceuse).Order(StringComparer.Ordinal));
    }
    /// <summary>
    /// Gives the same key as LoopSignature inside Brep and, like it, reads only the first loopuse.
    /// </summary>
    internal static string DescribeLoop(IwLoop loop)
    {
        loop.GetLoopuses(out var loopuse, out _);
        if (loopuse.IsVertexLoopuse())
            return "vertex:" + loopuse.Vertexuse.Vertex.UniqueId;
        using var edgeuses = loopuse.GetEdgeuses();
        return string.Join(",", edgeuses.Select(e => e.Edge.UniqueId).Order());
    }
}
