/*
 * Draws debug views of a mesh-to-NURBS conversion, picked by an integer mode, and refines the
 * minimal paths of a set of composite edges. Draw works through a chain of mode checks. Most modes
 * draw their own geometry from the original mesh, its composite edges or its composite faces, and
 * then return. Modes 8, 17–20, 23 and 26 instead fall through into a shared loop over the original
 * mesh's edges, which picks a colour for each edge and draws it. Gfx keeps the current colour
 * between calls, so each colour call affects the draws after it, and a finally block calls
 * Gfx.Show(false) on every path.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.NurbsCurve;
using Teltazo.SolidsSharp.NurbsSurface;
using System.Text;


namespace Teltazo.SolidsApplications
{
    /// <summary>
    /// Class representing Mesh to NURBS Objects
    /// </summary>
    public partial class IwMeshToNurbs : IwAObject
    {
        /// <summary>
        /// Draw Mesh to NURBS objects
        /// </summary>
        /// <param name="mode"> Drawing Mode :
        /// 0- Draw edges of original mesh color coded by edge type and vertices color coded by valence,
        /// 1- Draw edges of original mesh, edges of linear composite edges in yellow, and vertices color coded by valence,
        /// 2- Draw edges of original mesh with their cross sectional radius of curvature as text, color coded by it,
        /// 3- Iterate over all faces in original mesh and draw the edges of each face in a new color,
        /// 4- Draw T-vertices of the original mesh,
        /// 5- Iterate over all faces in original mesh and draw the edges of each face in a new color,
        /// 6- Draw composite edges,
        /// 7- Draw composite faces and color code them based on quality value,
        /// 8- Draw shape type of composite faces each with a unique color,
        /// 9- Draw tagged composite edges with their corresponding tag colors,
        /// 10- Draw tagged composite faces (union of patches with same base faces) with their corresponing tag colors,
        /// 11- Iterate over all edges in the original mesh and draw edges which are tagged as CVE (colored), TSE (colored) and nontagged edges(uncolored),
        /// 12- Iterate over all Composite Faces in the original mesh and draw them color coded by fillet type,
        /// 13- Draw composite edges with their tags,
        /// 14- Iterate over all edges in the original mesh and draw their radius of curvature,
        /// 15- Iterate over all edges in the original mesh and color code based on average radius of curvature of neighboring edges,
        /// 16- Iterate over all edges in the original mesh and color code based on minimum radius of curvature of neighboring edges,
        /// 17- Iterate over all vertices in the original mesh and color code based on value of gauss curvature,
        /// 18- Iterate over all vertices in the original mesh and color code based on value of normal curvature,
        /// 19- Iterate over all vertices in the original mesh and color code based on max of absolute values of principal curvatures,
        /// 20- Iterate over all vertices in the original mesh and color code based on max of absolute values of principal curvatures (two level coloring),
        /// 21- Iterate over all edges in the original mesh and color code based on averge cross sectional radius of curvature normalized,
        /// 22- Iterate over all composite edges in the original mesh and draw curvature curve,
        /// 23- Iterate over all composite faces in the original mesh and draw those faces which have been determined to be self-intersecting,
        /// 24- Iterate over all composite faces in the original mesh and draw those faces which have not been frozen,
        /// 25- Draw edges of the original mesh and vertices color coded by valence,
        /// 26- Draw the original mesh and the start vertex normals of its edges,
        /// 27- Iterate over all vertices in the original mesh and draw their corner surfaces in UV space,
        /// 28- Iterate over all edges in the original mesh and color code based on whether it is manifold and draw the appropriate radial,
        /// 29- Iterate over all edges in the original mesh and color code based on whether it is manifold and draw the appropriate radial with no highlights
        /// </param>
        public void Draw(int mode)
        {
            // Every branch runs inside this try, so the finally block presents what was drawn even
            // when a branch returns early.
            try
            {
                // Mode 4 draws only the mesh vertices flagged as T-vertices, as cyan points, and
                // returns without reaching the shared edge loop.
                if(mode == 4)
                {
                    IwTArray<IwPolyVertex> polyVertexArray = OrigMesh.GetPolyVertices();
                    Gfx.Cyan();
                    foreach (IwPolyVertex polyVertex in polyVertexArray)
                    {
                        IwPolyVertexAttributes attr = polyVertex.Attr();
                        if (true == attr.isTVertex)
                        {
                            IwVector3d point = polyVertex.Point;
                            point.Draw();
                        }
                    }
                    // This shows the result before returning; the finally block then calls
                    // Gfx.Show(false) a second time.
                    Gfx.Show(false);
                    return;
                }
                
                // Mode 26 does not return, so once the normals are drawn control goes on to the
                // shared edge loop below, which draws every edge again in the current colour,
                // without valence points.
                if (mode == 26)
                {
                    OrigMesh.Draw();
                    IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                    OrigMesh.GetPolyEdges(edges);
                    foreach (IwPolyEdge edge in edges)
                    {
                        IwPolyEdgeAttributes attr = edge.Attr();
                        // Each edge's stored start-vertex normal is drawn anchored at that edge's
                        // start point, so a vertex shows one normal for each edge that starts
                        // there.
                        attr.startVertexNormal.Draw(edge.StartPoint);
                    }
                }
                // Modes 17–20 take two passes over the vertices. The first pass finds the range
                // and mean of the chosen curvature value, and the second colours each vertex
                // against a narrowed band around that mean. These modes do not return, so the
                // shared edge loop runs afterwards.
                if (mode == 17 || mode == 18 || mode == 19 || mode == 20)
                {
                    IwExtent1d kRange = new IwExtent1d();
                    kRange.Init();
                    IwTArray<IwPolyVertex> vertices = new IwTArray<IwPolyVertex>();
                    OrigMesh.GetPolyVertices(vertices);
                    double totalK = 0;
                    foreach (IwPolyVertex vertex in vertices)
                    {
                        // Gaussian curvature is the default. Mode 18 replaces it with normal
                        // curvature, and modes 19 and 20 with the larger absolute principal
                        // curvature.
                        double vertexK = (vertex.Attr().K()).gaussK;
                        if (18 == mode)
                        {
                            vertexK = (vertex.Attr().K()).normalK;
                        }
                        if (19 == mode || 20 == mode)
                        {
                            vertexK = Math.Max(Math.Abs((vertex.Attr().K()).prinK1), Math.Abs((vertex.Attr().K()).prinK2));
                        }
                        kRange.AddValue(vertexK);
                        totalK = totalK + vertexK;
                    }
                    // With an empty vertex array this is 0.0 / 0, which gives NaN in C#, and the
                    // band below is then NaN too.
                    double avgK = totalK / vertices.Size;
                    double dRange = kRange.Length / 20.0;
                    // The band is narrowed to the mean plus or minus a twentieth of the full
                    // range. For example, values from 0 to 4 with a mean of 1 give dRange 0.2 and
                    // a colour band of [0.8, 1.2], so small deviations from the mean use the whole
                    // rainbow.
                    kRange.SetMinMax(avgK - dRange, avgK + dRange);

                    // This array is reused for every vertex as the target of GetStartingPolyEdges.
                    IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                    foreach (IwPolyVertex vertex in vertices)
                    {
                        double vertexK = (vertex.Attr().K()).gaussK;
                        if (18 == mode)
                        {
                            vertexK = (vertex.Attr().K()).normalK;
                        }
                        if (19 == mode)
                        {
                            vertexK = Math.Max(Math.Abs((vertex.Attr().K()).prinK1), Math.Abs((vertex.Attr().K()).prinK2));
                        }
                        if (20 == mode)
                        {
                            vertexK = Math.Max(Math.Abs((vertex.Attr().K()).prinK1), Math.Abs((vertex.Attr().K()).prinK2));
                            // Mode 20 uses two levels: vertices whose radius, 1 / k, is below
                            // three blend radii take the band minimum and all others take the
                            // maximum. With BlendRadius 2 and k 0.25, the radius is 4 < 6, so the
                            // vertex gets the minimum. A k of 0 gives an infinite radius and so
                            // the maximum.
                            if (1.0 / vertexK < BlendRadius * 3)
                            {
                                vertexK = kRange.Min;
                            }
                            else
                            {
                                vertexK = kRange.Max;
                            }
                        }
                        Gfx.SetRainbowColor(vertexK, kRange);
                        vertex.Draw();
                        // Each vertex draws its outgoing edges only up to their midpoint
                        // (parameter 0.5), so every edge is split into two halves coloured by its
                        // two end vertices.
                        vertex.GetStartingPolyEdges(edges);
                        foreach (IwPolyEdge edge in edges)
                        {
                            IwVector3d midPoint = edge.Evaluate(0.5);
                            Gfx.DrawLine(edge.StartPoint, midPoint);
                        }
                    }
                }
                // Modes 3 and 5 give each face of the original mesh a new colour and draw its
                // edges. They differ only in the argument passed to the edge Draw call (4 or 3).
                if (mode == 3 || mode == 5)
                {
                    IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
                    IwTArray<IwPolyFace> onEdgeFaces = new IwTArray<IwPolyFace>();
                    IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
                    OrigMesh.GetPolyFaces(faces);
                    foreach (IwPolyFace polyFace in faces)
                    {
                        // The colour changes once per face, so edges shared by two faces are drawn
                        // twice and show the colour of the later face.
                        Gfx.ChangeCurrentColor();
                        if (mode == 3)
                        {
                            polyFace.GetPolyEdges(polyEdges);
                            foreach (IwPolyEdge polyEdge in polyEdges)
                            {
                                polyEdge.Draw(4);
                            }
                        }

                        if (mode == 5)
                        {
                                polyFace.GetPolyEdges(polyEdges);
                            foreach (IwPolyEdge polyEdge in polyEdges)
                            {
                                polyEdge.Draw(3);
                            }
                        }
                    }
                    return;
                }

                // Modes 6, 13 and 22 give each composite edge its own colour. Mode 13 first adds
                // the edge's debug drawing with argument 0, and mode 22 adds a curvature plot on
                // top of the curve.
                if (mode == 6 || mode == 13 || mode == 22)
                {
                    IwTArray<IwMTNCompositeEdge> mtnEdges = new IwTArray<IwMTNCompositeEdge>();
                    GetCompositeEdges(mtnEdges);
                    foreach (IwMTNCompositeEdge mtnEdge in mtnEdges)
                    {
                        Gfx.ChangeCurrentColor();
                        if (mode == 13)
                        {
                            mtnEdge.DrawDebug(0);
                        }
                        // Composite edges without a fitted curve draw nothing here, apart from the
                        // mode 13 debug output above.
                        if (null != mtnEdge.Curve)
                        {
                            mtnEdge.Curve.Draw();
                            if (mode == 22)
                            {
                                // The curvature plot is driven by zeroAngleDeg, with 200 as its
                                // second argument.
                                mtnEdge.Curve.DrawCurvature(zeroAngleDeg, 200);
                            }
                            IwPolyEdge polyEdge = mtnEdge.GetFirstEdge();
                        }
                    }
                    return;
                }
                // Mode 7 sorts composite faces into bands by FilletQualityValue. Pass 0 draws only
                // the black faces below 0.09, and pass 1 draws all the others, so the coloured
                // faces are drawn after the black ones.
                if (mode == 7)
                {
                    IwTArray<IwMTNCompositeFace> mtnFaces = new IwTArray<IwMTNCompositeFace>();
                    GetCompositeFaces(mtnFaces);
                    for (int i = 0; i < 2; i++)
                    {
                        foreach (IwMTNCompositeFace mtnFace in mtnFaces)
                        {
                            // The thresholds are checked in order and the first match wins. For
                            // example, a quality of 0.4 fails the 0.09 and 0.3 checks, passes the
                            // 0.51 check and is drawn cyan in pass 1. Values of 0.76 or more are
                            // drawn red.
                            if (mtnFace.FilletQualityValue < 0.09)
                            {
                                if (i == 0)
                                {
                                    Gfx.Black();
                                    IwPolyFace.DrawArray(mtnFace.FacesOfComposite);
                                }
                            }
                            else if (mtnFace.FilletQualityValue < 0.3)
                            {
                                if (i == 1)
                                {
                                    Gfx.Blue();
                                    IwPolyFace.DrawArray(mtnFace.FacesOfComposite);
                                }
                            }
                            else if (mtnFace.FilletQualityValue < 0.51)
                            {
                                if (i == 1)
                                {
                                    Gfx.Cyan();
                                    IwPolyFace.DrawArray(mtnFace.FacesOfComposite);
                                }
                            }
                            else if (mtnFace.FilletQualityValue < 0.76)
                            {
                                if (i == 1)
                                {
                                    Gfx.Yellow();
                                    IwPolyFace.DrawArray(mtnFace.FacesOfComposite);
                                }
                            }
                            else
                            {
                                if (i == 1)
                                {
                                    Gfx.Red();
                                    IwPolyFace.DrawArray(mtnFace.FacesOfComposite);
                                }
                            }
                        }
                    }
                    return;
                }
                if (mode == 24)
                {
                    // The recursive call draws the mode 0 base view of edges and valence points,
                    // and ends with its own Gfx.Show(false), before the overlay below is added.
                    Draw(0);
                    IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
                    IwTArray<IwMTNCompositeFace> mtnFaces = new IwTArray<IwMTNCompositeFace>();
                    GetCompositeFaces(mtnFaces);
                    foreach (IwMTNCompositeFace mtnFace in mtnFaces)
                    {
                        // Only composite faces whose Frozen flag is false are filled in yellow
                        // over the base view.
                        if (!mtnFace.Frozen)
                        {
                            Gfx.Yellow();
                            foreach (IwPolyFace polyFace in mtnFace.FacesOfComposite)
                            {
                                polyFace.Draw();
                            }
                        }
                    }
                    return;
                }
                // Mode 23 first draws the mode 0 base view and then highlights the
                // self-intersecting composite faces. Mode 8 fills every composite face in a colour
                // chosen by its shape type.
                if (mode == 8 || mode == 23)
                {
                    if (mode == 23)
                    {
                        Draw(0);
                    }
                    IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
                    IwTArray<IwMTNCompositeFace> mtnFaces = new IwTArray<IwMTNCompositeFace>();
                    GetCompositeFaces(mtnFaces);
                    foreach (IwMTNCompositeFace mtnFace in mtnFaces)
                    {
                        if (mode == 23)
                        {
                            if (mtnFace.SelfIntersectSurface)
                            {
                                // The face's Draw is called with argument 2.
                                mtnFace.Draw(2);
                            }
                        }
                        else
                        {
                            Boolean flag = false;
                            // Planar faces are purple, Blend orange, Extrude beige and Quadpatch
                            // cyan. Any other shape type is blue.
                            if (mtnFace.ShapeType == IwMTNFaceShapeType.Planar)
                            {
                                flag = true;
                                Gfx.Purple();
                            }
                            else if (mtnFace.ShapeType == IwMTNFaceShapeType.Blend)
                            {
                                flag = true;
                                Gfx.Orange();
                            }
                            else if (mtnFace.ShapeType == IwMTNFaceShapeType.Extrude)
                            {
                                flag = true;
                                Gfx.Beige();
                            }
                            else if (mtnFace.ShapeType == IwMTNFaceShapeType.Quadpatch)
                            {
                                flag = true;
                                Gfx.Cyan();
                            }
                            else
                            {
                                flag = true;
                                Gfx.Blue();
                            }
                            if (flag)
                            {
                                foreach (IwPolyFace polyFace in mtnFace.FacesOfComposite)
                                {
                                    polyFace.Draw();
                                }
                            }
                        }
                        
                    }
                    // Setting mode to 0 sends both modes into the shared edge loop below with mode
                    // 0 colouring, so edges and valence points are drawn over the faces. For mode
                    // 23 this repeats the edge pass that Draw(0) already drew.
                    mode = 0;
                }

                // Mode 9 gives each composite edge a new colour and calls its debug drawing with
                // argument 2.
                if (mode == 9)
                {
                    IwTArray<IwMTNCompositeEdge> mtnEdges = new IwTArray<IwMTNCompositeEdge>();
                    GetCompositeEdges(mtnEdges);
                    foreach (IwMTNCompositeEdge mtnEdge in mtnEdges)
                    {
                        Gfx.ChangeCurrentColor();
                        mtnEdge.DrawDebug(2);
                    }
                    return;
                }
                // Mode 10 gives each composite face a new colour and draws it with argument 2.
                if (mode == 10)
                {
                    IwTArray<IwMTNCompositeFace> mtnFaces = new IwTArray<IwMTNCompositeFace>();
                    GetCompositeFaces(mtnFaces);
                    foreach (IwMTNCompositeFace mtnFace in mtnFaces)
                    {
                        Gfx.ChangeCurrentColor();
                        mtnFace.Draw(2);
                    }
                    return;
                }
                if (mode == 27)
                {
                    IwTArray<IwPolyVertex> vertices = OrigMesh.GetPolyVertices();
                    foreach (IwPolyVertex vertex in vertices)
                    {
                        // Only vertices that carry a corner surface draw anything; each such
                        // surface is drawn in its UV space with the arguments 20 and 20.
                        if (vertex.Attr().cornerSurface != null)
                        {
                            Gfx.ChangeCurrentColor();
                            vertex.Attr().cornerSurface.DrawUV(20, 20);
                        }
                    }
                    return;
                }
                // Mode 11 draws the whole mesh first, then marks edges that FindSmoothConnectors
                // flags under the zeroAngleDeg threshold.
                if (mode == 11)
                {
                    OrigMesh.Draw();
                    IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
                    OrigMesh.GetPolyEdges(polyEdges);
                    foreach (IwPolyEdge polyEdge in polyEdges)
                    {
                        Boolean CVE, IE;
                        IwQuadMeshToNurbs.FindSmoothConnectors(polyEdge, out CVE, out IE, zeroAngleDeg);
                        // An edge flagged for either reason is redrawn in cyan. The two flags are
                        // then marked apart by points at different positions along the edge, so an
                        // edge carrying both flags shows both markers.
                        if (CVE | IE)
                        {
                            Gfx.Cyan();
                            polyEdge.Draw();
                        }
                        if (CVE)
                        {
                            IwVector3d point = default(IwVector3d);
                            // The CVE marker is a blue point at parameter 0.2, near the start of
                            // the edge.
                            polyEdge.EvaluatePoint(0.2, ref point);
                            Gfx.Blue();
                            point.Draw();
                        }

                        if (IE)
                        {
                            IwVector3d point = default(IwVector3d);
                            // The IE marker is an orange point at parameter 0.8, near the end, so
                            // it does not cover the CVE marker.
                            polyEdge.EvaluatePoint(0.8, ref point);
                            Gfx.Orange();
                            point.Draw();
                        }
                    }
                    return;
                }
                if (mode == 12)
                {
                    IwTArray<IwMTNCompositeFace> mtnFaces = new IwTArray<IwMTNCompositeFace>();
                    GetCompositeFaces(mtnFaces);
                    // Mode 12 draws in three passes by fillet type. Pass 0 draws non-fillets
                    // (black), interior edge fillets (orange) and interior corner fillets (red).
                    // Pass 1 draws boundary edge fillets (white) and boundary corner fillets
                    // (yellow). Pass 2 draws corner-corner fillets (cyan). Later passes draw over
                    // earlier ones.
                    for (int i = 0; i < 3; i++)
                    {
                        foreach (IwMTNCompositeFace mtnFace in mtnFaces)
                        {
                            bool drawFace = false;
                            if (mtnFace.FilletType == IwMTNQuadFilletType.NotAFillet)
                            {
                                Gfx.Black();
                                if (i == 0)
                                {
                                    drawFace = true;
                                }
                            }
                            else if (mtnFace.FilletType == IwMTNQuadFilletType.FilletEdgeBoundary)
                            {
                                if (i == 1)
                                {
                                    drawFace = true;
                                }
                                Gfx.White();
                            }
                            else if (mtnFace.FilletType == IwMTNQuadFilletType.FilletEdgeInterior)
                            {
                                if (i == 0)
                                {
                                    drawFace = true;
                                }
                                Gfx.Orange();
                            }
                            else if (mtnFace.FilletType == IwMTNQuadFilletType.FilletCornerInterior)
                            {
                                if (i == 0)
                                {
                                    drawFace = true;
                                }
                                Gfx.Red();
                            }
                            else if (mtnFace.FilletType == IwMTNQuadFilletType.FilletCornerBoundary)
                            {
                                if (i == 1)
                                {
                                    drawFace = true;
                                }
                                Gfx.Yellow();
                            }
                            else if (mtnFace.FilletType == IwMTNQuadFilletType.FilletCornerCorner)
                            {
                                if (i == 2)
                                {
                                    drawFace = true;
                                }
                                Gfx.Cyan();
                            }
                            // The colour is set for every face, but the face is drawn only in the
                            // pass chosen for its type. Fillet types not listed above are never
                            // drawn.
                            if (drawFace)
                            {
                                IwPolyFace.DrawArray(mtnFace.FacesOfComposite);
                            }
                        }
                    }
                    return;
                }
                // Modes 28 and 29 colour edges in the same way as mode 0 but draw no valence
                // points. The set keeps each edge and its radial partner from being drawn twice.
                if (mode == 28 || mode== 29){
                    IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
                    OrigMesh.GetPolyEdges(polyEdges);
                    Boolean flag = false;
                    HashSet<IwPolyEdge> DrawnEdges = new System.Collections.Generic.HashSet<IwPolyEdge>();
                    foreach (IwPolyEdge polyEdge in polyEdges)
                    {
                        if (polyEdge.IsManifold())
                        {
                            IwPolyEdge trueEdge = polyEdge;
                            if (trueEdge.Attr().isCoplanar)
                            {
                                Gfx.Yellow(); 
                                if (29 == mode)
                                {
                                    // Mode 29 skips coplanar and smooth manifold edges before they
                                    // are added to the set, so only sharp, lamina and other
                                    // non-manifold edges remain.
                                    continue;
                                }
                            }
                            else if (trueEdge.Attr().IsSmooth)
                            {
                                Gfx.Black();
                                if (29 == mode)
                                {
                                    continue;
                                }
                            }
                            else
                            {
                                Gfx.Cyan();
                            }
                        }
                        else if (polyEdge.IsLamina())
                        {
                            // Edges for which IsLamina returns true are red. Edges that are
                            // neither manifold nor lamina fall to the yellow else branch.
                            Gfx.Red();
                        }
                        else
                        {
                            Gfx.Yellow();
                        }
                        // When an edge is drawn, its radial partner is recorded too. When the loop
                        // later reaches that partner, it is skipped, so each edge pair is drawn
                        // once in the colour of whichever edge came first.
                        if (!(DrawnEdges.Contains(polyEdge)))
                        {
                            flag = DrawnEdges.Add(polyEdge);
                            if (null!=(polyEdge.Radial))
                            {
                                flag = DrawnEdges.Add(polyEdge.Radial);
                            }
                            polyEdge.Draw(false);
                        }
                        
                    }
                    Gfx.Show(false);
                    return;
                }

                // This is the shared per-edge loop. It is reached by the modes without their own
                // return, and by any mode number not handled above, which draws all edges in the
                // current colour.
                IwTArray<IwPolyEdge> meshEdges = new IwTArray<IwPolyEdge>();
                IwTArray<IwPolyEdge> startVertexPolyEdges = new IwTArray<IwPolyEdge>();
                IwTArray<IwPolyEdge> endVertexPolyEdges = new IwTArray<IwPolyEdge>();
                OrigMesh.GetPolyEdges(meshEdges);
                IwExtent3d bBox = new IwExtent3d();
                OrigMesh.CalculateBoundingBox(ref bBox);
                IwVector3d diagVector = bBox.DiagonalVector;
                Double diagLength = diagVector.Length();
                // maxNorm is the top of the curvature colour range, 0.3 / BlendRadius. For
                // BlendRadius 1 it is 0.3, so curvatures from 0 to 0.3 (radii of about 3.3 and
                // larger) span the rainbow. A BlendRadius of 0 makes it infinite in C#.
                double maxNorm = 0.3 / BlendRadius;
                foreach (IwPolyEdge polyEdge in meshEdges)
                {
                    // Mode 0 colours manifold edges yellow if coplanar, black if smooth and cyan
                    // otherwise. Lamina edges are red, and any other non-manifold edge is yellow.
                    if (mode ==  0)
                    {
                        if(polyEdge.IsManifold())
                        {
                            IwPolyEdge trueEdge = polyEdge;
                            if (trueEdge.Attr().isCoplanar)
                            {
                                Gfx.Yellow();
                            }
                            else if (trueEdge.Attr().IsSmooth)
                            {
                                Gfx.Black();
                            }
                            else
                            {
                                Gfx.Cyan();
                            }
                        }
                        else if (polyEdge.IsLamina())
                        {
                            Gfx.Red();
                        }
                        else
                        {
                            Gfx.Yellow();
                        }
                    }
                    if (mode == 1)
                    {
                        // Mode 1 draws an edge yellow only if it belongs to a composite edge whose
                        // shape type is Linear. Edges with no composite edge, or a non-linear one,
                        // are black.
                        IwMTNCompositeEdge mtnEdge = polyEdge.GetMTNCompositeEdge();
                        if (null != mtnEdge)
                        {
                            if (mtnEdge.ShapeType == IwMTNEdgeShapeType.Linear)
                            {
                                Gfx.Yellow();
                            }
                            else
                            {
                                Gfx.Black();
                            }
                        }
                        else
                        {
                            Gfx.Black();
                        }
                    }
                    if (mode == 2)
                    {
                        IwExtent1d ExtRad = new IwExtent1d(0, maxNorm);
                        Gfx.Cyan();
                        IwPolyEdge edge = polyEdge;
                        StringBuilder radiusOfCurvatureString = new StringBuilder();
                        double crossRadius;
                        double axialRadius;
                        // GetEdgeCurvatureStats returns the edge's cross and axial radius. Only
                        // the cross value is used here.
                        IwQuadMeshToNurbs.GetEdgeCurvatureStats(polyEdge, out crossRadius, out axialRadius);
                        double nCrossRadius = 0;
                        // The cross value is clamped to [0, maxNorm] and passed through the
                        // extent's Inversion. The result is shown in the label next to the edge's
                        // stored normalised average cross radius.
                        ExtRad.Inversion(ExtRad.ClampValue(crossRadius), ref nCrossRadius);
                        // The label's format string is loaded from embedded resources by id and
                        // filled with the two values.
                        radiusOfCurvatureString.AppendFormat(Adjacency.EmbeddedResourceLoader.GetString(14002),nCrossRadius, edge.Attr().averageCrossRadiusOfCurvatureNormalized);
                        edge.DrawWithText(radiusOfCurvatureString.ToString());
                        // The rainbow colour is set after the label is drawn, so it applies to the
                        // edge line drawn at the end of this loop pass.
                        Gfx.SetRainbowColor(crossRadius, ExtRad);
                    }
                    if(mode == 14)
                    {
                        IwExtent1d ExtRad = new IwExtent1d(0, maxNorm);
                        Gfx.Cyan();
                        IwPolyEdge edge = polyEdge;
                        StringBuilder radiusOfCurvatureString = new StringBuilder();
                        radiusOfCurvatureString.AppendFormat(Adjacency.EmbeddedResourceLoader.GetString(14041), edge.Attr().radiusOfCurvature);
                        edge.DrawWithText(radiusOfCurvatureString.ToString());
                        double radius = edge.Attr().radiusOfCurvature;
                        // The colour is driven by curvature, 1 / radius, over [0, maxNorm]. With
                        // maxNorm 0.3, a radius of 5 gives 0.2, inside the range, and a radius of
                        // 2 gives 0.5, past its top.
                        Gfx.SetRainbowColor(1 / radius, ExtRad);
                    }
                    if (15 == mode)
                    {
                        IwExtent1d ExtRad = new IwExtent1d(0, maxNorm);
                        Gfx.Cyan();
                        IwPolyEdge edge = polyEdge;
                        IwPolyVertex startVertex = polyEdge.StartVertex;
                        IwPolyVertex endVertex = polyEdge.EndVertex;
                        double averageR = 0;
                        startVertex.GetPolyEdges(startVertexPolyEdges);
                        endVertex.GetPolyEdges(endVertexPolyEdges);
                        // The end vertex's edges are appended to the start vertex's array, so the
                        // loop below runs over the edges of both end vertices.
                        int nEdges = startVertexPolyEdges.Append(endVertexPolyEdges);
                        foreach (IwPolyEdge vertexPolyEdge in startVertexPolyEdges)
                        {
                            averageR = averageR + (vertexPolyEdge.Attr().radiusOfCurvature);
                        }
                        // The divisor is the size of the combined array. For example, two
                        // valence-4 end vertices give 8 entries, in which the edge itself appears
                        // once from each end.
                        averageR = averageR / startVertexPolyEdges.Size;
                        StringBuilder radiusOfCurvatureString = new StringBuilder();
                        double radius = averageR;
                        Gfx.SetRainbowColor(1 / radius, ExtRad);
                    }
                    if (16 == mode)
                    {
                        // Mode 16 uses a range five times wider than the other curvature modes,
                        // because the smallest neighbouring radius gives the largest curvature.
                        IwExtent1d ExtRad = new IwExtent1d(0, (maxNorm*5));
                        Gfx.Cyan();
                        IwPolyEdge edge = polyEdge;
                        IwPolyVertex startVertex = polyEdge.StartVertex;
                        IwPolyVertex endVertex = polyEdge.EndVertex;
                        // minR starts at a very large finite value, so the first radius read
                        // always replaces it.
                        double minR = 1.7976931348623158e+307;
                        startVertex.GetPolyEdges(startVertexPolyEdges);
                        endVertex.GetPolyEdges(endVertexPolyEdges);
                        int nEdges = startVertexPolyEdges.Append(endVertexPolyEdges);
                        foreach (IwPolyEdge vertexPolyEdge in startVertexPolyEdges)
                        {
                            minR = Math.Min(minR,(vertexPolyEdge.Attr().radiusOfCurvature));
                        }
                        StringBuilder radiusOfCurvatureString = new StringBuilder();
                        double radius = minR;
                        Gfx.SetRainbowColor(1 / radius, ExtRad);
                    }
                    if(21 == mode){
                        IwExtent1d ExtNorm = new IwExtent1d(0, 1);
                        Gfx.Cyan();
                        double normcRRad = polyEdge.Attr().averageCrossRadiusOfCurvatureNormalized;
                        // Normalised values below 0.6 are set to 0, so only edges at 0.6 and above
                        // leave the bottom colour of the [0, 1] band.
                        if (normcRRad < 0.6)
                        {
                            normcRRad = 0.0;
                        }
                        Gfx.SetRainbowColor(normcRRad, ExtNorm);
                    }
                    if (3 == mode)
                    {
                        IwExtent1d re = new IwExtent1d(0, 1);
                        IwPolyFace pface = polyEdge.PolyFace;
                        IwMTNCompositeFace Cface = GetCompositeFaceOfFace(pface);
                        if (null != Cface)
                        {
                            if (Cface.Area > 0.000000000001)
                            {
                                Gfx.SetRainbowColor(1.0 - Cface.TotalQuality, re);
                            }
                        }
                    }
                    // The edge is drawn in whatever colour the mode blocks above last set, or the
                    // current Gfx colour for modes that set none.
                    polyEdge.Draw(false);
                    // Valence points are drawn for modes below 5 and for mode 25, including mode 0
                    // reached from modes 8 and 23.
                    if (mode< 5 || mode == 25)
                    {
                        IwPolyVertexAttributes attr = polyEdge.StartVertex.Attr();
                        int valence = attr.valence;
                        // A valence of 3 or less is red, exactly 4 is black, and 5 or more is
                        // cyan.
                        if (valence <= 3)
                        {
                            Gfx.Red();
                        }
                        else if (valence == 4)
                        {
                            Gfx.Black();
                        }
                        else
                        {
                            Gfx.Cyan();
                        }
                        // The point goes at each edge's start point, so a vertex is drawn once for
                        // every edge that starts there.
                        IwVector3d point = polyEdge.StartPoint;
                        point.Draw();
                    }

                }
            }
            finally
            {
                // This runs after every mode, including early returns and exceptions, so the
                // drawing is always presented.
                Gfx.Show(false);
            }

        }

        /// <summary>
        /// Compute the minimal path for all edges in the given array of composite edges
        /// </summary>
        /// <param name="compositeEs">Array of composite edges to be iterated on</param>
        /// <param name="chordHeightTol">Chord Height tolerance</param>
        /// <param name="maxSubDNum">Maximum Number of recursive subdivisons</param>
        public static void ComputeMinimalPathForCompositeEdges(IwTArray<IwMTNCompositeEdge> compositeEs, double chordHeightTol, int maxSubDNum)
        {
            // Each composite edge is refined on its own. An empty array does nothing.
            for (int i = 0; i < compositeEs.Size; i++)
            {
                IwMTNCompositeEdge compositeE = compositeEs[i];
                // The refinement covers the whole chain, from edge index 0 to the last index (edge
                // count minus one), using the given chord-height tolerance and subdivision limit.
                compositeE.RefineMinimalPath(0, compositeE.GetEdgeCount() - 1, chordHeightTol, maxSubDNum);
            }
        }
    }
}
