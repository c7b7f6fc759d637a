/*
 * Converts one in-memory STEP entity into the ordered parameter strings that go inside its
 * parenthesised argument list in a STEP Part 21 data line. The method switches on the entity's
 * runtime type, and each case appends tokens in that type's attribute order: single-quoted
 * strings, "#id" references, numbers passed through FormatDouble, dotted enumerations and
 * booleans, and parenthesised lists. Several cases check IsSubEntity and then emit only their own
 * attributes, for an entity that is one part of a complex instance. Generic entities of unlisted
 * kinds, and every type without a dedicated case, fall through to GenerateGenericParameters.
 */
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.StepFileReader;

public partial class StepFileParser {
  /// <summary>
  /// Returns one list element per parameter; commas between parameters and the enclosing
  /// parentheses are not part of any element. Cases are tested top to bottom and the first matching
  /// type pattern wins, so a type that derives from another must keep its case above the base
  /// type's case, or the base case would take it and write the wrong attribute set.
  /// </summary>
  private List<string> GenerateEntityParameters(StepEntity entity) {
    List<string> parameters = [];
    switch (entity) {
        case CartesianPoint cp:
          // Strings are written between single quotes by plain concatenation, so a null Name
          // becomes the empty quoted string ''. Here the coordinates follow as a single parameter.
          parameters.Add("'" + cp.Name + "'");
          // The three coordinates form one parenthesised parameter with spaces inside the
          // brackets, for example "( x, y, z )", where each value is whatever FormatDouble
          // returns.
          parameters.Add($"( {FormatDouble(cp.X)}, {FormatDouble(cp.Y)}, {FormatDouble(cp.Z)} )");
          break;
        case Direction d:
          parameters.Add("'" + d.Name + "'");
          parameters.Add($"( {FormatDouble(d.X)}, {FormatDouble(d.Y)}, {FormatDouble(d.Z)} )");
          break;
        case Vector v:
          parameters.Add("'" + v.Name + "'");
          // A missing referenced entity is written as #0 rather than the unset marker, so this
          // slot always holds a reference. For example, an Orientation with Id 12 gives "#12", and
          // a null Orientation gives "#0".
          parameters.Add($"#{v.Orientation?.Id ?? 0}");
          // The magnitude follows the direction reference as a plain number, giving three
          // parameters in total: name, direction reference and magnitude.
          parameters.Add(FormatDouble(v.Magnitude));
          break;
        case Axis2Placement3D a2p:
          parameters.Add("'" + a2p.Name + "'");
          // The location falls back to #0 when null, while the two optional direction slots below
          // become "$" instead. A placement with only a location, say Id 5, yields 'name', #5, $,
          // $.
          parameters.Add($"#{a2p.Location?.Id ?? 0}");
          parameters.Add(a2p.Axis == null ? "$" : $"#{a2p.Axis.Id}");
          parameters.Add(a2p.RefDirection == null ? "$" : $"#{a2p.RefDirection.Id}");
          break;
        case Axis2Placement2D a2p2d:
          parameters.Add("'" + a2p2d.Name + "'");
          // The 2D placement has no axis slot, so it writes three parameters: name, location and
          // reference direction.
          parameters.Add($"#{a2p2d.Location?.Id ?? 0}");
          parameters.Add(a2p2d.RefDirection == null ? "$" : $"#{a2p2d.RefDirection.Id}");
          break;
        case Placement pl:
          parameters.Add("'" + pl.Name + "'");
          // Placement only writes name and location. It sits below the Axis2Placement cases, so it
          // is reached only by entities those cases did not match.
          parameters.Add($"#{pl.Location?.Id ?? 0}");
          break;
        case Axis1Placement a1p:
          parameters.Add("'" + a1p.Name + "'");
          parameters.Add($"#{a1p.Location?.Id ?? 0}");
          // Only the axis is optional here and uses "$" when absent; the location again falls back
          // to #0.
          parameters.Add(a1p.Axis == null ? "$" : $"#{a1p.Axis.Id}");
          break;
        case Line line:
          parameters.Add("'" + line.Name + "'");
          parameters.Add($"#{line.Point?.Id ?? 0}");
          parameters.Add($"#{line.Direction?.Id ?? 0}");
          break;
        case Circle circ:
          parameters.Add("'" + circ.Name + "'");
          // Conic curves write their stored PositionId number directly, so no null fallback is
          // involved; an id of 9 gives "#9".
          parameters.Add($"#{circ.PositionId}");
          parameters.Add(FormatDouble(circ.Radius));
          break;
        case Ellipse el:
          parameters.Add("'" + el.Name + "'");
          parameters.Add($"#{el.PositionId}");
          // An ellipse writes both semi-axes in order after the position, giving four parameters.
          parameters.Add(FormatDouble(el.SemiAxis1));
          parameters.Add(FormatDouble(el.SemiAxis2));
          break;
        case Parabola p:
          parameters.Add("'" + p.Name + "'");
          parameters.Add($"#{p.PositionId}");
          parameters.Add(FormatDouble(p.FocalDistance));
          break;
        case Hyperbola h:
          parameters.Add("'" + h.Name + "'");
          parameters.Add($"#{h.PositionId}");
          // The hyperbola writes the semi-axis first and then the imaginary semi-axis, each
          // through FormatDouble.
          parameters.Add(FormatDouble(h.SemiAxis));
          parameters.Add(FormatDouble(h.SemiImagAxis));
          break;
        case BezierCurve uc:
          IwAssert.Fails();
          parameters.Add("'" + uc.Name + "'");
          // Degree is written as a bare integer. The curve form is always .UNSPECIFIED. for this
          // and the next two curve kinds, whatever the entity holds.
          parameters.Add($"{uc.Degree}");
          // Control points become one list of references, for example ids 4, 5 and 6 give "(#4,
          // #5, #6)"; an empty list gives "()".
          parameters.Add("(" + string.Join(", ", uc.ControlPoints.Select(cp => $"#{cp.Id}")) + ")");
          parameters.Add(".UNSPECIFIED.");
          // Booleans use the Part 21 logical literals: false gives .F. and true gives .T., here
          // for the closed and self-intersecting flags in that order.
          parameters.Add(!uc.ClosedCurve ? ".F." : ".T.");
          parameters.Add(!uc.SelfIntersect ? ".F." : ".T.");
          break;
        case UniformCurve uc:
          IwAssert.Fails();
          parameters.Add("'" + uc.Name + "'");
          parameters.Add($"{uc.Degree}");
          parameters.Add("(" + string.Join(", ", uc.ControlPoints.Select(cp => $"#{cp.Id}")) + ")");
          parameters.Add(".UNSPECIFIED.");
          parameters.Add(!uc.ClosedCurve ? ".F." : ".T.");
          parameters.Add(!uc.SelfIntersect ? ".F." : ".T.");
          break;
        case QuasiUniformCurve uqc:
          IwAssert.Fails();
          parameters.Add("'" + uqc.Name + "'");
          parameters.Add($"{uqc.Degree}");
          parameters.Add("(" + string.Join(", ", uqc.ControlPoints.Select(cp => $"#{cp.Id}")) + ")");
          parameters.Add(".UNSPECIFIED.");
          parameters.Add(!uqc.ClosedCurve ? ".F." : ".T.");
          parameters.Add(!uqc.SelfIntersect ? ".F." : ".T.");
          break;
        case BSplineCurveWithKnots bc:
          // As a sub-entity of a complex instance, this part writes only the knot attributes:
          // multiplicities, knots and knot spec. Name, degree and control points are left to the
          // other parts.
          if (bc.IsSubEntity) {
            // Multiplicities are joined through their default string form rather than
            // FormatDouble, so [4, 4] becomes "(4, 4)". Knots go through FormatDouble.
            parameters.Add("(" + string.Join(", ", bc.KnotMultiplicities) + ")");
            parameters.Add("(" + string.Join(", ", bc.Knots.Select(k => FormatDouble(k))) + ")");
            parameters.Add("." + (bc.KnotSpec ?? "UNSPECIFIED") + ".");
          } else {
            // The standalone form writes the full attribute set in this order: name, degree,
            // control points, curve form, closed, self-intersect, multiplicities, knots and knot
            // spec. That makes nine parameters.
            parameters.Add("'" + bc.Name + "'");
            parameters.Add($"{bc.Degree}");
            parameters.Add("(" + string.Join(", ", bc.ControlPoints.Select(cp => $"#{cp.Id}")) + ")");
            // A null curve form or knot spec is written as .UNSPECIFIED., so the enumeration slot
            // is never empty.
            parameters.Add("." + (bc.CurveForm ?? "UNSPECIFIED") + ".");
            parameters.Add(!bc.ClosedCurve ? ".F." : ".T.");
            parameters.Add(!bc.SelfIntersect ? ".F." : ".T.");
            parameters.Add("(" + string.Join(", ", bc.KnotMultiplicities) + ")");
            parameters.Add("(" + string.Join(", ", bc.Knots.Select(k => FormatDouble(k))) + ")");
            parameters.Add("." + (bc.KnotSpec ?? "UNSPECIFIED") + ".");
          }
          break;
        case RationalBSplineCurve rbc:
          // As a sub-entity, the rational curve contributes only its weights list. The standalone
          // form writes the six curve attributes first and the weights last.
          if (rbc.IsSubEntity) {
            parameters.Add("(" + string.Join(", ", rbc.Weights.Select(w => FormatDouble(w))) + ")");
          } else {
            parameters.Add("'" + rbc.Name + "'");
            parameters.Add($"{rbc.Degree}");
            parameters.Add("(" + string.Join(", ", rbc.ControlPoints.Select(cp => $"#{cp.Id}")) + ")");
            parameters.Add("." + (rbc.CurveForm ?? "UNSPECIFIED") + ".");
            parameters.Add(!rbc.ClosedCurve ? ".F." : ".T.");
            parameters.Add(!rbc.SelfIntersect ? ".F." : ".T.");
            parameters.Add("(" + string.Join(", ", rbc.Weights.Select(w => FormatDouble(w))) + ")");
          }
          break;
        case BSplineCurve bsc:
          // This case writes no name, unlike most cases. It starts directly with degree and writes
          // five parameters: degree, control points, form, closed and self-intersect.
          parameters.Add($"{bsc.Degree}");
          parameters.Add("(" + string.Join(", ", bsc.ControlPoints.Select(cp => $"#{cp.Id}")) + ")");
          parameters.Add("." + (bsc.CurveForm ?? "UNSPECIFIED") + ".");
          parameters.Add(!bsc.ClosedCurve ? ".F." : ".T.");
          parameters.Add(!bsc.SelfIntersect ? ".F." : ".T.");
          break;
        case Polyline poly:
          parameters.Add("'" + poly.Name + "'");
          // The polyline writes its points as one reference list, for example "(#1, #2, #3)".
          parameters.Add("(" + string.Join(", ", poly.Points.Select(p => $"#{p.Id}")) + ")");
          break;
        case TrimmedCurve tc:
          parameters.Add("'" + tc.Name + "'");
          parameters.Add($"#{tc.BasisCurve?.Id ?? 0}");
          // Each trim is written either as a parameter value or as a point reference, chosen by
          // its own flag. For example, Trim1IsParam true with 0.5 gives the formatted 0.5, and
          // false with point 7 gives "#7".
          if (tc.Trim1IsParam)
            parameters.Add(FormatDouble(tc.Trim1Param));
          else
            parameters.Add($"#{tc.Trim1PointId}");
          if (tc.Trim2IsParam)
            parameters.Add(FormatDouble(tc.Trim2Param));
          else
            parameters.Add($"#{tc.Trim2PointId}");
          // After the two trims come the sense flag and the master representation. A null master
          // representation becomes .UNSPECIFIED..
          parameters.Add(!tc.SenseOfAgreement ? ".F." : ".T.");
          parameters.Add("." + (tc.MasterRepresentation ?? "UNSPECIFIED") + ".");
          break;
        case CompositeCurve cc:
          parameters.Add("'" + cc.Name + "'");
          // Segments are listed as references and followed by the self-intersect flag, giving
          // three parameters.
          parameters.Add("(" + string.Join(", ", cc.Segments.Select(s => $"#{s.Id}")) + ")");
          parameters.Add(!cc.SelfIntersect ? ".F." : ".T.");
          break;
        case CompositeCurveSegment ccs:
          // A composite curve segment has no name slot. It writes only the parent curve reference
          // and its same-sense flag.
          parameters.Add($"#{ccs.ParentCurve?.Id ?? 0}");
          parameters.Add(!ccs.SameSense ? ".F." : ".T.");
          break;
        case Plane plane:
          parameters.Add("'" + plane.Name + "'");
          // Elementary surfaces write the name, a position reference with #0 fallback, and then
          // their size values in the order shown.
          parameters.Add($"#{plane.Position?.Id ?? 0}");
          break;
        case CylindricalSurface cs:
          parameters.Add("'" + cs.Name + "'");
          parameters.Add($"#{cs.Position?.Id ?? 0}");
          parameters.Add(FormatDouble(cs.Radius));
          break;
        case SphericalSurface ss:
          parameters.Add("'" + ss.Name + "'");
          parameters.Add($"#{ss.Position?.Id ?? 0}");
          parameters.Add(FormatDouble(ss.Radius));
          break;
        case ConicalSurface cos:
          parameters.Add("'" + cos.Name + "'");
          parameters.Add($"#{cos.Position?.Id ?? 0}");
          parameters.Add(FormatDouble(cos.Radius));
          // The cone writes radius before the semi-angle; both go through FormatDouble.
          parameters.Add(FormatDouble(cos.SemiAngle));
          break;
        case ToroidalSurface tos:
          parameters.Add("'" + tos.Name + "'");
          parameters.Add($"#{tos.Position?.Id ?? 0}");
          parameters.Add(FormatDouble(tos.MajorRadius));
          parameters.Add(FormatDouble(tos.MinorRadius));
          break;
        case DegenerateToroidalSurface dtos:
          parameters.Add("'" + dtos.Name + "'");
          parameters.Add($"#{dtos.Position?.Id ?? 0}");
          parameters.Add(FormatDouble(dtos.MajorRadius));
          // The degenerate torus writes the major radius and then the select-outer flag as .T. or
          // .F..
          parameters.Add(!dtos.SelectOuter ? ".F." : ".T.");
          break;
        case BSplineSurfaceWithKnots bsws:
          // As a sub-entity, the surface writes only its knot data: U and V multiplicities, U and
          // V knots, then knot spec. These are the last five attributes of the standalone form.
          if (bsws.IsSubEntity) {
            parameters.Add("(" + string.Join(", ", bsws.UMultiplicities) + ")");
            parameters.Add("(" + string.Join(", ", bsws.VMultiplicities) + ")");
            parameters.Add("(" + string.Join(", ", bsws.UKnots.Select(k => FormatDouble(k))) + ")");
            parameters.Add("(" + string.Join(", ", bsws.VKnots.Select(k => FormatDouble(k))) + ")");
            parameters.Add("." + (bsws.KnotSpec ?? "UNSPECIFIED") + ".");
          } else {
            parameters.Add("'" + bsws.Name + "'");
            parameters.Add($"{bsws.UDegree}");
            parameters.Add($"{bsws.VDegree}");
            // The control net is a list of rows, each a list of references, so a 2 by 2 net with
            // ids 1 to 4 gives "((#1, #2), (#3, #4))". A null or empty net is written as "(())".
            if (bsws.ControlPointsNet?.Any() ?? false) {
              var rows = bsws.ControlPointsNet.Select(row => "(" + string.Join(", ", row.Select(cp => $"#{cp.Id}")) + ")");
              parameters.Add("(" + string.Join(", ", rows) + ")");
            } else
              parameters.Add("(())");
            // A null surface form becomes .UNSPECIFIED.. The U-closed, V-closed and self-intersect
            // flags follow in that fixed order.
            parameters.Add("." + (bsws.SurfaceForm ?? "UNSPECIFIED") + ".");
            parameters.Add(!bsws.UClosed ? ".F." : ".T.");
            parameters.Add(!bsws.VClosed ? ".F." : ".T.");
            parameters.Add(!bsws.SelfIntersect ? ".F." : ".T.");
            parameters.Add("(" + string.Join(", ", bsws.UMultiplicities) + ")");
            parameters.Add("(" + string.Join(", ", bsws.VMultiplicities) + ")");
            parameters.Add("(" + string.Join(", ", bsws.UKnots.Select(k => FormatDouble(k))) + ")");
            parameters.Add("(" + string.Join(", ", bsws.VKnots.Select(k => FormatDouble(k))) + ")");
            parameters.Add("." + (bsws.KnotSpec ?? "UNSPECIFIED") + ".");
          }
          break;
        case RationalBSplineSurface rbss:
          if (rbss.IsSubEntity) {
            // Rational weights are a nested list matching the net layout, for example "((1.0,
            // 0.5), (0.5, 1.0))" when FormatDouble renders them so. A null or empty weight grid is
            // written as "(())".
            if (rbss.Weights?.Any() ?? false)
              parameters.Add("(" + string.Join(", ", rbss.Weights.Select(row =>
                "(" + string.Join(", ", row.Select(w => FormatDouble(w))) + ")")) + ")");
            else
              parameters.Add("(())");
          } else {
            // The standalone rational surface repeats the base surface attributes and ends with
            // the weights. It does not include the knot lists.
            parameters.Add("'" + rbss.Name + "'");
            parameters.Add($"{rbss.UDegree}");
            parameters.Add($"{rbss.VDegree}");
            if (rbss.ControlPointsNet?.Any() ?? false) {
              var rows = rbss.ControlPointsNet.Select(row => "(" + string.Join(", ", row.Select(cp => $"#{cp.Id}")) + ")");
              parameters.Add("(" + string.Join(", ", rows) + ")");
            } else
              parameters.Add("(())");
            parameters.Add("." + (rbss.SurfaceForm ?? "UNSPECIFIED") + ".");
            parameters.Add(!rbss.UClosed ? ".F." : ".T.");
            parameters.Add(!rbss.VClosed ? ".F." : ".T.");
            parameters.Add(!rbss.SelfIntersect ? ".F." : ".T.");
            if (rbss.Weights?.Any() ?? false)
              parameters.Add("(" + string.Join(", ", rbss.Weights.Select(row =>
                "(" + string.Join(", ", row.Select(w => FormatDouble(w))) + ")")) + ")");
            else
              parameters.Add("(())");
          }
          break;
        case BSplineSurface bss:
          // Like BSplineCurve, the base surface case writes no name. It begins with the two
          // degrees and uses the same net and empty-net rules as above.
          parameters.Add($"{bss.UDegree}");
          parameters.Add($"{bss.VDegree}");
          if (bss.ControlPointsNet?.Any() ?? false) {
            var rows = bss.ControlPointsNet.Select(row => "(" + string.Join(", ", row.Select(cp => $"#{cp.Id}")) + ")");
            parameters.Add("(" + string.Join(", ", rows) + ")");
          } else
            parameters.Add("(())");
          parameters.Add("." + (bss.SurfaceForm ?? "UNSPECIFIED") + ".");
          parameters.Add(!bss.UClosed ? ".F." : ".T.");
          parameters.Add(!bss.VClosed ? ".F." : ".T.");
          parameters.Add(!bss.SelfIntersect ? ".F." : ".T.");
          break;
        case SurfaceOfLinearExtrusion sole:
          parameters.Add("'" + sole.Name + "'");
          // Swept surfaces write the swept curve reference and then either the extrusion direction
          // or the revolution axis, each with a #0 fallback.
          parameters.Add($"#{sole.SweptCurve?.Id ?? 0}");
          parameters.Add($"#{sole.ExtrudedDirection?.Id ?? 0}");
          break;
        case SurfaceOfRevolution sor:
          parameters.Add("'" + sor.Name + "'");
          parameters.Add($"#{sor.SweptCurve?.Id ?? 0}");
          parameters.Add($"#{sor.AxisPosition?.Id ?? 0}");
          break;
        case Vertex v:
          parameters.Add("'" + v.Name + "'");
          // A vertex writes its point reference as the second parameter.
          parameters.Add($"#{v.VertexGeometry?.Id ?? 0}");
          break;
        case EdgeCurve ec:
          parameters.Add("'" + ec.Name + "'");
          parameters.Add($"#{ec.EdgeStart?.Id ?? 0}");
          parameters.Add($"#{ec.EdgeEnd?.Id ?? 0}");
          // The edge geometry is written from its stored id, between the end vertex reference and
          // the same-sense flag.
          parameters.Add($"#{ec.EdgeGeometryId}");
          parameters.Add(!ec.SameSense ? ".F." : ".T.");
          break;
        case OrientedEdge oe:
          parameters.Add("'" + oe.Name + "'");
          // The two asterisks fill the edge start and edge end slots. In Part 21 an asterisk marks
          // an attribute whose value is derived, here from the referenced edge element.
          parameters.Add("*");
          parameters.Add("*");
          parameters.Add($"#{oe.EdgeElement?.Id ?? 0}");
          parameters.Add(!oe.Orientation ? ".F." : ".T.");
          break;
        case EdgeLoop el:
          parameters.Add("'" + el.Name + "'");
          // Edge lists are written as reference lists; an empty list produces "()", not "$".
          parameters.Add("(" + string.Join(", ", el.EdgeList.Select(e => $"#{e.Id}")) + ")");
          break;
        case Face f:
          parameters.Add("'" + f.Name + "'");
          parameters.Add("(" + string.Join(", ", f.Bounds.Select(b => $"#{b.Id}")) + ")");
          // Face writes its geometry from a stored id, while FaceSurface below uses the referenced
          // object's Id with a #0 fallback. Both write four parameters.
          parameters.Add($"#{f.FaceGeometryId}");
          parameters.Add(!f.SameSense ? ".F." : ".T.");
          break;
        case FaceSurface fs:
          parameters.Add("'" + fs.Name + "'");
          parameters.Add("(" + string.Join(", ", fs.Bounds.Select(b => $"#{b.Id}")) + ")");
          parameters.Add($"#{fs.FaceGeometry?.Id ?? 0}");
          parameters.Add(!fs.SameSense ? ".F." : ".T.");
          break;
        case FaceOuterBound fob:
          parameters.Add("'" + fob.Name + "'");
          parameters.Add($"#{fob.Bound?.Id ?? 0}");
          // Bounds write the loop reference and an orientation flag. The outer, inner and plain
          // bound cases share this layout.
          parameters.Add(!fob.Orientation ? ".F." : ".T.");
          break;
        case FaceInnerBound fib:
          parameters.Add("'" + fib.Name + "'");
          parameters.Add($"#{fib.Bound?.Id ?? 0}");
          parameters.Add(!fib.Orientation ? ".F." : ".T.");
          break;
        case FaceBound fb:
          parameters.Add("'" + fb.Name + "'");
          parameters.Add($"#{fb.Bound?.Id ?? 0}");
          parameters.Add(!fb.Orientation ? ".F." : ".T.");
          break;
        case Shell sh:
          parameters.Add("'" + sh.Name + "'");
          // The shell lists its faces as references, giving two parameters.
          parameters.Add("(" + string.Join(", ", sh.CfsFaces.Select(f => $"#{f.Id}")) + ")");
          break;
        case BrepWithVoids bwv:
          parameters.Add("'" + bwv.Name + "'");
          parameters.Add($"#{bwv.Outer?.Id ?? 0}");
          // After the outer shell reference, the voids are written as a reference list.
          parameters.Add("(" + string.Join(", ", bwv.Voids.Select(v => $"#{v.Id}")) + ")");
          break;
        case ManifoldSolidBrep msb:
          parameters.Add("'" + msb.Name + "'");
          parameters.Add($"#{msb.Outer?.Id ?? 0}");
          break;
        case VertexLoop vl:
          parameters.Add("'" + vl.Name + "'");
          parameters.Add($"#{vl.LoopVertex?.Id ?? 0}");
          break;
        case PolyLoop pl:
          parameters.Add("'" + pl.Name + "'");
          parameters.Add("(" + string.Join(", ", pl.Polygon.Select(p => $"#{p.Id}")) + ")");
          break;
        case Loop l:
          // A plain loop carries only its name.
          parameters.Add("'" + l.Name + "'");
          break;
        case Path p:
          parameters.Add("'" + p.Name + "'");
          parameters.Add("(" + string.Join(", ", p.EdgeList.Select(e => $"#{e.Id}")) + ")");
          break;
        case Subedge se:
          parameters.Add("'" + se.Name + "'");
          parameters.Add($"#{se.ParentEdge?.Id ?? 0}");
          break;
        case Subface sf:
          parameters.Add("'" + sf.Name + "'");
          parameters.Add($"#{sf.ParentFace?.Id ?? 0}");
          break;
        case VertexShell vsh:
          parameters.Add("'" + vsh.Name + "'");
          parameters.Add($"#{vsh.VertexShellExtent?.Id ?? 0}");
          break;
        case WireShell ws:
          parameters.Add("'" + ws.Name + "'");
          parameters.Add("(" + string.Join(", ", ws.WireShellExtent.Select(l => $"#{l.Id}")) + ")");
          break;
        case ConnectedEdgeSet ces:
          parameters.Add("'" + ces.Name + "'");
          parameters.Add("(" + string.Join(", ", ces.CesEdges.Select(e => $"#{e.Id}")) + ")");
          break;
        case Product prod:
          parameters.Add("'" + prod.Id_Product + "'");
          parameters.Add("'" + prod.Name + "'");
          // Descriptions that are null, empty or already the literal "$" are written as the unset
          // marker "$" rather than quoted, so "$" never turns into '$'. The same rule is used for
          // other descriptions and reference designators below.
          parameters.Add(!string.IsNullOrEmpty(prod.Description) && prod.Description != "$" ? "'" + prod.Description + "'" : "$");
          parameters.Add("(" + string.Join(", ", prod.FrameOfReference.Select(f => $"#{f.Id}")) + ")");
          break;
        case ProductDefinitionWithAssociatedDocuments pdad:
          parameters.Add("'" + pdad.Id_Definition + "'");
          parameters.Add(!string.IsNullOrEmpty(pdad.Description) && pdad.Description != "$" ? "'" + pdad.Description + "'" : "$");
          parameters.Add($"#{pdad.Formation?.Id ?? 0}");
          // The context is optional and becomes "$" when null. The formation falls back to #0.
          parameters.Add(pdad.Context == null ? "$" : $"#{pdad.Context.Id}");
          // The associated documents follow as a reference list, which is the one slot this type
          // adds over the plain product definition case.
          parameters.Add("(" + string.Join(", ", pdad.DocumentIds.Select(d => $"#{d.Id}")) + ")");
          break;
        case ProductDefinition pdef:
          parameters.Add("'" + pdef.Id_Definition + "'");
          parameters.Add(!string.IsNullOrEmpty(pdef.Description) && pdef.Description != "$" ? "'" + pdef.Description + "'" : "$");
          parameters.Add($"#{pdef.Formation?.Id ?? 0}");
          parameters.Add(pdef.Context == null ? "$" : $"#{pdef.Context.Id}");
          break;
        case ProductDefinitionFormationWithSpecifiedSource pdfwss:
          parameters.Add("'" + pdfwss.Id_Formation + "'");
          parameters.Add(!string.IsNullOrEmpty(pdfwss.Description) && pdfwss.Description != "$" ? "'" + pdfwss.Description + "'" : "$");
          parameters.Add($"#{pdfwss.Product?.Id ?? 0}");
          // A null make-or-buy value defaults to .NOT_KNOWN..
          parameters.Add("." + (pdfwss.MakeOrBuy ?? "NOT_KNOWN") + ".");
          break;
        case ProductDefinitionFormation pdf:
          parameters.Add("'" + pdf.Id_Formation + "'");
          parameters.Add(!string.IsNullOrEmpty(pdf.Description) && pdf.Description != "$" ? "'" + pdf.Description + "'" : "$");
          parameters.Add($"#{pdf.Product?.Id ?? 0}");
          break;
        case ProductDefinitidorviRia pds:
          parameters.Add("'" + pds.Name + "'");
          parameters.Add("'" + pds.Description + "'");
          parameters.Add($"#{pds.Definition?.Id}");
          break;
        case NextAssemblyUsageOccurrence nau:
          parameters.Add("'" + nau.Id_Nauo + "'");
          parameters.Add("'" + nau.Name + "'");
          parameters.Add("'" + nau.Description + "'");
          // The relating and related product definitions come in that order, both with #0
          // fallbacks.
          parameters.Add($"#{nau.RelatingProductDefinition?.Id ?? 0}");
          parameters.Add($"#{nau.RelatedProductDefinition?.Id ?? 0}");
          // The reference designator is optional, so a null, empty or "$" value gives "$". The
          // plain usage case below writes no designator and has five parameters.
          parameters.Add(!string.IsNullOrEmpty(nau.ReferenceDesignator) && nau.ReferenceDesignator != "$" ? "'" + nau.ReferenceDesignator + "'" : "$");
          break;
        case AssemblyComponentUsage acu:
          parameters.Add("'" + acu.Id_Acu + "'");
          parameters.Add("'" + acu.Name + "'");
          parameters.Add("'" + acu.Description + "'");
          parameters.Add($"#{acu.RelatingProductDefinition?.Id ?? 0}");
          parameters.Add($"#{acu.RelatedProductDefinition?.Id ?? 0}");
          parameters.Add(!string.IsNullOrEmpty(acu.ReferenceDesignator) && acu.ReferenceDesignator != "$" ? "'" + acu.ReferenceDesignator + "'" : "$");
          break;
        case ProductDefinitionUsage pdu:
          parameters.Add("'" + pdu.Id_Pdu + "'");
          parameters.Add("'" + pdu.Name + "'");
          parameters.Add("'" + pdu.Description + "'");
          parameters.Add($"#{pdu.RelatingProductDefinition?.Id ?? 0}");
          parameters.Add($"#{pdu.RelatedProductDefinition?.Id ?? 0}");
          break;
        case ShapeDefinitionRepresentation shrep:
          // This relationship entity has no name. It writes only the definition and the used
          // representation references.
          parameters.Add($"#{shrep.Definition?.Id ?? 0}");
          parameters.Add($"#{shrep.UsedRepresentation?.Id ?? 0}");
          break;
        case AdvancedBrepShapeRepresentation abs:
          parameters.Add("'" + abs.Name + "'");
          parameters.Add("(" + string.Join(", ", abs.Items.Select(i => $"#{i.Id}")) + ")");
		  // After name and items, the entity's own AddContextParameters receives this same list,
		  // so whatever it adds comes after the items.
		  abs.AddContextParameters(parameters);
          break;
        case FacetedBrepShapeRepresentation fab:
          parameters.Add("'" + fab.Name + "'");
          parameters.Add("(" + string.Join(", ", fab.Items.Select(i => $"#{i.Id}")) + ")");
		  fab.AddContextParameters(parameters);
          break;
        case EdgeBasedWireframeShapeRepresentation ebw:
          parameters.Add("'" + ebw.Name + "'");
          parameters.Add("(" + string.Join(", ", ebw.Items.Select(i => $"#{i.Id}")) + ")");
		  ebw.AddContextParameters(parameters);
          break;
        case GeometricallyBoundedWireframeShapeRepresentation gbw:
          parameters.Add("'" + gbw.Name + "'");
          parameters.Add("(" + string.Join(", ", gbw.Items.Select(i => $"#{i.Id}")) + ")");
		  gbw.AddContextParameters(parameters);
          break;
        case GeometricallyBoundedSurfaceShapeRepresentation gbs:
          parameters.Add("'" + gbs.Name + "'");
          parameters.Add("(" + string.Join(", ", gbs.Items.Select(i => $"#{i.Id}")) + ")");
		  gbs.AddContextParameters(parameters);
          break;
        case ManifoldSurfaceShapeRepresentation mss:
          parameters.Add("'" + mss.Name + "'");
          parameters.Add("(" + string.Join(", ", mss.Items.Select(i => $"#{i.Id}")) + ")");
		  mss.AddContextParameters(parameters);
          break;
        case ShapeRepresentation sr:
          parameters.Add("'" + sr.Name + "'");
          parameters.Add("(" + string.Join(", ", sr.Items.Select(i => $"#{i.Id}")) + ")");
		  sr.AddContextParameters(parameters);
          break;
        case MechanicalDesignGPR mdgpr:
          parameters.Add("'" + mdgpr.Name + "'");
          parameters.Add("(" + string.Join(", ", mdgpr.Items.Select(i => $"#{i.Id}")) + ")");
          // These representation kinds write the context reference directly as the third
          // parameter, with a #0 fallback.
          parameters.Add($"#{mdgpr.RepresentationContext?.Id ?? 0}");
          break;
        case Representation rep:
          parameters.Add("'" + rep.Name + "'");
          parameters.Add("(" + string.Join(", ", rep.Items.Select(i => $"#{i.Id}")) + ")");
          parameters.Add($"#{rep.RepresentationContext?.Id ?? 0}");
          break;
        case DefinitionalRepresentation drep:
          parameters.Add("'" + drep.Name + "'");
          parameters.Add("(" + string.Join(", ", drep.Items.Select(i => $"#{i.Id}")) + ")");
          parameters.Add($"#{drep.RepresentationContext?.Id ?? 0}");
          break;
        case DraughtingModel dm:
          parameters.Add("'" + dm.Name + "'");
          parameters.Add("(" + string.Join(", ", dm.Items.Select(i => $"#{i.Id}")) + ")");
          parameters.Add($"#{dm.RepresentationContext?.Id ?? 0}");
          break;
        case ShapeRepresentationRelationship srr:
          // A relationship that is part of a complex instance writes nothing here and returns an
          // empty list.
          if (srr.IsSubEntity)
            break;
          parameters.Add("'" + srr.Name + "'");
          parameters.Add("'" + srr.Description + "'");
          parameters.Add($"#{srr.Rep1?.Id ?? 0}");
          parameters.Add($"#{srr.Rep2?.Id ?? 0}");
          break;
        case ApplicationContext ac:
          parameters.Add("'" + ac.Application + "'");
          break;
        case ProductDefinitionContext pdc:
          parameters.Add("'" + pdc.Name + "'");
          parameters.Add($"#{pdc.FrameOfReference?.Id ?? 0}");
          parameters.Add("'" + pdc.DisciplineType + "'");
          break;
        case ProductContext prc:
          parameters.Add("'" + prc.Name + "'");
          parameters.Add($"#{prc.FrameOfReference?.Id ?? 0}");
          parameters.Add("'" + prc.DisciplineType + "'");
          break;
        case GeometricRepresentationContext grc:
          // As a sub-entity, only the coordinate space dimension is written, as a bare integer.
          // The standalone form puts the identifier and type strings before it.
          if (grc.IsSubEntity) {
            parameters.Add($"{grc.CoordinateSpaceDimension}");
            break;
          }
          parameters.Add("'" + grc.ContextIdentifier + "'");
          parameters.Add("'" + grc.ContextType + "'");
          parameters.Add($"{grc.CoordinateSpaceDimension}");
          break;
        case GlobalUnitAssignedContext guac:
          // Unit and uncertainty lists are joined with a bare comma and no space, for example
          // "(#3,#4)", unlike the ", " used elsewhere.
          parameters.Add("(" + string.Join(",", guac.Units.Select(u => $"#{u.Id}")) + ")");
          break;
        case GlobalUncertaintyAssignedContext guac:
          parameters.Add("(" + string.Join(",", guac.Uncertainties.Select(u => $"#{u.Id}")) + ")");
          break;
        case RepresentationContext repc:
          // A plain representation context writes just its identifier and type strings.
          parameters.Add("'" + repc.ContextIdentifier + "'");
          parameters.Add("'" + repc.ContextType + "'");
          break;
        case DesignContext dcon:
          parameters.Add("'" + dcon.Name + "'");
          parameters.Add($"#{dcon.FrameOfReference?.Id ?? 0}");
          parameters.Add("'" + dcon.LifeCycleStage + "'");
          break;
        case MechanicalContext mc:
          parameters.Add("'" + mc.Name + "'");
          parameters.Add($"#{mc.FrameOfReference?.Id ?? 0}");
          parameters.Add("'" + mc.DisciplineType + "'");
          break;
        case ConversionBasedUnit cbu:
          parameters.Add("'" + cbu.Name + "'");
          parameters.Add($"#{cbu.ConversionFactor?.Id ?? 0}");
          break;
        // These unit kinds add no parameters of their own and leave the list empty.
        case LengthUnit:
        case PlaneAngleUnit:
          break;
        case SiUnit siu:
          // A missing or "$" prefix is written as the unset marker. Otherwise both prefix and name
          // are written as dotted enumerations, for example .MILLI. and .METRE..
          if (string.IsNullOrEmpty(siu.Prefix) || siu.Prefix == "$")
            parameters.Add("$");
          else
            parameters.Add("." + siu.Prefix + ".");
          parameters.Add("." + siu.Name + ".");
          break;
        case SolidAngleUnit:
          break;
        case NamedUnit nu:
          // A named unit writes a single dimensions parameter: "*" when flagged, otherwise the
          // dimensions reference.
          if (nu.UsesAsterisk)
            parameters.Add("*");
          else if (nu.Dimensions != null)
            parameters.Add($"#{nu.Dimensions.Id}");
          else
            parameters.Add("*"); // fall back default
          break;
        case LengthMeasureWithUnit lmwu:
          // The value is written as a typed parameter, wrapping the formatted number in the
          // measure type name, for example LENGTH_MEASURE(25.4) when FormatDouble gives 25.4.
          parameters.Add("LENGTH_MEASURE(" + FormatDouble(lmwu.ValueComponent) + ")");
          parameters.Add($"#{lmwu.UnitComponent?.Id ?? 0}");
          break;
        case PlaneAngleMeasureWithUnit pamwu:
          parameters.Add("PLANE_ANGLE_MEASURE(" + FormatDouble(pamwu.ValueComponent) + ")");
          parameters.Add($"#{pamwu.UnitComponent?.Id ?? 0}");
          break;
        case UncertaintyMeasureWithUnit umwu:
          // The uncertainty value is also typed as LENGTH_MEASURE, followed by the unit reference
          // and the quoted uncertainty type.
          parameters.Add("LENGTH_MEASURE(" + FormatDouble(umwu.ValueComponent) + ")");
          parameters.Add($"#{umwu.UnitComponent?.Id ?? 0}");
          parameters.Add("'" + umwu.UncertaintyType + "'");
          // The description is optional. When it is absent it is written as the unset marker "$",
          // so the list always has four entries.
          if (string.IsNullOrEmpty(umwu.Description) || umwu.Description == "$")
            parameters.Add("$");
          else
            parameters.Add("'" + umwu.Description + "'");
          break;
        case DimensionalExponents dx:
          // All seven exponents are written as real numbers in this fixed order: length, mass,
          // time, electric current, temperature, amount of substance, luminous intensity.
          parameters.Add(FormatDouble(dx.LengthExponent));
          parameters.Add(FormatDouble(dx.MassExponent));
          parameters.Add(FormatDouble(dx.TimeExponent));
          parameters.Add(FormatDouble(dx.ElectricCurrentExponent));
          parameters.Add(FormatDouble(dx.ThermodynamicTemperatureExponent));
          parameters.Add(FormatDouble(dx.AmountOfSubstanceExponent));
          parameters.Add(FormatDouble(dx.LuminousIntensityExponent));
          break;
        case DerivedUnit du:
          // A derived unit writes only its element list; each element then writes its unit
          // reference and exponent.
          parameters.Add("(" + string.Join(", ", du.Elements.Select(e => $"#{e.Id}")) + ")");
          break;
        case DerivedUnitElement due:
          parameters.Add($"#{due.Unit?.Id ?? 0}");
          parameters.Add(FormatDouble(due.Exponent));
          break;
        case MeasureRepresentationItem mrit:
          parameters.Add("'" + mrit.Name + "'");
          // The measure item writes its value as a plain formatted number, with no type wrapper,
          // followed by the unit reference.
          parameters.Add(FormatDouble(mrit.ValueComponent));
          parameters.Add($"#{mrit.UnitComponent?.Id ?? 0}");
          break;
        case ValueRepresentationItem vrit:
          parameters.Add("'" + vrit.Name + "'");
          parameters.Add("'" + vrit.ValueComponent + "'");
          break;
        case DescriptiveRepresentationItem drit:
          parameters.Add("'" + drit.Name + "'");
          parameters.Add("'" + drit.Description + "'");
          break;
        case ColourRgb crgb:
          parameters.Add("'" + crgb.Name + "'");
          // The colour channels are written in red, green, blue order after the name.
          parameters.Add(FormatDouble(crgb.Red));
          parameters.Add(FormatDouble(crgb.Green));
          parameters.Add(FormatDouble(crgb.Blue));
          break;
        case DraughtingPreDefinedColour dpdc:
          parameters.Add("'" + dpdc.Name + "'");
          break;
        case FillAreaStyleColour fasc:
          parameters.Add("'" + fasc.Name + "'");
          parameters.Add($"#{fasc.FillColour?.Id ?? 0}");
          break;
        case FillAreaStyle fas:
          parameters.Add("'" + fas.Name + "'");
          // Fill styles are written as a reference list after the name.
          parameters.Add("(" + string.Join(", ", fas.FillStyles.Select(fs => $"#{fs.Id}")) + ")");
          break;
        case SurfaceStyleFillArea ssfa:
          parameters.Add($"#{ssfa.FillArea?.Id ?? 0}");
          break;
        case SurfaceSideStyle sss:
          parameters.Add("'" + sss.Name + "'");
          parameters.Add("(" + string.Join(", ", sss.Styles.Select(s => $"#{s.Id}")) + ")");
          break;
        case SurfaceStyleUsage ssu:
          // A null side defaults to .BOTH.; the style reference follows.
          parameters.Add("." + (ssu.Side ?? "BOTH") + ".");
          parameters.Add($"#{ssu.Style?.Id ?? 0}");
          break;
        case PresentationStyleAssignment psa:
          parameters.Add("(" + string.Join(", ", psa.Styles.Select(s => $"#{s.Id}")) + ")");
          break;
        case StyledItem si:
          parameters.Add("'" + si.Name + "'");
          parameters.Add("(" + string.Join(", ", si.Styles.Select(s => $"#{s.Id}")) + ")");
          parameters.Add($"#{si.Item?.Id ?? 0}");
          break;
        case OverRidingStyledItem orsi:
          parameters.Add("'" + orsi.Name + "'");
          parameters.Add("(" + string.Join(", ", orsi.Styles.Select(s => $"#{s.Id}")) + ")");
          parameters.Add($"#{orsi.Item?.Id ?? 0}");
          // The overriding item adds the overridden style reference as a fourth parameter after
          // the styles and item.
          parameters.Add($"#{orsi.OverRiddenStyle?.Id ?? 0}");
          break;
        case CurveStyle cs:
          parameters.Add("'" + cs.Name + "'");
          // The curve font, width and colour are each written as references, with #0 when absent.
          parameters.Add($"#{cs.CurveFont?.Id ?? 0}");
          parameters.Add($"#{cs.CurveWidth?.Id ?? 0}");
          parameters.Add($"#{cs.CurveColour?.Id ?? 0}");
          break;
        case DraughtingPreDefinedCurveFont dpdcf:
          parameters.Add("'" + dpdcf.Name + "'");
          break;
        case PointStyle ps:
          parameters.Add("'" + ps.Name + "'");
          parameters.Add($"#{ps.Marker?.Id ?? 0}");
          // The size goes through invariant "G19" formatting rather than FormatDouble, so a whole
          // number such as 3 is written as "3" with no decimal point.
          parameters.Add(ps.Size.ToString("G19", System.Globalization.CultureInfo.InvariantCulture));
          parameters.Add($"#{ps.Colour?.Id ?? 0}");
          break;
        case PreDefinedPointMarkerSymbol pdpms:
          parameters.Add("'" + pdpms.Name + "'");
          break;
        case PresentationLayerAssignment pla:
          parameters.Add("'" + pla.Name + "'");
          parameters.Add("'" + pla.Description + "'");
          // Assigned items are listed after the quoted name and description.
          parameters.Add("(" + string.Join(", ", pla.AssignedItems.Select(i => $"#{i.Id}")) + ")");
          break;
        case GeometricSet gs:
          parameters.Add("'" + gs.Name + "'");
          parameters.Add("(" + string.Join(", ", gs.Elements.Select(e => $"#{e.Id}")) + ")");
          break;
        case GeometricCurveSet gcs:
          parameters.Add("'" + gcs.Name + "'");
          parameters.Add("(" + string.Join(", ", gcs.Elements.Select(e => $"#{e.Id}")) + ")");
          break;
        case ShellBasedSurfaceModel sbsm:
          parameters.Add("'" + sbsm.Name + "'");
          parameters.Add("(" + string.Join(", ", sbsm.SbsmBoundary.Select(b => $"#{b.Id}")) + ")");
          break;
        case SurfaceCurve sc:
          parameters.Add("'" + sc.Name + "'");
          parameters.Add($"#{sc.Curve3D?.Id ?? 0}");
          parameters.Add("(" + string.Join(", ", sc.AssociatedGeometry.Select(ag => $"#{ag.Id}")) + ")");
          // A null master representation defaults to .CURVE_3D.. The seam curve below uses the
          // same layout and default.
          parameters.Add("." + (sc.MasterRepresentation ?? "CURVE_3D") + ".");
          break;
        case Pcurve pc:
          parameters.Add("'" + pc.Name + "'");
          parameters.Add($"#{pc.BasisSurface?.Id ?? 0}");
          // Both pcurve kinds write the basis surface and the curve reference, with #0 fallbacks.
          parameters.Add($"#{pc.ReferenceToCurve?.Id ?? 0}");
          break;
        case BoundedPcurve bpc:
          parameters.Add("'" + bpc.Name + "'");
          parameters.Add($"#{bpc.BasisSurface?.Id ?? 0}");
          parameters.Add($"#{bpc.ReferenceToCurve?.Id ?? 0}");
          break;
        case SeamCurve seamc:
          parameters.Add("'" + seamc.Name + "'");
          parameters.Add($"#{seamc.Curve3D?.Id ?? 0}");
          parameters.Add("(" + string.Join(", ", seamc.AssociatedGeometry.Select(ag => $"#{ag.Id}")) + ")");
          parameters.Add("." + (seamc.MasterRepresentation ?? "CURVE_3D") + ".");
          break;
        case ItemDefinedTransformation idt:
          parameters.Add("'" + idt.Name + "'");
          parameters.Add("'" + idt.Description + "'");
          // The two transform items are written from stored ids, in order.
          parameters.Add($"#{idt.TransformItem1Id}");
          parameters.Add($"#{idt.TransformItem2Id}");
          break;
        case RepresentationRelationshipWithTransformation rrt:
          // As a sub-entity, only the transformation operator reference is written. The standalone
          // form writes name, description, both representations and the operator.
          if (rrt.IsSubEntity) {
            parameters.Add($"#{rrt.TransformationOperatorId}");
            break;
          }
          parameters.Add("'" + rrt.Name + "'");
          parameters.Add("'" + rrt.Description + "'");
          parameters.Add($"#{rrt.Rep1Id}");
          parameters.Add($"#{rrt.Rep2Id}");
          parameters.Add($"#{rrt.TransformationOperatorId}");
          break;
        case ContextDependentShapeRepresentation cdsr:
          // Both references come from stored ids: the representation relation first, then the
          // product relation.
          parameters.Add($"#{cdsr.RepresentationRelationId}");
          parameters.Add($"#{cdsr.RepresentedProductRelationId}");
          break;
        case ApplicationProtocolDefinition apd:
          parameters.Add("'" + apd.Status + "'");
          parameters.Add("'" + apd.ApplicationInterpretedModelSchemaName + "'");
          // The application protocol year is written as a bare number.
          parameters.Add($"{apd.ApplicationProtocolYear}");
          parameters.Add($"#{apd.ApplicationContext?.Id ?? 0}");
          break;
        case ProductRelatedProductCategory prpc:
          parameters.Add("'" + prpc.Name + "'");
          parameters.Add(!string.IsNullOrEmpty(prpc.Description) && prpc.Description != "$" ? "'" + prpc.Description + "'" : "$");
          parameters.Add("(" + string.Join(", ", prpc.Products.Select(p => $"#{p.Id}")) + ")");
          break;
        case ProductCategory pc:
          parameters.Add("'" + pc.Name + "'");
          parameters.Add("'" + pc.Description + "'");
          break;
        case ProductCategoryRelationship pcr:
          parameters.Add("'" + pcr.Name + "'");
          parameters.Add("'" + pcr.Description + "'");
          parameters.Add($"#{pcr.Category?.Id ?? 0}");
          parameters.Add($"#{pcr.SubCategory?.Id ?? 0}");
          break;
        case CalendarDate cd:
          // The date components are written in the order year, day, month, which is the order this
          // entity's parameters use.
          parameters.Add($"{cd.YearComponent}");
          parameters.Add($"{cd.DayComponent}");
          parameters.Add($"{cd.MonthComponent}");
          break;
        case LocalTime lt:
          parameters.Add($"{lt.HourComponent}");
          parameters.Add($"{lt.MinuteComponent}");
          // Seconds are formatted invariantly, and a dot is appended when the text has no decimal
          // point or exponent so it reads as a real. For example, 30 becomes "30." while 30.5
          // stays "30.5".
          string s = lt.SecondComponent.ToString("G19", System.Globalization.CultureInfo.InvariantCulture);
          if (!s.Contains(".") && !s.Contains("E") && !s.Contains("e")) s += ".";
          parameters.Add(s);
          parameters.Add($"#{lt.ZoneOffset?.Id ?? 0}");
          break;
        case CoordinatedUniversalTimeOffset cuto:
          parameters.Add($"{cuto.HourOffset}");
          // A minute offset of -1 stands for unset and becomes "$"; any other value is written as
          // a bare integer.
          parameters.Add(cuto.MinuteOffset != -1 ? $"{cuto.MinuteOffset}" : "$");
          // A null sense defaults to "+", giving ".+.".
          parameters.Add("." + (cuto.Sense ?? "+") + ".");
          break;
        case DateAndTime dt:
          parameters.Add($"#{dt.DateComponent?.Id ?? 0}");
          parameters.Add($"#{dt.TimeComponent?.Id ?? 0}");
          break;
        case DateTimeRole dtrr:
          parameters.Add("'" + dtrr.Name + "'");
          break;
        case Person per:
          parameters.Add("'" + per.Id_Person + "'");
          parameters.Add("'" + per.LastName + "'");
          // An empty or null first name is written as "$".
          parameters.Add(!string.IsNullOrEmpty(per.FirstName) ? "'" + per.FirstName + "'" : "$");
          // Each name list becomes "$" when empty, otherwise a quoted list such as "('A', 'B')".
          parameters.Add(!per.MiddleNames.Any() ? "$" : "(" + string.Join(", ", per.MiddleNames.Select(mn => "'" + mn + "'")) + ")");
          parameters.Add(!per.PrefixTitles.Any() ? "$" : "(" + string.Join(", ", per.PrefixTitles.Select(pt => "'" + pt + "'")) + ")");
          parameters.Add(!per.SuffixTitles.Any() ? "$" : "(" + string.Join(", ", per.SuffixTitles.Select(st => "'" + st + "'")) + ")");
          break;
        case Organization org:
          // An empty organization id is written as "$"; name and description are always quoted.
          parameters.Add(!string.IsNullOrEmpty(org.Id_Org) ? "'" + org.Id_Org + "'" : "$");
          parameters.Add("'" + org.Name + "'");
          parameters.Add("'" + org.Description + "'");
          break;
        case PersonAndOrganization pao:
          parameters.Add($"#{pao.ThePerson?.Id ?? 0}");
          parameters.Add($"#{pao.TheOrganization?.Id ?? 0}");
          break;
        case PersonAndOrganizationRole pars:
          parameters.Add("'" + pars.Name + "'");
          break;
        case Approval appr:
          parameters.Add($"#{appr.Status?.Id ?? 0}");
          // The approval writes its status reference first, then the quoted level.
          parameters.Add("'" + appr.Level + "'");
          break;
        case ApprovalStatus aps:
          parameters.Add("'" + aps.Name + "'");
          break;
        case ApprovalRole aprr:
          parameters.Add("'" + aprr.Name + "'");
          break;
        case ApprovalDateTime apdt:
          parameters.Add($"#{apdt.DateTime?.Id ?? 0}");
          parameters.Add($"#{apdt.DatedApproval?.Id ?? 0}");
          break;
        case ApprovalPersonOrganization appo:
          parameters.Add($"#{appo.PersonOrganization?.Id ?? 0}");
          parameters.Add($"#{appo.AuthorizedApproval?.Id ?? 0}");
          // The three references come in order: person and organization, approval, role.
          parameters.Add($"#{appo.Role?.Id ?? 0}");
          break;
        case SecurityClassification sec:
          parameters.Add("'" + sec.Name + "'");
          parameters.Add("'" + sec.Purpose + "'");
          // The classification writes name and purpose, then the level reference.
          parameters.Add($"#{sec.SecurityLevel?.Id ?? 0}");
          break;
        case SecurityClassificationLevel scl:
          parameters.Add("'" + scl.Name + "'");
          break;
        case Document dc:
          parameters.Add("'" + dc.Id_Document + "'");
          parameters.Add("'" + dc.Name + "'");
          parameters.Add("'" + dc.Description + "'");
          // The document kind is written as a reference after the three quoted strings.
          parameters.Add($"#{dc.Kind?.Id ?? 0}");
          break;
        case DocumentType dt:
          parameters.Add("'" + dt.ProductDataType + "'");
          break;
        case GeneralProperty gp:
          parameters.Add("'" + gp.Id_Property + "'");
          parameters.Add("'" + gp.Name + "'");
          parameters.Add("'" + gp.Description + "'");
          break;
        case GeneralPropertyAssociation gpa:
          parameters.Add("'" + gpa.Name + "'");
          parameters.Add("'" + gpa.Description + "'");
          parameters.Add($"#{gpa.RelatingProperty?.Id ?? 0}");
          parameters.Add($"#{gpa.RelatedDefinition?.Id ?? 0}");
          break;
        case PropertyDefinition pdc:
          parameters.Add("'" + pdc.Name + "'");
          parameters.Add("'" + pdc.Description + "'");
          parameters.Add($"#{pdc.Definition?.Id ?? 0}");
          break;
        case PropertyDefinitionRepresentation pdr:
          parameters.Add($"#{pdr.Definition?.Id ?? 0}");
          parameters.Add($"#{pdr.UsedRepresentation?.Id ?? 0}");
          break;
        case ShapeAspect sap:
          parameters.Add("'" + sap.Name + "'");
          parameters.Add("'" + sap.Description + "'");
          parameters.Add($"#{sap.OfShape?.Id ?? 0}");
          // The product-definitional flag is written last as .T. or .F..
          parameters.Add(!sap.ProductDefinitional ? ".F." : ".T.");
          break;
        case RepresentationRelationship rr:
          parameters.Add("'" + rr.Name + "'");
          parameters.Add("'" + rr.Description + "'");
          parameters.Add($"#{rr.Rep1?.Id ?? 0}");
          parameters.Add($"#{rr.Rep2?.Id ?? 0}");
          break;
        case Group gp:
          parameters.Add("'" + gp.Name + "'");
          parameters.Add("'" + gp.Description + "'");
          break;
        case AppliedGroupAssignment aga:
          parameters.Add("'" + aga.Name + "'");
          parameters.Add("'" + aga.Description + "'");
          parameters.Add("(" + string.Join(", ", aga.Items.Select(i => $"#{i.Id}")) + ")");
          break;
        case CcDesignApproval ccda:
          parameters.Add($"#{ccda.AssignedApproval?.Id ?? 0}");
          // The design assignment cases write their assigned object, a role where present, and
          // then the list of items it applies to.
          parameters.Add("(" + string.Join(", ", ccda.Items.Select(i => $"#{i.Id}")) + ")");
          break;
        case CcDesignDateAndTimeAssignment ccddata:
          parameters.Add($"#{ccddata.AssignedDateAndTime?.Id ?? 0}");
          parameters.Add($"#{ccddata.Role?.Id ?? 0}");
          parameters.Add("(" + string.Join(", ", ccddata.Items.Select(i => $"#{i.Id}")) + ")");
          break;
        case CcDesignPersonAndOrganizationAssignment ccdpoaa:
          parameters.Add($"#{ccdpoaa.AssignedPersonAndOrganization?.Id ?? 0}");
          parameters.Add($"#{ccdpoaa.Role?.Id ?? 0}");
          parameters.Add("(" + string.Join(", ", ccdpoaa.Items.Select(i => $"#{i.Id}")) + ")");
          break;
        case CcDesignSecurityClassification ccdsc:
          parameters.Add($"#{ccdsc.AssignedSecurityClassification?.Id ?? 0}");
          parameters.Add("(" + string.Join(", ", ccdsc.Items.Select(i => $"#{i.Id}")) + ")");
          break;
        case GenericStepEntity gse:
          // Generic entities of these four types add no parameters and yield an empty list.
          if (gse.EntityType == "BOUNDED_CURVE" || gse.EntityType == "CURVE"
            || gse.EntityType == "BOUNDED_SURFACE" || gse.EntityType == "SURFACE")
            break;
          if (gse.EntityType == "REPRESENTATION_ITEM") {
            // A representation item writes its data as one quoted string, and an empty value
            // becomes '' rather than "$".
            parameters.Add(!string.IsNullOrEmpty(gse.Data) ? ("'" + gse.Data + "'") : "''");
            break;
          }
          if (gse.EntityType == "GEOMETRIC_REPRESENTATION_ITEM") {
            // A geometric representation item with no raw parameters adds nothing. Otherwise it
            // writes its data quoted, or "$" when the data is empty or already "$".
            if (gse.RawParameters == null || !gse.RawParameters.Any())
              break;
            parameters.Add(!string.IsNullOrEmpty(gse.Data) && gse.Data != "$" ? ("'" + gse.Data + "'") : "$");
            break;
          }
          // Any other generic entity type is handed to GenerateGenericParameters, and its results
          // are appended in order.
          parameters.AddRange(GenerateGenericParameters(entity));
          break;
        default:
          // Types with no case above take the same generic path, so their output depends entirely
          // on GenerateGenericParameters.
          parameters.AddRange(GenerateGenericParameters(entity));
          break;
    }
    // The list may be empty for the cases that add nothing; the caller receives it as built.
    return parameters;
  }
}
