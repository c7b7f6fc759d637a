/*
 * Turns parsed IGES records into SolidsSharp geometry. Each record becomes an IgesEntity subclass
 * that holds its decoded fields, and IgesFileData collects them in file order along with a map
 * keyed by directory sequence number. After all entities are added, ResolveReferences must run so
 * that each Type 186 region can find its Type 128 surfaces in that map. CreateSolidsSharpGeometry
 * then builds lines and arcs as curves, NURBS records as surfaces, and each region as B-Rep solids
 * sewn from its surfaces. Generic entities are kept for display but produce no geometry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.SolidsSharp.IgesFileReader
{
    // Base Class for any IGES Entity
    abstract class IgesEntity
    {
        internal int Sequence { get; } // Line number in Directory Entry section
        internal int TypeNumber { get; } // e.g., 100, 110, 128, 144, 186
        internal int FormNumber { get; set; } // Format variation of the entity
        internal string RawParameters { get; set; } = string.Empty; // Raw comma-delimited parameter block from the Parameter Data (P) section

        protected IgesEntity(int sequence, int typeNumber)
        {
            Sequence = sequence;
            TypeNumber = typeNumber;
        }

        // To be overridden by children to format string based on Entity Type
        abstract internal string ToDisplayString();

        // Resolves complex references after all file lines are read
        internal virtual void ResolveReferences(Dictionary<int, IgesEntity> entityMap) { }

        override public string ToString()
        {
            return ToDisplayString();
        }
    }

    // Type 110 : Line
    class IgesLine : IgesEntity
    {
        internal IwVector3d StartPoint { get; set; }
        internal IwVector3d EndPoint { get; set; }

        internal IgesLine(int sequence) : base(sequence, 110) { }

        /// <summary>
        /// Builds a straight segment from StartPoint to EndPoint with IwLine.CreateLineSegment and
        /// returns whatever its out parameter holds.
        /// </summary>
        internal IwCurve? CreateIwCurve()
        {
            IwLine.CreateLineSegment(3, StartPoint, EndPoint, out IwLine newLine);
            return newLine;
        }

        internal override string ToDisplayString()
        {
            return $"IGES LINE (110) Seq={Sequence} Start=({StartPoint.x},{StartPoint.y},{StartPoint.z}) " +
                   $"End=({EndPoint.x},{EndPoint.y},{EndPoint.z})";
        }
    }

    // Type 100 : Circular Arc
    class IgesCircularArc : IgesEntity
    {
        internal double ZDisplacement { get; set; }
        internal IwVector3d StartPoint { get; set; }
        internal IwVector3d EndPoint { get; set; }
        internal IwVector3d Center { get; set; }

        internal IgesCircularArc(int sequence) : base(sequence, 100) { }

        /// <summary>
        /// Builds a full canonical circle whose local x axis points from Center to StartPoint, then
        /// trims it by angles measured from that axis, always counterclockwise about +Z. Example:
        /// Center (0,0,0), StartPoint (1,0,0) and EndPoint (0,1,0) give radius 1, x axis (1,0,0), y
        /// axis (0,1,0), a start angle of 0 and an end angle of 90, so the interval is [0, 90].
        /// </summary>
        internal IwCurve? CreateIwCurve()
        {
            var planeNormal = new IwVector3d(0, 0, 1);

            // Calculate radius and create basis
            var vCenterToP0 = StartPoint - Center;
            double radius = vCenterToP0.Length();

            // When StartPoint sits on Center, within 1e-12, no direction or radius can be formed,
            // so a straight segment between the endpoints is returned instead.
            if (radius < 1e-12)
            {
                // Degenerate arc - return a line segment
                IwLine.CreateLineSegment(3, StartPoint, EndPoint, out IwLine straightLine);
                return straightLine;
            }

            vCenterToP0.Unitize();
            var vPerp = planeNormal * vCenterToP0; // Cross product
            // The cross product has unit length only when vCenterToP0 lies in the XY plane, so it
            // is normalized again here.
            vPerp.Unitize();

            IwBSCircle.CreateCanonical(new IwAxis2Placement(Center, vCenterToP0, vPerp), radius, out IwBSCircle arcCircle);

            // Calculate function vectors and angles
            var startVec = StartPoint - Center;
            var endVec = EndPoint - Center;
            startVec.Unitize();
            endVec.Unitize();

            // Cosines are taken against the circle's x axis and sines against its y axis (+Z cross
            // the x axis). Because the x axis is the start direction itself, the start angle comes
            // out as 0 up to rounding.
            double cosStart = startVec.Dot(vCenterToP0);
            double sinStart = (planeNormal * vCenterToP0).Dot(startVec);
            double cosEnd = endVec.Dot(vCenterToP0);
            double sinEnd = (planeNormal * vCenterToP0).Dot(endVec);

            double startRad = Math.Atan2(sinStart, cosStart);
            double endRad = Math.Atan2(sinEnd, cosEnd);

            // converting to degrees to match normal parameterization interval
            double radToDeg = 180d / Math.PI;
            double startAngle = startRad * radToDeg;
            double endAngle = endRad * radToDeg;

            // Atan2 yields values from -180 to 180 degrees; adding 360 to negative values maps
            // both angles into [0, 360), so an end at -90 becomes 270.
            if (startAngle < 0) startAngle += 360;
            if (endAngle < 0) endAngle += 360;

            // Keeps the interval increasing, which makes the arc counterclockwise. Coincident
            // start and end points (both at 0) become [0, 360], a full circle.
            if (endAngle <= startAngle)
            {
                endAngle += 360;
            }

            arcCircle.AdjustSTEPInterval(new IwExtent1d(startAngle, endAngle));
            return arcCircle;
        }

        internal override string ToDisplayString()
        {
            return $"IGES CIRCULAR ARC (100) Seq={Sequence} Center=({Center.x},{Center.y},{Center.z})" +
                   $" Start=({StartPoint.x},{StartPoint.y},{StartPoint.z}) End=({EndPoint.x},{EndPoint.y},{EndPoint.z})";
        }
    }

    // Type 128 : NURBS Surface
    class IgesBSplineSurface128 : IgesEntity
    {
        internal int DegreeU { get; set; }
        internal int DegreeV { get; set; }
        internal int NumUCtrlPts { get; set; } // K1
        internal int NumVCtrlPts { get; set; } // K2
        internal bool IsRational { get; set; }
        internal bool UClosed { get; set; }
        internal bool VClosed { get; set; }

        internal double[,]? Weights { get; set; }
        internal IwVector3d[,]? ControlPoints { get; set; }
        internal double[] UKnots { get; set; } = [];
        internal double[] VKnots { get; set; } = [];
        internal double UMin { get; set; }
        internal double UMax { get; set; }
        internal double VMin { get; set; }
        internal double VMax { get; set; }
        internal int SurfaceFormCode { get; set; } // FORM: 0=Irregular, 1=Plane, 2=Cylinder...        

        internal IgesBSplineSurface128(int sequence) : base(sequence, 128) { }

        /// <summary>
        /// Returns null when no control points were decoded. Knot arrays that are null are replaced
        /// with empty arrays, while Weights is passed as is and may be null.
        /// </summary>
        internal IwBSplineSurface? CreateIwSurface()
        {
            if (ControlPoints == null) return null;

            var uKnots = UKnots ?? Array.Empty<double>();
            var vKnots = VKnots ?? Array.Empty<double>();

            IwBSplineSurface retSurface = new IwBSplineSurface(new IwNurbsSurface(uKnots, vKnots, DegreeU, DegreeV, ControlPoints, Weights), true);

            // The record's parameter range is applied only when both the U and V ranges are
            // increasing; otherwise the surface keeps the domain the NURBS constructor produced.
            if (UMax > UMin && VMax > VMin)
            {
                var uvDomain = new IwExtent2d(new IwVector2d(UMin, VMin), new IwVector2d(UMax, VMax));
                retSurface.AdjustSTEPUVDomain(uvDomain);
            }
            // Maps the IGES form number to a surface-form tag. Codes 3 and 5, and anything above
            // 10, stay Unspecified and set nothing. An exception thrown while tagging is
            // swallowed, and the surface is still returned.
            if (SurfaceFormCode > 0)
            {
                try
                {
                    IwBSplineSurfaceForm surfForm = IwBSplineSurfaceForm.Unspecified;
                    switch (SurfaceFormCode)
                    {
                        case 1: surfForm = IwBSplineSurfaceForm.PlaneSurf; break;
                        case 2: surfForm = IwBSplineSurfaceForm.CylindricalSurf; break;
                        case 4: surfForm = IwBSplineSurfaceForm.ConicalSurf; break;
                        case 6: surfForm = IwBSplineSurfaceForm.SphericalSurf; break;
                        case 7: surfForm = IwBSplineSurfaceForm.ToroidalSurf; break;
                        case 8: surfForm = IwBSplineSurfaceForm.SurfOfRevolution; break;
                        case 9: surfForm = IwBSplineSurfaceForm.RuledSurf; break;
                        case 10: surfForm = IwBSplineSurfaceForm.QuadricSurf; break;
                    }
                    if (surfForm != IwBSplineSurfaceForm.Unspecified)
                        retSurface.SetBSplineSurfaceForm(surfForm);
                }
                catch { }
            }
            return retSurface;
        }

        internal override string ToDisplayString()
        {
            return $"IGES BSPLINE SURFACE (128) Seq={Sequence} Deg=({DegreeU},{DegreeV}) Size=({NumUCtrlPts}x{NumVCtrlPts}) Rational={IsRational}";
        }
    }

    // Type 186 : Manifold Solid B-Rep Region
    class IgesBrepRegion186 : IgesEntity
    {
        internal List<int> SurfaceDirectoryIndices { get; } = new List<int>();
        internal List<IgesBSplineSurface128> Surfaces { get; } = new List<IgesBSplineSurface128>();

        internal IgesBrepRegion186(int sequence) : base(sequence, 186) { }

        /// <summary>
        /// Rebuilds Surfaces from SurfaceDirectoryIndices, clearing first so that repeated calls do
        /// not pile up entries. Indices that are not positive, are missing from the map, or point
        /// to anything other than a Type 128 surface are skipped silently, so Surfaces can be
        /// shorter than the index list. A repeated index adds the same surface twice.
        /// </summary>
        internal override void ResolveReferences(Dictionary<int, IgesEntity> entityMap)
        {
            Surfaces.Clear();
            foreach (var sDirIndex in SurfaceDirectoryIndices)
            {
                // IGES directory indices match sequence numbers for these entities
                if (sDirIndex > 0 && entityMap.TryGetValue(sDirIndex, out var entity))
                {
                    if (entity is IgesBSplineSurface128 nurbs)
                    {
                        Surfaces.Add(nurbs);
                    }
                }
            }
        }

        internal override string ToDisplayString()
        {
            return $"IGES BREP REGION (186) Seq={Sequence} Surfaces={SurfaceDirectoryIndices.Count}";
        }
    }

    // Generic Placeholder for unsupported types
    class IgesGenericEntity : IgesEntity
    {
        internal IgesGenericEntity(int sequence, int typeNumber, string rawParameters) : base(sequence, typeNumber)
        {
            RawParameters = rawParameters ?? string.Empty;
        }

        internal override string ToDisplayString()
        {
            return $"IGES GENERIC Type={TypeNumber} Seq={Sequence} Params='{RawParameters}'";
        }
    }

    // Root Container Class
    class IgesFileData
    {
        internal List<IgesEntity> Entities { get; } = new List<IgesEntity>();
        internal Dictionary<int, IgesEntity> EntityMap { get; private set; } = new Dictionary<int, IgesEntity>();
        internal string GlobalSectionText { get; set; } = string.Empty;
        internal char ParameterDelimiter { get; set; } = ',';
        internal char RecordTerminator { get; set; } = ';';

        /// <summary>
        /// A later entity with the same Sequence replaces the earlier one in EntityMap, but both
        /// stay in Entities.
        /// </summary>
        internal void AddEntity(IgesEntity entity)
        {
            Entities.Add(entity);
            // Map sequence numbers to entity instances for directory index resolution
            EntityMap[entity.Sequence] = entity;
        }

        /// <summary>
        /// Must run after every entity has been added and before CreateSolidsSharpGeometry. A
        /// region that has not been resolved has no Surfaces and is skipped when geometry is
        /// created.
        /// </summary>
        internal void ResolveReferences()
        {
            foreach (var entity in Entities)
            {
                entity.ResolveReferences(EntityMap);
            }
        }

        /// <summary>
        /// Clears the three outputs, then works in two passes. The first pass converts every line,
        /// arc and surface in Entities order and remembers each built surface by its source entity.
        /// The second pass reuses those surfaces for each Type 186 region, so no surface is built
        /// twice or added twice to outSurfaces.
        /// </summary>
        internal void CreateSolidsSharpGeometry(IwTArray<IwCurve> outCurves, IwTArray<IwSurface> outSurfaces, IwTArray<IwBrep> outBreps)
        {
            outCurves.ReSet();
            outSurfaces.ReSet();
            outBreps.ReSet();

            // Dictionary to track constructed surfaces by their source entity
            var constructedSurfaces = new Dictionary<IgesBSplineSurface128, IwBSplineSurface>();

            // First pass: collect and construct all raw geometry entities
            var brepRegions = new List<IgesBrepRegion186>();

            foreach (var rawEntity in Entities)
            {
                switch (rawEntity)
                {
                    case IgesLine line:
                        var iwLine = line.CreateIwCurve();
                        if (iwLine != null) outCurves.Add(iwLine);
                        break;

                    case IgesCircularArc arc:
                        var iwArc = arc.CreateIwCurve();
                        if (iwArc != null) outCurves.Add(iwArc);
                        break;

                    case IgesBSplineSurface128 nurbsData:
                        var iwSurf = nurbsData.CreateIwSurface();
                        if (iwSurf != null)
                        {
                            outSurfaces.Add(iwSurf);
                            constructedSurfaces[nurbsData] = iwSurf;
                        }
                        break;

                    case IgesBrepRegion186 brepRegion:
                        brepRegions.Add(brepRegion);
                        break;
                }
            }

            // Second pass: assemble Brep Regions (Type 186) into solids
            foreach (var region in brepRegions)
            {
                if (region.Surfaces.Count == 0) continue;

                var iwSurfacesForBrep = new List<IwBSplineSurface>();
                foreach (var igesSurf in region.Surfaces)
                {
                    if (igesSurf == null) continue;

                    // Reached when the first pass built nothing for this surface, for example when
                    // its first CreateIwSurface returned null. The build is retried, and a surface
                    // that succeeds is recorded like the others.
                    if (!constructedSurfaces.TryGetValue(igesSurf, out var iwSurf))
                    {
                        // Fallback creation if referenced out of order
                        iwSurf = igesSurf.CreateIwSurface();
                        if (iwSurf != null)
                        {
                            outSurfaces.Add(iwSurf);
                            constructedSurfaces[igesSurf] = iwSurf;
                        }
                    }

                    if (iwSurf != null && !iwSurf.IsDisposed)
                    {
                        iwSurfacesForBrep.Add(iwSurf);
                    }
                }

                if (iwSurfacesForBrep.Count == 0) continue;

                // Create an Teltazo.SolidsSharp B-Rep container
                var outputBrep = new IwBrep();

                // Determine a robust modeling tolerance
                IwExtent3d accumulatedBox = new IwExtent3d();
                accumulatedBox.Init();
                foreach (var s in iwSurfacesForBrep)
                {
                    IwExtent3d bBox = new IwExtent3d();
                    s.CalculateBoundingBox(ref bBox);
                    accumulatedBox.AddExtent3d(bBox);
                }
                // The tolerance is one millionth of the combined bounding-box diagonal, so a
                // diagonal of 200 gives 2e-4. A diagonal of zero or less falls back to an absolute
                // 1e-6.
                var diag = accumulatedBox.DiagonalVector.Length();
                double modelingTol = diag <= 0 ? 1e-6 : diag * 1e-6;
                outputBrep.SetTolerance(modelingTol);

                // Build a face from each surface into the B-Rep first
                foreach (var surf in iwSurfacesForBrep)
                {
                    // Each surface becomes one untrimmed face over its whole natural UV domain.
                    // The faces stay separate until the sewing step joins them.
                    outputBrep.CreateFaceFromSurface(surf, surf.NaturalUVDomain, out _);
                }

                // Sew faces together
                try
                {
                    // If sewing throws, the faces stay unsewn and the region is still output. The
                    // matched-edge count is not used.
                    IwSew.TrimmedSurfaceSewing(outputBrep, modelingTol, out int edgesMatched);
                }
                catch
                {
                    // Fallback if sewing operation throws due to unphysical gaps
                }

                // Extract split solids from assembled container
                try
                {
                    // When splitting yields pieces, each live piece is output, and both the
                    // returned array and outputBrep are disposed. If nothing comes back, or
                    // splitting throws, the unsplit container is output instead.
                    var separateSolids = outputBrep.BreakIntoSeparateSolids();
                    if (separateSolids != null && separateSolids.Size > 0)
                    {
                        foreach (var sepBrep in separateSolids)
                        {
                            if (sepBrep != null && !sepBrep.IsDisposed)
                                outBreps.Add(sepBrep);
                        }
                        // Dispose the outer wrapper
                        separateSolids.Dispose();
                        if (!outputBrep.IsDisposed) outputBrep.Dispose();
                    }
                    else
                    {
                        outBreps.Add(outputBrep);
                    }
                }
                catch
                {
                    outBreps.Add(outputBrep);
                }
            }
        }
    }
}
