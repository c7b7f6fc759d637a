/*
 * Adds box (fence) selection, status and display helpers, and SubD-to-Brep conversion to the SubD
 * object. FenceSelection works on the SubD being edited, not necessarily this instance. It either
 * hands off to FenceSelectionUsingSubDMesh or tests control-mesh vertices, edges or faces,
 * mirrored by each symmetry transform, against a pseudo box. It returns their unique ids and the
 * transform of the first hit. CreateBrepFromSubDWithProgress packs its inputs into a
 * BrepFromSubDArguments object and runs bw_DoCreateBrepFromSubD on a BackgroundWorker through the
 * UI progress callback; the Brep and tags are read back from that same object. The two
 * level-computation methods merge the executive's tweakers into one table before delegating to
 * IwSubDConversionInterface.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.ComponentModel;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Applications;
using SubDQuality = Teltazo.SolidsSharp.Polygon.IwSSExec.SubDQuality;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.BrepOperations;
using System.Drawing;
using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia;
using System.Numerics;
using Teltazo.SolidsSharp.Core.Persistence;
using ACadSharp.Entities;


namespace Teltazo.VPGATopLevelObjects
{
    public partial class VPGASubDObject : AbsGeometricObject
    {
        /// <summary>
        /// Returns unique ids of the picked control-mesh elements of the current editing SubD. An
        /// element can appear once for each symmetry copy that qualifies. firstObjectSelected
        /// reports whether anything was picked, and firstObjectTransform holds the symmetry
        /// transform that produced the first pick.
        /// </summary>
        public override IwTArray<int> FenceSelection(TopologyType currentPickType,
                                                   IwPseudoBox pseudoBox,
                                                   bool mustBeCompletelyInsideBox,
                                                   bool frontFacingOnly,
                                                   IwVector3d viewVector,
                                                   out bool firstObjectSelected,
                                                   out IwAxis2Placement firstObjectTransform)
        {
            // Defaults are set first so the early empty return still leaves both out parameters
            // assigned, as C# requires.
            firstObjectSelected = false;
            firstObjectTransform = new IwAxis2Placement(false);

            // Selection reads the globally edited object rather than this instance; when no SubD
            // is being edited, the result is an empty array.
            VPGASubDObject currentEditingSubD = Global.CurrentEditingObject as VPGASubDObject;
            if (currentEditingSubD == null)
                return new IwTArray<int>();
            SubDExecutive subDExec = currentEditingSubD.SubDExec;

            if (currentEditingSubD != null)
            {
                // Mesh display always delegates. Cage display delegates only for vertex picks, so
                // edge and face picks in cage mode, and all picks in other modes, use the control
                // mesh below.
                bool processingSubD = false;
                if (currentEditingSubD.DisplayMode == SubDDisplayMode.SubDMesh)
                    processingSubD = true;
                else if (currentPickType == TopologyType.Vertex)
                {
                    if (currentEditingSubD.DisplayMode == SubDDisplayMode.SubDCage)
                        processingSubD = true;
                }


                if (processingSubD)
                    return FenceSelectionUsingSubDMesh(currentPickType, pseudoBox, mustBeCompletelyInsideBox,
                        frontFacingOnly, viewVector, out firstObjectSelected, out firstObjectTransform);
            }


            // verts feeds both the vertex path and the edge/face classification; faces is reused
            // as the output buffer for each vertex's adjacent faces.
            IwTArray<int> ordinals = new IwTArray<int>();
            IwTArray<IwPolyVertex> verts = new IwTArray<IwPolyVertex>();
            subDExec.ControlMesh.GetPolyVertices(verts);
            IwTArray<IwPolyFace> faces = new IwTArray<IwPolyFace>();
            if (currentPickType == TopologyType.Vertex)
            {
                foreach (IwPolyVertex vert in verts)
                {
                    if (!vert.IsVisible)
                        continue;

                    // The transform list is fetched again for every vertex, and a null list skips
                    // that vertex.
                    IwTArray<IwAxis2Placement> transformList = currentEditingSubD.GetSymmetryTransforms(true);
                    if (transformList == null)
                        continue;

                    // Each transform gives one mirrored copy of the vertex; containment uses the
                    // vertex's own tolerance.
                    foreach (IwAxis2Placement symTrans in transformList)
                    {
                        IwVector3d mirrorPoint = symTrans.MirrorPoint(vert.Point);
                        if (!pseudoBox.ContainsPoint3d(mirrorPoint, vert.Tolerance))
                            continue;

                        bool skip = false;
                        // A vertex is kept only when at least one adjacent face's mirrored normal
                        // has a negative dot product with viewVector. If every dot is zero or
                        // positive, or the vertex has no faces, isFrontFacing stays true and the
                        // copy is skipped. Example: dots of 0.3 and -0.2 break at the second face,
                        // so the vertex is kept.
                        if (frontFacingOnly)
                        {
                            bool isFrontFacing = true;
                            vert.GetPolyFaces(faces);
                            foreach (IwPolyFace face in faces)
                            {
                                IwVector3d normal = face.GetNormal();
                                // The normal is mirrored with the same transform as the point, so
                                // a reflected copy is judged by its reflected orientation.
                                normal = symTrans.MirrorVector(normal);
                                if (normal.Dot(viewVector) < 0)
                                {
                                    isFrontFacing = false;
                                    break;
                                }
                            }

                            if (isFrontFacing)
                                skip = true;
                        }

                        if (!skip)
                        {
                            // Only the first qualifying copy across all vertices and transforms
                            // sets firstObjectTransform.
                            ordinals.Add(vert.UniqueId);
                            if (!firstObjectSelected)
                            {
                                firstObjectSelected = true;
                                firstObjectTransform = symTrans;
                            }
                        }
                    }
                }
            }
            else
            {
                // For edges and faces the outer loop runs over symmetry transforms. The
                // classification is rebuilt for each transform because mirroring moves the points
                // relative to the box.
                foreach (IwAxis2Placement symTrans in currentEditingSubD.GetSymmetryTransforms(true))
                {
                    // Maps each vertex to the box classification flags of its mirrored point.
                    // NoBits means the point is inside the box. Two points sharing any set bit are
                    // rejected together without a segment test.
                    Dictionary<IwPolyVertex, IwPseudoBoxClassificationFlags> classifyVertices = new Dictionary<IwPolyVertex, IwPseudoBoxClassificationFlags>();
                    foreach (IwPolyVertex vert in verts)
                    {
                        IwVector3d mirrorPoint = symTrans.MirrorPoint(vert.Point);
                        // Dictionary.Add throws on a duplicate key, so each vertex must appear
                        // only once in verts.
                        classifyVertices.Add(vert, pseudoBox.ClassifyPoint3d(mirrorPoint, vert.Tolerance));
                    }
                    if (currentPickType == TopologyType.Edge)
                    {
                        IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                        subDExec.ControlMesh.GetPolyEdges(edges);
                        foreach (IwPolyEdge edge in edges)
                        {
                            // Hidden edges, and edges whose owning face is hidden, are never
                            // picked; an edge with no face passes the second test.
                            if (!edge.IsVisible)
                                continue;

                            if (edge.PolyFace != null && !edge.PolyFace.IsVisible)
                                continue;

                            IwPseudoBoxClassificationFlags startVertClass
                                = classifyVertices[edge.StartVertex];
                            IwPseudoBoxClassificationFlags endVertClass
                                = classifyVertices[edge.EndVertex];
                            bool includeEdge = false;

                            // Window mode: both endpoints must be inside the box.
                            if (mustBeCompletelyInsideBox)
                            {
                                if (startVertClass == IwPseudoBoxClassificationFlags.NoBits &&
                                    endVertClass == IwPseudoBoxClassificationFlags.NoBits)
                                    includeEdge = true;
                            }
                            else
                            {
                                // Crossing mode: one endpoint inside is enough. Flags sharing a
                                // bit, e.g. 0b01 and 0b11, exclude the edge at once. Flags with no
                                // common bit, e.g. 0b01 and 0b10, go to IntersectsSegment on the
                                // mirrored endpoints, because such a segment can still pass
                                // through the box with both ends outside.
                                if (startVertClass == IwPseudoBoxClassificationFlags.NoBits ||
                                    endVertClass == IwPseudoBoxClassificationFlags.NoBits)
                                    includeEdge = true;
                                else if ((startVertClass & endVertClass) != 0)
                                    includeEdge = false;
                                else if (pseudoBox.IntersectsSegment(
                                           symTrans.MirrorPoint(edge.StartPoint),
                                           symTrans.MirrorPoint(edge.EndPoint)))
                                {
                                    includeEdge = true;
                                }
                            }

                            if (includeEdge)
                            {
                                // The edge's own face and its radial partner's face are checked.
                                // The edge is kept if either mirrored normal has a negative dot
                                // with viewVector, and skipped when both dots are non-negative or
                                // neither face exists.
                                if (frontFacingOnly)
                                {
                                    bool isFrontFacing = true;
                                    IwPolyFace polyFace = edge.PolyFace;
                                    if (polyFace != null)
                                    {
                                        IwVector3d normal = polyFace.GetNormal();
                                        normal = symTrans.MirrorVector(normal);
                                        if (normal.Dot(viewVector) < 0)
                                            isFrontFacing = false;
                                    }

                                    IwPolyEdge radial = edge.Radial;
                                    if (radial != null && radial.PolyFace != null)
                                    {
                                        IwVector3d normal = radial.PolyFace.GetNormal();
                                        normal = symTrans.MirrorVector(normal);
                                        if (normal.Dot(viewVector) < 0)
                                            isFrontFacing = false;
                                    }

                                    if (isFrontFacing)
                                        continue;
                                }

                                // Set before the id is added; only the first kept edge across all
                                // transforms records its transform.
                                if (!firstObjectSelected)
                                {
                                    firstObjectSelected = true;
                                    firstObjectTransform = symTrans;
                                }

                                ordinals.Add(edge.UniqueId);
                            }
                        }
                    }
                    else //Face
                    {
                        // Crossing mode for faces runs sequentially in two passes. Faces with an
                        // inside vertex are taken at once. Faces whose vertices are all outside
                        // but share no common flag bit then get an edge-versus-box test.
                        if (!mustBeCompletelyInsideBox)
                        {
                            //case 1: Select all with some part touching outside edge
                            //case 2: No verts are inside, but 1+ face edges intersect a face.
                            IwTArray<IwPolyFace> faceArray = new IwTArray<IwPolyFace>();
                            subDExec.ControlMesh.GetPolyFaces(faceArray);

                            // partiallyOutsideFaces collects the faces to select. fullyInsideFaces
                            // collects the second-pass candidates whose vertices are all outside
                            // the box.
                            IwTArray<IwPolyFace> partiallyOutsideFaces = new IwTArray<IwPolyFace>();
                            IwTArray<IwPolyFace> fullyInsideFaces = new IwTArray<IwPolyFace>();
                            IwTArray<IwPolyVertex> vertsFacesOrEdges = new IwTArray<IwPolyVertex>();

                            foreach (IwPolyFace face in faceArray)
                            {
                                if (!face.IsVisible)
                                    continue;

                                face.GetPolyVertices(vertsFacesOrEdges);

                                // Seeded from the first vertex, so every visible face must have at
                                // least one vertex.
                                IwPseudoBoxClassificationFlags overallPBClassification
                                    = classifyVertices[vertsFacesOrEdges[0]];

                                foreach (IwPolyVertex vert in vertsFacesOrEdges)
                                {
                                    IwPseudoBoxClassificationFlags vertClass = classifyVertices[vert];
                                    if (vertClass == IwPseudoBoxClassificationFlags.NoBits)
                                    {
                                        // One inside vertex selects the face. The flags are then
                                        // forced to a non-NoBits value so the same face is not
                                        // also listed as a candidate.
                                        partiallyOutsideFaces.Add(face);
                                        overallPBClassification = (IwPseudoBoxClassificationFlags)0x3F;
                                        break;
                                    }

                                    // The AND keeps only bits common to every vertex. For 0b01 and
                                    // 0b11 the result is 0b01, so the face is dropped. For 0b01
                                    // and 0b10 the result is NoBits, so the face becomes a
                                    // candidate.
                                    overallPBClassification &= vertClass;
                                }

                                if (overallPBClassification == IwPseudoBoxClassificationFlags.NoBits)
                                {
                                    fullyInsideFaces.Add(face);
                                }

                            }

                            IwTArray<IwPolyEdge> faceEdges = new IwTArray<IwPolyEdge>();
                            foreach (IwPolyFace face in fullyInsideFaces)
                            {
                                if (!face.IsVisible)
                                    continue;

                                face.GetPolyEdges(faceEdges);
                                foreach (IwPolyEdge faceEdge in faceEdges)
                                {
                                    // Any mirrored edge crossing the box makes the face
                                    // selectable; the face is appended once per crossing edge.
                                    if (pseudoBox.IntersectsSegment(
                                        symTrans.MirrorPoint(faceEdge.StartPoint),
                                        symTrans.MirrorPoint(faceEdge.EndPoint)))
                                    {
                                        partiallyOutsideFaces.Add(face);
                                    }
                                }
                            }

                            foreach (IwPolyFace face in partiallyOutsideFaces)
                            {
                                if (!face.IsVisible)
                                    continue;

                                // Faces whose mirrored normal has a positive dot with viewVector
                                // are skipped; zero or negative dots are kept.
                                if (frontFacingOnly)
                                {
                                    IwVector3d normal = symTrans.MirrorVector(face.GetNormal());
                                    if (normal.Dot(viewVector) > 0)
                                        continue;
                                }

                                if (!firstObjectSelected)
                                {
                                    firstObjectSelected = true;
                                    firstObjectTransform = symTrans;
                                }

                                ordinals.Add(face.UniqueId);
                            }
                        }
                        else
                        {
                            // Window mode for faces runs in parallel. C# forbids using out
                            // parameters inside a lambda, so results go to these locals and are
                            // copied out afterwards.
                            bool firstObjectSelectedLocal = false;
                            IwAxis2Placement firstObjectTransformLocal = new IwAxis2Placement(false);
                            // Each worker thread gets its own vertex buffer, so concurrent
                            // GetPolyVerticesFaster calls never fill the same array.
                            var vertsThreadLocal = new System.Threading.ThreadLocal<IwTArray<IwPolyVertex>>(() => new IwTArray<IwPolyVertex>());
                            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();
                            IwTArray<IwPolyFace> faceArray = new IwTArray<IwPolyFace>();
                            subDExec.ControlMesh.GetPolyFaces(faceArray);

                            int faceCount = faceArray.Size;
                            // The raw backing array is read by index from the parallel body
                            // instead of going through the list wrapper.
                            IwPolyFace[] facesAr = faceArray.DataArray;

                            Parallel.For(0, faceCount, j =>
                            {
                                IwPolyFace face = facesAr[j];
                                if (!face.IsVisible)
                                    return;

                                IwPseudoBoxClassificationFlags overallPBClassification
                                    = 0;
                                IwTArray<IwPolyVertex> faceVerts = vertsThreadLocal.Value;
                                face.GetPolyVerticesFaster(faceVerts);

                                if (mustBeCompletelyInsideBox)
                                {
                                    int size = faceVerts.Size;
                                    IwPolyVertex[] aFaceVerts = faceVerts.DataArray;
                                    for (int vIdx = 0; vIdx < size; vIdx++)
                                    {
                                        // The OR gathers every bit set on any vertex, so the
                                        // result is NoBits only when all vertices are inside.
                                        // Example: flags 0, 0 and 0b100 give 0b100, and the face
                                        // is rejected.
                                        overallPBClassification
                                            |= classifyVertices[aFaceVerts[vIdx]];
                                    }

                                    if (overallPBClassification == IwPseudoBoxClassificationFlags.NoBits)
                                    {
                                        if (frontFacingOnly)
                                        {
                                            IwVector3d normal = symTrans.MirrorVector(face.GetNormal());
                                            if (normal.Dot(viewVector) > 0)
                                                return;
                                        }
                        
                                        // The lock on ordinals serialises appends and the
                                        // first-pick update. The order of ids, and which face
                                        // counts as first, depend on thread scheduling.
                                        lock (ordinals)
                                        {
                                            if (!firstObjectSelectedLocal)
                                            {
                                                firstObjectSelectedLocal = true;
                                                firstObjectTransformLocal = symTrans;
                                            }
                        
                                            ordinals.Add(face.UniqueId);
                                        }
                                    }
                                }
                                else
                                {
                                    IwPseudoBoxClassificationFlags overall_flags = classifyVertices[faceVerts[0]];
                                    bool anyVertexOutside = false;
                        
                                    int c = faceVerts.Size;
                                    for (int i = 1; i < c; i++)
                                    {
                                        var cf = classifyVertices[faceVerts[i]];
                        
                                        if (cf == IwPseudoBoxClassificationFlags.NoBits)
                                        {
                                            anyVertexOutside = true;
                                            break;
                                        }
                                        overall_flags &= cf;
                                    }
                        
                                    var anySegmentIntersects = false;
                        
                                    if (anyVertexOutside)
                                    {
                                        anySegmentIntersects = true;
                                    }
                                    else if (overall_flags == IwPseudoBoxClassificationFlags.NoBits)
                                    {
                                        face.GetPolyEdges(edges);
                                        foreach (IwPolyEdge edge in edges)
                                        {
                                            if (edge == null) 
                                                continue;
                        
                                            if (pseudoBox.IntersectsSegment(
                                                    symTrans.MirrorPoint(edge.StartPoint),
                                                    symTrans.MirrorPoint(edge.EndPoint)))
                                            {
                                                anySegmentIntersects = true;
                                                break;
                                            }
                                        }
                                    }
                        
                                    if (anySegmentIntersects)
                                    {
                                        if (frontFacingOnly)
                                        {
                                            IwVector3d normal = symTrans.MirrorVector(face.GetNormal());
                                            if (normal.Dot(viewVector) > 0)
                                                return;
                                        }
                        
                                        lock (ordinals)
                                        {
                                            if (!firstObjectSelectedLocal)
                                            {
                                                firstObjectSelectedLocal = true;
                                                firstObjectTransformLocal = symTrans;
                                            }
                        
                                            ordinals.Add(face.UniqueId);
                                        }
                                    }
                                }
                            });

                            // Parallel.For returns only after all iterations finish, so the locals
                            // hold their final values here.
                            firstObjectSelected = firstObjectSelectedLocal;
                            firstObjectTransform = firstObjectTransformLocal;
                        }
                    }
                }
            }
            return ordinals;
        }

        /// <summary>
        /// The name is prefixed when set, e.g. "Hull SubD: " followed by the GUID; otherwise the
        /// text is "SubD: " and the GUID.
        /// </summary>
        public override string ToString()
        {
            if (Name != null)
                return Name + " SubD: " + UniqueGUID.ToString();
            else
                return "SubD: " + UniqueGUID.ToString();
        }

        /// <summary>
        /// Returns the same Avalonia embedded-resource (avares) URI for every instance; it is the
        /// icon for this object type.
        /// </summary>
        public override Uri GetURI()
        {
            Uri uri = new Uri("avares://PowerSurfacingStudio/Resources/SubD/S_CreateBox_32.png");

            return uri;
        }
        /// <summary>
        /// Entry i of the result matches slot i of the control mesh's FaceIdMapper object array.
        /// Empty slots map to 0. Others map to MaterialID modulo numMaterials, e.g. MaterialID 7
        /// with 3 materials gives 1. A numMaterials of 0 throws DivideByZeroException at the first
        /// non-null slot, and a negative MaterialID gives a negative index under C# remainder
        /// rules.
        /// </summary>
        public override IwTArray<int> GetUniqueIDToMaterialIndexMap(int numMaterials)
        {
            IwTArray<IwPolyFace> objMappings = SubDExec.ControlMesh.FaceIdMapper.ObjectArray;
            IwTArray<int> retMappings = new IwTArray<int>();
            retMappings.SetSize(objMappings.Size);

            int[] retMapData = retMappings.DataArray;
            for (int i = 0; i < objMappings.Size; i++)
            {
                retMapData[i] = 0;
                var obj = objMappings[i];

                if (obj != null)
                    retMapData[i] = obj.MaterialID % numMaterials;
            }

            return retMappings;
        }

        /// <summary>
        /// Builds a one-line summary of name, face-type counts, open edges, vertex count and world
        /// bounding box. It returns an empty string when there is no executive or control mesh.
        /// </summary>
        public override string GetObjectStatusString()
        {
            var subD = SubDExec;
            if (subD == null || subD.ControlMesh == null)
                return "";

            // The array named faces receives the vertices and supplies the Vertices count.
            IwTArray<IwPolyVertex> faces = new IwTArray<IwPolyVertex>();
            IwTArray<IwPolyFace> polys = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyEdge> edges = new IwTArray<IwPolyEdge>();

            int openEdgesCount = 0;

            edges.ReSet();

            subD.ControlMesh.GetPolyFaces(polys);
            subD.ControlMesh.GetPolyVertices(faces);
            subD.ControlMesh.GetWirePolyEdges(edges);

            IwTArray<IwPolyEdge> edgesOnFace = new IwTArray<IwPolyEdge>();

            int polyCount = polys.Size;

            int trisCount = 0;
            int quadsCount = 0;
            int otherCount = 0;
            // Faces are sorted by edge count: 3 gives tris, 4 gives quads, any other count gives
            // other. A face edge counts as open when IsLamina reports true, so a four-edge face
            // with two lamina edges adds 1 quad and 2 open edges.
            for (int i = 0; i < polyCount; i++)
            {
                polys[i].GetPolyEdges(edgesOnFace);
                int edgeCount = edgesOnFace.Size;
                if (edgeCount == 3)
                    trisCount++;
                else if (edgeCount == 4)
                    quadsCount++;
                else
                    otherCount++;

                for (int j = 0; j < edgeCount; j++)
                {
                    IwPolyEdge edge = edgesOnFace[j];
                    if (edge != null)
                    {
                        if (edge.IsLamina() == true)
                            openEdgesCount++;
                    }
                }
            }

            StringBuilder sb = new StringBuilder();

            sb.Append(this.ToString() + "  Faces: " + polys.Size.ToString() + "  Tris: " + trisCount.ToString() + "  Quads: " +
                quadsCount.ToString() + "  Other: " + otherCount.ToString() + "  Open Edges: " + openEdgesCount.ToString()
                + "  Vertices: " + faces.Size.ToString());

            var bBox = this.WorldSpaceBoundingBox;
            // Min and Max x are printed with one decimal place, while y and z get two.
            sb.AppendFormat(" Min = ({0:0.0}, {1:0.00}, {2:0.00})  Max = ({3:0.0}, {4:0.00}, {5:0.00})",
                bBox.Min.x, bBox.Min.y, bBox.Min.z, bBox.Max.x, bBox.Max.y, bBox.Max.z);

            return sb.ToString();
        }

        /// <summary>
        /// The setter re-applies attributes to all meshes, so the display follows the flag as soon
        /// as it changes.
        /// </summary>
        public bool HighlightSubDMesh
        {
            get { return m_highlightSubD; }
            set
            {
                m_highlightSubD = value;
                SetAllMeshesAttributes(true);
            }
        }

        public override void EndDynamicMode()
        {
            base.EndDynamicMode();
        }

        /// <summary>
        /// DoWork handler that runs on the worker thread. It reads its inputs from the
        /// BrepFromSubDArguments object and writes the Brep and tags back to it for the caller to
        /// read.
        /// </summary>
        static void bw_DoCreateBrepFromSubD(Object sender, DoWorkEventArgs e)
        {
            BrepFromSubDArguments args = e.Argument as BrepFromSubDArguments;
            BackgroundWorker sendingBW = sender as BackgroundWorker;
            IwProgressPrinter printer = new IwProgressPrinter(sendingBW);

            // The outer task spans 0 to 100; the "Initializing" sub-task covers 2 to 85 of it, and
            // 2 percent is reported straight away.
            printer.SetCurrentOuterTask("Converting SubD to Brep", 0.0, 100.0);

            printer.SetCurrentTask("Initializing", 2.0, 85.0);
            sendingBW.ReportProgress(2, "Initializing");

            // Both extra flags are passed as false, and the tags come back through an out
            // parameter.
            IwBrep result = args.subD.CreateBrepFromSubD(printer, args.conversionType,
                args.subdivisionQuality, args.subdivisionLevels, args.finerSubdivisionLevels, args.optimizeForShrinkWrap,
                false, false,
                out IwSubDToBrepTags subdToBrepTags);

            // Results are stored on the shared argument object rather than in
            // DoWorkEventArgs.Result, since the caller keeps a reference to that object.
            args.subdToBrepTags = subdToBrepTags;
            args.resultBrep = result;
        }


        /// <summary>
        /// Blocks UI actions during the conversion and returns the Brep built on the worker.
        /// resultBrep starts as null, so the method returns null if the handler never assigns it.
        /// </summary>
        public IwBrep CreateBrepFromSubDWithProgress(SubDConversionType conversionType,
            SubDQuality subdivisionQuality,
            int subdivisionLevels,
            bool optimizeForShrinkWrap,
            out IwSubDToBrepTags subdToBrepTags)
        {
            Global.CommandModeController.UIActionsTurnedOff = true;

            BrepFromSubDArguments resultArguments = new BrepFromSubDArguments();
            resultArguments.subD = this;
            resultArguments.conversionType = conversionType;
            resultArguments.subdivisionQuality = subdivisionQuality;
            resultArguments.subdivisionLevels = subdivisionLevels;
            resultArguments.optimizeForShrinkWrap = optimizeForShrinkWrap;
            resultArguments.resultBrep = null;

            BackgroundWorker localBW = new BackgroundWorker();
            localBW.DoWork += new DoWorkEventHandler(bw_DoCreateBrepFromSubD);

            // The argument object is passed to the worker as its argument; the handler fills
            // resultBrep and subdToBrepTags on that same instance.
            GlobalCore.UICallback.RunJobWithProgress(localBW, resultArguments, "SubD to CAD Brep Conversion", false);

            // UI actions are turned back on before the results are read from the argument object.
            Global.CommandModeController.UIActionsTurnedOff = false;
            subdToBrepTags = resultArguments.subdToBrepTags;

            return resultArguments.resultBrep;
        }


        /// <summary>
        /// Gathers up to three tweakers: level-of-detail, the Brep constraint tweaker only when no
        /// ConstraintBrep is set, and the reference-mesh constraint tweaker. No tweakers leaves the
        /// table null, one is used directly, and several are merged with CombineTweakTables. The
        /// conversion interface then writes both out values.
        /// </summary>
        public virtual void ComputePreciseSubdivisionLevels(SubDQuality quality, int manualLevels, out int subdLevels, out int minSubdivisionLevel)
        {
            IwPolyBrep mesh = SubDExec.ControlMesh;
            IwSubdivisionTweaker levelOfDetailTweaker = SubDExec.LevelOfDetailTweaker;
            IwTArray<IwSubdivisionTweaker> tweakers = new IwTArray<IwSubdivisionTweaker>();

            if (levelOfDetailTweaker != null)
                tweakers.Add(levelOfDetailTweaker);

            if (SubDExec.BrepConstraintTweaker != null && SubDExec.ConstraintBrep == null)
                tweakers.Add(SubDExec.BrepConstraintTweaker);

            var refMeshConstraintTweaker = SubDExec.RefMeshConstraintTweaker;
            if (refMeshConstraintTweaker != null)
                tweakers.Add(refMeshConstraintTweaker);

            IwSubdivisionTweaker table = null; ;
            if (tweakers.Size == 1)
                table = tweakers[0];
            else if (tweakers.Size > 1)
                table = IwSubdivisionTweaker.CombineTweakTables(tweakers);
            IwSubDToBrepTags subdToBrepTags = new IwSubDToBrepTags();

            IwSubDConversionInterface.ComputePreciseSubdivisionLevels(quality, manualLevels, mesh, table,
                    SubDExec.ConstraintBrep, SubDExec.ReferenceGeometry,out subdLevels, out minSubdivisionLevel);
        }


        /// <summary>
        /// Follows the same steps as ComputePreciseSubdivisionLevels but leaves out the
        /// reference-mesh tweaker. It calls the non-precise level computation, which yields only
        /// subdLevels.
        /// </summary>
        public virtual void ComputeSubdivisionLevels(SubDQuality subdivisionQuality, out int subdLevels)
        {
            IwPolyBrep mesh = SubDExec.ControlMesh;
            IwSubdivisionTweaker levelOfDetailTweaker = SubDExec.LevelOfDetailTweaker;
            IwTArray<IwSubdivisionTweaker> tweakers = new IwTArray<IwSubdivisionTweaker>();

            if (levelOfDetailTweaker != null)
                tweakers.Add(levelOfDetailTweaker);

            if (SubDExec.BrepConstraintTweaker != null && SubDExec.ConstraintBrep == null)
                tweakers.Add(SubDExec.BrepConstraintTweaker);

            IwSubdivisionTweaker table = null; ;
            if (tweakers.Size == 1)
                table = tweakers[0];
            else if (tweakers.Size > 1)
                table = IwSubdivisionTweaker.CombineTweakTables(tweakers);
            IwSubDToBrepTags subdToBrepTags = new IwSubDToBrepTags();

            IwSubDConversionInterface.ComputeSubdivisionLevels(
                mesh, table, SubDExec.ConstraintBrep, SubDExec.ReferenceGeometry,
                subdivisionQuality,out subdLevels); 
        }
    }
}
