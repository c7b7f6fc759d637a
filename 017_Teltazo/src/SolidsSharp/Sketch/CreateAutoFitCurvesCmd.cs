/*
 * Fits sketch lines, arcs and circles to runs of polygon section edges, then sews their ends to
 * nearby vertices and can add constraints, tangency and corner extensions. ExecuteInternal saves
 * the sketch for undo and gathers the selected section edges or every section loop. It turns the
 * percentage properties into distances scaled by the section's bounding box. It then picks seed
 * edges with FindEdgesToTestInLoop, searches a line run and an arc run from each seed, and settles
 * overlaps between the two runs with ProcessArcAndLineEdges. The allUsed set is shared across all
 * loops, so an edge taken by one accepted run is never seeded or claimed again. UndoInternal
 * restores the sketch state written at the start of ExecuteInternal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;

namespace Teltazo.SolidsSharp.Sketch
{
    [Serializable]
    [PersistedContract("psiw.solidsharp.sketch.createautofitcurvescmd", 1)]
    public class CreateAutoFitCurvesCmd : AbstractFittingCmd
    {
        #region Properties With Backing Values
        /// <summary>
        /// Each percentage property is applied in ExecuteInternal to size, which is the
        /// bounding-box diagonal divided by 1.4. For example, a diagonal of 14 gives a size of 10,
        /// so the default 5% here makes a minimum edge size of 0.5. Half of that value is also the
        /// spacing between seed edges.
        /// </summary>
        [PercentParam(Title = "Minimum Size %", Default = 5.0d, Min = 0.0d, Max = 100.0d, Inc = 1.0d, ToolTip = "The this defines the minimum size of lines to fit relative to the total size.")]
        [DialogDefaultable]
        public Percent MinimumEdgeSize
        {
            get
            {
                return GetValue<Percent>("MinimumEdgeSize");
            }
            set
            {
                SetValue("MinimumEdgeSize", value, true);
            }
        }
        /// <summary>
        /// Scaled to fitEdgeSize, which is the tolerance passed to every line and arc search. With
        /// a size of 10, the default 0.5% allows runs whose edges stay within 0.05 of the fitted
        /// curve.
        /// </summary>
        [PercentParam(Title = "Max Deviation %", Default = .5, Min = 0.01, Max = 100.0d, Inc = .1, ToolTip = "The this defines the maximum radius to look for sketch edges matching geometry.")]
        [DialogDefaultable]
        public Percent MaximumDistance
        {
            get
            {
                return GetValue<Percent>("MaximumDistance");
            }
            set
            {
                SetValue("MaximumDistance", value, true);
            }
        }
        /// <summary>
        /// In ExecuteInternal, a fitted line whose projected end points are farther apart than this
        /// share of size gets an EdgeLengthDimension constraint. With a size of 10, the default 20%
        /// gives a threshold of 2.
        /// </summary>
        [PercentParam(Title = "Lock Down Line Size %", Default = 20.0d, Min = 0.01, Max = 100.0d, Inc = .1, ToolTip = "Lines longer than this are fixed to a center point with a given angle." 
                                                      + "Then ends may move along the line.  Fix the larger lines that define key sections of the object.")]
        [DialogDefaultable]
        public Percent FixedLineSize
        {
            get
            {
                return GetValue<Percent>("FixedLineSize");
            }
            set
            {
                SetValue("FixedLineSize", value, true);
            }
        }
        /// <summary>
        /// Scaled to sewingEdgeSize, the radius searched around each new end point for an existing
        /// sketch vertex to reuse instead of creating a new one.
        /// </summary>
        [PercentParam(Title = "Sewing Dist %", Default = .2, Min = 0.01, Max = 100.0d, Inc = .1, ToolTip = "The this defines the maximum radius to look for sketch edges matching geometry.")]
        [DialogDefaultable]
        public Percent SewingDistance
        {
            get
            {
                return GetValue<Percent>("SewingDistance");
            }
            set
            {
                SetValue("SewingDistance", value, true);
            }
        }
        /// <summary>
        /// Passed in degrees to the best-fit line routine, which reports whether the fitted line
        /// lies near enough to horizontal or vertical to be snapped and constrained.
        /// </summary>
        [AngleParam(AngleUnits.Degrees, Title = "Horiz/Vert Angle", Default = 1.0d, Min = 0.01, Max = 100.0d, Inc = .1, ToolTip = "This defines the maximum angle for horizontal and vertical constraints.")]
        [DialogDefaultable]
        public Angle HorizVertAngle
        {
            get
            {
                return GetValue<Angle>("HorizVertAngle");
            }
            set
            {
                SetValue("HorizVertAngle", value, true);
            }
        }
        [Param(Title = "Circle Centers Fixed", Default = true)]
        [DialogDefaultable]
        public bool CircleCentersFixed
        {
            get
            {
                return GetValue<bool>("CircleCentersFixed");
            }
            set
            {
                // The value is stored only when it changes, so assigning the current value again
                // does nothing.
                if (CircleCentersFixed != value)
                {
                    SetValue("CircleCentersFixed", value, true);
                }
            }
        }
        /// <summary>
        /// When true, fitted runs that sweep less than a full turn create no sketch arc, and their
        /// section edges are made visible again. Full circles are still created.
        /// </summary>
        [Param(Title = "Skip Arcs", Default = true)]
        [DialogDefaultable]
        public bool SkipArcs
        {
            get
            {
                return GetValue<bool>("SkipArcs");
            }
            set
            {
                if (SkipArcs != value)
                {
                    SetValue("SkipArcs", value, true);
                }
            }
        }
        /// <summary>
        /// When true, both end vertices of each new non-circle edge are tested for tangency after
        /// all edges are built.
        /// </summary>
        [Param(Title = "Auto Tangency", Default = false)]
        [DialogDefaultable]
        public bool AutoTangency
        {
            get
            {
                return GetValue<bool>("AutoTangency");
            }
            set
            {
                if (AutoTangency != value)
                {
                    SetValue("AutoTangency", value, true);
                }
            }
        }
        /// <summary>
        /// When true, short visible runs left unfitted are closed by extending and intersecting the
        /// sketch edges on either side of them.
        /// </summary>
        [Param(Title = "Auto Extension", Default = false)]
        [DialogDefaultable]
        public bool AutoExtension
        {
            get
            {
                return GetValue<bool>("AutoExtension");
            }
            set
            {
                if (AutoExtension != value)
                {
                    SetValue("AutoExtension", value, true);
                }
            }
        }
        /// <summary>
        /// Scaled to extensionSize. A leftover run is extended over only when its end-to-end gap is
        /// at most this distance and its total length is at most three times it.
        /// </summary>
        [PercentParam(Title = "Extension Dist %", Default = 5.0d, Min = 0.01, Max = 100.0d, Inc = .5, ToolTip = "The this defines the maximum size gap to extend and intersect curves.")]
        [DialogDefaultable]
        public Percent ExtenstionDistance
        {
            get
            {
                return GetValue<Percent>("ExtenstionDistance");
            }
            set
            {
                SetValue("ExtenstionDistance", value, true);
            }
        }
        [DistanceParam(DistanceUnits.Inches, Title = "Extended Radius", Default = 0.0, Min = 0.00001, Inc = .5, ToolTip = "The radius to apply to vertices which have been extended.")]
        [DialogDefaultable]
        public Distance FilletRadius
        {
            get
            {
                return GetValue<Distance>("FilletRadius");
            }
            set
            {
                // The assigned distance goes through IwMath.SnapAndTruncate before it is stored,
                // so the value read back can differ from the value assigned. Only a result greater
                // than zero adds corner fillets.
                Distance d = new Distance(IwMath.SnapAndTruncate(value.DistanceInUnits));
                SetValue("FilletRadius", d, true);
            }
        }
        #endregion

        public static string GetToolTip()
        {
            return "Automatically find and fit curves to section edges";
        }
        public static string GetCommandName()
        {
            return "Auto Fit Curves";
        }
        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/auto_fit_curves_32.png";
        }
        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Sketch/auto_fit_curves_32.png";
        }

        /// <summary>
        /// Builds the command's image Uri from the string returned by GetURI24Resource.
        /// </summary>
        public override Uri GetURI()
        {
            return new Uri(GetURI24Resource());
        }


        public override string GetTypeName()
        {
            return GetCommandName();
        }

        /// <summary>
        /// SketchExec, used by every method below, supplies the sketch and the selection to this
        /// command.
        /// </summary>
        public CreateAutoFitCurvesCmd(SketchExecutive executive)
            : base(executive)
        {
        }


        public override bool ThisCommandModifiesGeometry()
        {
            return true;
        }

        /// <summary>
        /// Picks seed edges from a loop so that consecutive seeds are separated by more than
        /// skipDistance of accumulated edge length. For example, with unit-length edges and a
        /// skipDistance of 2.5, a walk from e0 reaches a length of 3 at e2, so e2 becomes the next
        /// seed, then e4, and so on.
        /// </summary>
        public IwTArray<IwPolyEdge> FindEdgesToTestInLoop(IwTArray<IwPolyEdge> loop, double skipDistance)
        {
            IwSketch sketch = SketchExec.Sketch;
            IwTArray<IwPolyEdge> retval = new IwTArray<IwPolyEdge>();

            HashSet<IwPolyEdge> done = new HashSet<IwPolyEdge>();
            // When a walk stops early (an open chain, a return to the loop's first edge, or an
            // edge already visited), the first unvisited edge starts a new walk. This continues
            // until done holds as many edges as the loop.
            while (done.Count < loop.Size)
            {
                foreach (IwPolyEdge edge in loop)
                {
                    if (!done.Contains(edge))
                    {
                        retval.Add(edge);
                        done.Add(edge);
                        break;
                    }
                }
                // The inner loop keeps restarting from the newest seed until some walk must stop,
                // and keepGoing becomes true at that point.
                bool keepGoing = false;
                while (!keepGoing)
                {
                    IwPolyEdge last = retval.LastElement;
                    // The accumulated length starts with the seed's own length, so the seed counts
                    // toward the spacing to the next seed.
                    double length = last.Length();
                    while (true)
                    {
                        IwPolyEdge next = sketch.GetNextSectionEdge(last,false);
                        // If we get a null we are on a sketchedge which is not a loop.
                        if (next == null)
                        {
                            keepGoing = true;
                            break;
                        }
                        if (next == loop.FirstElement)
                        {
                            keepGoing = true;
                            break;
                        }
                        if (done.Contains(next))
                        {
                            keepGoing = true;
                            break;
                        }
                        done.Add(next);
                        // The radial partner is also marked as visited, so the same geometry is
                        // not walked again from the other side.
                        if (next.Radial != null)
                        {
                            done.Add(next.Radial);
                        }
                        length += next.Length();
                        // Only the edge that pushes the total past skipDistance becomes a seed.
                        // The edges skipped before it stay visited and are never seeded.
                        if (length > skipDistance)
                        {
                            retval.Add(next);
                            break;
                        }
                        last = next;
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Decides whether to keep the line run, the arc run or both, when both were grown from the
        /// same seed. When the two runs share a partial block of edges, the block is divided
        /// between them, and both caller arrays are rewritten in place. When the runs share no
        /// edges and neither run contains the other, none of the branches applies and both outputs
        /// stay false.
        /// </summary>
        public void ProcessArcAndLineEdges(IwTArray<IwPolyEdge> lineEdges, IwTArray<IwPolyEdge> arcEdges, double size, out bool keepArc, out bool keepLine )
        {
            keepArc = false;
            keepLine = false;
            IwVector3d center = default, axis = default;
            double angle = 0;
            // Both runs are first fitted whole. The line's angle and the arc's radius and sweep
            // are what the containment tests below compare.
            SketchExec.Sketch.CreateLineFromSectionEdges(lineEdges, IwVector3d.Zero, IwVector3d.UnitZ, out center, out axis, out angle);

            IwVector3d acenter = default, aaxis = default;
            double aradius = 0, startangle = 0, sweepangle = 0;
            SketchExec.Sketch.CreateArcFromSectionEdges(arcEdges, IwVector3d.Zero, IwVector3d.UnitZ, out acenter, out aradius, out aaxis, out startangle, out sweepangle);

            // An arc with a radius larger than the section's scale is close to straight, so the
            // line alone is kept.
            if (aradius > size)
            {
                keepArc = false;
                keepLine = true;
                return;
            }
            HashSet<IwPolyEdge> linehash = new HashSet<IwPolyEdge>(lineEdges);
            HashSet<IwPolyEdge> archash = new HashSet<IwPolyEdge>(arcEdges);
            HashSet<IwPolyEdge> intersection = new HashSet<IwPolyEdge>(linehash.Intersect(archash));
            // Every line edge is also in the arc run and the arc run is longer, so the line lies
            // wholly inside the arc. The arc alone is kept when it sweeps less than the line's
            // angle or has more than twice as many edges; otherwise the line alone is kept.
            if( intersection.Count == linehash.Count && intersection.Count < archash.Count)
            {
                if (sweepangle < angle || archash.Count > 2*linehash.Count)
                {
                    keepArc = true;
                    keepLine = false;
                    return;
                }
                keepArc = false;
                keepLine = true;
                return;
            }
            // The opposite case: the arc run lies wholly inside a longer line run. The line alone
            // is kept when its angle is below the arc's sweep or it has more than twice as many
            // edges; otherwise the arc alone is kept.
            if (intersection.Count == archash.Count && intersection.Count < linehash.Count)
            {
                if (angle < sweepangle || linehash.Count > 2* archash.Count)
                {
                    keepArc = false;
                    keepLine = true;
                    return;
                }
                keepArc = true;
                keepLine = false;
                return;
            }
            // Both searches took the same whole run: its line is kept.
            if (intersection.Count == linehash.Count && intersection.Count == archash.Count)
            {
                keepArc = false;
                keepLine = true;
                return;
            }
            // The line run begins with the shared block. The code takes that block to be the arc
            // run's tail, so the line keeps only what follows the block and the arc keeps only
            // what precedes it.
            if (intersection.Contains(lineEdges.FirstElement))
            {
                IwTArray<IwPolyEdge> tmpline = new IwTArray<IwPolyEdge>(lineEdges);
                IwTArray<IwPolyEdge>  tmparc = new IwTArray<IwPolyEdge>(arcEdges);
                IwTArray<IwPolyEdge> extraline = new IwTArray<IwPolyEdge>();
                for(int i=0; i < intersection.Count; i++)
                {
                    extraline.Add(lineEdges[i]);
                }
                tmpline.RemoveAt(0, intersection.Count);
                // For example, 15 arc edges sharing 4 edges with a 12-edge line leave tmparc with
                // 11 edges and tmpline with 8.
                int asz = arcEdges.Size - intersection.Count;
                tmparc.SetSize(asz);
                // When one remainder has fewer than 10 edges and the other has more than 10, the
                // longer run is kept alone and neither array is changed. In the example above, the
                // 11-edge arc is kept with all 15 of its edges.
                if (tmparc.Size < 10 && tmpline.Size > 10)
                {
                    keepLine = true;
                    keepArc = false;
                    return;
                }
                if (tmparc.Size > 10 && tmpline.Size < 10)
                {
                    keepArc = true;
                    keepLine = false;
                    return;
                }
                // Both curves are refitted on the remainders, so the shared edges are measured
                // against curves they do not bend.
                SketchExec.Sketch.CreateLineFromSectionEdges(tmpline, IwVector3d.Zero, IwVector3d.UnitZ, out center, out axis, out angle);
                SketchExec.Sketch.CreateArcFromSectionEdges(tmparc, IwVector3d.Zero, IwVector3d.UnitZ, out acenter,
                    out aradius, out aaxis, out startangle, out sweepangle);
                // Each pass hands one shared edge to a side, taking from both ends of the block.
                // The loop therefore runs exactly as many times as there are shared edges, and the
                // arc grows at its end while the line grows at its start.
                while(extraline.Size > 0)
                {
                    IwPolyEdge fedge = extraline.FirstElement;
                    IwPolyEdge ledge = extraline.LastElement;
                    IwVector3d fpt = fedge.EndPoint;
                    // This is the distance between the front edge's end point and the fitted
                    // circle: the gap between the point's distance from the centre and the radius.
                    double dist1 = Math.Abs(aradius - fpt.DistanceBetween(acenter));
                    IwVector3d lpt = ledge.StartPoint;
                    double dist2;
                    IwGeometryUtilities.LinePointDistance(center, axis, lpt, out dist2);
                    if (dist1 < dist2)
                    {
                        extraline.RemoveFirst();
                        tmparc.Add(fedge);
                    }
                    else
                    {
                        extraline.RemoveLast();
                        // Inserting at index 0 keeps the line's edges in walk order, because edges
                        // are taken from the back of the block.
                        tmpline.InsertAt(0,ledge);
                    }
                }
                // The caller's arrays are emptied and refilled rather than replaced, so the caller
                // sees the split runs in the same objects it passed in.
                lineEdges.ReSet();
                lineEdges.Append(tmpline);
                arcEdges.ReSet();
                arcEdges.Append(tmparc);
                keepArc = true;
                keepLine = true;
                return;
            }
            // The mirror case: the arc run begins with the shared block, which is taken to be the
            // line run's tail. The arc keeps what follows the block, the line keeps what precedes
            // it, and shared edges go to the line's end or the arc's start.
            if (intersection.Contains( arcEdges.FirstElement))
            {
                IwTArray<IwPolyEdge> tmpline = new IwTArray<IwPolyEdge>(lineEdges);
                IwTArray<IwPolyEdge> tmparc = new IwTArray<IwPolyEdge>(arcEdges);
                IwTArray<IwPolyEdge> extraarc = new IwTArray<IwPolyEdge>();
                for (int i = 0; i < intersection.Count; i++)
                {
                    extraarc.Add(arcEdges[i]);
                }
                tmparc.RemoveAt(0, intersection.Count);
                int lsz = lineEdges.Size - intersection.Count;
                tmpline.SetSize(lsz);
                if (tmparc.Size < 10 && tmpline.Size > 10)
                {
                    keepLine = true;
                    keepArc = false;
                    return;
                }
                if (tmparc.Size > 10 && tmpline.Size < 10)
                {
                    keepArc = true;
                    keepLine = false;
                    return;
                }
                SketchExec.Sketch.CreateLineFromSectionEdges(tmpline, IwVector3d.Zero, IwVector3d.UnitZ, out center, out axis, out angle);
                SketchExec.Sketch.CreateArcFromSectionEdges(tmparc, IwVector3d.Zero, IwVector3d.UnitZ, out acenter,
                    out aradius, out aaxis, out startangle, out sweepangle);
                while (extraarc.Size > 0)
                {
                    IwPolyEdge fedge = extraarc.FirstElement;
                    IwPolyEdge ledge = extraarc.LastElement;
                    IwVector3d fpt = fedge.EndPoint;
                    double dist1;
                    IwGeometryUtilities.LinePointDistance(center, axis, fpt, out dist1);
                    IwVector3d lpt = ledge.StartPoint;
                    double dist2 = Math.Abs(aradius - lpt.DistanceBetween(acenter));
                    if (dist1 < dist2)
                    {
                        extraarc.RemoveFirst();
                        tmpline.Add(fedge);
                    }
                    else
                    {
                        extraarc.RemoveLast();
                        tmparc.InsertAt(0, ledge);
                    }
                }
                lineEdges.ReSet();
                lineEdges.Append(tmpline);
                arcEdges.ReSet();
                arcEdges.Append(tmparc);
                keepArc = true;
                keepLine = true;
                return;
            }
        }


        #region Implementation

        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwSketch sketch = SketchExec.Sketch;
            // The sketch is written to the undo stream before anything is changed, so UndoInternal
            // can restore it.
            WriteSketchToUndoStream(sketch);

            IwTArray<IwPolyEdge> selected = SketchExec.GetSelectedSectionEdges();
            IwTArray<IwTArray<IwPolyEdge>> poly = new IwTArray<IwTArray<IwPolyEdge>>();
            // A non-empty selection is treated as a single loop. Otherwise every section loop of
            // the sketch is processed.
            if(selected != null && selected.Size >0)
            {
                poly.Add(selected);
            }
            else
            {
                poly = sketch.FindAllSectionLoops();
            }
            IwExtent3d extent = SketchExec.Sketch.SectionPoly.CalculateBoundingBox();
            // Every tolerance below scales with this size, so the results do not depend on the
            // units or scale of the part.
            double size = extent.DiagonalVector.Length() / 1.4;
            double minEdgeSize = size * MinimumEdgeSize.PercentValue / 100;
            double fitEdgeSize = size * MaximumDistance.PercentValue / 100;
            double sewingEdgeSize = size * SewingDistance.PercentValue / 100;
            double extensionSize = size * ExtenstionDistance.PercentValue / 100;
            double fixedEdgeSize = size * FixedLineSize.PercentValue / 100;
            // Collects every edge, and its radial partner, claimed by an accepted run. Later seeds
            // and searches in all loops skip these edges.
            HashSet<IwPolyEdge> allUsed = new HashSet<IwPolyEdge>();
            IwTArray<IwTArray<IwPolyEdge >> allLines = new IwTArray<IwTArray<IwPolyEdge >>();
            IwTArray<IwTArray<IwPolyEdge >> allArcs = new IwTArray<IwTArray<IwPolyEdge >>();
            double skiplength = minEdgeSize / 2;
            foreach (IwTArray<IwPolyEdge> loopedges in poly)
            {
                IwTArray<IwPolyEdge> effective = FindEdgesToTestInLoop(loopedges, skiplength);
                for( int i=0; i< effective.Size; i++)
                {
                    IwPolyEdge seedEdge = effective[i];
                    // Hidden seeds and seeds already claimed are skipped, so each accepted run is
                    // built only once.
                    if( seedEdge.IsVisible && !allUsed.Contains(seedEdge) )
                    {
                        double linedeviation = 0;
                        IwTArray<IwPolyEdge> newline = sketch.FindSectionLineOfEdge(seedEdge, fitEdgeSize, allUsed, out linedeviation);
                        double arcdeviation = 0;
                        IwTArray<IwPolyEdge> newarc = sketch.FindSectionArcOfEdge(seedEdge, fitEdgeSize, allUsed, out arcdeviation);
                        // lod is the straight distance from the line run's start to its end, while
                        // aod is the arc run's total edge length.
                        var start1 = newline.FirstElement.StartPoint;
                        double lod = start1.DistanceBetween(newline.LastElement.EndPoint);
                        double aod = FindTotalEdgesLength(newarc);
                        // A short line together with an arc that fits more than three times better
                        // means the arc is preferred. With a minEdgeSize of 0.5: lod 1.2 < 1.5,
                        // aod 0.4 > 0.167, and an arc deviation of 0.01 below a line deviation of
                        // 0.05/3 all hold. Because aod is under 0.5, the seed is dropped entirely.
                        if( lod < 3* minEdgeSize && aod> minEdgeSize/3 && arcdeviation < linedeviation/3)
                        {
                            if (aod < minEdgeSize)
                            {
                                newline.Dispose();
                                newarc.Dispose();
                                continue;
                            }
                            else
                            {
                                 // Setting lod to 0 makes the line lose every comparison below, so
                                 // only the arc can be kept.
                                 lod = 0;
                            }
                        }
                        // When neither run reaches the minimum size, this seed produces nothing.
                        if (lod < minEdgeSize && aod < minEdgeSize)
                        {
                            newline.Dispose();
                            newarc.Dispose();
                        }
                        else
                        {
                            // When the line wins, the arc is searched again from the middle of the
                            // line and then from its two ends. This finds a curve that may lie
                            // next to the straight part instead of one forced through it. When
                            // newline has a single edge, Size/2-1 is -1, so that edge is taken.
                            if (aod < minEdgeSize && lod > minEdgeSize || aod < lod)
                            {
                                var ctr = newline[Math.Max(newline.Size / 2 - 1, 0)];
                                newarc.Dispose();
                                newarc = sketch.FindSectionArcOfEdge(ctr, fitEdgeSize, allUsed, out arcdeviation);
                                aod = FindTotalEdgesLength(newarc);
                                if( aod < minEdgeSize)
                                {
                                    newarc = sketch.FindSectionArcOfEdge(newline.LastElement, fitEdgeSize, allUsed, out arcdeviation);
                                    aod = FindTotalEdgesLength(newarc);
                                }
                                if( aod < minEdgeSize)
                                {
                                    newarc = sketch.FindSectionArcOfEdge(newline.FirstElement, fitEdgeSize, allUsed, out arcdeviation);
                                    aod = FindTotalEdgesLength(newarc);
                                }
                            }
                            bool keepArc=false;
                            bool keepLine=false;
                            // Only when both runs are long enough does ProcessArcAndLineEdges
                            // decide between them. When a length equals minEdgeSize exactly,
                            // neither curve is kept.
                            if(lod > minEdgeSize && aod > minEdgeSize)
                            {
                                ProcessArcAndLineEdges(newline, newarc, size, out keepArc, out keepLine);  
                            }
                            else if( lod > minEdgeSize && aod < minEdgeSize)
                            {
                                keepLine = true;
                                keepArc = false;
                            }
                            else if( aod > minEdgeSize && lod < minEdgeSize)
                            {
                                keepArc = true;
                                keepLine = false;
                            }            
                            // The lengths are measured again because ProcessArcAndLineEdges may
                            // have split the shared edges and rewritten both arrays.
                            start1 = newline.FirstElement.StartPoint;
                            lod = start1.DistanceBetween(newline.LastElement.EndPoint);
                            aod = FindTotalEdgesLength(newarc);
                            // An accepted run claims its edges and their radial partners in
                            // allUsed and is then hidden. A rejected run is disposed.
                            if (keepLine && lod > minEdgeSize)
                            {
                                foreach(IwPolyEdge edge in newline)
                                {
                                    allUsed.Add( edge);
                                    if (edge.Radial != null)
                                    {
                                        allUsed.Add(edge.Radial);
                                    }
                                }
                                allLines.Add(newline);
                                HideEdges(newline);
                            }
                            else
                            {
                                newline.Dispose();
                            }
                            if (keepArc && aod > minEdgeSize )
                            {
                                foreach (IwPolyEdge edge in newarc)
                                {
                                    allUsed.Add(edge);
                                    if (edge.Radial != null)
                                    {
                                        allUsed.Add(edge.Radial);
                                    }
                                }
                                allArcs.Add(newarc);
                                HideEdges(newarc);
                            }
                            else
                            {
                                newarc.Dispose();
                            }
                        }
                    }
                }
            }

            // In the second phase, sketch edges are built from the accepted runs. pts is reused
            // for every run.
            IwTArray<IwSketchEdge> newSketchEdges = new IwTArray<IwSketchEdge>();
            IwTArray<IwVector3d> pts = new IwTArray<IwVector3d>();
            foreach (IwTArray<IwPolyEdge> line in allLines)
            {
                GetOrderedPointsAndHideEdges(line, pts);
                IwVector3d start = default, dir = default;
                bool horiz = false, vert = false;
                // Fits a 2D line through the run's points. horiz or vert is set when the fitted
                // line lies within HorizVertAngle of an axis.
                bool ok = IwGeometryUtilities.BestFitLine2DWithHorizVertSnap(HorizVertAngle.InDegrees(),
                    pts, out start, out dir, out horiz, out vert);
                if( ok)
                {
                    IwSketchLineEdge l1 = new IwSketchLineEdge(sketch, IwSketchEdgeClassification.StandardCurve);
                    newSketchEdges.Add(l1);
                    // Project the point in question onto the line
                    var pt1 = IwGeometryUtilities.LineClosestPoint(dir, start, pts.FirstElement);
                    var pt2 = IwGeometryUtilities.LineClosestPoint(dir, start, pts.LastElement);
                    // Each projected end point is sewn to any existing vertex found within
                    // sewingEdgeSize. The creation info then points at that vertex and takes its
                    // position, so the new line shares it.
                    IwSketchVertex fvtx = sketch.FindVertexWithinRadius(pt1, sewingEdgeSize);
                    IwSketchVertex lvtx = sketch.FindVertexWithinRadius(pt2, sewingEdgeSize);
                    IwSketchVertexCreationInfo f = new IwSketchVertexCreationInfo(pt1, Guid.Empty);
                    if (fvtx != null)
                    {
                        f.SubObjectGuid = fvtx.UniqueGUID;
                        f.SubObjectType = TopologyType.Vertex;
                        f.Point = fvtx.Point;
                    }
                    IwSketchVertexCreationInfo l = new IwSketchVertexCreationInfo(pt2, Guid.Empty);
                    if (lvtx != null)
                    {
                        l.SubObjectGuid = lvtx.UniqueGUID;
                        l.SubObjectType = TopologyType.Vertex;
                        l.Point = lvtx.Point;
                    }
                    l1.AddSketchVertex(GetOrCreateSketchVertex(sketch, f));
                    l1.AddSketchVertex(GetOrCreateSketchVertex(sketch, l));
                    // The new edge's id is recorded in NewEdgeIDs, and SetSectionEdgeIds links the
                    // line to the section edges it replaces.
                    NewEdgeIDs.Add(l1.UniqueGUID);
                    l1.SetSectionEdgeIds(line);
                    // A line flagged as both horizontal and vertical gets only the horizontal
                    // constraint.
                    if (horiz)
                    {
                        new IwSketchConstraint(IwConstraintType.HorizontalConstraint, sketch, l1);
                    }
                    else if (vert)
                    {
                        new IwSketchConstraint(IwConstraintType.VerticalConstraint, sketch, l1);
                    }
                    if (pt1.DistanceBetween(pt2) > fixedEdgeSize)
                    {
                        new IwSketchConstraint(IwConstraintType.EdgeLengthDimension, sketch, l1);
                    }
                }
            }
            // These outputs are reused by each arc fit in the loop below.
            IwVector3d cen = default;
            double rad = 0;
            IwVector3d axis = default;
            double sa = 0, sweep = 0;
            foreach (IwTArray<IwPolyEdge> arc in allArcs)
            {
                GetOrderedPointsAndHideEdges(arc, pts);
                // Each arc run is refitted on its own edges. A run whose fit does not return
                // Success creates nothing.
                if( sketch.CreateArcFromSectionEdges(arc, IwVector3d.Zero, IwVector3d.UnitZ,
                    out cen, out rad, out axis, out sweep, out sa) == IwStatus.Success)
                {
                    // A sweep of a full turn or more, either way round, becomes a circle. Its centre
                    // is fixed and it has no end vertices, so the sewing used for lines and arcs
                    // does not apply to it.
                    if( Math.Abs(sweep) >= 360)
                    {
                        IwSketchCircleEdge c = new IwSketchCircleEdge(sketch, IwSketchEdgeClassification.StandardCurve);
                        IwSketchVertexCreationInfo cenInfo = new IwSketchVertexCreationInfo(Guid.Empty, cen, 0);
                        c.AddSketchVertex(GetOrCreateSketchVertex(sketch, cenInfo));
                        c.Radius = rad;
                        // The circle's single vertex is its centre, and it is fixed in place.
                        sketch.AddOrRemoveFixedPointToVertex(c.GetVertex(0));
                        newSketchEdges.Add(c);
                        NewEdgeIDs.Add(c.UniqueGUID);
                        c.SetSectionEdgeIds(arc);
                    }
                    else
                    {
                        if( SkipArcs)
                        {
                            // Turn the section edges back on
                            foreach( IwPolyEdge edge in arc)
                            {
                                edge.IsVisible = true;
                                if( edge.Radial != null)
                                {
                                    edge.Radial.IsVisible = true;
                                }
                                edge.StartVertex.IsVisible = true;
                                edge.EndVertex.IsVisible = true;
                            }
                            continue;
                        }
                        // The arc's ends are placed on the fitted circle by taking the direction
                        // from the centre to each run end and scaling it to the radius. For
                        // example, with the centre at (0,0), a radius of 2 and a run starting at
                        // (3,0), the start becomes (2,0).
                        if (!SkipArcs)
                        {
                            IwSketchArcEdge a = new IwSketchArcEdge(sketch, IwSketchEdgeClassification.StandardCurve);
                            // A negative sweep gives SameOrientation and any other sweep gives
                            // OppositeOrientation.
                            if (sweep < 0)
                            {
                                a.Orientation = IwOrientationType.SameOrientation;
                            }
                            else
                            {
                                a.Orientation = IwOrientationType.OppositeOrientation;
                            }
                            a.Radius = rad;
                            IwVector3d dir = arc.FirstElement.StartPoint - cen;
                            dir.Unitize();
                            dir = dir * rad;
                            IwVector3d dirf = arc.LastElement.EndPoint - cen;
                            dirf.Unitize();
                            dirf = dirf * rad;
                            var start = cen + dir;
                            var end = cen + dirf;
                            // Both ends are sewn to nearby vertices in the same way as for lines.
                            // The centre is always created from its own creation info without
                            // sewing.
                            IwSketchVertex fvtx = sketch.FindVertexWithinRadius(start, sewingEdgeSize);
                            IwSketchVertex lvtx = sketch.FindVertexWithinRadius(end, sewingEdgeSize);
                            IwSketchVertexCreationInfo f = new IwSketchVertexCreationInfo(start, Guid.Empty);
                            if (fvtx != null)
                            {
                                f.SubObjectGuid = fvtx.UniqueGUID;
                                f.SubObjectType = TopologyType.Vertex;
                                f.Point = fvtx.Point;
                            }
                            IwSketchVertexCreationInfo l = new IwSketchVertexCreationInfo(end, Guid.Empty);
                            if (lvtx != null)
                            {
                                l.SubObjectGuid = lvtx.UniqueGUID;
                                l.SubObjectType = TopologyType.Vertex;
                                l.Point = lvtx.Point;
                            }
                            IwSketchVertexCreationInfo c = new IwSketchVertexCreationInfo(Guid.Empty, cen, 0);
                            var fv = GetOrCreateSketchVertex(sketch, f);
                            var cv = GetOrCreateSketchVertex(sketch, c);
                            var lv = GetOrCreateSketchVertex(sketch, l);
                            // Every arc is stored with OppositeOrientation. When the fit gave
                            // SameOrientation, the orientation is flipped and the vertices are
                            // added in reverse order, so the arc still covers the same span.
                            if (a.Orientation == IwOrientationType.OppositeOrientation)
                            {
                                a.AddSketchVertex(fv);
                                a.AddSketchVertex(cv);
                                a.AddSketchVertex(lv);
                            }
                            else
                            {
                                a.Orientation = IwOrientationType.OppositeOrientation;
                                a.AddSketchVertex(lv);
                                a.AddSketchVertex(cv);
                                a.AddSketchVertex(fv);
                            }
                            newSketchEdges.Add(a);
                            NewEdgeIDs.Add(a.UniqueGUID);
                            a.SetSectionEdgeIds(arc);
                        }
                    }
                }
            }
            if (AutoTangency)
            {
                // Circles are skipped, while every other new edge tests both of its end vertices
                // for tangency.
                foreach (IwSketchEdge sedge in newSketchEdges)
                {
                    if (!sedge.IsCircle)
                    {
                        IwSketchVertex vtx = sedge.StartVertex;
                        sketch.TestAndAddTangencyToVertex(vtx);
                        vtx = sedge.EndVertex;
                        sketch.TestAndAddTangencyToVertex(vtx);
                    }
                }
            }
            if (AutoExtension)
            {
                // The section-to-sketch-edge map is built for this block only and is removed at
                // its end.
                sketch.SetupSectionToSketchEdgeMap();
                HashSet<IwPolyEdge> usedSection = new HashSet<IwPolyEdge>();
                IwTArray<IwSketchVertex> corners = new IwTArray<IwSketchVertex>();
                foreach (IwTArray<IwPolyEdge> loopedges in poly)
                {
                    foreach (IwPolyEdge seedEdge in loopedges)
                    {
                        // Only visible edges that no accepted run claimed are candidates for
                        // extension. usedSection keeps one connected run from being gathered
                        // twice.
                        if (seedEdge.IsVisible && !allUsed.Contains(seedEdge))
                        {
                            IwTArray<IwPolyEdge> otherSection = sketch.FindSectionConnectedEdges(seedEdge, usedSection);
                            double len = FindTotalEdgesLength(otherSection);
                            var pt1 = otherSection.FirstElement.StartPoint;
                            double gap = pt1.DistanceBetween(otherSection.LastElement.EndPoint);
                            // The run is bridged only when it is short and nearly closed. With an
                            // extensionSize of 0.5, the gap must be at most 0.5 and the total
                            // length at most 1.5.
                            if(gap > extensionSize)
                            {
                                continue;
                            }
                            if (len > 3 * extensionSize)
                            {
                                continue;
                            }
                            // The edges just before and just after the run are looked up.
                            // Extension happens only when both of them belong to sketch edges.
                            IwPolyEdge previous = sketch.GetPreviousSectionEdge(otherSection.FirstElement,true);
                            IwPolyEdge next = sketch.GetNextSectionEdge(otherSection.LastElement,true);
                            IwSketchEdge psedge = sketch.SectionToSketchEdgeMap[previous];
                            IwSketchEdge nsedge = sketch.SectionToSketchEdgeMap[next];
                            if(psedge != null && nsedge != null)
                            {
                                bool fixedPt = false;
                                IwSketchVertex newCorner = null;
                                // Extends the two neighbouring sketch edges to their intersection
                                // across the run. When that creates a corner vertex, the vertex is
                                // returned in newCorner.
                                sketch.ExtendAndIntersectEdges(psedge, nsedge, otherSection, out fixedPt, out newCorner);
                                if (newCorner != null)
                                {
                                    // A corner gets a circular fillet only when FilletRadius is
                                    // above zero, and each filleted corner is collected for a
                                    // single shared dimension.
                                    if (FilletRadius.DistanceInUnits > 0)
                                    {
                                        newCorner.CornerRadius = FilletRadius.DistanceInUnits;
                                        newCorner.CornerType = IwVertexFilletType.CircularArc;
                                        corners.Add(newCorner);
                                    }
                                }
                            }
                        }
                    }
                }
                if (corners.Size > 0)
                {
                    // One dimension with the fillet radius covers all new corners together.
                    new IwSketchDimension(SketchExec.Sketch, corners, FilletRadius.DistanceInUnits, 1.0);
                }      
                sketch.RemoveSectionToSketchEdgeMap();
            }
            return new GeomCommandExecutionResult(GeomOperationTypes.None | GeomOperationTypes.None);
        }
        /// <summary>
        /// Restores the sketch from the stream written at the start of ExecuteInternal.
        /// </summary>
        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change=CommandStack.StackChangeType.MoveBack)
        {
            UpdateSketchFromUndoStream(SketchExec.Sketch);
            return GeomOperationTypes.None | GeomOperationTypes.None;
        }



        #endregion
    }
}
