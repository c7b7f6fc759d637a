/*
 * Builds one typed entity object from a STEP data record that has already been split into a
 * numeric id, a type name and a list of raw parameter strings. A single switch on the upper-cased
 * type name chooses a constructor. The branch then reads attributes by their position in the list,
 * guarding most reads with a Count check so that short records leave later attributes unassigned.
 * Text, numbers, flags, lists and references are turned into values by the Parse helpers. Links to
 * other records are kept as numeric ids handed to SetReferences (or, in a few branches, to fields
 * or other setters) rather than as object links. Type names without a branch become a generic
 * record that keeps the raw parameter text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Parser for STEP (ISO-10303) .step/.stp files.
    /// </summary>
    public partial class StepFileParser
    {
        /// <summary>
        /// Creates a STEP entity object based on its type name and parameters.
        /// </summary>
        /// <param name="id">The entity ID</param>
        /// <param name="entityType">The entity type name</param>
        /// <param name="parameters">The raw parameter strings from the STEP file</param>
        /// <returns>The created StepEntity object</returns>
        private StepEntity CreateStepEntity(long id, string entityType, List<string> parameters)
        {
            // Matching is on the upper-cased name, so type names of any case reach the same
            // branch. Anything not listed falls through to the generic record at the end.
            switch (entityType.ToUpperInvariant())
            {
                // ==================== Product Core Entities ====================
                case "PRODUCT":
                    // Each attribute is read only when the list is long enough to reach its
                    // position. A record with two parameters sets Id_Product and Name, and leaves
                    // Description and the references unassigned. Position 3 is read as a list of
                    // references, not as a single id, so SetReferences receives every id found in
                    // that list.
                    var product = new Product(id);
                    if (parameters.Count > 0) product.Id_Product = ParseString(parameters[0]);
                    if (parameters.Count > 1) product.Name = ParseString(parameters[1]);
                    if (parameters.Count > 2) product.Description = ParseString(parameters[2]);
                    if (parameters.Count > 3) product.SetReferences(ParseEntityReferenceList(parameters[3]));
                    return product;

                case "PRODUCT_DEFINITION":
                    var productDef = new ProductDefinition(id);
                    // Unlike the description at position 1, the id at position 0 has no "$" test,
                    // so an unset id is still passed to ParseString.
                    if (parameters.Count > 0) productDef.Id_Definition = ParseString(parameters[0]);
                    // An unset description ("$") is not parsed and keeps its default value.
                    if (parameters.Count > 1 && parameters[1].Trim() != "$") productDef.Description = ParseString(parameters[1]);
                    // The two single references at positions 2 and 3 are handed over in one call,
                    // so neither is recorded on its own. With only positions 0 and 1 present, the
                    // definition carries no references.
                    if (parameters.Count >= 3) productDef.SetReferences(ParseEntityReference(parameters[2]), ParseEntityReference(parameters[3]));
                    return productDef;

                case "PRODUCT_DEFINITION_FORMATION":
                    // Same id and description handling as PRODUCT_DEFINITION, including the "$"
                    // skip for the description, but only one reference is read, from position 2.
                    var pdf = new ProductDefinitionFormation(id);
                    if (parameters.Count > 0) pdf.Id_Formation = ParseString(parameters[0]);
                    if (parameters.Count > 1 && parameters[1].Trim() != "$") pdf.Description = ParseString(parameters[1]);
                    if (parameters.Count > 2) pdf.SetReferences(ParseEntityReference(parameters[2]));
                    return pdf;

                case "PRODUCT_DEFINITION_FORMATION_WITH_SPECIFIED_SOURCE":
                    // Shares the layout of PRODUCT_DEFINITION_FORMATION for positions 0 to 2 and
                    // adds one text attribute after the reference.
                    var pdfws = new ProductDefinitionFormationWithSpecifiedSource(id);
                    if (parameters.Count > 0) pdfws.Id_Formation = ParseString(parameters[0]);
                    if (parameters.Count > 1 && parameters[1].Trim() != "$") pdfws.Description = ParseString(parameters[1]);
                    if (parameters.Count > 2) pdfws.SetReferences(ParseEntityReference(parameters[2]));
                    // MakeOrBuy is read at position 3 only after the reference, so a
                    // four-parameter record fills every attribute this branch knows and a
                    // three-parameter record leaves MakeOrBuy unassigned.
                    if (parameters.Count > 3) pdfws.MakeOrBuy = ParseString(parameters[3]);
                    return pdfws;

                case "PRODUCT_DEFINITION_SHAPE":
                    // The object is built from the ProductDefinitidorviRia class. Name,
                    // description and one reference come from positions 0 to 2, and the
                    // description here is passed to ParseString even when it is "$", unlike the
                    // product definition branches above.
                    var pdShape = new ProductDefinitidorviRia(id);
                    if (parameters.Count > 0) pdShape.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) pdShape.Description = ParseString(parameters[1]);
                    if (parameters.Count > 2) pdShape.SetReferences(ParseEntityReference(parameters[2]));
                    return pdShape;

                case "NEXT_ASSEMBLY_USAGE_OCCURRENCE":
                    // Three text attributes come first (id, name, description), then two single
                    // references at positions 3 and 4, then the reference designator at position
                    // 5.
                    var nauo = new NextAssemblyUsageOccurrence(id);
                    if (parameters.Count > 0) nauo.Id_Nauo = ParseString(parameters[0]);
                    if (parameters.Count > 1) nauo.Name = ParseString(parameters[1]);
                    if (parameters.Count > 2) nauo.Description = ParseString(parameters[2]);
                    // Both references are set in one call, so a record that stops after position 3
                    // records no references.
                    if (parameters.Count >= 4) nauo.SetReferences(ParseEntityReference(parameters[3]), ParseEntityReference(parameters[4]));
                    // The designator is read independently of the reference call, so it is
                    // assigned whenever position 5 exists.
                    if (parameters.Count > 5) nauo.ReferenceDesignator = ParseString(parameters[5]);
                    return nauo;

                // ==================== Shape Representation Entities ====================
                case "MANIFOLD_SOLID_BREP":
                    // Name at position 0 and one reference at position 1. Any further parameters
                    // are not read.
                    var brep = new ManifoldSolidBrep(id);
                    if (parameters.Count > 0) brep.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) brep.SetReferences(ParseEntityReference(parameters[1]));
                    return brep;

                case "CLOSED_SHELL":
                case "OPEN_SHELL":
                    // The original type name is passed to the constructor, which keeps closed
                    // shells apart from open ones in the shared Shell type.
                    var shell = new Shell(id, entityType);
                    if (parameters.Count > 0) shell.Name = ParseString(parameters[0]);
                    // Position 1 is read as a reference list, so a shell with any number of faces
                    // is stored as one list of ids in file order.
                    if (parameters.Count > 1) shell.SetReferences(ParseEntityReferenceList(parameters[1]));
                    return shell;

                case "ADVANCED_FACE":
                    var face = new Face(id);
                    if (parameters.Count > 0) face.Name = ParseString(parameters[0]);
                    // The bounds list is at position 1 and the face geometry at position 2.
                    // SameSense follows at position 3.
                    if (parameters.Count >= 2) face.SetReferences(ParseEntityReferenceList(parameters[1]), ParseEntityReference(parameters[2]));
                    // SameSense is parsed on its own test, so a record with three parameters still
                    // gets its bounds and geometry while SameSense is not assigned.
                    if (parameters.Count > 3) face.SameSense = ParseBool(parameters[3]);
                    return face;

                case "VERTEX_POINT":
                    // A vertex carries a name and a single reference at position 1. Later
                    // parameters are ignored.
                    var vertex = new Vertex(id);
                    if (parameters.Count > 0) vertex.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) vertex.SetReferences(ParseEntityReference(parameters[1]));
                    return vertex;

                case "EDGE_CURVE":
                    var edge = new EdgeCurve(id);
                    if (parameters.Count > 0) edge.Name = ParseString(parameters[0]);
                    // The two vertices and the curve come from positions 1 to 3, and the sense
                    // flag from position 4.
                    if (parameters.Count >= 4) edge.SetReferences(ParseEntityReference(parameters[1]), ParseEntityReference(parameters[2]), ParseEntityReference(parameters[3]));
                    // The flag is read separately from the references, so a record with exactly
                    // four parameters sets the vertices and curve but not SameSense.
                    if (parameters.Count > 4) edge.SameSense = ParseBool(parameters[4]);
                    return edge;

                case "SHAPE_DEFINITION_REPRESENTATION":
                    // This record has no name: positions 0 and 1 are both single references,
                    // passed to SetReferences in file order as one call.
                    var sdr = new ShapeDefinitionRepresentation(id);
                    if (parameters.Count >= 2) sdr.SetReferences(ParseEntityReference(parameters[0]), ParseEntityReference(parameters[1]));
                    return sdr;

                case "SHAPE_REPRESENTATION":
                    // The items list at position 1 and the single context reference at position 2
                    // are passed to SetReferences in that order, list first.
                    var shapeRep = new ShapeRepresentation(id);
                    if (parameters.Count > 0) shapeRep.Name = ParseString(parameters[0]);
                    if (parameters.Count >= 2) shapeRep.SetReferences(ParseEntityReferenceList(parameters[1]), ParseEntityReference(parameters[2]));
                    return shapeRep;

                case "ADVANCED_BREP_SHAPE_REPRESENTATION":
                    // Same layout as SHAPE_REPRESENTATION: name, items list, context reference.
                    var advBrep = new AdvancedBrepShapeRepresentation(id);
                    if (parameters.Count > 0) advBrep.Name = ParseString(parameters[0]);
                    if (parameters.Count >= 2) advBrep.SetReferences(ParseEntityReferenceList(parameters[1]), ParseEntityReference(parameters[2]));
                    return advBrep;

                case "FACETED_BREP_SHAPE_REPRESENTATION":
                    // Same name, items-list and context layout as the advanced B-rep
                    // representation, on its own class.
                    var facetedBrep = new FacetedBrepShapeRepresentation(id);
                    if (parameters.Count > 0) facetedBrep.Name = ParseString(parameters[0]);
                    if (parameters.Count >= 2) facetedBrep.SetReferences(ParseEntityReferenceList(parameters[1]), ParseEntityReference(parameters[2]));
                    return facetedBrep;

                case "TESSELLATED_SHAPE_REPRESENTATION":
                    // Same three-part layout again, so all of these representation branches are
                    // read identically and differ only in the class built.
                    var tessShape = new TessellatedShapeRepresentation(id);
                    if (parameters.Count > 0) tessShape.Name = ParseString(parameters[0]);
                    if (parameters.Count >= 2) tessShape.SetReferences(ParseEntityReferenceList(parameters[1]), ParseEntityReference(parameters[2]));
                    return tessShape;

                case "TESSELLATED_ITEM":
                    // Only the name is read. Any further parameters of this record are dropped.
                    var tessItem = new TessellatedItem(id);
                    if (parameters.Count > 0) tessItem.Name = ParseString(parameters[0]);
                    return tessItem;

                case "COORDINATES_LIST":
                    // The name is at position 0 and the coordinate tuples at position 1. Positions
                    // beyond 1 are not read.
                    var coordList = new CoordinatesList(id);
                    if (parameters.Count > 0) coordList.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1)
                    {
                        // ParseNestedList splits position 1 into one group per point, each group a
                        // sequence of entry strings that the loop below converts.
                        var points = ParseNestedList(parameters[1]);
                        foreach (var point in points)
                        {
                            // A new list is created for each point, so coordinates of different
                            // points never mix. The number of values per point is not checked, so
                            // a point may hold two, three or more entries.
                            var coords = new List<double>();
                            foreach (var c in point)
                            {
                                // Entries that do not parse as a number are skipped without error.
                                // A point whose entries all fail is dropped, so later points move
                                // down one index. For example, ((1.,2.,3.),(x,y,z),(4.,5.,6.))
                                // keeps two points.
                                if (double.TryParse(c.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsedCoord)) coords.Add(parsedCoord);
                            }
                            // Only points with at least one coordinate are added, so Points never
                            // holds an empty list.
                            if (coords.Count > 0) coordList.Points.Add(coords);
                        }
                    }
                    // The list is returned even when position 1 was missing or every point was
                    // dropped, in which case Points stays as the constructor left it.
                    return coordList;

                case "TRIANGULATED_FACE":
                    // Positions are name (0), one reference (1), nested index groups (2) and
                    // normals (3), each read only if the list reaches it.
                    var triFace = new TriangulatedFace(id);
                    if (parameters.Count > 0) triFace.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) triFace.SetReferences(ParseEntityReference(parameters[1]));
                    if (parameters.Count > 2)
                    {
                        var pnIndices = ParseNestedList(parameters[2]);
                        foreach (var idx in pnIndices)
                        {
                            // Each inner group becomes one list of indices. For example,
                            // ((1,2,3),(2,3,4)) gives Pnindex [[1,2,3],[2,3,4]], and
                            // ((1,2,3),(a,b,c)) gives only [[1,2,3]].
                            var indices = new List<long>();
                            foreach (var i in idx)
                            {
                                // Indices are parsed as int and stored as long, so a value outside
                                // the int range is dropped like any other non-numeric entry.
                                if (int.TryParse(i.Trim(), out int parsedIndex)) indices.Add(parsedIndex);
                            }
                            // Index groups that parse to nothing are skipped, so Pnindex entries
                            // can sit at a different position than their group in the file.
                            if (indices.Count > 0) triFace.Pnindex.Add(indices);
                        }
                    }
                    // Normals are replaced as a whole by the parsed list, not merged with any
                    // earlier value.
                    if (parameters.Count > 3)
                    {
                        // Parse normal list
                        var normals = ParseIntegerList(parameters[3]);
                        // Normals are read as a flat integer list, not as nested coordinate lists.
                        triFace.Normals = normals;
                    }
                    return triFace;

                case "TESSELLATED_FACE":
                    // Same four-position layout as TRIANGULATED_FACE, built on the TessellatedFace
                    // class.
                    var tessFace = new TessellatedFace(id);
                    if (parameters.Count > 0) tessFace.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) tessFace.SetReferences(ParseEntityReference(parameters[1]));
                    if (parameters.Count > 2)
                    {
                        var pnIndices = ParseNestedList(parameters[2]);
                        foreach (var idx in pnIndices)
                        {
                            var indices = new List<long>();
                            foreach (var i in idx)
                            {
                                // Same parsing as TRIANGULATED_FACE: entries that are not int are
                                // dropped, and empty groups are skipped.
                                if (int.TryParse(i.Trim(), out int parsedIndex)) indices.Add(parsedIndex);
                            }
                            // Only non-empty groups are kept, so the number of entries in Pnindex
                            // can be lower than the number of groups in the file.
                            if (indices.Count > 0) tessFace.Pnindex.Add(indices);
                        }
                    }
                    if (parameters.Count > 3)
                    {
                        var normals = ParseIntegerList(parameters[3]);
                        // As for triangulated faces, the integer list from position 3 replaces
                        // Normals.
                        tessFace.Normals = normals;
                    }
                    return tessFace;

                case "COMPLEX_TRIANGULATED_FACE":
                    // Name and one reference come from positions 0 and 1, and the index groups
                    // from position 2. Nothing after position 2 is read.
                    var cpxTriFace = new ComplexTriangulatedFace(id);
                    if (parameters.Count > 0) cpxTriFace.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) cpxTriFace.SetReferences(ParseEntityReference(parameters[1]));
                    if (parameters.Count > 2)
                    {
                        var pnIndices = ParseNestedList(parameters[2]);
                        foreach (var idx in pnIndices)
                        {
                            var indices = new List<long>();
                            foreach (var i in idx)
                            {
                                // Same parsing as TRIANGULATED_FACE. This type reads no normals
                                // parameter.
                                if (int.TryParse(i.Trim(), out int parsedIndex)) indices.Add(parsedIndex);
                            }
                            if (indices.Count > 0) cpxTriFace.Pnindex.Add(indices);
                        }
                    }
                    // Normals are not assigned for this type, so whatever the constructor set is
                    // what the caller sees.
                    return cpxTriFace;

                case "TESSELLATED_SURFACE_SET":
                    // Here the single reference comes first (position 1) and the list second
                    // (position 2), the reverse of the shape representation branches, and
                    // SetReferences receives them in that order.
                    var tessSurfSet = new TessellatedSurfaceSet(id);
                    if (parameters.Count > 0) tessSurfSet.Name = ParseString(parameters[0]);
                    if (parameters.Count >= 2) tessSurfSet.SetReferences(ParseEntityReference(parameters[1]), ParseEntityReferenceList(parameters[2]));
                    return tessSurfSet;

                case "TRIANGULATED_SURFACE_SET":
                    // Same reference-then-list layout as TESSELLATED_SURFACE_SET.
                    var triSurfSet = new TriangulatedSurfaceSet(id);
                    if (parameters.Count > 0) triSurfSet.Name = ParseString(parameters[0]);
                    if (parameters.Count >= 2) triSurfSet.SetReferences(ParseEntityReference(parameters[1]), ParseEntityReferenceList(parameters[2]));
                    return triSurfSet;

                case "COMPLEX_TRIANGULATED_SURFACE_SET":
                    // Same layout again for the complex variant.
                    var cpxTriSurfSet = new ComplexTriangulatedSurfaceSet(id);
                    if (parameters.Count > 0) cpxTriSurfSet.Name = ParseString(parameters[0]);
                    if (parameters.Count >= 2) cpxTriSurfSet.SetReferences(ParseEntityReference(parameters[1]), ParseEntityReferenceList(parameters[2]));
                    return cpxTriSurfSet;

                case "TESSELLATED_SOLID":
                    // Name at 0, a list of item references at 1, and a flag at 2 stored as
                    // HasGeometry.
                    var tessSolid = new TessellatedSolid(id);
                    if (parameters.Count > 0) tessSolid.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) tessSolid.SetReferences(ParseEntityReferenceList(parameters[1]));
                    if (parameters.Count > 2) tessSolid.HasGeometry = ParseBool(parameters[2]);
                    return tessSolid;

                case "TESSELLATED_SHELL":
                    // Same name and list layout as the tessellated solid, with the flag at
                    // position 2 stored as TopologicallyClosedShell.
                    var tessShell = new TessellatedShell(id);
                    if (parameters.Count > 0) tessShell.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) tessShell.SetReferences(ParseEntityReferenceList(parameters[1]));
                    if (parameters.Count > 2) tessShell.TopologicallyClosedShell = ParseBool(parameters[2]);
                    return tessShell;

                case "TESSELLATED_CURVE_SET":
                    // Single reference at 1 followed by a list at 2, passed in that order.
                    var tessCurveSet = new TessellatedCurveSet(id);
                    if (parameters.Count > 0) tessCurveSet.Name = ParseString(parameters[0]);
                    if (parameters.Count >= 2) tessCurveSet.SetReferences(ParseEntityReference(parameters[1]), ParseEntityReferenceList(parameters[2]));
                    return tessCurveSet;

                case "TESSELLATED_WIRE":
                    // Name and a list of references; nothing else is read.
                    var tessWire = new TessellatedWire(id);
                    if (parameters.Count > 0) tessWire.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) tessWire.SetReferences(ParseEntityReferenceList(parameters[1]));
                    return tessWire;

                case "TESSELLATED_VERTEX":
                    var tessVertex = new TessellatedVertex(id);
                    int tessVertexParamStart = 0;
                    // The name is optional here and is detected by a leading quote. When it is
                    // absent, every later parameter shifts down by one position.
                    if (parameters.Count > 0 && parameters[0].StartsWith("'"))
                    {
                        tessVertex.Name = ParseString(parameters[0]);
                        tessVertexParamStart = 1;
                    }
                    if (parameters.Count > tessVertexParamStart)
                    {
                        // Without a name, parameter 0 is the coordinates reference and parameter 1
                        // the index. For example, (#5,3) and ('v',#5,3) give the same reference
                        // and index, with the second also setting Name.
                        var coordsStr = parameters[tessVertexParamStart];
                        var coordsCart = ParseEntityReference(coordsStr);
                        // coordIndex stays 0 when the index parameter is absent, so a vertex with
                        // only a coordinates reference still reaches SetReferences with index 0.
                        long coordIndex = 0;
                        if (parameters.Count > tessVertexParamStart + 1)
                            coordIndex = ParseInt(parameters[tessVertexParamStart + 1]);
                        tessVertex.SetReferences(coordsCart, coordIndex);
                    }
                    return tessVertex;

                case "TESSELLATED_EDGE":
                    // Name and a reference list. No other attribute of the edge is read.
                    var tessEdge = new TessellatedEdge(id);
                    if (parameters.Count > 0) tessEdge.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) tessEdge.SetReferences(ParseEntityReferenceList(parameters[1]));
                    return tessEdge;

                case "EDGE_BASED_WIREFRAME_SHAPE_REPRESENTATION":
                    // Name, items list and context reference, the same order as the other
                    // representation branches.
                    var ebwsr = new EdgeBasedWireframeShapeRepresentation(id);
                    if (parameters.Count > 0) ebwsr.Name = ParseString(parameters[0]);
                    if (parameters.Count >= 2) ebwsr.SetReferences(ParseEntityReferenceList(parameters[1]), ParseEntityReference(parameters[2]));
                    return ebwsr;

                case "GEOMETRICALLY_BOUNDED_WIREFRAME_SHAPE_REPRESENTATION":
                    // Identical reading to the edge-based wireframe branch, on a different class.
                    var gbwsr = new GeometricallyBoundedWireframeShapeRepresentation(id);
                    if (parameters.Count > 0) gbwsr.Name = ParseString(parameters[0]);
                    if (parameters.Count >= 2) gbwsr.SetReferences(ParseEntityReferenceList(parameters[1]), ParseEntityReference(parameters[2]));
                    return gbwsr;

                case "SHAPE_REPRESENTATION_RELATIONSHIP":
                    // Name and description come first; the two related representations are at
                    // positions 2 and 3 and are passed together.
                    var srr = new ShapeRepresentationRelationship(id);
                    if (parameters.Count > 0) srr.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) srr.Description = ParseString(parameters[1]);
                    if (parameters.Count >= 3) srr.SetReferences(ParseEntityReference(parameters[2]), ParseEntityReference(parameters[3]));
                    return srr;

                case "ORIENTED_EDGE":
                    var orientedEdge = new OrientedEdge(id);
                    if (parameters.Count > 0) orientedEdge.Name = ParseString(parameters[0]);
                    // Parameters 1 and 2 are not read. Only the edge reference and the orientation
                    // are taken.
                    if (parameters.Count > 3) orientedEdge.SetReferences(ParseEntityReference(parameters[3]));
                    // The orientation flag is read on its own, after the edge reference, so a
                    // four-parameter record sets the edge but not the flag.
                    if (parameters.Count > 4) orientedEdge.Orientation = ParseBool(parameters[4]);
                    return orientedEdge;

                case "EDGE_LOOP":
                    // Name and the list of oriented edges at position 1, kept in file order.
                    var edgeLoop = new EdgeLoop(id);
                    if (parameters.Count > 0) edgeLoop.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) edgeLoop.SetReferences(ParseEntityReferenceList(parameters[1]));
                    return edgeLoop;

                case "FACE_OUTER_BOUND":
                    // Name, one loop reference at 1 and an orientation flag at 2.
                    var faceOuterBound = new FaceOuterBound(id);
                    if (parameters.Count > 0) faceOuterBound.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) faceOuterBound.SetReferences(ParseEntityReference(parameters[1]));
                    // The flag is parsed only when present, so a two-parameter bound leaves
                    // Orientation unassigned.
                    if (parameters.Count > 2) faceOuterBound.Orientation = ParseBool(parameters[2]);
                    return faceOuterBound;

                case "FACE_INNER_BOUND":
                    // Same three-position layout as FACE_OUTER_BOUND.
                    var faceInnerBound = new FaceInnerBound(id);
                    if (parameters.Count > 0) faceInnerBound.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) faceInnerBound.SetReferences(ParseEntityReference(parameters[1]));
                    if (parameters.Count > 2) faceInnerBound.Orientation = ParseBool(parameters[2]);
                    return faceInnerBound;

                case "FACE_BOUND":
                    // Same layout as the outer and inner bounds, for the plain bound type.
                    var faceBound = new FaceBound(id);
                    if (parameters.Count > 0) faceBound.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) faceBound.SetReferences(ParseEntityReference(parameters[1]));
                    if (parameters.Count > 2) faceBound.Orientation = ParseBool(parameters[2]);
                    return faceBound;

                case "CARTESIAN_POINT":
                    var cartPoint = new CartesianPoint(id);
                    if (parameters.Count > 0) cartPoint.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1)
                    {
                        // The tuple at position 1 is converted into a list of numbers, which is
                        // then indexed by component.
                        var coords = ParseCoordinates(parameters[1]);
                        if (coords.Count >= 2)
                        {
                            cartPoint.X = coords[0];
                            cartPoint.Y = coords[1];
                            // Two-component points get Z = 0, so (1.0,2.0) becomes X=1, Y=2, Z=0.
                            // Fewer than two components leaves all coordinates at their defaults.
                            cartPoint.Z = coords.Count > 2 ? coords[2] : 0;
                        }
                    }
                    return cartPoint;

                case "DIRECTION":
                    // Name at 0 and a component tuple at 1, read like a Cartesian point.
                    var dir = new Direction(id);
                    if (parameters.Count > 0) dir.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1)
                    {
                        var dirCoords = ParseCoordinates(parameters[1]);
                        // A one-component tuple fails this test, so none of X, Y or Z is assigned.
                        if (dirCoords.Count >= 2)
                        {
                            dir.X = dirCoords[0];
                            dir.Y = dirCoords[1];
                            // As with points, a 2D direction gets Z = 0.
                            dir.Z = dirCoords.Count > 2 ? dirCoords[2] : 0;
                        }
                    }
                    return dir;

                case "PLANE":
                    // Name and one placement reference at position 1.
                    var plane = new Plane(id);
                    if (parameters.Count > 0) plane.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) plane.SetReferences(ParseEntityReference(parameters[1]));
                    return plane;

                case "APPLICATION_CONTEXT":
                    // Only the application text at position 0 is read.
                    var appCtx = new ApplicationContext(id);
                    if (parameters.Count > 0) appCtx.Application = ParseString(parameters[0]);
                    return appCtx;

                case "PRODUCT_DEFINITION_CONTEXT":
                    // Name, one reference and a discipline text, at positions 0 to 2.
                    var pdCtx = new ProductDefinitionContext(id);
                    if (parameters.Count > 0) pdCtx.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) pdCtx.SetReferences(ParseEntityReference(parameters[1]));
                    if (parameters.Count > 2) pdCtx.DisciplineType = ParseString(parameters[2]);
                    return pdCtx;

                case "GEOMETRIC_REPRESENTATION_CONTEXT":
                    var geomCtx = new GeometricRepresentationContext(id);
                    // A lone parameter is taken as the coordinate space dimension, not as an
                    // identifier. This covers records that carry only that one attribute.
                    if (parameters.Count == 1)
                    {
                        geomCtx.CoordinateSpaceDimension = ParseInt(parameters[0]);
                    }
                    else
                    {
                        // With two or more parameters the usual order applies: identifier, type,
                        // dimension. A record with exactly two parameters sets identifier and type
                        // and leaves the dimension unassigned.
                        if (parameters.Count > 0) geomCtx.ContextIdentifier = ParseString(parameters[0]);
                        if (parameters.Count > 1) geomCtx.ContextType = ParseString(parameters[1]);
                        if (parameters.Count > 2) geomCtx.CoordinateSpaceDimension = ParseInt(parameters[2]);
                    }
                    return geomCtx;

                case "GLOBAL_UNIT_ASSIGNED_CONTEXT":
                    // No name here: position 0 is the list of unit references.
                    var gua = new GlobalUnitAssignedContext(id);
                    if (parameters.Count > 0) gua.SetReferences(ParseEntityReferenceList(parameters[0]));
                    return gua;

                case "GLOBAL_UNCERTAINTY_ASSIGNED_CONTEXT":
                    // Same single-list layout as the unit context, holding uncertainty references
                    // instead.
                    var guana = new GlobalUncertaintyAssignedContext(id);
                    if (parameters.Count > 0) guana.SetReferences(ParseEntityReferenceList(parameters[0]));
                    return guana;

                case "REPRESENTATION_CONTEXT":
                    // Identifier and type text; the context records no dimension or references.
                    var repCtx = new RepresentationContext(id);
                    if (parameters.Count > 0) repCtx.ContextIdentifier = ParseString(parameters[0]);
                    if (parameters.Count > 1) repCtx.ContextType = ParseString(parameters[1]);
                    return repCtx;

                case "LENGTH_MEASURE_WITH_UNIT":
                    // The numeric value at 0 and the unit reference at 1 are set together, so a
                    // record with only the value sets neither.
                    var lmwu = new LengthMeasureWithUnit(id);
                    if (parameters.Count >= 2) lmwu.SetReferences(ParseDouble(parameters[0]), ParseEntityReference(parameters[1]));
                    return lmwu;

                case "PLANE_ANGLE_MEASURE_WITH_UNIT":
                    var pamwu = new PlaneAngleMeasureWithUnit(id);
                    // Same value-and-unit pair as the length measure.
                    if (parameters.Count >= 2) pamwu.SetReferences(ParseDouble(parameters[0]), ParseEntityReference(parameters[1]));
                    return pamwu;

                case "UNCERTAINTY_MEASURE_WITH_UNIT":
                    var umwu = new UncertaintyMeasureWithUnit(id);
                    if (parameters.Count >= 2) umwu.SetReferences(ParseDouble(parameters[0]), ParseEntityReference(parameters[1]));
                    // The uncertainty type text at position 2 and description at position 3 are
                    // read independently after the value and unit.
                    if (parameters.Count > 2) umwu.UncertaintyType = ParseString(parameters[2]);
                    if (parameters.Count > 3) umwu.Description = ParseString(parameters[3]);
                    return umwu;

                case "CONVERSION_BASED_UNIT":
                    // Name at 0 and the conversion factor reference at 1.
                    var cbu = new ConversionBasedUnit(id);
                    if (parameters.Count > 0) cbu.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) cbu.SetReferences(ParseEntityReference(parameters[1]));
                    return cbu;

                case "LENGTH_UNIT":
                    // This unit type reads none of its parameters.
                    return new LengthUnit(id);

                case "PLANE_ANGLE_UNIT":
                    // As for LENGTH_UNIT, the parameters are not read and only the id is kept.
                    return new PlaneAngleUnit(id);

                case "SI_UNIT":
                    // Prefix at position 0 and name at position 1, both read as text. An unset
                    // prefix is passed to ParseString like any other value.
                    var siUnit = new SiUnit(id);
                    if (parameters.Count > 0) siUnit.Prefix = ParseString(parameters[0]);
                    if (parameters.Count > 1) siUnit.Name = ParseString(parameters[1]);
                    return siUnit;

                case "SOLID_ANGLE_UNIT":
                    // Parameters are ignored, as for the other bare unit types.
                    return new SolidAngleUnit(id);

                case "NAMED_UNIT":
                    var namedUnit = new NamedUnit(id);
                    if (parameters.Count > 0)
                    {
                        // "*" marks a derived value. It is recorded with SetAsterisk instead of
                        // being parsed as a reference.
                        if (parameters[0].Trim() == "*") namedUnit.SetAsterisk();
                        else namedUnit.SetReferences(ParseEntityReference(parameters[0]));
                    }
                    return namedUnit;

                case "REPRESENTATION_RELATIONSHIP":
                    // The constructor receives the fixed upper-case name rather than entityType,
                    // unlike the shell branch, which passes the name as it arrived.
                    var repRel = new RepresentationRelationship(id, "REPRESENTATION_RELATIONSHIP");
                    if (parameters.Count > 0) repRel.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) repRel.Description = ParseString(parameters[1]);
                    // The two related representations at positions 2 and 3 are set together and
                    // only when at least four parameters exist.
                    if (parameters.Count >= 4) repRel.SetReferences(ParseEntityReference(parameters[2]), ParseEntityReference(parameters[3]));
                    return repRel;

                case "DIMENSIONAL_EXPONENTS":
                    // All seven exponents are set only when all seven parameters are present. A
                    // shorter record leaves every exponent unassigned rather than filling the
                    // first few.
                    var dimExp = new DimensionalExponents(id);
                    if (parameters.Count >= 7)
                    {
                        dimExp.LengthExponent = ParseDouble(parameters[0]);
                        dimExp.MassExponent = ParseDouble(parameters[1]);
                        dimExp.TimeExponent = ParseDouble(parameters[2]);
                        dimExp.ElectricCurrentExponent = ParseDouble(parameters[3]);
                        dimExp.ThermodynamicTemperatureExponent = ParseDouble(parameters[4]);
                        dimExp.AmountOfSubstanceExponent = ParseDouble(parameters[5]);
                        dimExp.LuminousIntensityExponent = ParseDouble(parameters[6]);
                    }
                    return dimExp;

                case "BREP_WITH_VOIDS":
                    // Name at 0, the outer shell reference at 1 and the list of void shells at 2.
                    // SetVoidReferences is used instead of SetReferences, and both values are
                    // needed, so at least three parameters must exist.
                    var brepVoids = new BrepWithVoids(id);
                    if (parameters.Count > 0) brepVoids.Name = ParseString(parameters[0]);
                    if (parameters.Count >= 3)
                    {
                        brepVoids.SetVoidReferences(
                            ParseEntityReference(parameters[1]),
                            ParseEntityReferenceList(parameters[2]));
                    }
                    return brepVoids;

                case "ORIENTED_CLOSED_SHELL":
                    var oriClosedShell = new OrientedClosedShell(id);
                    if (parameters.Count > 0) oriClosedShell.Name = ParseString(parameters[0]);
                    // The list, the single reference and the flag at positions 1 to 3 are all
                    // required before any of them is set.
                    if (parameters.Count >= 4)
                    {
                        // An empty list is the starting value, so SetReferences receives a list
                        // object even when position 1 is "*".
                        var voidRefs = new List<long>();
                        // A "*" in the first list position leaves the reference list empty, so it
                        // is never parsed as references.
                        if (parameters[1].Trim() != "*")
                            voidRefs = ParseEntityReferenceList(parameters[1]);
                        oriClosedShell.SetReferences(
                            voidRefs,
                            ParseEntityReference(parameters[2]),
                            ParseBool(parameters[3]));
                    }
                    return oriClosedShell;

                case "GEOMETRICALLY_BOUNDED_SURFACE_SHAPE_REPRESENTATION":
                    // Name, items list and context reference, read like the other representation
                    // branches.
                    var gbssr = new GeometricallyBoundedSurfaceShapeRepresentation(id);
                    if (parameters.Count > 0) gbssr.Name = ParseString(parameters[0]);
                    if (parameters.Count >= 2) gbssr.SetReferences(ParseEntityReferenceList(parameters[1]), ParseEntityReference(parameters[2]));
                    return gbssr;

                case "MANIFOLD_SURFACE_SHAPE_REPRESENTATION":
                    // Same three-part layout, with the list and context passed together only when
                    // three parameters exist.
                    var mssr = new ManifoldSurfaceShapeRepresentation(id);
                    if (parameters.Count > 0) mssr.Name = ParseString(parameters[0]);
                    if (parameters.Count >= 3) mssr.SetReferences(ParseEntityReferenceList(parameters[1]), ParseEntityReference(parameters[2]));
                    return mssr;

                case "MECHANICAL_DESIGN_GEOMETRIC_PRESENTATION_REPRESENTATION":
                    // Here the name at position 0 is passed as the first argument of SetReferences
                    // rather than being assigned to Name. All three values are needed before any
                    // is set.
                    var mdgpr = new MechanicalDesignGPR(id);
                    if (parameters.Count >= 3)
                    {
                        mdgpr.SetReferences(
                            ParseString(parameters[0]),
                            ParseEntityReferenceList(parameters[1]),
                            ParseEntityReference(parameters[2]));
                    }
                    return mdgpr;

                case "GEOMETRIC_SET":
                    // Name and a list of element references at position 1.
                    var gset = new GeometricSet(id);
                    if (parameters.Count > 0) gset.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) gset.SetReferences(ParseEntityReferenceList(parameters[1]));
                    return gset;

                case "SHELL_BASED_SURFACE_MODEL":
                    // Name and a list of shell references at position 1.
                    var sbsm = new ShellBasedSurfaceModel(id);
                    if (parameters.Count > 0) sbsm.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) sbsm.SetReferences(ParseEntityReferenceList(parameters[1]));
                    return sbsm;

                case "STYLED_ITEM":
                    var si = new StyledItem(id);
                    // With fewer than three parameters nothing is recorded, not even the name,
                    // because the name is only passed through SetReferences.
                    if (parameters.Count >= 3)
                    {
                        // Arguments are passed in a different order from the file: the item
                        // (parameter 2), then the styles (parameter 1), then the name (parameter
                        // 0).
                        si.SetReferences(
                            ParseEntityReference(parameters[2]),
                            ParseEntityReferenceList(parameters[1]),
                            ParseString(parameters[0]));
                    }
                    return si;

                case "PRESENTATION_STYLE_ASSIGNMENT":
                    // Only a list of style references at position 0 is read.
                    var psa = new PresentationStyleAssignment(id);
                    if (parameters.Count > 0) psa.SetReferences(ParseEntityReferenceList(parameters[0]));
                    return psa;

                case "SURFACE_STYLE_USAGE":
                    // The side text at position 0 and the style reference at position 1 are passed
                    // together.
                    var ssu = new SurfaceStyleUsage(id);
                    if (parameters.Count >= 2) ssu.SetReferences(ParseString(parameters[0]), ParseEntityReference(parameters[1]));
                    return ssu;

                case "SURFACE_SIDE_STYLE":
                    // The name and the list of style references are both required, and they are
                    // passed together.
                    var sss = new SurfaceSideStyle(id);
                    if (parameters.Count >= 2) sss.SetReferences(ParseString(parameters[0]), ParseEntityReferenceList(parameters[1]));
                    return sss;

                case "SURFACE_STYLE_FILL_AREA":
                    // A single reference at position 0 and nothing else.
                    var ssfa = new SurfaceStyleFillArea(id);
                    if (parameters.Count > 0) ssfa.SetReferences(ParseEntityReference(parameters[0]));
                    return ssfa;

                case "FILL_AREA_STYLE":
                    // Name and a list of style references, set together.
                    var fas = new FillAreaStyle(id);
                    if (parameters.Count >= 2) fas.SetReferences(ParseString(parameters[0]), ParseEntityReferenceList(parameters[1]));
                    return fas;

                case "FILL_AREA_STYLE_COLOUR":
                    // Name and a colour reference, set together only when both are present.
                    var fasc = new FillAreaStyleColour(id);
                    if (parameters.Count >= 2) fasc.SetReferences(ParseString(parameters[0]), ParseEntityReference(parameters[1]));
                    return fasc;

                case "SURFACE_STYLE_REFLECTANCE_AMBIENT":
                    // Name at 0 and the ambient coefficient at 1, read as a real number.
                    var ssra = new SurfaceStyleReflectanceAmbient(id);
                    if (parameters.Count > 0) ssra.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) ssra.Ambient = ParseDouble(parameters[1]);
                    return ssra;

                case "SURFACE_STYLE_REFLECTANCE_AMBIENT_DIFFUSE":
                    // Extends the ambient form with a diffuse value at position 2, each read on
                    // its own test.
                    var ssrad = new SurfaceStyleReflectanceAmbientDiffuse(id);
                    if (parameters.Count > 0) ssrad.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) ssrad.Ambient = ParseDouble(parameters[1]);
                    if (parameters.Count > 2) ssrad.Diffuse = ParseDouble(parameters[2]);
                    return ssrad;

                case "SURFACE_STYLE_REFLECTANCE_AMBIENT_DIFFUSE_SPECULAR":
                    // Four coefficients follow the name at positions 1 to 4. Each is read
                    // independently, so a three-parameter record sets ambient and diffuse only.
                    var ssrads = new SurfaceStyleReflectanceAmbientDiffuseSpecular(id);
                    if (parameters.Count > 0) ssrads.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) ssrads.Ambient = ParseDouble(parameters[1]);
                    if (parameters.Count > 2) ssrads.Diffuse = ParseDouble(parameters[2]);
                    if (parameters.Count > 3) ssrads.Specular = ParseDouble(parameters[3]);
                    if (parameters.Count > 4) ssrads.Shininess = ParseDouble(parameters[4]);
                    return ssrads;

                case "SURFACE_STYLE_TRANSPARENT":
                    // Name at 0 and the transparency value at 1.
                    var sst = new SurfaceStyleTransparent(id);
                    if (parameters.Count > 0) sst.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) sst.Transparency = ParseDouble(parameters[1]);
                    return sst;

                case "SURFACE_STYLE_RENDERING_WITH_PROPERTIES":
                    // The name is optional and detected by a leading quote. Without it, parameter
                    // 0 is already the property list. Only that one list is read, and any later
                    // parameter is ignored.
                    var ssrwp = new SurfaceStyleRenderingWithProperties(id);
                    int ssrwpStart = 0;
                    if (parameters.Count > 0 && parameters[0].StartsWith("'"))
                    {
                        ssrwp.Name = ParseString(parameters[0]);
                        ssrwpStart = 1;
                    }
                    if (parameters.Count > ssrwpStart)
                    {
                        var propIds = ParseEntityReferenceList(parameters[ssrwpStart]);
                        ssrwp.SetReferences(propIds);
                    }
                    return ssrwp;

                case "COLOUR_RGB":
                    // Name and the three components must all be present. For example,
                    // ('',0.5,0.5,0.5) passes the parsed name and then 0.5 three times, while a
                    // three-parameter record leaves the colour unset.
                    var crgb = new ColourRgb(id);
                    if (parameters.Count >= 4) crgb.SetValues(
                        ParseString(parameters[0]),
                        ParseDouble(parameters[1]),
                        ParseDouble(parameters[2]),
                        ParseDouble(parameters[3]));
                    return crgb;

                case "DRAUGHTING_PRE_DEFINED_COLOUR":
                    // Only the predefined colour name is read.
                    var dpdc = new DraughtingPreDefinedColour(id);
                    if (parameters.Count > 0) dpdc.Name = ParseString(parameters[0]);
                    return dpdc;

                case "DRAUGHTING_PRE_DEFINED_CURVE_FONT":
                    // Only the predefined font name is read.
                    var dpdcf = new DraughtingPreDefinedCurveFont(id);
                    if (parameters.Count > 0) dpdcf.Name = ParseString(parameters[0]);
                    return dpdcf;

                case "CURVE_STYLE":
                    // Only the name is read. Any font, width or colour parameters are not taken.
                    var cs = new CurveStyle(id);
                    if (parameters.Count > 0) cs.Name = ParseString(parameters[0]);
                    return cs;

                case "PRESENTATION_LAYER_ASSIGNMENT":
                    // Name, description and the list of assigned items are passed with a fixed -1
                    // as the fourth argument. All three parsed values are needed before any is
                    // set.
                    var plsa = new PresentationLayerAssignment(id);
                    if (parameters.Count >= 3) plsa.SetReferences(
                        ParseString(parameters[0]),
                        ParseString(parameters[1]),
                        ParseEntityReferenceList(parameters[2]), -1);
                    return plsa;

                case "B_SPLINE_SURFACE_WITH_KNOTS":
                    var bss = new BSplineSurfaceWithKnots(id);
                    // Partial instance with only the knot data: (IntegerList,IntegerList,RealList,RealList,STRING)
                    if (parameters.Count == 5 && parameters[0].StartsWith("(") && parameters[1].StartsWith("("))
                    {
                        // In the knot-only form, positions 0 to 4 hold the knot data directly.
                        // There is no name, degree or control-point grid.
                        bss.UMultiplicities = ParseIntegerList(parameters[0]);
                        // The V multiplicities come straight from position 1, because this form
                        // has no degrees or flags before the knot lists.
                        bss.VMultiplicities = ParseIntegerList(parameters[1]);
                        bss.UKnots = ParseDoubleList(parameters[2]);
                        bss.VKnots = ParseDoubleList(parameters[3]);
                        bss.KnotSpec = ParseString(parameters[4]);
                    }
                    else
                    {
                        // The full form may or may not start with a quoted name. bssStart moves
                        // every later index along by one when the name is present.
                        int bssStart = 0;
                        if (parameters.Count > 0 && parameters[0].StartsWith("'"))
                        {
                            bss.Name = ParseString(parameters[0]);
                            bssStart = 1;
                        }
                        // With a name, UDegree comes from parameter 1. For example,
                        // ('s',3,3,((#1,#2),(#3,#4)),...) takes UDegree from index 1, VDegree from
                        // index 2 and the control grid from index 3.
                        if (parameters.Count > bssStart) bss.UDegree = ParseInt(parameters[bssStart]);
                        if (parameters.Count > bssStart + 1) bss.VDegree = ParseInt(parameters[bssStart + 1]);
                        // The control points are a two-level list of references, so the 2D
                        // reference parser is used rather than the flat one.
                        if (parameters.Count > bssStart + 2) bss.SetReferences(Parse2DEntityReferenceList(parameters[bssStart + 2]));
                        if (parameters.Count > bssStart + 3) bss.SurfaceForm = ParseString(parameters[bssStart + 3]);
                        if (parameters.Count > bssStart + 4) bss.UClosed = ParseBool(parameters[bssStart + 4]);
                        if (parameters.Count > bssStart + 5) bss.VClosed = ParseBool(parameters[bssStart + 5]);
                        if (parameters.Count > bssStart + 6) bss.SelfIntersect = ParseBool(parameters[bssStart + 6]);
                        // Knot data starts at offset 7, after the degrees, the control grid, the
                        // surface form and the three flags.
                        if (parameters.Count > bssStart + 7) bss.UMultiplicities = ParseIntegerList(parameters[bssStart + 7]);
                        if (parameters.Count > bssStart + 8) bss.VMultiplicities = ParseIntegerList(parameters[bssStart + 8]);
                        if (parameters.Count > bssStart + 9)
                        {
                            bss.UKnots = ParseDoubleList(parameters[bssStart + 9]);
                        }
                        if (parameters.Count > bssStart + 10) bss.VKnots = ParseDoubleList(parameters[bssStart + 10]);
                        // KnotSpec is the last attribute read; anything beyond offset 11 is
                        // ignored.
                        if (parameters.Count > bssStart + 11) bss.KnotSpec = ParseString(parameters[bssStart + 11]);
                    }
                    return bss;

                case "B_SPLINE_CURVE_WITH_KNOTS":
                    // As in the representation relationship branch, the constructor gets a fixed
                    // upper-case name.
                    var bscwk = new BSplineCurveWithKnots(id, "B_SPLINE_CURVE_WITH_KNOTS");
                    // Partial instance with only the knot data
                    if (parameters.Count == 3 && parameters[0].StartsWith("("))
                    {
                        bscwk.KnotMultiplicities = ParseIntegerList(parameters[0]);
                        bscwk.Knots = ParseDoubleList(parameters[1]);
                        bscwk.KnotSpec = ParseString(parameters[2]);
                    }
                    else
                    {
                        // Same optional-name shift as the surface form above.
                        int bscwkStart = 0;
                        if (parameters.Count > 0 && parameters[0].StartsWith("'"))
                        {
                            bscwk.Name = ParseString(parameters[0]);
                            bscwkStart = 1;
                        }
                        // For example, ('c',2,(#1,#2,#3),...) gives Degree 2 from index 1 and
                        // three control point references from index 2, while (2,(#1,#2,#3),...)
                        // reads the same values from indices 0 and 1.
                        if (parameters.Count > bscwkStart) bscwk.Degree = ParseInt(parameters[bscwkStart]);
                        if (parameters.Count > bscwkStart + 1) bscwk.SetReferences(ParseEntityReferenceList(parameters[bscwkStart + 1]));
                        if (parameters.Count > bscwkStart + 2) bscwk.CurveForm = ParseString(parameters[bscwkStart + 2]);
                        if (parameters.Count > bscwkStart + 3) bscwk.ClosedCurve = ParseBool(parameters[bscwkStart + 3]);
                        if (parameters.Count > bscwkStart + 4) bscwk.SelfIntersect = ParseBool(parameters[bscwkStart + 4]);
                        // Multiplicities, knots and spec follow the form and two flags at offsets
                        // 5 to 7.
                        if (parameters.Count > bscwkStart + 5) bscwk.KnotMultiplicities = ParseIntegerList(parameters[bscwkStart + 5]);
                        if (parameters.Count > bscwkStart + 6) bscwk.Knots = ParseDoubleList(parameters[bscwkStart + 6]);
                        if (parameters.Count > bscwkStart + 7) bscwk.KnotSpec = ParseString(parameters[bscwkStart + 7]);
                    }
                    return bscwk;

                case "VECTOR":
                    // Name, a direction reference at 1 and the magnitude at 2, read as a real
                    // number.
                    var vec = new Vector(id);
                    if (parameters.Count > 0) vec.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) vec.SetReferences(ParseEntityReference(parameters[1]));
                    if (parameters.Count > 2) vec.Magnitude = ParseDouble(parameters[2]);
                    return vec;

                case "AXIS2_PLACEMENT_3D":
                    // The location, axis and reference direction references at positions 1 to 3
                    // are passed together in file order.
                    var a2p3d = new Axis2Placement3D(id);
                    if (parameters.Count > 0) a2p3d.Name = ParseString(parameters[0]);
                    if (parameters.Count >= 3) a2p3d.SetReferences(
                        ParseEntityReference(parameters[1]),
                        ParseEntityReference(parameters[2]),
                        ParseEntityReference(parameters[3]));
                    return a2p3d;

                case "LINE":
                    // Name, then a point reference and a vector reference at positions 1 and 2,
                    // passed together.
                    var line = new Line(id);
                    if (parameters.Count > 0) line.Name = ParseString(parameters[0]);
                    if (parameters.Count >= 2) line.SetReferences(ParseEntityReference(parameters[1]), ParseEntityReference(parameters[2]));
                    return line;

                case "CIRCLE":
                    // Name, one placement reference and the radius as a real number.
                    var circle = new Circle(id);
                    if (parameters.Count > 0) circle.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) circle.SetReferences(ParseEntityReference(parameters[1]));
                    if (parameters.Count > 2) circle.Radius = ParseDouble(parameters[2]);
                    return circle;

                case "ELLIPSE":
                    // The two semi-axes at positions 2 and 3 are assigned together under one test.
                    var ellipse = new Ellipse(id);
                    if (parameters.Count > 0) ellipse.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) ellipse.SetReferences(ParseEntityReference(parameters[1]));
                    if (parameters.Count >= 3)
                    {
                        ellipse.SemiAxis1 = ParseDouble(parameters[2]);
                        ellipse.SemiAxis2 = ParseDouble(parameters[3]);
                    }
                    return ellipse;

                case "OFFSET_CURVE_2D":
                    // Name, the basis curve reference at 1, the distance at 2 and the
                    // self-intersect flag at 3.
                    var offsetCurve2d = new OffsetCurve2D(id);
                    if (parameters.Count > 0) offsetCurve2d.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) offsetCurve2d.SetReferences(ParseEntityReference(parameters[1]));
                    if (parameters.Count > 2) offsetCurve2d.Distance = ParseDouble(parameters[2]);
                    if (parameters.Count > 3) offsetCurve2d.SelfIntersect = ParseBool(parameters[3]);
                    return offsetCurve2d;

                case "OFFSET_CURVE_3D":
                    // Unlike the 2D form, a second reference sits at position 2, so the distance
                    // moves to 3 and the flag to 4.
                    var offsetCurve3d = new OffsetCurve3D(id);
                    if (parameters.Count > 0) offsetCurve3d.Name = ParseString(parameters[0]);
                    // Both references must be present before either is recorded.
                    if (parameters.Count > 2) offsetCurve3d.SetReferences(
                        ParseEntityReference(parameters[1]),
                        ParseEntityReference(parameters[2]));
                    if (parameters.Count > 3) offsetCurve3d.Distance = ParseDouble(parameters[3]);
                    if (parameters.Count > 4) offsetCurve3d.SelfIntersect = ParseBool(parameters[4]);
                    return offsetCurve3d;

                case "BOUNDED_CURVE":
                    // These supertypes are kept as generic records, and their parameters are
                    // ignored.
                    return new GenericStepEntity(id, "BOUNDED_CURVE");

                case "CURVE":
                    // Kept as a generic record under its fixed name; parameters are not read.
                    return new GenericStepEntity(id, "CURVE");

                case "BOUNDED_SURFACE":
                    return new GenericStepEntity(id, "BOUNDED_SURFACE");

                case "SURFACE":
                    return new GenericStepEntity(id, "SURFACE");

                case "REPRESENTATION_ITEM":
                    // Only the first parameter is kept as Data. Any other parameters are ignored.
                    var repItem = new GenericStepEntity(id, "REPRESENTATION_ITEM");
                    if (parameters.Count > 0) repItem.Data = ParseString(parameters[0]);
                    return repItem;

                case "GEOMETRIC_REPRESENTATION_ITEM":
                    // Read like REPRESENTATION_ITEM: only the first parameter is kept as Data.
                    var geomItem = new GenericStepEntity(id, "GEOMETRIC_REPRESENTATION_ITEM");
                    if (parameters.Count > 0) geomItem.Data = ParseString(parameters[0]);
                    return geomItem;

                case "B_SPLINE_CURVE":
                    var bsc = new BSplineCurve(id, "B_SPLINE_CURVE");
                    // The name is optional and detected by a leading quote. bsStart offsets all
                    // later indices.
                    int bsStart = 0;
                    if (parameters.Count > 0 && parameters[0].StartsWith("'"))
                    {
                        bsc.Name = ParseString(parameters[0]);
                        bsStart = 1;
                    }
                    // For example, (3,(#1,#2,#3,#4),...) gives Degree 3 and four control point
                    // ids, and ('b',3,(#1,#2,#3,#4),...) gives the same plus the name.
                    if (parameters.Count > bsStart) bsc.Degree = ParseInt(parameters[bsStart]);
                    if (parameters.Count > bsStart + 1) bsc.SetReferences(ParseEntityReferenceList(parameters[bsStart + 1]));
                    if (parameters.Count > bsStart + 2) bsc.CurveForm = ParseString(parameters[bsStart + 2]);
                    if (parameters.Count > bsStart + 3) bsc.ClosedCurve = ParseBool(parameters[bsStart + 3]);
                    // Only these five attributes are read for this type; knot data, if any, is not
                    // taken here.
                    if (parameters.Count > bsStart + 4) bsc.SelfIntersect = ParseBool(parameters[bsStart + 4]);
                    return bsc;

                case "BEZIER_CURVE":
                case "BEZIER_BOUNDED_CURVE":
                    BezierCurve bezierCurve;
                    // The upper-cased name decides the subclass, so both case labels share the
                    // attribute parsing below.
                    if (entityType.ToUpperInvariant() == "BEZIER_CURVE")
                    {
                        bezierCurve = new BezierCurve(id, "BEZIER_CURVE");
                    }
                    else
                    {
                        bezierCurve = new BezierBoundedCurve(id);
                    }
                    // Name detection runs after the subclass is chosen, so both Bezier variants
                    // use the same shifted indices for the shared attributes.
                    int bezStart = 0;
                    if (parameters.Count > 0 && parameters[0].StartsWith("'"))
                    {
                        bezierCurve.Name = ParseString(parameters[0]);
                        bezStart = 1;
                    }
                    if (parameters.Count > bezStart) bezierCurve.Degree = ParseInt(parameters[bezStart]);
                    if (parameters.Count > bezStart + 1) bezierCurve.SetReferences(ParseEntityReferenceList(parameters[bezStart + 1]));
                    if (parameters.Count > bezStart + 2) bezierCurve.CurveForm = ParseString(parameters[bezStart + 2]);
                    if (parameters.Count > bezStart + 3) bezierCurve.ClosedCurve = ParseBool(parameters[bezStart + 3]);
                    if (parameters.Count > bezStart + 4) bezierCurve.SelfIntersect = ParseBool(parameters[bezStart + 4]);
                    // Only BEZIER_CURVE reads knot data. The bounded variant reads two trim
                    // parameters from the same positions.
                    if (entityType.ToUpperInvariant() == "BEZIER_CURVE")
                    {
                        // Without a name, multiplicities, knots and spec are read from positions
                        // 5, 6 and 7; with a name, from 6, 7 and 8.
                        if (parameters.Count > bezStart + 5) bezierCurve.KnotMultiplicities = ParseIntegerList(parameters[bezStart + 5]);
                        if (parameters.Count > bezStart + 6) bezierCurve.Knots = ParseDoubleList(parameters[bezStart + 6]);
                        if (parameters.Count > bezStart + 7) bezierCurve.KnotSpec = ParseString(parameters[bezStart + 7]);
                    }
                    else // BEZIER_BOUNDED_CURVE
                    {
                        // The cast always succeeds here, because this branch constructed a
                        // BezierBoundedCurve above.
                        var bbc = bezierCurve as BezierBoundedCurve;
                        if (bbc != null)
                        {
                            // The two trim values are read as real numbers, not as references, at
                            // offsets 5 and 6.
                            if (parameters.Count > bezStart + 5) bbc.Trim1Param = ParseDouble(parameters[bezStart + 5]);
                            if (parameters.Count > bezStart + 6) bbc.Trim2Param = ParseDouble(parameters[bezStart + 6]);
                        }
                    }
                    // The returned object is the BezierBoundedCurve itself for the bounded type,
                    // since only the variable's declared type is BezierCurve.
                    return bezierCurve;

                case "COMPOSITE_CURVE_SEGMENT":
                    // No parameter is read; the segment is kept by id only.
                    var curveSeg = new CompositeCurveSegment(id);
                    return curveSeg;

                case "POLYLINE":
                    var polyline = new Polyline(id);
                    // The name is optional, so the point list sits at position 0 or 1.
                    int plStart = 0;
                    if (parameters.Count > 0 && parameters[0].StartsWith("'"))
                    {
                        polyline.Name = ParseString(parameters[0]);
                        plStart = 1;
                    }
                    // Only the point list is read. For example, ('p',(#1,#2)) and ((#1,#2)) both
                    // give the same two point ids.
                    if (parameters.Count > plStart) polyline.SetReferences(ParseEntityReferenceList(parameters[plStart]));
                    return polyline;

                case "TRIMMED_CURVE":
                    var trimmedCurve = new TrimmedCurve(id);
                    if (parameters.Count > 0) trimmedCurve.Name = ParseString(parameters[0]);
                    // The basis curve reference is at position 1, and the two trims follow at 2
                    // and 3.
                    if (parameters.Count > 1) trimmedCurve.SetReferences(ParseEntityReference(parameters[1]));
                    if (parameters.Count > 2)
                    {
                        // A trim value that contains "#" is a point reference. Anything else is
                        // parsed as a curve parameter value, and the IsParam flag records which
                        // one applies.
                        if (parameters[2].Contains("#"))
                        {
                            trimmedCurve.Trim1IsParam = false;
                            trimmedCurve.Trim1PointId = ParseEntityReference(parameters[2]);
                        }
                        else
                        {
                            trimmedCurve.Trim1IsParam = true;
                            // For example, "0.5" sets Trim1IsParam to true and Trim1Param to 0.5,
                            // while "#12" sets it to false and stores the reference in
                            // Trim1PointId.
                            trimmedCurve.Trim1Param = ParseDouble(parameters[2]);
                        }
                    }
                    if (parameters.Count > 3)
                    {
                        // Same point-or-parameter test for the second trim.
                        if (parameters[3].Contains("#"))
                        {
                            trimmedCurve.Trim2IsParam = false;
                            trimmedCurve.Trim2PointId = ParseEntityReference(parameters[3]);
                        }
                        else
                        {
                            trimmedCurve.Trim2IsParam = true;
                            trimmedCurve.Trim2Param = ParseDouble(parameters[3]);
                        }
                    }
                    // The sense flag and the master representation text follow the trims at
                    // positions 4 and 5.
                    if (parameters.Count > 4) trimmedCurve.SenseOfAgreement = ParseBool(parameters[4]);
                    if (parameters.Count > 5) trimmedCurve.MasterRepresentation = ParseString(parameters[5]);
                    return trimmedCurve;

                case "PARABOLA":
                    // Name, one placement reference and the focal distance as a real number.
                    var parabola = new Parabola(id);
                    if (parameters.Count > 0) parabola.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) parabola.SetReferences(ParseEntityReference(parameters[1]));
                    if (parameters.Count > 2) parabola.FocalDistance = ParseDouble(parameters[2]);
                    return parabola;

                case "HYPERBOLA":
                    // Name and placement as for the parabola; the two axis values at positions 2
                    // and 3 are set together.
                    var hyperbola = new Hyperbola(id);
                    if (parameters.Count > 0) hyperbola.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) hyperbola.SetReferences(ParseEntityReference(parameters[1]));
                    if (parameters.Count >= 3)
                    {
                        hyperbola.SemiAxis = ParseDouble(parameters[2]);
                        hyperbola.SemiImagAxis = ParseDouble(parameters[3]);
                    }
                    return hyperbola;

                case "RATIONAL_B_SPLINE_CURVE":
                    var rbsCurve = new RationalBSplineCurve(id);
                    // Weights-only instance: (RealList)
                    if (parameters.Count == 1 && parameters[0].StartsWith("("))
                    {
                        // A lone parenthesised parameter is read as a flat list of weights. For
                        // example, (1.,0.5,1.) gives three weights and leaves every other
                        // attribute unassigned.
                        rbsCurve.Weights = ParseDoubleList(parameters[0]);
                    }
                    else
                    {
                        // The name is optional here too. rbsStart shifts the degree, control
                        // points and weights.
                        int rbsStart = 0;
                        if (parameters.Count > 0 && parameters[0].StartsWith("'"))
                        {
                            rbsCurve.Name = ParseString(parameters[0]);
                            rbsStart = 1;
                        }
                        if (parameters.Count > rbsStart) rbsCurve.Degree = ParseInt(parameters[rbsStart]);
                        if (parameters.Count > rbsStart + 1) rbsCurve.SetReferences(ParseEntityReferenceList(parameters[rbsStart + 1]));
                        if (parameters.Count > rbsStart + 2) rbsCurve.CurveForm = ParseString(parameters[rbsStart + 2]);
                        if (parameters.Count > rbsStart + 3) rbsCurve.ClosedCurve = ParseBool(parameters[rbsStart + 3]);
                        if (parameters.Count > rbsStart + 4) rbsCurve.SelfIntersect = ParseBool(parameters[rbsStart + 4]);
                        // The weights come after the five shared curve attributes, at offset 5.
                        if (parameters.Count > rbsStart + 5) rbsCurve.Weights = ParseDoubleList(parameters[rbsStart + 5]);
                    }
                    return rbsCurve;

                case "UNIFORM_CURVE":
                    // The name is read from position 0 without the quote test the other curve
                    // branches use, so the degree comes from position 1 in every record.
                    var uniCurve = new UniformCurve(id);
                    if (parameters.Count > 0) uniCurve.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) uniCurve.Degree = ParseInt(parameters[1]);
                    if (parameters.Count > 2) uniCurve.SetReferences(ParseEntityReferenceList(parameters[2]));
                    if (parameters.Count > 3) uniCurve.CurveForm = ParseString(parameters[3]);
                    if (parameters.Count > 4) uniCurve.ClosedCurve = ParseBool(parameters[4]);
                    // Parameter 5 is not read for this type.
                    if (parameters.Count > 6) uniCurve.KnotMultiplicities = ParseIntegerList(parameters[6]);
                    if (parameters.Count > 7) uniCurve.Knots = ParseDoubleList(parameters[7]);
                    if (parameters.Count > 8) uniCurve.KnotSpec = ParseString(parameters[8]);
                    return uniCurve;

                case "QUASI_UNIFORM_CURVE":
                    // Same fixed layout as UNIFORM_CURVE, except that the self-intersect flag at
                    // position 5 is read here.
                    var quaUniCurve = new QuasiUniformCurve(id);
                    if (parameters.Count > 0) quaUniCurve.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) quaUniCurve.Degree = ParseInt(parameters[1]);
                    if (parameters.Count > 2) quaUniCurve.SetReferences(ParseEntityReferenceList(parameters[2]));
                    if (parameters.Count > 3) quaUniCurve.CurveForm = ParseString(parameters[3]);
                    if (parameters.Count > 4) quaUniCurve.ClosedCurve = ParseBool(parameters[4]);
                    if (parameters.Count > 5) quaUniCurve.SelfIntersect = ParseBool(parameters[5]);
                    if (parameters.Count > 6) quaUniCurve.KnotMultiplicities = ParseIntegerList(parameters[6]);
                    if (parameters.Count > 7) quaUniCurve.Knots = ParseDoubleList(parameters[7]);
                    if (parameters.Count > 8) quaUniCurve.KnotSpec = ParseString(parameters[8]);
                    return quaUniCurve;

                case "COMPOSITE_CURVE":
                    // Only the name is read; the segments are not taken.
                    var compCurve = new CompositeCurve(id);
                    if (parameters.Count > 0) compCurve.Name = ParseString(parameters[0]);
                    return compCurve;

                case "CYLINDRICAL_SURFACE":
                    // Name, one placement reference and the radius.
                    var cylSurf = new CylindricalSurface(id);
                    if (parameters.Count > 0) cylSurf.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) cylSurf.SetReferences(ParseEntityReference(parameters[1]));
                    if (parameters.Count > 2) cylSurf.Radius = ParseDouble(parameters[2]);
                    return cylSurf;

                case "SPHERICAL_SURFACE":
                    // Same layout as the cylindrical surface.
                    var sphSurf = new SphericalSurface(id);
                    if (parameters.Count > 0) sphSurf.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) sphSurf.SetReferences(ParseEntityReference(parameters[1]));
                    if (parameters.Count > 2) sphSurf.Radius = ParseDouble(parameters[2]);
                    return sphSurf;

                case "CONICAL_SURFACE":
                    // The radius and semi-angle at positions 2 and 3 are set together.
                    var conSurf = new ConicalSurface(id);
                    if (parameters.Count > 0) conSurf.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) conSurf.SetReferences(ParseEntityReference(parameters[1]));
                    if (parameters.Count >= 3)
                    {
                        conSurf.Radius = ParseDouble(parameters[2]);
                        conSurf.SemiAngle = ParseDouble(parameters[3]);
                    }
                    return conSurf;

                case "TOROIDAL_SURFACE":
                    // The major and minor radii at positions 2 and 3 are set together.
                    var torSurf = new ToroidalSurface(id);
                    if (parameters.Count > 0) torSurf.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) torSurf.SetReferences(ParseEntityReference(parameters[1]));
                    if (parameters.Count >= 3)
                    {
                        torSurf.MajorRadius = ParseDouble(parameters[2]);
                        torSurf.MinorRadius = ParseDouble(parameters[3]);
                    }
                    return torSurf;

                case "B_SPLINE_SURFACE":
                case "QUASI_UNIFORM_SURFACE":
                case "UNIFORM_SURFACE":
                    BSplineSurface bsSurf;
                    // The upper-cased name picks the subclass. All three share the B-spline
                    // surface attribute layout that follows.
                    if (entityType.ToUpperInvariant() == "QUASI_UNIFORM_SURFACE")
                    {
                        bsSurf = new QuasiUniformSurface(id);
                    }
                    else if (entityType.ToUpperInvariant() == "UNIFORM_SURFACE")
                    {
                        bsSurf = new UniformSurface(id);
                    }
                    else
                    {
                        bsSurf = new BSplineSurface(id, "B_SPLINE_SURFACE");
                    }
                    // The optional quoted name shifts the later indices, as for the other B-spline
                    // records.
                    int bsSurfStart = 0;
                    if (parameters.Count > 0 && parameters[0].StartsWith("'"))
                    {
                        bsSurf.Name = ParseString(parameters[0]);
                        bsSurfStart = 1;
                    }
                    if (parameters.Count > bsSurfStart) bsSurf.UDegree = ParseInt(parameters[bsSurfStart]);
                    if (parameters.Count > bsSurfStart + 1) bsSurf.VDegree = ParseInt(parameters[bsSurfStart + 1]);
                    // The control grid is a two-level reference list, as for the knotted surface.
                    if (parameters.Count > bsSurfStart + 2) bsSurf.SetReferences(Parse2DEntityReferenceList(parameters[bsSurfStart + 2]));
                    if (parameters.Count > bsSurfStart + 3) bsSurf.SurfaceForm = ParseString(parameters[bsSurfStart + 3]);
                    if (parameters.Count > bsSurfStart + 4) bsSurf.UClosed = ParseBool(parameters[bsSurfStart + 4]);
                    if (parameters.Count > bsSurfStart + 5) bsSurf.VClosed = ParseBool(parameters[bsSurfStart + 5]);
                    if (parameters.Count > bsSurfStart + 6) bsSurf.SelfIntersect = ParseBool(parameters[bsSurfStart + 6]);
                    // Unlike B_SPLINE_SURFACE_WITH_KNOTS, no knot data is read for any of these
                    // three types.
                    return bsSurf;

                case "SURFACE_OF_LINEAR_EXTRUSION":
                    var solidExt = new SurfaceOfLinearExtrusion(id);
                    if (parameters.Count > 0) solidExt.Name = ParseString(parameters[0]);
                    // The referenced ids are stored directly in fields rather than through
                    // SetReferences.
                    if (parameters.Count > 1) solidExt._sweptCurveId = ParseEntityReference(parameters[1]);
                    if (parameters.Count > 2) solidExt._extrudedDirectionId = ParseEntityReference(parameters[2]);
                    return solidExt;

                case "SURFACE_OF_REVOLUTION":
                    var solidRev = new SurfaceOfRevolution(id);
                    if (parameters.Count > 0) solidRev.Name = ParseString(parameters[0]);
                    // The axis placement reference at position 2 goes into _axisPositionId; the
                    // swept curve uses the same field name as the extrusion branch.
                    if (parameters.Count > 1) solidRev._sweptCurveId = ParseEntityReference(parameters[1]);
                    if (parameters.Count > 2) solidRev._axisPositionId = ParseEntityReference(parameters[2]);
                    return solidRev;

                case "RECTANGULAR_COMPOSITE_SURFACE":
                    // Only the name is read; the segment grid is not taken.
                    var rcs = new RectangularCompositeSurface(id);
                    if (parameters.Count > 0) rcs.Name = ParseString(parameters[0]);
                    return rcs;

                case "RATIONAL_B_SPLINE_SURFACE":
                    var rbsSurf = new RationalBSplineSurface(id);
                    // Weights-only instance: (RealList,RealList)
                    if (parameters.Count == 1 && parameters[0].StartsWith("("))
                    {
                        // Weights are a nested list of real lists, one inner list per row of
                        // control points.
                        rbsSurf.Weights = Parse2DDoubleList(parameters[0]);
                    }
                    else
                    {
                        // The optional quoted name shifts every later index by one, as in the
                        // other B-spline branches.
                        int rbssStart = 0;
                        if (parameters.Count > 0 && parameters[0].StartsWith("'"))
                        {
                            rbsSurf.Name = ParseString(parameters[0]);
                            rbssStart = 1;
                        }
                        // For example, ('r',2,2,((#1,#2),(#3,#4)),...) gives both degrees 2 from
                        // indices 1 and 2 and the grid from index 3.
                        if (parameters.Count > rbssStart) rbsSurf.UDegree = ParseInt(parameters[rbssStart]);
                        if (parameters.Count > rbssStart + 1) rbsSurf.VDegree = ParseInt(parameters[rbssStart + 1]);
                        if (parameters.Count > rbssStart + 2) rbsSurf.SetReferences(Parse2DEntityReferenceList(parameters[rbssStart + 2]));
                        if (parameters.Count > rbssStart + 3) rbsSurf.SurfaceForm = ParseString(parameters[rbssStart + 3]);
                        if (parameters.Count > rbssStart + 4) rbsSurf.UClosed = ParseBool(parameters[rbssStart + 4]);
                        if (parameters.Count > rbssStart + 5) rbsSurf.VClosed = ParseBool(parameters[rbssStart + 5]);
                        if (parameters.Count > rbssStart + 6) rbsSurf.SelfIntersect = ParseBool(parameters[rbssStart + 6]);
                        // The weights grid follows the seven surface attributes and is offset by
                        // the optional name.
                        if (parameters.Count > rbssStart + 7) rbsSurf.Weights = Parse2DDoubleList(parameters[rbssStart + 7]);
                    }
                    return rbsSurf;

                case "BEZIER_SURFACE":
                    // The two degrees at positions 1 and 2 are set together. Control points are
                    // not read for this type.
                    var bezSurf = new BezierSurface(id);
                    if (parameters.Count > 0) bezSurf.Name = ParseString(parameters[0]);
                    if (parameters.Count >= 2)
                    {
                        bezSurf.UDegree = ParseInt(parameters[1]);
                        bezSurf.VDegree = ParseInt(parameters[2]);
                    }
                    return bezSurf;

                case "OFFSET_SURFACE":
                    // Name, the basis surface reference and the distance as a real number.
                    var offSurface = new OffsetSurface(id);
                    if (parameters.Count > 0) offSurface.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) offSurface.SetReferences(ParseEntityReference(parameters[1]));
                    if (parameters.Count > 2) offSurface.Distance = ParseDouble(parameters[2]);
                    return offSurface;

                case "RECTANGULAR_TRIMMED_SURFACE":
                    // Only the name and the basis surface reference are read. The trim bounds are
                    // not taken.
                    var rtsSurf = new RectangularTrimmedSurface(id);
                    if (parameters.Count > 0) rtsSurf.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) rtsSurf.SetReferences(ParseEntityReference(parameters[1]));
                    return rtsSurf;

                case "CURVE_BOUNDED_SURFACE":
                    // Only the name is read.
                    var cbSurface = new CurveBoundedSurface(id);
                    if (parameters.Count > 0) cbSurface.Name = ParseString(parameters[0]);
                    return cbSurface;

                case "RULED_SURFACE":
                    // Only the name is read.
                    var ruSurface = new RuledSurface(id);
                    if (parameters.Count > 0) ruSurface.Name = ParseString(parameters[0]);
                    return ruSurface;

                case "SURFACE_PATCH":
                    // Only the name is read.
                    var spSurface = new SurfacePatch(id);
                    if (parameters.Count > 0) spSurface.Name = ParseString(parameters[0]);
                    return spSurface;

                // ==================== Assembly Product Structure ====================
                case "ASSEMBLY_COMPONENT_USAGE":
                    // Three text attributes are read. No references are taken for this type.
                    var acu = new AssemblyComponentUsage(id);
                    if (parameters.Count > 0) acu.Id_Acu = ParseString(parameters[0]);
                    if (parameters.Count > 1) acu.Name = ParseString(parameters[1]);
                    if (parameters.Count > 2) acu.Description = ParseString(parameters[2]);
                    return acu;

                case "PROMISSORY_USAGE_OCCURRENCE":
                    // Same text and reference layout as NEXT_ASSEMBLY_USAGE_OCCURRENCE, with the
                    // designator at position 5.
                    var puo = new PromissoryUsageOccurrence(id);
                    if (parameters.Count > 0) puo.Id_Puo = ParseString(parameters[0]);
                    if (parameters.Count > 1) puo.Name = ParseString(parameters[1]);
                    if (parameters.Count > 2) puo.Description = ParseString(parameters[2]);
                    // The two references at positions 3 and 4 are set together, so a
                    // four-parameter record records neither.
                    if (parameters.Count >= 5) puo.SetReferences(ParseEntityReference(parameters[3]), ParseEntityReference(parameters[4]));
                    if (parameters.Count > 5) puo.ReferenceDesignator = ParseString(parameters[5]);
                    return puo;

                case "QUANTIFIED_ASSEMBLY_COMPONENT_USAGE":
                    // Three text attributes, then references at positions 3, 4 and 6, with the
                    // designator at position 5.
                    var qacu = new QuantifiedAssemblyComponentUsage(id);
                    if (parameters.Count > 0) qacu.Id_Qacu = ParseString(parameters[0]);
                    if (parameters.Count > 1) qacu.Name = ParseString(parameters[1]);
                    if (parameters.Count > 2) qacu.Description = ParseString(parameters[2]);
                    if (parameters.Count >= 6)
                        qacu.SetReferences(ParseEntityReference(parameters[3]), ParseEntityReference(parameters[4]), ParseEntityReference(parameters[6]));
                    // Parameter 5 is the reference designator and is kept apart from the
                    // references.
                    if (parameters.Count > 5) qacu.ReferenceDesignator = ParseString(parameters[5]);
                    return qacu;

                case "SPECIFIED_HIGHER_USAGE_OCCURRENCE":
                    // References are taken from positions 3, 4, 6 and 7; position 5 is the
                    // designator.
                    var shuo = new SpecifiedHigherUsageOccurrence(id);
                    if (parameters.Count > 0) shuo.Id_Shuo = ParseString(parameters[0]);
                    if (parameters.Count > 1) shuo.Name = ParseString(parameters[1]);
                    if (parameters.Count > 2) shuo.Description = ParseString(parameters[2]);
                    if (parameters.Count >= 7)
                        shuo.SetReferences(ParseEntityReference(parameters[3]), ParseEntityReference(parameters[4]), ParseEntityReference(parameters[6]), ParseEntityReference(parameters[7]));
                    if (parameters.Count > 5) shuo.ReferenceDesignator = ParseString(parameters[5]);
                    return shuo;

                case "ASSEMBLY_COMPONENT_USAGE_SUBSTITUTE":
                    // No id here: name at 0, description at 1, and two references at 2 and 3.
                    var acus = new AssemblyComponentUsageSubstitute(id);
                    if (parameters.Count > 0) acus.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) acus.Description = ParseString(parameters[1]);
                    if (parameters.Count >= 4)
                        acus.SetReferences(ParseEntityReference(parameters[2]), ParseEntityReference(parameters[3]));
                    return acus;

                case "MAKE_FROM_USAGE_OPTION":
                    // References are taken from positions 3, 4 and 7, around the ranking
                    // attributes at 5 and 6.
                    var mfuo = new MakeFromUsageOption(id);
                    if (parameters.Count > 0) mfuo.Id_Mfuo = ParseString(parameters[0]);
                    if (parameters.Count > 1) mfuo.Name = ParseString(parameters[1]);
                    if (parameters.Count > 2) mfuo.Description = ParseString(parameters[2]);
                    if (parameters.Count >= 6)
                        mfuo.SetReferences(ParseEntityReference(parameters[3]), ParseEntityReference(parameters[4]), ParseEntityReference(parameters[7]));
                    // Parameter 5 is an integer ranking and parameter 6 its rationale text.
                    if (parameters.Count > 5) mfuo.Ranking = ParseInt(parameters[5]);
                    if (parameters.Count > 6) mfuo.RankingRationale = ParseString(parameters[6]);
                    return mfuo;

                case "PRODUCT_DEFINITION_RELATIONSHIP":
                    // Text at positions 0 to 2; the two related definitions at 3 and 4 are set
                    // together.
                    var pdr = new ProductDefinitionRelationship(id);
                    if (parameters.Count > 0) pdr.Id_Pdr = ParseString(parameters[0]);
                    if (parameters.Count > 1) pdr.Name = ParseString(parameters[1]);
                    if (parameters.Count > 2) pdr.Description = ParseString(parameters[2]);
                    if (parameters.Count >= 5)
                        pdr.SetReferences(ParseEntityReference(parameters[3]), ParseEntityReference(parameters[4]));
                    return pdr;

                case "PRODUCT_DEFINITION_USAGE":
                    // Only the three text attributes are read.
                    var pdu = new ProductDefinitionUsage(id);
                    if (parameters.Count > 0) pdu.Id_Pdu = ParseString(parameters[0]);
                    if (parameters.Count > 1) pdu.Name = ParseString(parameters[1]);
                    if (parameters.Count > 2) pdu.Description = ParseString(parameters[2]);
                    return pdu;

                case "CONTEXT_DEPENDENT_SHAPE_REPRESENTATION":
                    // Two references at positions 0 and 1, passed together.
                    var cdsr = new ContextDependentShapeRepresentation(id);
                    if (parameters.Count >= 2)
                        cdsr.SetReferences(ParseEntityReference(parameters[0]), ParseEntityReference(parameters[1]));
                    return cdsr;

                case "ITEM_DEFINED_TRANSFORMATION":
                    // Name and description, then the two item references at positions 2 and 3.
                    var idt = new ItemDefinedTransformation(id);
                    if (parameters.Count > 0) idt.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) idt.Description = ParseString(parameters[1]);
                    if (parameters.Count >= 4)
                        idt.SetReferences(ParseEntityReference(parameters[2]), ParseEntityReference(parameters[3]));
                    return idt;

                case "REPRESENTATION_RELATIONSHIP_WITH_TRANSFORMATION":
                    var rrwt = new RepresentationRelationshipWithTransformation(id);
                    // A single parameter is taken as the transformation alone. The two
                    // representation references are set to 0.
                    if (parameters.Count == 1)
                    {
                        rrwt.SetReferences(0, 0, ParseEntityReference(parameters[0]));
                    }
                    else
                    {
                        // With two to four parameters only name and description are set, because
                        // the references need all five positions.
                        if (parameters.Count > 0) rrwt.Name = ParseString(parameters[0]);
                        if (parameters.Count > 1) rrwt.Description = ParseString(parameters[1]);
                        if (parameters.Count >= 5)
                            rrwt.SetReferences(ParseEntityReference(parameters[2]), ParseEntityReference(parameters[3]), ParseEntityReference(parameters[4]));
                    }
                    return rrwt;

                // ==================== Meta & Approval Entities ====================
                case "APPLICATION_PROTOCOL_DEFINITION":
                    // Status, schema name and year come first, with the year read as an integer,
                    // then one reference at position 3.
                    var apd = new ApplicationProtocolDefinition(id);
                    if (parameters.Count > 0) apd.Status = ParseString(parameters[0]);
                    if (parameters.Count > 1) apd.ApplicationInterpretedModelSchemaName = ParseString(parameters[1]);
                    if (parameters.Count > 2) apd.ApplicationProtocolYear = ParseInt(parameters[2]);
                    if (parameters.Count > 3) apd.SetReferences(ParseEntityReference(parameters[3]));
                    return apd;

                case "APPLIED_GROUP_ASSIGNMENT":
                    // Name and description only.
                    var aga = new AppliedGroupAssignment(id);
                    if (parameters.Count > 0) aga.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) aga.Description = ParseString(parameters[1]);
                    return aga;

                case "APPROVAL":
                    // The status reference is at position 0 and the level text follows at position
                    // 1.
                    var appr = new Approval(id);
                    if (parameters.Count > 0) appr.SetReferences(ParseEntityReference(parameters[0]));
                    if (parameters.Count > 1) appr.Level = ParseString(parameters[1]);
                    return appr;

                case "APPROVAL_DATE_TIME":
                    // Two references at positions 0 and 1, passed together.
                    var adt = new ApprovalDateTime(id);
                    if (parameters.Count >= 2) adt.SetReferences(ParseEntityReference(parameters[0]), ParseEntityReference(parameters[1]));
                    return adt;

                case "APPROVAL_PERSON_ORGANIZATION":
                    // Three references at positions 0 to 2, set together only when all three
                    // exist.
                    var apo = new ApprovalPersonOrganization(id);
                    if (parameters.Count >= 3) apo.SetReferences(ParseEntityReference(parameters[0]), ParseEntityReference(parameters[1]), ParseEntityReference(parameters[2]));
                    return apo;

                case "APPROVAL_ROLE":
                    // Only the role name is read.
                    var arle = new ApprovalRole(id);
                    if (parameters.Count > 0) arle.Name = ParseString(parameters[0]);
                    return arle;

                case "APPROVAL_STATUS":
                    // Only the status name is read.
                    var asta = new ApprovalStatus(id);
                    if (parameters.Count > 0) asta.Name = ParseString(parameters[0]);
                    return asta;

                case "PLACEMENT":
                    // Name and a single location reference at position 1.
                    var plac = new Placement(id);
                    if (parameters.Count > 0) plac.Name = ParseString(parameters[0]);
                    if (parameters.Count >= 2) plac.SetReferences(ParseEntityReference(parameters[1]));
                    return plac;

                case "AXIS1_PLACEMENT":
                    // Name, then two references at positions 1 and 2, passed together.
                    var a1p = new Axis1Placement(id);
                    if (parameters.Count > 0) a1p.Name = ParseString(parameters[0]);
                    if (parameters.Count >= 2) a1p.SetReferences(ParseEntityReference(parameters[1]), ParseEntityReference(parameters[2]));
                    return a1p;

                case "CALENDAR_DATE":
                    var calDate = new CalendarDate(id);
                    if (parameters.Count >= 3)
                    {
                        // Positions 0, 1 and 2 go to year, day and month, in that order, and all
                        // three are needed before any is set.
                        calDate.YearComponent = ParseInt(parameters[0]);
                        calDate.DayComponent = ParseInt(parameters[1]);
                        calDate.MonthComponent = ParseInt(parameters[2]);
                    }
                    return calDate;

                case "CC_DESIGN_APPROVAL":
                    var ccda = new CcDesignApproval(id);
                    // The list of items comes last in the file but is passed first. Parameter 0 is
                    // the single reference.
                    if (parameters.Count >= 2) ccda.SetReferences(ParseEntityReferenceList(parameters[1]), ParseEntityReference(parameters[0]));
                    return ccda;

                case "CC_DESIGN_DATE_AND_TIME_ASSIGNMENT":
                    var ccddta = new CcDesignDateAndTimeAssignment(id);
                    // The item list at position 2 is passed first, followed by the two single
                    // references at positions 0 and 1.
                    if (parameters.Count >= 3) ccddta.SetReferences(ParseEntityReferenceList(parameters[2]), ParseEntityReference(parameters[0]), ParseEntityReference(parameters[1]));
                    return ccddta;

                case "CC_DESIGN_PERSON_AND_ORGANIZATION_ASSIGNMENT":
                    // Same list-first order as the date and time assignment: the list at position
                    // 2, then the references at 0 and 1.
                    var ccdpo = new CcDesignPersonAndOrganizationAssignment(id);
                    if (parameters.Count >= 3) ccdpo.SetReferences(ParseEntityReferenceList(parameters[2]), ParseEntityReference(parameters[0]), ParseEntityReference(parameters[1]));
                    return ccdpo;

                case "CC_DESIGN_SECURITY_CLASSIFICATION":
                    // Same order as CC_DESIGN_APPROVAL: the list at position 1 is passed before
                    // the reference at 0.
                    var ccdsc = new CcDesignSecurityClassification(id);
                    if (parameters.Count >= 2) ccdsc.SetReferences(ParseEntityReferenceList(parameters[1]), ParseEntityReference(parameters[0]));
                    return ccdsc;

                case "COORDINATED_UNIVERSAL_TIME_OFFSET":
                    var cuto = new CoordinatedUniversalTimeOffset(id);
                    // Hour, minute and sense are set only when all three are present.
                    if (parameters.Count >= 3)
                    {
                        cuto.HourOffset = ParseInt(parameters[0]);
                        // An unset minute offset ("$") is stored as -1 rather than parsed.
                        cuto.MinuteOffset = parameters[1].Trim() == "$" ? -1 : ParseInt(parameters[1]);
                        cuto.Sense = ParseString(parameters[2]);
                    }
                    return cuto;

                case "DATE_AND_TIME":
                    // Date reference at 0 and time reference at 1, passed together.
                    var dtat = new DateAndTime(id);
                    if (parameters.Count >= 2) dtat.SetReferences(ParseEntityReference(parameters[0]), ParseEntityReference(parameters[1]));
                    return dtat;

                case "DATE_TIME_ROLE":
                    // Only the role name is read.
                    var dtrole = new DateTimeRole(id);
                    if (parameters.Count > 0) dtrole.Name = ParseString(parameters[0]);
                    return dtrole;

                case "DESIGN_CONTEXT":
                    // Name, one reference and the life-cycle stage text.
                    var dctx = new DesignContext(id);
                    if (parameters.Count > 0) dctx.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) dctx.SetReferences(ParseEntityReference(parameters[1]));
                    if (parameters.Count > 2) dctx.LifeCycleStage = ParseString(parameters[2]);
                    return dctx;

                case "GROUP":
                    // Name and description only.
                    var grp = new Group(id);
                    if (parameters.Count > 0) grp.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) grp.Description = ParseString(parameters[1]);
                    return grp;

                case "LOCAL_TIME":
                    var ltime = new LocalTime(id);
                    if (parameters.Count >= 3)
                    {
                        ltime.HourComponent = ParseInt(parameters[0]);
                        ltime.MinuteComponent = ParseInt(parameters[1]);
                        // Seconds are read as a real number, so fractional seconds are kept.
                        var secStr = parameters[2].Trim();
                        ltime.SecondComponent = ParseDouble(secStr);
                    }
                    // The zone reference at position 3 is read independently of the time
                    // components, so it can be set even when fewer than three components are
                    // present only if position 3 exists.
                    if (parameters.Count > 3) ltime.SetReferences(ParseEntityReference(parameters[3]));
                    return ltime;

                case "MECHANICAL_CONTEXT":
                    // Same layout as PRODUCT_CONTEXT: name, one reference, discipline text.
                    var mctx = new MechanicalContext(id);
                    if (parameters.Count > 0) mctx.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) mctx.SetReferences(ParseEntityReference(parameters[1]));
                    if (parameters.Count > 2) mctx.DisciplineType = ParseString(parameters[2]);
                    return mctx;

                case "ORGANIZATION":
                    var organ = new Organization(id);
                    // An unset id ("$") leaves Id_Org at its default.
                    if (parameters.Count > 0 && parameters[0].Trim() != "$") organ.Id_Org = ParseString(parameters[0]);
                    // Name and description have no "$" test, so unset values are still passed to
                    // ParseString.
                    if (parameters.Count > 1) organ.Name = ParseString(parameters[1]);
                    if (parameters.Count > 2) organ.Description = ParseString(parameters[2]);
                    return organ;

                case "PERSON":
                    var pers = new Person(id);
                    // The id and last name are read without the "$" test used for the later name
                    // parts.
                    if (parameters.Count > 0) pers.Id_Person = ParseString(parameters[0]);
                    if (parameters.Count > 1) pers.LastName = ParseString(parameters[1]);
                    // Each optional name part that is "$" is skipped, so its property keeps its
                    // default value.
                    if (parameters.Count > 2 && parameters[2].Trim() != "$") pers.FirstName = ParseString(parameters[2]);
                    // The middle names and titles are read as lists of strings, not as single text
                    // values.
                    if (parameters.Count > 3 && parameters[3].Trim() != "$") pers.MiddleNames = ParseStringList(parameters[3]);
                    if (parameters.Count > 4 && parameters[4].Trim() != "$") pers.PrefixTitles = ParseStringList(parameters[4]);
                    if (parameters.Count > 5 && parameters[5].Trim() != "$") pers.SuffixTitles = ParseStringList(parameters[5]);
                    return pers;

                case "PERSON_AND_ORGANIZATION":
                    // Person reference at 0 and organization reference at 1, passed together.
                    var pao = new PersonAndOrganization(id);
                    if (parameters.Count >= 2) pao.SetReferences(ParseEntityReference(parameters[0]), ParseEntityReference(parameters[1]));
                    return pao;

                case "PERSON_AND_ORGANIZATION_ROLE":
                    // Only the role name is read.
                    var paor = new PersonAndOrganizationRole(id);
                    if (parameters.Count > 0) paor.Name = ParseString(parameters[0]);
                    return paor;

                case "PRODUCT_CATEGORY":
                    // Name and description only.
                    var pc = new ProductCategory(id);
                    if (parameters.Count > 0) pc.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) pc.Description = ParseString(parameters[1]);
                    return pc;

                case "PRODUCT_CATEGORY_RELATIONSHIP":
                    // Name and description, then the two category references at positions 2 and 3.
                    var pcr = new ProductCategoryRelationship(id);
                    if (parameters.Count > 0) pcr.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) pcr.Description = ParseString(parameters[1]);
                    if (parameters.Count >= 3) pcr.SetReferences(ParseEntityReference(parameters[2]), ParseEntityReference(parameters[3]));
                    return pcr;

                case "PRODUCT_CONTEXT":
                    // Name, one reference and a discipline type text.
                    var prc = new ProductContext(id);
                    if (parameters.Count > 0) prc.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) prc.SetReferences(ParseEntityReference(parameters[1]));
                    if (parameters.Count > 2) prc.DisciplineType = ParseString(parameters[2]);
                    return prc;

                case "PRODUCT_RELATED_PRODUCT_CATEGORY":
                    // The description is skipped when "$", and position 2 is read as a list of
                    // product references.
                    var prpc = new ProductRelatedProductCategory(id);
                    if (parameters.Count > 0) prpc.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1 && parameters[1].Trim() != "$") prpc.Description = ParseString(parameters[1]);
                    if (parameters.Count > 2) prpc.SetReferences(ParseEntityReferenceList(parameters[2]));
                    return prpc;

                case "SECURITY_CLASSIFICATION":
                    // Name, purpose text and one level reference at position 2.
                    var sece = new SecurityClassification(id);
                    if (parameters.Count > 0) sece.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) sece.Purpose = ParseString(parameters[1]);
                    if (parameters.Count > 2) sece.SetReferences(ParseEntityReference(parameters[2]));
                    return sece;

                case "SECURITY_CLASSIFICATION_LEVEL":
                    // Only the level name is read.
                    var seclvl = new SecurityClassificationLevel(id);
                    if (parameters.Count > 0) seclvl.Name = ParseString(parameters[0]);
                    return seclvl;

                case "AXIS2_PLACEMENT_2D":
                    // Name, then the location and direction references at positions 1 and 2,
                    // passed together.
                    var a2p2 = new Axis2Placement2D(id);
                    if (parameters.Count > 0) a2p2.Name = ParseString(parameters[0]);
                    if (parameters.Count >= 2) a2p2.SetReferences(ParseEntityReference(parameters[1]), ParseEntityReference(parameters[2]));
                    return a2p2;

                case "DEFINITIONAL_REPRESENTATION":
                    // Name, items list and context reference, the same layout as REPRESENTATION.
                    var dstr = new DefinitionalRepresentation(id);
                    if (parameters.Count > 0) dstr.Name = ParseString(parameters[0]);
                    if (parameters.Count >= 3) dstr.SetReferences(ParseEntityReferenceList(parameters[1]), ParseEntityReference(parameters[2]));
                    return dstr;

                case "DEGENERATE_TOROIDAL_SURFACE":
                    // Unlike TOROIDAL_SURFACE, only the major radius is read, and position 3 is a
                    // flag stored as SelectOuter.
                    var dtsur = new DegenerateToroidalSurface(id);
                    if (parameters.Count > 0) dtsur.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) dtsur.SetReferences(ParseEntityReference(parameters[1]));
                    if (parameters.Count > 2) dtsur.MajorRadius = ParseDouble(parameters[2]);
                    if (parameters.Count > 3) dtsur.SelectOuter = ParseBool(parameters[3]);
                    return dtsur;

                case "DERIVED_UNIT":
                    // Parameters are ignored; the unit is kept by id only.
                    return new DerivedUnit(id);

                case "DERIVED_UNIT_ELEMENT":
                    // The unit reference is at position 0 and the exponent at position 1 is read
                    // as a real number.
                    var dudu = new DerivedUnitElement(id);
                    if (parameters.Count > 0) dudu.SetReferences(ParseEntityReference(parameters[0]));
                    if (parameters.Count > 1) dudu.Exponent = ParseDouble(parameters[1]);
                    return dudu;

                case "DESCRIPTIVE_REPRESENTATION_ITEM":
                    // Name and description text only.
                    var dri = new DescriptiveRepresentationItem(id);
                    if (parameters.Count > 0) dri.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) dri.Description = ParseString(parameters[1]);
                    return dri;

                case "DOCUMENT":
                    // Id, name and description text, then one reference at position 3.
                    var doc = new Document(id);
                    if (parameters.Count > 0) doc.Id_Document = ParseString(parameters[0]);
                    if (parameters.Count > 1) doc.Name = ParseString(parameters[1]);
                    if (parameters.Count > 2) doc.Description = ParseString(parameters[2]);
                    if (parameters.Count > 3) doc.SetReferences(ParseEntityReference(parameters[3]));
                    return doc;

                case "DOCUMENT_TYPE":
                    // Only the product data type text at position 0 is read.
                    var doctype = new DocumentType(id);
                    if (parameters.Count > 0) doctype.ProductDataType = ParseString(parameters[0]);
                    return doctype;

                case "DRAUGHTING_MODEL":
                    // Name, items list and context reference.
                    var drm = new DraughtingModel(id);
                    if (parameters.Count > 0) drm.Name = ParseString(parameters[0]);
                    if (parameters.Count >= 3) drm.SetReferences(ParseEntityReferenceList(parameters[1]), ParseEntityReference(parameters[2]));
                    return drm;

                case "FACE_SURFACE":
                    // Only the name is read.
                    var fsur = new FaceSurface(id);
                    if (parameters.Count > 0) fsur.Name = ParseString(parameters[0]);
                    return fsur;

                case "GENERAL_PROPERTY":
                    // Id, name and description text; no references are read.
                    var gprop = new GeneralProperty(id);
                    if (parameters.Count > 0) gprop.Id_Property = ParseString(parameters[0]);
                    if (parameters.Count > 1) gprop.Name = ParseString(parameters[1]);
                    if (parameters.Count > 2) gprop.Description = ParseString(parameters[2]);
                    return gprop;

                case "GENERAL_PROPERTY_ASSOCIATION":
                    // Name and description, then two references at positions 2 and 3.
                    var gpa = new GeneralPropertyAssociation(id);
                    if (parameters.Count > 0) gpa.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) gpa.Description = ParseString(parameters[1]);
                    if (parameters.Count >= 3) gpa.SetReferences(ParseEntityReference(parameters[2]), ParseEntityReference(parameters[3]));
                    return gpa;

                case "GEOMETRIC_CURVE_SET":
                    // Name and a list of curve references at position 1.
                    var gcs = new GeometricCurveSet(id);
                    if (parameters.Count > 0) gcs.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) gcs.SetReferences(ParseEntityReferenceList(parameters[1]));
                    return gcs;

                case "MEASURE_REPRESENTATION_ITEM":
                    // The value at position 1 is read as a real number, and the unit reference
                    // follows at position 2.
                    var mri = new MeasureRepresentationItem(id);
                    if (parameters.Count > 0) mri.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) mri.ValueComponent = ParseDouble(parameters[1]);
                    if (parameters.Count > 2) mri.SetReferences(ParseEntityReference(parameters[2]));
                    return mri;

                case "OVER_RIDING_STYLED_ITEM":
                    var oris = new OverRidingStyledItem(id);
                    // The name is optional here too, so the list of styles sits at position 0 or 1
                    // and the two references after it shift with it.
                    int oriStart = 0;
                    if (parameters.Count > 0 && parameters[0].StartsWith("'"))
                    {
                        oris.Name = ParseString(parameters[0]);
                        oriStart = 1;
                    }
                    if (parameters.Count > oriStart)
                    {
                        // The style list is read first; the two later references are optional and
                        // fall back to 0 when missing.
                        var overRefs = ParseEntityReferenceList(parameters[oriStart]);
                        // Missing trailing references default to 0.
                        var styleItem = parameters.Count > oriStart + 1 ? ParseEntityReference(parameters[oriStart + 1]) : 0;
                        var overItem = parameters.Count > oriStart + 2 ? ParseEntityReference(parameters[oriStart + 2]) : 0;
                        oris.SetReferences(overRefs, styleItem, overItem);
                    }
                    return oris;

                case "INVISIBILITY":
                    // Only the list of invisible items at position 0 is read.
                    var inv = new Invisibility(id);
                    if (parameters.Count > 0) inv.SetReferences(ParseEntityReferenceList(parameters[0]));
                    return inv;

                case "SURFACE_TEXTURE_REPRESENTATION":
                    // Name, items list and context reference.
                    var str = new SurfaceTextureRepresentation(id);
                    if (parameters.Count > 0) str.Name = ParseString(parameters[0]);
                    if (parameters.Count >= 2) str.SetReferences(ParseEntityReferenceList(parameters[1]), ParseEntityReference(parameters[2]));
                    return str;

                case "TEXTURE_STYLE_SPECIFICATION":
                    // Only one reference at position 0 is read.
                    var tss = new TextureStyleSpecification(id);
                    if (parameters.Count > 0) tss.SetReferences(ParseEntityReference(parameters[0]));
                    return tss;

                case "PCURVE":
                    // Name, then the basis surface and the reference curve at positions 1 and 2,
                    // passed together.
                    var pcur = new Pcurve(id);
                    if (parameters.Count > 0) pcur.Name = ParseString(parameters[0]);
                    if (parameters.Count >= 3) pcur.SetReferences(ParseEntityReference(parameters[1]), ParseEntityReference(parameters[2]));
                    return pcur;

                case "BOUNDED_PCURVE":
                    // Same two-reference layout as PCURVE.
                    var bpcur = new BoundedPcurve(id);
                    if (parameters.Count > 0) bpcur.Name = ParseString(parameters[0]);
                    if (parameters.Count >= 2) bpcur.SetReferences(ParseEntityReference(parameters[1]), ParseEntityReference(parameters[2]));
                    return bpcur;

                case "SEAM_CURVE":
                    // The master representation text at position 3 is assigned before the
                    // references, which does not change which positions are read.
                    var scurve = new SeamCurve(id);
                    if (parameters.Count > 0) scurve.Name = ParseString(parameters[0]);
                    if (parameters.Count > 3) scurve.MasterRepresentation = ParseString(parameters[3]);
                    // A curve reference at position 1 and a list at position 2 are passed
                    // together.
                    if (parameters.Count >= 3) scurve.SetReferences(ParseEntityReference(parameters[1]), ParseEntityReferenceList(parameters[2]));
                    return scurve;

                case "POINT_STYLE":
                    var pstyle = new PointStyle(id);
                    if (parameters.Count > 0) pstyle.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) pstyle.SetReferences(ParseEntityReference(parameters[1]), ParseEntityReference(parameters[3]));
                    // Size comes from parameter 2, between the two references at positions 1 and
                    // 3.
                    if (parameters.Count > 2) pstyle.Size = ParseDouble(parameters[2]);
                    return pstyle;

                case "PRE_DEFINED_POINT_MARKER_SYMBOL":
                    // Only the symbol name is read.
                    var pdpms = new PreDefinedPointMarkerSymbol(id);
                    if (parameters.Count > 0) pdpms.Name = ParseString(parameters[0]);
                    return pdpms;

                case "PRODUCT_DEFINITION_WITH_ASSOCIATED_DOCUMENTS":
                    var pdwad = new ProductDefinitionWithAssociatedDocuments(id);
                    if (parameters.Count > 0) pdwad.Id_Definition = ParseString(parameters[0]);
                    if (parameters.Count > 1 && parameters[1].Trim() != "$") pdwad.Description = ParseString(parameters[1]);
                    // The document list at position 4 is optional; without it an empty list is
                    // passed, so SetReferences gets a list object whenever it is called.
                    if (parameters.Count >= 4) pdwad.SetReferences(
                        ParseEntityReference(parameters[2]),
                        ParseEntityReference(parameters[3]),
                        parameters.Count > 4 ? ParseEntityReferenceList(parameters[4]) : new List<long>());
                    return pdwad;

                case "PROPERTY_DEFINITION":
                    // Name, description and one definition reference at position 2.
                    var pd = new PropertyDefinition(id);
                    if (parameters.Count > 0) pd.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) pd.Description = ParseString(parameters[1]);
                    if (parameters.Count > 2) pd.SetReferences(ParseEntityReference(parameters[2]));
                    return pd;

                case "PROPERTY_DEFINITION_REPRESENTATION":
                    // Two references at positions 0 and 1, passed together.
                    var pdRep = new PropertyDefinitionRepresentation(id);
                    if (parameters.Count >= 2) pdRep.SetReferences(ParseEntityReference(parameters[0]), ParseEntityReference(parameters[1]));
                    return pdRep;

                case "REPRESENTATION":
                    // Name, items list and context reference.
                    var repentity = new Representation(id);
                    if (parameters.Count > 0) repentity.Name = ParseString(parameters[0]);
                    if (parameters.Count >= 3) repentity.SetReferences(ParseEntityReferenceList(parameters[1]), ParseEntityReference(parameters[2]));
                    return repentity;

                case "SHAPE_ASPECT":
                    // Name, description, one shape reference and a flag at position 3 stored as
                    // ProductDefinitional.
                    var sa = new ShapeAspect(id);
                    if (parameters.Count > 0) sa.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) sa.Description = ParseString(parameters[1]);
                    if (parameters.Count > 2) sa.SetReferences(ParseEntityReference(parameters[2]));
                    if (parameters.Count > 3) sa.ProductDefinitional = ParseBool(parameters[3]);
                    return sa;

                case "SURFACE_CURVE":
                    // Same layout as SEAM_CURVE: the text at position 3 is read first, then the
                    // curve reference and list.
                    var scurve2 = new SurfaceCurve(id);
                    if (parameters.Count > 0) scurve2.Name = ParseString(parameters[0]);
                    if (parameters.Count > 3) scurve2.MasterRepresentation = ParseString(parameters[3]);
                    if (parameters.Count >= 3) scurve2.SetReferences(ParseEntityReference(parameters[1]), ParseEntityReferenceList(parameters[2]));
                    return scurve2;

                case "KINEMATIC_LINK":
                    // This and the kinematic and constraint branches through MATE read only the
                    // name at position 0; all other parameters are dropped.
                    var kl = new KinematicLink(id);
                    if (parameters.Count > 0) kl.Name = ParseString(parameters[0]);
                    return kl;

                case "KINEMATIC_JOINT":
                    var kj = new KinematicJoint(id);
                    if (parameters.Count > 0) kj.Name = ParseString(parameters[0]);
                    return kj;

                case "KINEMATIC_PAIR":
                    var kp = new KinematicPair(id);
                    if (parameters.Count > 0) kp.Name = ParseString(parameters[0]);
                    return kp;

                case "REVOLUTE_PAIR":
                    var rp = new RevolutePair(id);
                    if (parameters.Count > 0) rp.Name = ParseString(parameters[0]);
                    return rp;

                case "PRISMATIC_PAIR":
                    var pp = new PrismaticPair(id);
                    if (parameters.Count > 0) pp.Name = ParseString(parameters[0]);
                    return pp;

                case "CYLINDRICAL_PAIR":
                    var cp = new CylindricalPair(id);
                    if (parameters.Count > 0) cp.Name = ParseString(parameters[0]);
                    return cp;

                case "SPHERICAL_PAIR":
                    var sp = new SphericalPair(id);
                    if (parameters.Count > 0) sp.Name = ParseString(parameters[0]);
                    return sp;

                case "PLANAR_PAIR":
                    var pln = new PlanarPair(id);
                    if (parameters.Count > 0) pln.Name = ParseString(parameters[0]);
                    return pln;

                case "RIGID_LINK":
                    var rl = new RigidLink(id);
                    if (parameters.Count > 0) rl.Name = ParseString(parameters[0]);
                    return rl;

                case "KINEMATIC_PATH":
                    var kpath = new KinematicPath(id);
                    if (parameters.Count > 0) kpath.Name = ParseString(parameters[0]);
                    return kpath;

                case "MECHANISM":
                    var mech = new Mechanism(id);
                    if (parameters.Count > 0) mech.Name = ParseString(parameters[0]);
                    return mech;

                case "ASSEMBLY_JOINT":
                    var aj = new AssemblyJoint(id);
                    if (parameters.Count > 0) aj.Name = ParseString(parameters[0]);
                    return aj;

                case "GEOMETRIC_ALIGNMENT":
                    var ga = new GeometricAlignment(id);
                    if (parameters.Count > 0) ga.Name = ParseString(parameters[0]);
                    return ga;

                case "PARALLEL_OFFSET":
                    var po = new ParallelOffset(id);
                    if (parameters.Count > 0) po.Name = ParseString(parameters[0]);
                    return po;

                case "PERPENDICULAR_TO":
                    var pt = new PerpendicularTo(id);
                    if (parameters.Count > 0) pt.Name = ParseString(parameters[0]);
                    return pt;

                case "TANGENT_TO":
                    var tt = new TangentTo(id);
                    if (parameters.Count > 0) tt.Name = ParseString(parameters[0]);
                    return tt;

                case "MATE":
                    var mate = new Mate(id);
                    if (parameters.Count > 0) mate.Name = ParseString(parameters[0]);
                    return mate;

                case "VALUE_REPRESENTATION_ITEM":
                    // Unlike MEASURE_REPRESENTATION_ITEM, the value at position 1 is kept as text,
                    // not parsed as a number.
                    var vri = new ValueRepresentationItem(id);
                    if (parameters.Count > 0) vri.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) vri.ValueComponent = ParseString(parameters[1]);
                    return vri;

                case "VERTEX_LOOP":
                    // Name and a single vertex reference at position 1.
                    var vl = new VertexLoop(id);
                    if (parameters.Count > 0) vl.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) vl.SetReferences(ParseEntityReference(parameters[1]));
                    return vl;

                case "POLY_LOOP":
                    // Name and a list of point references at position 1.
                    var pl = new PolyLoop(id);
                    if (parameters.Count > 0) pl.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) pl.SetReferences(ParseEntityReferenceList(parameters[1]));
                    return pl;

                case "LOOP":
                    // Only the name is read.
                    var lo = new Loop(id);
                    if (parameters.Count > 0) lo.Name = ParseString(parameters[0]);
                    return lo;

                case "PATH":
                    // Name and a list of edge references at position 1.
                    var pa = new Path(id);
                    if (parameters.Count > 0) pa.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) pa.SetReferences(ParseEntityReferenceList(parameters[1]));
                    return pa;

                case "SUBEDGE":
                    // Name and one parent edge reference at position 1.
                    var se = new Subedge(id);
                    if (parameters.Count > 0) se.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) se.SetReferences(ParseEntityReference(parameters[1]));
                    return se;

                case "SUBFACE":
                    // Name and one parent face reference at position 1.
                    var sf = new Subface(id);
                    if (parameters.Count > 0) sf.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) sf.SetReferences(ParseEntityReference(parameters[1]));
                    return sf;

                case "VERTEX_SHELL":
                    // Name and one vertex reference at position 1.
                    var vs = new VertexShell(id);
                    if (parameters.Count > 0) vs.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) vs.SetReferences(ParseEntityReference(parameters[1]));
                    return vs;

                case "WIRE_SHELL":
                    // Name and a list of loop references at position 1.
                    var ws = new WireShell(id);
                    if (parameters.Count > 0) ws.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) ws.SetReferences(ParseEntityReferenceList(parameters[1]));
                    return ws;

                case "CONNECTED_EDGE_SET":
                    // Name and a list of edge references at position 1.
                    var ces = new ConnectedEdgeSet(id);
                    if (parameters.Count > 0) ces.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) ces.SetReferences(ParseEntityReferenceList(parameters[1]));
                    return ces;

                case "ANNOTATION_OCCURRENCE":
                    // Name, a list of style references and one item reference.
                    var ao = new AnnotationOccurrence(id);
                    if (parameters.Count > 0) ao.Name = ParseString(parameters[0]);
                    if (parameters.Count >= 3) ao.SetReferences(ParseEntityReferenceList(parameters[1]), ParseEntityReference(parameters[2]));
                    return ao;

                case "ANNOTATION_CURVE_OCCURRENCE":
                    // Same layout as ANNOTATION_OCCURRENCE, on its own class.
                    var aco = new AnnotationCurveOccurrence(id);
                    if (parameters.Count > 0) aco.Name = ParseString(parameters[0]);
                    if (parameters.Count >= 3) aco.SetReferences(ParseEntityReferenceList(parameters[1]), ParseEntityReference(parameters[2]));
                    return aco;

                case "ANNOTATION_FILL_AREA_OCCURRENCE":
                    // Adds a second single reference at position 3 after the list and the item;
                    // all three are set together.
                    var afao = new AnnotationFillAreaOccurrence(id);
                    if (parameters.Count > 0) afao.Name = ParseString(parameters[0]);
                    if (parameters.Count >= 4) afao.SetReferences(ParseEntityReferenceList(parameters[1]), ParseEntityReference(parameters[2]), ParseEntityReference(parameters[3]));
                    return afao;

                case "DIMENSION_CURVE":
                    // Name and a list of references at position 1.
                    var dimcurve = new DimensionCurve(id);
                    if (parameters.Count > 0) dimcurve.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) dimcurve.SetReferences(ParseEntityReferenceList(parameters[1]));
                    return dimcurve;

                case "LEADER_CURVE":
                    // Same name-and-list layout as DIMENSION_CURVE.
                    var lcurve = new LeaderCurve(id);
                    if (parameters.Count > 0) lcurve.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) lcurve.SetReferences(ParseEntityReferenceList(parameters[1]));
                    return lcurve;

                case "PROJECTION_CURVE":
                    // Same name-and-list layout again.
                    var pcurve = new ProjectionCurve(id);
                    if (parameters.Count > 0) pcurve.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) pcurve.SetReferences(ParseEntityReferenceList(parameters[1]));
                    return pcurve;

                case "DATUM_FEATURE":
                    // Name and description, then two references at positions 2 and 3.
                    var df = new DatumFeature(id);
                    if (parameters.Count > 0) df.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) df.Description = ParseString(parameters[1]);
                    if (parameters.Count >= 4) df.SetReferences(ParseEntityReference(parameters[2]), ParseEntityReference(parameters[3]));
                    return df;

                case "DATUM_REFERENCE":
                    // The precedence rank at position 0 is read as an integer, and the datum
                    // reference is at position 1.
                    var dr = new DatumReference(id);
                    if (parameters.Count > 0) dr.PrecedenceRank = ParseInt(parameters[0]);
                    if (parameters.Count > 1) dr.SetReferences(ParseEntityReference(parameters[1]));
                    return dr;

                case "GEOMETRIC_TOLERANCE":
                    // Name and description, then the magnitude and the toleranced item as two
                    // references.
                    var gt = new GeometricTolerance(id);
                    if (parameters.Count > 0) gt.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) gt.Description = ParseString(parameters[1]);
                    if (parameters.Count >= 4) gt.SetReferences(ParseEntityReference(parameters[2]), ParseEntityReference(parameters[3]));
                    return gt;

                case "GEOMETRIC_TOLERANCE_WITH_DATUM_REFERENCE":
                    // Adds a list of datum references at position 4 after the two single
                    // references; all three are set together.
                    var gtwdr = new GeometricToleranceWithDatumReference(id);
                    if (parameters.Count > 0) gtwdr.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) gtwdr.Description = ParseString(parameters[1]);
                    if (parameters.Count >= 5) gtwdr.SetReferences(ParseEntityReference(parameters[2]), ParseEntityReference(parameters[3]), ParseEntityReferenceList(parameters[4]));
                    return gtwdr;

                case "DIMENSIONAL_TOLERANCE":
                    // Same layout as GEOMETRIC_TOLERANCE, on its own class.
                    var dt = new DimensionalTolerance(id);
                    if (parameters.Count > 0) dt.Name = ParseString(parameters[0]);
                    if (parameters.Count > 1) dt.Description = ParseString(parameters[1]);
                    if (parameters.Count >= 4) dt.SetReferences(ParseEntityReference(parameters[2]), ParseEntityReference(parameters[3]));
                    return dt;

                default:
                    // The type name is kept exactly as received, not upper-cased, so its case in
                    // the file is preserved for unknown types.
                    var generic = new GenericStepEntity(id, entityType);
                    // Unknown types keep their raw parameters joined with ", ", and every index
                    // from 0 to Count-1 is recorded as present. An empty parameter list gives
                    // empty Data and no indices.
                    generic.Data = string.Join(", ", parameters);
                    for (int i = 0; i < parameters.Count; i++)
                        generic.ParametersPresent.Add(i);
                    return generic;
            }
        }
    }
}
