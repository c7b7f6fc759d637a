/*
 * Moves an IwBrep in and out of persistent form, and also draws it and reports on it. Saving and
 * loading go through IwBrepData. Most writers pass this brep as the only entry of a brep list,
 * alongside empty curve, surface, name-ID and assembly lists. Both readers read a whole part and
 * keep only its first brep. Drawing runs from Draw() and DrawZoom through Draw(int), which either
 * draws surfaces directly or turns the mode into DisplayParameters scaled to the bounding box, and
 * then into Draw(DisplayParameters), which walks edges, edgeuses, vertices and faces. ToString and
 * Dump count topology and geometry types, and ConvertToPolyBrep tessellates faces in parallel and
 * sews the result.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.BrepOperations;

using A;

namespace Teltazo.SolidsSharp.Brep
{
    /// <summary>
    /// IwBrep is a boundary representation of a 3D solid object.
    /// It consists of topological entities (vertices, edges, faces, shells) 
    /// along with geometric information. A shell usually contains a closed 
    /// boundary representation of a single 3D solid object. If an IwBrep contains 
    /// more than one shell then it represents a menagerie of 3D solid objects.
    /// </summary>
    public partial class IwBrep : IwTopology
    {
        #region Methods

        /// <summary>
        /// Write IwBrep file to disk.
        /// </summary>
        /// <param name="cOutputFileName">IwBrep name to write</param>
        /// <param name="eType">Type of brep file to write</param>        
        public void WriteToPartFile(string cOutputFileName, IwFileType eType)
        {
            // The part writer takes parallel lists, and only the brep list is filled here.
            IwTArray<IwBrep> alpBrepList = new IwTArray<IwBrep>();
            IwTArray<IwCurve> alpCurveList = new IwTArray<IwCurve>();
            IwTArray<IwSurface> alpSurfaceList = new IwTArray<IwSurface>();
            IwTArray<int> alNameIDArray = new IwTArray<int>();
            IwTArray<IwAssemblyInstance> alpAssemblyList = new IwTArray<IwAssemblyInstance>();

            alpBrepList.Add(this); //add this brep to list to add        

            // The brep is written alone, with empty curve, surface, name and assembly lists, in
            // centimetres, in the current database version.
            IwBrepData.WritePartToFile(cOutputFileName, alpCurveList, alpSurfaceList, alNameIDArray, alpAssemblyList,
                alpBrepList, IwUnits.Centimeters, eType, 0, IwBrepData.CurrentVersion);
        }

        /// <summary>
        /// Write IwBrep to disk.
        /// </summary>
        /// <param name="cOutputFileName">IwBrep name to write</param>
        /// <param name="eType">Type of brep file to write</param>
        /// <param name="bNewFile">Overwrite any previous file of same name</param>
        public void WriteToFile(string cOutputFileName, IwFileType eType, bool bNewFile)
        {       
            // This path first copies the brep into an IwBrepData and lets that object write the
            // file, instead of calling the static part writer. The overwrite choice bNewFile is
            // passed straight through.
            IwBrepData pData = new IwBrepData(false);
            // No dynamic attributes are supplied, so FromBrep receives an empty list.
            IwTArray<IwAttribute> alpDynamicAttributes = new IwTArray<IwAttribute>();
        
            pData.FromBrep(this, alpDynamicAttributes);
        
            pData.WriteToFile(cOutputFileName, eType, bNewFile);        
        }     
               
        /// <summary>
        /// Write an IwBrep to a MemoryStream.
        /// </summary>
        /// <param name="stream">A memory stream.</param>
        public void WriteToMemoryStream(out MemoryStream stream)
        {
            // Each call creates a new stream and assigns it to the out parameter. Disposing it is
            // up to the caller.
            stream = new MemoryStream();

            IwTArray<IwBrep> alpBrepList = new IwTArray<IwBrep>();
            IwTArray<IwCurve> alpCurveList = new IwTArray<IwCurve>();
            IwTArray<IwSurface> alpSurfaceList = new IwTArray<IwSurface>();
            IwTArray<int> alNameIDArray = new IwTArray<int>();
            IwTArray<IwAssemblyInstance> alpAssemblyList = new IwTArray<IwAssemblyInstance>();

            alpBrepList.Add(this); //add this brep to list to add        

            // The IwDatabaseIO writes into the stream just created. The call below has the same
            // arguments as WriteToDB, so a brep gives the same part content through either method.
            IwDatabaseIO pDB = new IwDatabaseIO(IwIOType.WriteToDatabase, stream);

            IwBrepData.WritePartToDB(alpCurveList, alpSurfaceList, alNameIDArray, alpAssemblyList, alpBrepList,
                IwUnits.Centimeters, pDB, 0, IwBrepData.CurrentVersion);

            //Move memory stream pointer back to beginning.
            stream.Flush();
            // Rewinding lets the stream go straight to ReadFromMemoryStream. A stream built by
            // other means should be rewound the same way before reading.
            stream.Position = 0;
        }

        /// <summary>
        /// Read an Brep from the supplied MemoryStream.
        /// </summary>
        /// <param name="stream">A MemoryStream from which to read</param>
        /// <param name="brep">An Iw Brep read from the memory stream or null.</param>
        public static void ReadFromMemoryStream(MemoryStream stream, out IwBrep brep)
        {
            // brep starts as null, so a part holding no brep yields null rather than an exception.
            brep = null;
            IwTArray<IwBrep> alpBrepList = new IwTArray<IwBrep>();
            IwTArray<IwCurve> alpCurveList = new IwTArray<IwCurve>();
            IwTArray<IwSurface> alpSurfaceList = new IwTArray<IwSurface>();
            IwTArray<int> alNameIDArray = new IwTArray<int>();
            IwTArray<IwAssemblyInstance> alpAssemblyList = new IwTArray<IwAssemblyInstance>();
            
            IwDatabaseIO pDB = new IwDatabaseIO(IwIOType.ReadFromDatabase, stream);

            // Centimeters is only the starting value. The units read from the part come back in
            // eUserUnits but are not used afterwards, and no unit conversion is applied here.
            IwUnits eUserUnits = IwUnits.Centimeters;
            IwBrepData.ReadPartFromDB(alpCurveList, alpSurfaceList, alNameIDArray, alpAssemblyList,
                alpBrepList, ref eUserUnits, pDB);
                                
            // Only the first brep is returned. Any further breps, curves or surfaces in the part
            // are dropped.
            if (alpBrepList.Size > 0)
            {
                brep = alpBrepList[0];
            }
        }

        /// <summary>
        /// Reads a Brep from an IwDatabaseIO
        /// </summary>
        /// <param name="db">The IwDatabaseIO containing the serialized data.</param>
        /// <returns>An IwBrep or null if the data was invalid.</returns>
        public static IwBrep ReadFromDB(IwDatabaseIO db)
        {
            // Works like ReadFromMemoryStream but reads from a caller-supplied IwDatabaseIO. It
            // returns null instead of setting an out parameter when the part holds no brep.
            IwTArray<IwBrep> alpBrepList = new IwTArray<IwBrep>();
            IwTArray<IwCurve> alpCurveList = new IwTArray<IwCurve>();
            IwTArray<IwSurface> alpSurfaceList = new IwTArray<IwSurface>();
            IwTArray<int> alNameIDArray = new IwTArray<int>();
            IwTArray<IwAssemblyInstance> alpAssemblyList = new IwTArray<IwAssemblyInstance>();
            IwUnits eUserUnits = IwUnits.Centimeters;

            IwBrepData.ReadPartFromDB(alpCurveList, alpSurfaceList, alNameIDArray, alpAssemblyList,
                alpBrepList, ref eUserUnits, db);

            if (alpBrepList.Size > 0)
            {
                return alpBrepList[0];
            }

            return null;
        }      
        
        /// <summary>
        /// Writes this Brep to an IwDatabaseIO.
        /// </summary>
        /// <param name="db">The IwDatabaseIO</param>
        public void WriteToDB(IwDatabaseIO db)
        {
            // This is the same call as in WriteToMemoryStream, so a brep written here can be read
            // back with ReadFromDB. Positioning of the underlying stream is left to the caller.
            IwTArray<IwBrep> alpBrepList = new IwTArray<IwBrep>();
            IwTArray<IwCurve> alpCurveList = new IwTArray<IwCurve>();
            IwTArray<IwSurface> alpSurfaceList = new IwTArray<IwSurface>();
            IwTArray<int> alNameIDArray = new IwTArray<int>();
            IwTArray<IwAssemblyInstance> alpAssemblyList = new IwTArray<IwAssemblyInstance>();

            alpBrepList.Add(this); //add this brep to list to add        

            IwBrepData.WritePartToDB(alpCurveList, alpSurfaceList, alNameIDArray, alpAssemblyList,
                alpBrepList, IwUnits.Centimeters, db, 0, IwBrepData.CurrentVersion);
        }
        
        /// <summary>
        /// String representation of IwBrep
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            IwTArray<IwFace> alpFaces = new IwTArray<IwFace>();
            IwTArray<IwEdge> alpEdges = new IwTArray<IwEdge>();
            IwTArray<IwVertex> alpVertices = new IwTArray<IwVertex>();

            // Face, edge and vertex totals feed the first formatted line, together with
            // NodeNumber.
            GetFaces(alpFaces);
            GetEdges(alpEdges);
            GetVertices(alpVertices);

            int lNumWires = 0;
            int lNumLaminas = 0;
            int lNumManifolds = 0;
            int lNumNonSense = 0;

            // The tests run in the order wire, lamina, manifold. Each edge lands in exactly one
            // bucket, so the four counts add up to the edge total. An edge that passes none of the
            // tests is counted in lNumNonSense.
            for (int ii = 0; ii < alpEdges.Size; ii++)
            {
                IwEdge pEdge = alpEdges[ii];
                if (pEdge.IsWire()) lNumWires++;
                else if (pEdge.IsLamina()) lNumLaminas++;
                else if (pEdge.IsManifold()) lNumManifolds++;
                else lNumNonSense++;
            }

            StringBuilder new_string = new StringBuilder();

            // The first format string takes face, edge and vertex counts and NodeNumber. The
            // second takes the four edge-class counts in the order counted above.
            new_string.AppendFormat(A.ac.ij(36277), alpFaces.Size, alpEdges.Size, alpVertices.Size, this.NodeNumber);
            new_string.AppendFormat(A.ac.ij(36338), lNumWires, lNumLaminas, lNumManifolds, lNumNonSense);

            //Count the number of regions and Shells along with their types.
            IwTArray<IwRegion> alpRegions = new IwTArray<IwRegion>();
            IwTArray<IwShell> alpShells = new IwTArray<IwShell>();
            // Shells are totalled across regions. The same alpShells array is passed to each
            // region, and its size is read right after each call.
            GetRegions(alpRegions);
            int lNumShells = 0;
            for (int ii = 0; ii < alpRegions.Size; ii++)
            {
                alpRegions[ii].GetShells(alpShells);
                lNumShells += alpShells.Size;
            }
            // The third line reports the region count and the shell total.
            new_string.AppendFormat(A.ac.ij(36419), alpRegions.Size, lNumShells);

            return new_string.ToString();
        }
        
        /// <summary>
        /// Displays this IwBrep using IwPolyXform.
        /// </summary>
        /// <param name="displayParameters"></param>
        public void Draw(DisplayParameters displayParameters)
        {
            IwExtent3d bb = new IwExtent3d();
            // The bounding box only sets the length of drawn surface normals. For example, a
            // diagonal of 300 units gives normals 1 unit long.
            CalculateBoundingBox(ref bb, true);

            IwVector3d diagPfVector = bb.DiagonalVector;

            double dNormalsLength = diagPfVector.Length() / 300.0;  // Draw normals a small amount

            // None draws nothing at all: it skips the edge and vertex block below and also the
            // final face block.
            CurveDisplayType displayType = displayParameters.m_curveDisplay;

            int ii;

            IwTArray<IwEdgeuse> alpEdgeuses;
            alpEdgeuses = new IwTArray<IwEdgeuse>();

            if (displayType != CurveDisplayType.None)
            {
                IwBrep pBrep = this;

                // EdgeUseDisplay draws only faces and then returns. No edges or vertices are
                // drawn, and the face loop at the end is never reached for this mode.
                if (displayType == CurveDisplayType.EdgeUseDisplay)
                {
                    IwTArray<IwFace> alpFaces = new IwTArray<IwFace>();
                    pBrep.GetFaces(alpFaces);
                    foreach (IwFace pFace in alpFaces)
                    {
                        pFace.Draw(displayParameters);
                    }
                    return;
                }

                IwTArray<IwEdge> alpEdges = new IwTArray<IwEdge>();
                pBrep.GetEdges(alpEdges);

                for (ii = 0; ii < alpEdges.Size; ii++)
                {
                    IwEdge pEdge = alpEdges[ii];

                    // The result is cast to IwVector3dAttribute, so a non-null attribute with this
                    // type ID that is not of that class throws InvalidCastException.
                    IwVector3dAttribute pEdgeNormal = (IwVector3dAttribute)pEdge.FindAttribute((int)IwAttributeType.kEdgeNormalAttribType);

                    IwVector3d EdgeNormalVec = new IwVector3d(); //Uninitialized vector.
                    bool hasEdgeNormal = (pEdgeNormal != null);
                    if (hasEdgeNormal)
                    {
                        EdgeNormalVec = pEdgeNormal.GetValue();

                    }

                    // These four modes work per edgeuse: each face's UV trim curve is lifted onto
                    // that face's surface and drawn. The continue at the end of this branch skips
                    // the plain 3D edge draw used by the other modes.
                    if ((displayType == CurveDisplayType.ParameterSpaceCurves) ||
                       (displayType == CurveDisplayType.GapDisplay) ||
                        (displayType == CurveDisplayType.SurfaceNormalsAlongEdges) ||
                        (displayType == CurveDisplayType.CurveCurvature))
                    {
                        pEdge.GetEdgeuses(alpEdgeuses);

                        for (int jj = 0; jj < alpEdgeuses.Size; jj++)
                        {
                            IwEdgeuse pEdgeuse = alpEdgeuses[jj];

                            IwCurve pUVCurve = pEdgeuse.UVTrimCurvePointer;

                            // An edgeuse without a UV trim curve is skipped and draws nothing for
                            // its side of the edge.
                            if (pUVCurve != null)
                            {
                                IwSurface pSurf = pEdgeuse.Face.Surface;

                                IwCrvOnSurf pCrvOnSurf = new IwCrvOnSurf(pUVCurve, pSurf);
                                // The colour is advanced once per edgeuse before drawing. For a
                                // lamina edge, Crimson replaces it.
                                Gfx.ChangeCurrentColor();

                                if (displayType == CurveDisplayType.GapDisplay)
                                {
                                    // In gap mode the 3D edge curve is drawn blue first and the
                                    // colour is reset to black, so the curve-on-surface drawn next
                                    // appears alongside it.
                                    Gfx.Blue();
                                    pEdge.Curve.Draw(pEdge.Interval, displayParameters.m_curveChordHeight, displayParameters.m_curveAngleTolDeg);
                                    Gfx.Black();
                                }
                                if (pEdge.IsLamina()) Gfx.Crimson();
                                pCrvOnSurf.Draw(pCrvOnSurf.NaturalInterval, displayParameters.m_curveChordHeight,
                                        displayParameters.m_curveAngleTolDeg);
                                if (displayType == CurveDisplayType.CurveCurvature) pCrvOnSurf.DrawCurvature(0.25, 50);

                                if (displayType == CurveDisplayType.GapDisplay || displayType == CurveDisplayType.SurfaceNormalsAlongEdges)
                                {
                                    for (int kk = 0; kk < displayParameters.m_numSamplesAlongEdgeForGap; kk++)
                                    {
                                        // Samples lie strictly inside the edge. With
                                        // m_numSamplesAlongEdgeForGap = 3, dt takes 0.25, 0.5 and
                                        // 0.75, never 0 or 1. A count of 0 or less draws no
                                        // samples.
                                        double dt = (kk + 1.0) / (displayParameters.m_numSamplesAlongEdgeForGap + 1.0);
                                        double us_t = dt;
                                        IwOrientationType eOrientation = pEdgeuse.Orientation;

                                        if (displayType == CurveDisplayType.GapDisplay)
                                        {
                                            IwVector3d samePVec1;
                                            // The same fraction dt is used on both curves: the
                                            // curve-on-surface through its normalized evaluator,
                                            // and the edge curve through Interval.Evaluate(dt).
                                            // Each gap line therefore joins points matched by
                                            // parameter, not nearest points.
                                            pCrvOnSurf.EvaluatePointNormalized(us_t, out samePVec1);

                                            IwVector3d samePVec2;
                                            pEdge.Curve.EvaluatePoint(pEdge.Interval.Evaluate(dt), out samePVec2);

                                            // With Tolerance 0.01, a distance of 0.0005 is drawn
                                            // green, 0.005 cyan, 0.05 orange and 0.2 red.
                                            double ftemp = samePVec2.DistanceBetween(samePVec1);

                                            // Distances are classed against a tenth of, one and
                                            // ten tolerances; Crimson then overrides the colour
                                            // for lamina edges.
                                            if (ftemp < Tolerance / 10) Gfx.Green();
                                            else if (ftemp < Tolerance) Gfx.Cyan();
                                            else if (ftemp < 10 * Tolerance) Gfx.Orange();
                                            else Gfx.Red();

                                            if (pEdge.IsLamina()) Gfx.Crimson();      //Draw these small lines over top of edge

                                            // Both ends of the line are marked as points, so a
                                            // zero gap shows as a single point.
                                            Gfx.DrawLine(samePVec1, samePVec2);

                                            Gfx.DrawPoint(samePVec1);
                                            Gfx.DrawPoint(samePVec2);
                                        }

                                        if (displayType == CurveDisplayType.SurfaceNormalsAlongEdges)
                                        {
                                            IwVector3d samePVec1, samePVec2;
                                            // The edgeuse is evaluated twice at dt. The false call
                                            // gives samePVec2, the base the normal is drawn from.
                                            // The true call gives a result whose x and y are taken
                                            // as UV parameters on the face's surface.
                                            IwStatus eStatus = pEdgeuse.NormalizedEvaluate(dt, false, out samePVec2);
                                            eStatus = pEdgeuse.NormalizedEvaluate(dt, true, out samePVec1);
                                            IwVector2d tempUVVec = new IwVector2d(samePVec1.x, samePVec1.y);

                                            // The surface normal at that UV overwrites samePVec1.
                                            // It is then unitized and scaled to dNormalsLength, so
                                            // all drawn normals share one length.
                                            pEdgeuse.Face.Surface.EvaluateNormal(tempUVVec, true, true, out samePVec1);
                                                
                                            samePVec1.Unitize();
                                            samePVec1 *= dNormalsLength;                                              
                                            samePVec1.Draw(samePVec2);
                                                
                                        }
                                    }
                                }
                            }
                        }
                        continue;
                    }

                    // Information mode colours edges by class. Manifold edges are yellow when they
                    // are seams on the primary edgeuse's face surface, and black otherwise or when
                    // that edgeuse has no face. Lamina edges are red, wire edges cyan, and
                    // anything else blue. Other modes draw in the current colour.
                    if (displayType == CurveDisplayType.InformationDisplay) // Debug
                    {
                        if (pEdge.IsManifold())
                        {
                            if (pEdge.PrimaryEdgeuse.Face != null)
                            {
                                if (pEdge.IsSeam(pEdge.PrimaryEdgeuse.Face.Surface, false))
                                    Gfx.Yellow();
                                else Gfx.Black();
                            }
                            else Gfx.Black();
                        }
                        else if (pEdge.IsLamina()) Gfx.Red();
                        else if (pEdge.IsWire()) Gfx.Cyan();
                        else Gfx.Blue();
                    }
                    pEdge.Curve.Draw(pEdge.Interval, displayParameters.m_curveChordHeight,  displayParameters.m_curveAngleTolDeg);
                }

                // Vertices are drawn for every mode except None and EdgeUseDisplay. The four
                // per-edgeuse modes still get here, because their continue only skips the rest of
                // the edge loop.
                IwTArray<IwVertex> alpVertex;
                alpVertex = new IwTArray<IwVertex>();
                pBrep.GetVertices(alpVertex);
                for (ii = 0; ii < alpVertex.Size; ii++)
                {
                    IwVertex pVert = alpVertex[ii];
                    IwVector3dAttribute pVertexNormal;
                    pVertexNormal = (IwVector3dAttribute)pVert.FindAttribute((int)IwAttributeType.kVertexNormalAttribType);

                    bool hasVertexNormal = (pVertexNormal != null);
                    IwVector3d VertexNormalVec = new IwVector3d();
                    if (hasVertexNormal)
                    {
                        VertexNormalVec = pVertexNormal.GetValue();

                    }
                    // In information mode lamina vertices are red, wire vertices blue and the rest
                    // black. The lamina test comes first.
                    if (displayType == CurveDisplayType.InformationDisplay)
                    {
                        if (pVert.IsLaminaVertex()) { Gfx.Red(); }
                        else if (pVert.IsWireVertex()) { Gfx.Blue(); }
                        else { Gfx.Black(); }
                    }
                    IwVector3d viVertexPoint = pVert.Point;
                    viVertexPoint.Draw();

                }


            }

            // Faces are drawn on top for every mode except EdgesOnly and None. EdgeUseDisplay has
            // already drawn its faces and returned.
            if (displayType != CurveDisplayType.EdgesOnly && displayType !=
                CurveDisplayType.None)  //Drawpolygon when drawing the surface
            {
                IwTArray<IwFace> alpFaces = new IwTArray<IwFace>();
                GetFaces(alpFaces);
                foreach (IwFace pFace in alpFaces)
                {
                    pFace.Draw(displayParameters);
                }
            }
        }

        /// <summary>
        /// Forces a Center and Draw.
        /// </summary>
        /// <param name="mode"></param>
        public void DrawZoom(int mode)
        {
            IwExtent3d bb = new IwExtent3d();
            // The view is centred on the sphere that bounds the box, and Draw(mode) then chooses
            // what to draw.
            CalculateBoundingBox(ref bb);
            
            //
            // Draw the entity
            //
            IwVector3d spherePFCenter;
            double sphereRadius;
            bb.ComputeSphereBound(out spherePFCenter, out sphereRadius);
            Gfx.Center(true, spherePFCenter, sphereRadius);
            Draw(mode);
        }

        /// <summary>
        /// Calls standard B-rep draw method and shows IwPolyBrep at current settings.
        /// </summary>
        public void DrawAndShow()
        {
            // Draws through Draw(), then calls Gfx.Show with false.
            Draw();
            Gfx.Show(false);
        }

        /// <summary>
        /// Draws the edges of this B-rep.
        /// </summary>
        public void Draw()
        {
            // Mode 1 goes to Draw(int), which maps it like any other mode value.
            Draw(1);
        }

        /// <summary>
        /// To be used with a variety of different DisplayParameters.
        /// Advised to draw only one B-rep per view.  This prevents Z-fighting and hard edges that may
        /// get overwritten with a new B-rep.
        /// </summary>
        /// <param name="mode"></param>
        public void Draw(int mode)
        {
            // The three surface-only modes return before any DisplayParameters are built, and each
            // surface gets its own colour step. IwKnots draws control polygons for B-spline
            // surfaces only and skips other surfaces. The quilt and mesh modes call DrawWithKnots
            // on every surface.
            if (mode==(int)GfxDrawMode.IwKnots)
            {
                IwTArray<IwSurface> alpSurfaces = new IwTArray<IwSurface>();
                GetSurfaces(alpSurfaces);
                foreach (IwSurface pSurface in alpSurfaces)
                {
                    Gfx.ChangeCurrentColor();
                    IwBSplineSurface pBSurface = pSurface as IwBSplineSurface;
                    if (pBSurface != null) 
                        pBSurface.DrawPolygon();
                }
                return;
            }
            if (mode==(int)GfxDrawMode.IwSurfaceLineQuilt)
            {
                IwTArray<IwSurface> alpSurfaces = new IwTArray<IwSurface>();
                GetSurfaces(alpSurfaces);
                foreach (IwSurface pSurface in alpSurfaces)
                {
                    Gfx.ChangeCurrentColor();
                    pSurface.DrawWithKnots();
                }
                return;
            }
            if (mode==(int)GfxDrawMode.IwSurfaceLineMesh)
            {
                IwTArray<IwSurface> alpSurfaces = new IwTArray<IwSurface>();
                GetSurfaces(alpSurfaces);
                foreach (IwSurface pSurface in alpSurfaces)
                {
                    Gfx.ChangeCurrentColor();
                    pSurface.DrawWithKnots(2,2);
                }
                return;
            }
            // Other modes start from default DisplayParameters. A mode matching none of the checks
            // below keeps the default m_curveDisplay.
            DisplayParameters displayParameters = new DisplayParameters();
            if (mode==(int)GfxDrawMode.IwEdges)
            {
                displayParameters.m_curveDisplay = CurveDisplayType.EdgesOnly;
            }
            if (mode==(int)GfxDrawMode.IwEdgeInfo)
            {
                displayParameters.m_curveDisplay = CurveDisplayType.InformationDisplay;
            }
            if (mode==(int)GfxDrawMode.IwSurfaceKnots)
            {
                displayParameters.m_curveDisplay = CurveDisplayType.SurfaceKnots;
            }
            if (mode==(int)GfxDrawMode.IwUVTrim)
            {
                displayParameters.m_curveDisplay = CurveDisplayType.ParameterSpaceCurves;
            }
            if (mode==(int)GfxDrawMode.IwEdgeUsage)
            {
                displayParameters.m_curveDisplay = CurveDisplayType.EdgeUseDisplay;
            }

            IwExtent3d bb = new IwExtent3d();
            CalculateBoundingBox(ref bb);
            // Chord height scales with model size: a diagonal of 200 gives 0.02. The gap, normals
            // and curvature modes below cut that to 0.002 and lower m_angleTolDeg from 5 to 0.05,
            // while m_curveAngleTolDeg stays at 5.
            double dGeomTol = bb.DiagonalVector.Length() * .0001; 
            displayParameters.m_curveChordHeight = dGeomTol;
            displayParameters.m_angleTolDeg=5;
            displayParameters.m_curveAngleTolDeg=5;

            // These three checks come after the defaults are set, so their tighter values
            // overwrite them.
            if (mode==(int)GfxDrawMode.IwEdgeGaps)
            {
                displayParameters.m_curveDisplay = CurveDisplayType.GapDisplay;
                displayParameters.m_curveChordHeight=dGeomTol/10;  
                displayParameters.m_angleTolDeg=.05;
            }
            if (mode==(int)GfxDrawMode.IwSurfaceNormalsAlongEdges)
            {
                displayParameters.m_curveDisplay = CurveDisplayType.SurfaceNormalsAlongEdges;
                displayParameters.m_curveChordHeight=dGeomTol/10;  
                displayParameters.m_angleTolDeg=.05;
            }
            if (mode==(int)GfxDrawMode.IwCurveCurvature)
            {
                displayParameters.m_curveDisplay = CurveDisplayType.CurveCurvature;
                displayParameters.m_curveChordHeight=dGeomTol/10;  
                displayParameters.m_angleTolDeg=.05;
            }
            Draw(displayParameters);
        }   

        /// <summary>
        /// Dump the number of edges, surfaces, trimming loops and 
        /// geometry of different types.
        /// </summary>
        public override void Dump()
        {
            // The ToString summary is printed first, then curve and surface statistics.
            Console.Write(this.ToString());
            
            int lLines = 0, lCircles = 0, lAnalyticCurves = 0, lNonAnalyticCurves = 0, lRationalCurves = 0;
            int lPlanes = 0, lProceduralSurfaces = 0, lNURBSSurfaces = 0, lAnalyticSurfaces = 0, lRationalSurfaces = 0;
            int lCylinders = 0, lCones = 0, lTorii = 0, lSpheres = 0, lSVEs = 0, lSVRs = 0;
            
            IwTArray<IwEdge> alpEdges = new IwTArray<IwEdge>();
            GetEdges(alpEdges);
            // Rational curves are counted independently of the other tests, and analytic plus
            // non-analytic always equals the edge count. Lines and circles are matched by exact
            // runtime type, so subclasses of IwLine or IwBSCircle are not counted.
            for (int ii = 0; ii < alpEdges.Size; ii++)
            {
                IwCurve pCurve = alpEdges[ii].Curve;
                if (pCurve.IsRational) lRationalCurves++;
                if (pCurve.IsAnalytic) lAnalyticCurves++; else lNonAnalyticCurves++;
                if (pCurve.GetType() == typeof(IwLine)) lLines++;
                if (pCurve.GetType() == typeof(IwBSCircle)) lCircles++;
            }
            
            Console.WriteLine(A.ac.ij(36460), alpEdges.Size);
            Console.WriteLine(A.ac.ij(36511), lRationalCurves);
            Console.WriteLine(A.ac.ij(36562), lAnalyticCurves);
            Console.WriteLine(A.ac.ij(36613), lNonAnalyticCurves);
            Console.WriteLine(A.ac.ij(36664), lLines);
            Console.WriteLine(A.ac.ij(36715), lCircles);
            
            IwTArray<IwSurface> alpSurfaces = new IwTArray<IwSurface>();
            GetSurfaces(alpSurfaces);
            for (int ii = 0; ii < alpSurfaces.Size; ii++)
            {
                IwSurface pSurface = alpSurfaces[ii];
                // These are exact type tests. Only an object whose type is IwBSplineSurface itself
                // counts as NURBS. Every other class, including the IwBS* classes tested below,
                // adds to lProceduralSurfaces as well as to its own count.
                if (pSurface.GetType()==typeof(IwBSplineSurface)) lNURBSSurfaces++; else lProceduralSurfaces++;
                if (pSurface.GetType()==typeof(IwBSPlane)) lPlanes++;
                if (pSurface.GetType()==typeof(IwBSCylinder)) lCylinders++;
                if (pSurface.GetType()==typeof(IwBSCone)) lCones++;
                if (pSurface.GetType()==typeof(IwBSTorus)) lTorii++;
                if (pSurface.GetType()==typeof(IwBSSphere)) lSpheres++;
                if (pSurface.GetType()==typeof(IwBSSurfOfExtrusion)) lSVEs++;
                if (pSurface.GetType()==typeof(IwBSSurfOfRevolution)) lSVRs++;
                if (pSurface.IsRational()) lRationalSurfaces++;
            }
            
            // Surface lines are printed with spheres before cones, which differs from the order in
            // which they are counted.
            Console.WriteLine(A.ac.ij(36766), alpSurfaces.Size);
            Console.WriteLine(A.ac.ij(36821), lNURBSSurfaces);
            Console.WriteLine(A.ac.ij(36876), lRationalSurfaces);
            Console.WriteLine(A.ac.ij(36931), lProceduralSurfaces);
            Console.WriteLine(A.ac.ij(36986), lPlanes);
            Console.WriteLine(A.ac.ij(37041), lCylinders);
            Console.WriteLine(A.ac.ij(37096), lTorii);
            Console.WriteLine(A.ac.ij(37151), lSpheres);
            Console.WriteLine(A.ac.ij(37206), lCones);
            Console.WriteLine(A.ac.ij(37261), lSVEs);
            Console.WriteLine(A.ac.ij(37316), lSVRs);
        }
        
        /// <summary>
        /// Convert this IwBrep to an IwPolyBrep using the tessellation parameters passed in. If
        /// successful, this IwBrep is unchanged and rpNewPolyBrep contains the converted result.
        /// </summary>
        /// <remarks>The resulting IwPolyBrep is sewn before it is returned.</remarks>
        /// <param name="dCHTol">Chord Height Tolerance. Max distance from edge of tessellated
        /// result to surface.</param>
        /// <param name="dAngleTolDeg">Angle tolerance in degrees max angle between normals of
        /// adjacent triangles. Use 15.0 as a starting point.</param>
        /// <param name="dMax3DEdge">Max triangle edge size. Set to 0 to disable.</param>
        /// <param name="dMaxAspect">Max triangle aspect ratio. Set to 0 to disable.</param>
        /// <param name="bSmoothResults">set to true to apply a second pass of smoothing.</param>
        /// <param name="bQuadsOnly">Change to true to only tessellate into quadrilaterals and (a few)
        /// pentagons.</param>
        /// <param name="rbFailedFaces">return value if true, at least one face failed to tessellate.</param>
        /// <param name="rpNewPolyBrep">tessellated and sewn output.</param>
        /// <param name="tessellator">A returned instance of the tessellator driver for diagnostic purposes.</param>
        /// <param name="rlNumLamina">Number of topologically lamina edges after the tessellation.</param>
        public void ConvertToPolyBrep(double dCHTol, double dAngleTolDeg, double dMax3DEdge, double dMaxAspect, bool bSmoothResults,
            bool bQuadsOnly, out bool rbFailedFaces, out IwPolyBrep rpNewPolyBrep, out IwTess tessellator, out int rlNumLamina)
        {
            // The outputs are reset first. rbFailedFaces is then overwritten by Phase1SetupBrepMT
            // and only ever raised to true by the face loop, so a setup failure is never cleared.
            rbFailedFaces = false;
            rpNewPolyBrep = null;
            rlNumLamina = 0;

            // The curve driver uses segmentation with the caller's chord height, angle tolerance
            // and maximum edge length. The surface driver below also receives dMaxAspect.
            IwCurveTessDriver pCurveDriver =
                new IwCurveTessDriver(IwCurveTessDriver.IwCurveTessType.kSegmentation, dCHTol, dAngleTolDeg, dMax3DEdge,
                0.0001, false);

            IwSurfaceTessDriver pIwSurfaceTessDriver =
                new IwSurfaceTessDriver(dCHTol, dAngleTolDeg, dMax3DEdge, 0.0, 0.001, dMaxAspect);

            IwTess tess = new IwTess(pCurveDriver, pIwSurfaceTessDriver);

            // QuadPaving is set only when quads are requested; otherwise the tessellator keeps its
            // own algorithm.
            if (bQuadsOnly)
                tess.TessellationAlgorithm = Teltazo.SolidsSharp.Performance.IwTessAlgorithmType.QuadPaving;
            IwPolygonOutputCallback createPolyBrep = new IwPolygonOutputCallback();
            createPolyBrep.SetOutputType(IwPolygonOutputType.CreateAPolyBrep);

            // The smoothing settings are filled in on every call but handed to the tessellator
            // only when bSmoothResults is true: 8 passes, step 0.25, minimum ratio 3, and the
            // triangle-centroid technique.
            IwSmoothingData smoothingData = new IwSmoothingData();
            smoothingData.m_dMinSmoothingRatio = 3.0;
            smoothingData.m_dSmoothingStepSize = 0.25;
            smoothingData.m_lSmoothingPasses = 8;
            smoothingData.m_lSmoothingTechnique = IwSmoothingData.IwSmoothingTechnique.kTriangleCentroid;
            if (bSmoothResults)
                tess.SetSmoothingData(smoothingData);

            //Use the MT version of predivide
            var po = new ParallelOptions();
            // Parallelism is capped at NumberThreads + 1, and the same options drive both setup
            // and the face loop. With NumberThreads 3, at most 4 faces are tessellated at once.
            po.MaxDegreeOfParallelism = tess.NumberThreads + 1;
            // Setup runs to completion before the face loop starts.
            tess.Phase1SetupBrepMT(this, po, out rbFailedFaces, null);

            IwTArray<IwFace> alpFaces = new IwTArray<IwFace>();
            GetFaces(alpFaces);

            bool bAnyFaceFailed = false;
            int fl = 0;
            int fc = alpFaces.Size;
            // Faces are processed by index in parallel, and all of them share tess and the single
            // createPolyBrep callback. Any messages the callback holds are dumped and cleared
            // right after each face.
            var loopResult = Parallel.For(fl, fc, po, index =>
            {
                IwFace pFace = alpFaces[index];
                bool bSuccessTemp;

                // The face's polygons are built, written into the shared callback and freed again,
                // as IwOffsetTess.TessellateOneFace does.
                IwStatus eStatus1 = tess.Phase2CreateFacePolygons(pFace);
                // Success needs both steps. The && skips OutputFacePolygons when polygon creation
                // failed, and Phase3 frees the polygons either way.
                bSuccessTemp = eStatus1 == IwStatus.Success
                    && tess.OutputFacePolygons(pFace, createPolyBrep) == IwStatus.Success;
                tess.Phase3DeleteFacePolygons(pFace);
                if (createPolyBrep.MessagesPresent())
                {
                    createPolyBrep.DumpMessages();
                    createPolyBrep.ClearMessages();
                }
                // Any face may set the flag but none clears it, so a single failing face marks the
                // whole run.
                if (!bSuccessTemp)
                    bAnyFaceFailed = true;

            });
            if (bAnyFaceFailed)
                rbFailedFaces = true;

            // The callback is told output is complete once every face is done. The poly brep is
            // then taken from the tessellator, and the tessellator's slot is set to null.
            createPolyBrep.CompletedPolygonOutput();
            rpNewPolyBrep = tess.Get3DPolyBrep();
            tess.Set3DPolyBrep(null);

            int lNumZeroLength;
            int lNumZeroArea;
            // Sewing uses the poly brep's own tolerance. The zero-length and zero-area counts it
            // reports are not passed on.
            rpNewPolyBrep.Sew(rpNewPolyBrep.Tolerance, true, false, false, out lNumZeroLength, out lNumZeroArea, false, false, 0.0);
            // The tessellator is returned for diagnostics after its poly brep slot has been
            // cleared.
            tessellator = tess;

        }

        #endregion
              
        #region Non-manifold edit helper classes 

        /// <summary>
        /// On a manifold edge, picks the kSameType-oriented edgeuse whose normal at the edge's
        /// parameter midpoint is closest in angle to vTarget. Non-manifold edges return Success
        /// with a null result. For angles of 30 and 120 degrees the 30-degree edgeuse wins. On a
        /// tie the first one found is kept, because the test is strict.
        /// </summary>
        private static IwStatus EdgesWedgeHelper(IwVector3d vTarget, IwEdge pTestEdge, out IwEdgeuse pClosestEdgeuse)
        {
            pClosestEdgeuse = null;                

            if (!pTestEdge.IsManifold()) return IwStatus.Success; //Can't tell Manifold edge

            IwTArray<IwEdgeuse> alpEdgeuses = IwEdgeuse.Bin.RecycleArray();
            pTestEdge.GetEdgeuses(alpEdgeuses);

            // The start value exceeds any angle, so the first evaluated edgeuse always becomes the
            // current best.
            double angmin = 1.7976931348623158e+307;
            IwEdgeuse tp= null;

            foreach (IwEdgeuse pCurrentEdgeuse in alpEdgeuses)
            {
                if(pCurrentEdgeuse.Loopuse.Orientation == IwOrientationType.kSameType)
                {
                    IwVector3d vTangent, vNormal;

                    // Evaluation is at Interval.Evaluate(0.5), the middle of the edge's parameter
                    // range, and only the normal output is compared.
                    pCurrentEdgeuse.EvaluateBinormal(pCurrentEdgeuse.Edge.Interval.Evaluate(0.5), 
                        false,
                        out vTangent,out vNormal);

                    double angble = vNormal.AngleBetweenInDegrees(vTarget);
                    if (angble < angmin) { angmin = angble; tp = pCurrentEdgeuse; }; 
                }
            }

            // If no edgeuse has kSameType orientation, pClosestEdgeuse stays null while Success is
            // still returned, so callers have to test the out value.
            if (tp != null)
            {
                pClosestEdgeuse = tp;
            }

            return IwStatus.Success;
        }
        #endregion
    } //end class Brep
} //end namespace
