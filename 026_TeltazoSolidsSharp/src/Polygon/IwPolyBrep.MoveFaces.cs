/*
 * Moves and splits the faces of a polygon brep, rebuilds faces from point loops, and clears cached
 * data when the brep changes. The two move methods take faces out of this brep and put them into a
 * target brep. MoveDetachedFacesAndMaintainID edits the shell, wire and vertex lists directly and
 * hands the face, edge and vertex IDs over to the target's ID mappers. MoveFaces instead goes
 * through an IwPolyMerge and then deletes any vertex left with no edge.
 * CreatePolyBrepFromConnectedFaces copies each connected group of faces into a brep of its own,
 * and Notify drops the brep's cache entries on modification, transform or destruction.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Teltazo.SolidsSharp.Polygon
{
    public partial class IwPolyBrep : IwListOwner, ISerializable, IIdentifiableContainer, IDisposable
    {
        /// <summary>
        /// Every moved face goes into the target's first shell. Each face, edge, wire radial and
        /// vertex gives up its ID in this brep's mapper and is registered under the same ID in the
        /// target's mapper. Each mapper and change logger is optional, and a null one is skipped.
        /// </summary>
        public void MoveDetachedFacesAndMaintainID(IwTArray<IwPolyFace> facesToMove, IwPolyBrep targetBrep)
        {
            IwTArray<IwPolyShell> polyShells = new IwTArray<IwPolyShell>();
            targetBrep.GetPolyShells(polyShells);
            IwPolyShell polyShell = null;
            // If the target has no shell yet, polyShell stays null and the first moved face
            // creates one further down.
            if (polyShells.Size > 0)
            {
                polyShell = polyShells[index: 0];
            }

            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            var vertexCountHash = new Dictionary<IwPolyVertex, IwPolyVertex>();
            var faceIdMapper = FaceIdMapper;
            var targetBrepFaceIdMapper = targetBrep.FaceIdMapper;
            var edgeIdMapper = this.EdgeIdMapper;
            var targetBrepEdgeIdMapper = targetBrep.EdgeIdMapper;
            var vertexIdMapper = this.VertexIdMapper;
            var targetBrepVertexIdMapper = targetBrep.VertexIdMapper;
            var changeLogger = ChangeLogger;
            var targetBrepChangeLogger = targetBrep.ChangeLogger;
            foreach (var face in facesToMove)
            {
                if (faceIdMapper != null)
                {
                    faceIdMapper.ReleaseId(face.UniqueId);
                }
                if (targetBrepFaceIdMapper != null)
                {
                    targetBrepFaceIdMapper.AssignUsingExistingID(face);
                }
                if (changeLogger != null)
                {
                    changeLogger.LogDeletedFace(polyFace: face);
                }
                // The face must be unlinked from its old shell before PostInsert adds it to the
                // target shell's list.
                face.PolyShell.Remove(face);
                if (polyShell == null)
                {
                    // A throwaway face is built in the target only to get the shell that its
                    // constructor attaches to it. That shell is kept, the moved face is put into
                    // it, and the temporary face is disposed.
                    IwPolyFace iwPolyFace = new IwPolyFace(1E-12, targetBrep, pOptPolyRegion: null, pOptPolyShell: null);
                    polyShell = iwPolyFace.PolyShell;
                    polyShell.PostInsert(face);
                    iwPolyFace.Dispose();
                }
                else
                {
                    polyShell.PostInsert(face);
                }
                if (targetBrepChangeLogger != null)
                {
                    targetBrepChangeLogger.LogAddedFace(polyFace: face);
                }
                face.GetPolyEdges(polyEdges);
                foreach (var edge in polyEdges)
                {
                    if (edgeIdMapper != null)
                    {
                        edgeIdMapper.ReleaseId(edge.UniqueId);
                    }
                    if (targetBrepEdgeIdMapper != null)
                    {
                        targetBrepEdgeIdMapper.AssignUsingExistingID(edge);
                    }

                    // A wire radial is tracked in a separate list on each brep. It is moved from
                    // this brep's list to the target's and re-registered like the edge itself.
                    if (edge.Radial != null && edge.Radial.IsWire())
                    {
                        m_pWireEdgesListHead.Remove(edge.Radial);
                        targetBrep.m_pWireEdgesListHead.PostInsert(edge.Radial);
                        if (edgeIdMapper != null)
                        {
                            edgeIdMapper.ReleaseId(edge.Radial.UniqueId);
                        }
                        if (targetBrepEdgeIdMapper != null)
                        {
                            targetBrepEdgeIdMapper.AssignUsingExistingID(edge.Radial);
                        }
                    }
                    IwPolyVertex startVertex = edge.StartVertex;
                    // Only start vertices are visited. The dictionary acts as a visited set, so a
                    // vertex shared by several edges or faces is moved and re-identified only
                    // once.
                    if (!vertexCountHash.ContainsKey(startVertex))
                    {
                        vertexCountHash.Add(startVertex, startVertex);
                        m_pVertexListHead.Remove(startVertex);
                        targetBrep.m_pVertexListHead.PostInsert(startVertex);

                        if (vertexIdMapper != null)
                        {
                            vertexIdMapper.ReleaseId(startVertex.UniqueId);
                        }
                        if (targetBrepVertexIdMapper != null)
                        {
                            // A standalone vertex already holding this ID in the target is deleted
                            // first, which frees the ID for the incoming vertex.
                            var tempVert = targetBrep.IDMappersGetPolyVertex(startVertex.UniqueId);
                            if (tempVert != null)
                            {
                                if (tempVert.IsStandaloneVertex())
                                {
                                    targetBrep.DeleteStandalonePolyVertex(tempVert);
                                }
                            }
                            // If the ID slot is free, the vertex takes it. If another vertex in
                            // the target still holds the ID, the two are glued together instead.
                            if (targetBrepVertexIdMapper[startVertex.UniqueId] == null)
                            {
                                targetBrepVertexIdMapper.AssignUsingExistingID(startVertex);
                            }
                            else
                            {
                                targetBrep.GlueVertices(targetBrepVertexIdMapper[startVertex.UniqueId], startVertex, null, null);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Flips every face of the brep one at a time. Faces are collected first, so the loop does
        /// not walk live face lists while each face changes.
        /// </summary>
        public void ReverseOrientation()
        {
            IwTArray<IwPolyFace> polyFaces = new IwTArray<IwPolyFace>();
            GetPolyFaces(polyFaces);
            for (int i = 0; i < polyFaces.Size; i++)
            {
                polyFaces[i].ReverseOrientation();
            }
        }

        /// <summary>
        /// Builds one face with a single edge loop through the given points, then glues each new
        /// edge to an existing edge that joins the same two vertices. The new edges are returned
        /// through edgesAdded.
        /// </summary>
        public IwPolyFace CreateFaceAndGlueEdges(IwTArray<IwVector3d> vectorArray, IwTArray<IwPolyVertex> vertArray, out IwTArray<IwPolyEdge> edgesAdded)
        {
            IwTArray<IwPolyVertex> a;
            IwTArray<IwVector3d> b;
            edgesAdded = new IwTArray<IwPolyEdge>();
            if (vertArray != null)
            {
                // A size mismatch is rejected, with an assertion and a null result, only when
                // vertArray has more than two entries.
                if (vectorArray.Size != vertArray.Size)
                {
                    if (vertArray.Size > 2)
                    {
                        IwAssert.Fails();
                        return null;
                    }
                }
                a = vertArray;
                b = vectorArray;
            }
            else
            {
                a = new IwTArray<IwPolyVertex>();
                b = vectorArray;
            }
            IwPolyFace iwPolyFace = new IwPolyFace(Tolerance, this, pOptPolyRegion: null, pOptPolyShell: null);
            iwPolyFace.StartEdgeLoop(out IwPolyLoop iwPolyLoop);
            IwVector3d lineDir = default(IwVector3d);
            IwPolyVertex startVertex = null;
            // Edge i runs from point i to point (i+1) mod n, so the last edge closes the loop. For
            // n = 4 the edges are 0-1, 1-2, 2-3 and 3-0. lineDir and startVertex are passed into
            // each AddEdge call and updated by it for the next one.
            for (int i = 0; i < a.Size; i++)
            {
                IwPolyEdge pPolyEdge = new IwPolyEdge(Tolerance);
                int iNext = (i + 1) % a.Size;
                iwPolyLoop.AddEdge(Tolerance, b[index: i], b[iNext], a[i], a[iNext], this, out pPolyEdge, ref lineDir, startVertex, out startVertex);
            }
            iwPolyLoop.FinishEdgeLoop(this, lineDir);
            IwVector3d normal = default(IwVector3d);
            iwPolyFace.GetNormal(false, false, out normal);
            // The construction notification is sent only after FinishEdgeLoop has closed the loop.
            iwPolyFace.Notify(IwNotifyOperation.ConstructionNotification, null, null);
            IwTArray<IwPolyEdge> polyEdges = new IwTArray<IwPolyEdge>();
            iwPolyFace.GetPolyEdges(polyEdges);
            foreach (IwPolyEdge newEdge in polyEdges)
            {
                edgesAdded.Add(newEdge);
                IwTArray<IwPolyEdge> polyEdgesBetween = new IwTArray<IwPolyEdge>();
                newEdge.StartVertex.FindPolyEdgesBetween(newEdge.EndVertex, polyEdgesBetween);
                // Exactly two edges between the same pair of vertices means the new edge and one
                // existing edge share both ends. These two are glued; any other count leaves the
                // edge unglued.
                if (polyEdgesBetween.Size == 2)
                {
                    GlueSimple(polyEdgesBetween[index: 0], polyEdgesBetween[index: 1]);
                }
            }
            polyEdges = new IwTArray<IwPolyEdge>();
            iwPolyFace.GetPolyEdges(polyEdges);
            return iwPolyFace;
        }

        /// <summary>
        /// Splits the brep into one new brep per connected group of faces and leaves the original
        /// unchanged. Back-pointer entries from each copy are gathered into brepMap.
        /// </summary>
        public IwTArray<IwPolyBrep> CreatePolyBrepFromConnectedFaces(out Dictionary<object, object> brepMap)
        {
            brepMap = new Dictionary<object, object>();
            Dictionary<object, object> t_brepMap = new Dictionary<object, object>();
            var origBrep = this;
            IwExtent3d totalExt;
            totalExt = default(IwExtent3d);
            origBrep.CalculateBoundingBox(ref totalExt);
            var outputBrepArray = new IwTArray<IwPolyBrep>();
            double origVolume = 0.0;
            // The bounding-box volume of the whole brep is used as a reference for scaling the
            // tolerance of each piece.
            origVolume = (totalExt.Max.x - totalExt.Min.x) * (totalExt.Max.y - totalExt.Min.y) * (totalExt.Max.z - totalExt.Min.z);
            var facesToProcess = new IwTArray<IwPolyFace>();
            GetPolyFaces(facesToProcess);
            // Each pass takes the first face still pending, fetches its connected faces and
            // removes them all from the pending list. As a result, each face ends up in exactly
            // one output brep.
            while (facesToProcess.Size > 0)
            {
                var cur = facesToProcess[0];
                facesToProcess.RemoveElement(cur);
                var connectedFaces = new IwTArray<IwPolyFace>();
                connectedFaces = cur.GetConnectedFaces();
                foreach (var f in connectedFaces)
                {
                    var retVal = facesToProcess.RemoveElement(elementToRemove: f);
                }
                // The copy constructor fills t_brepMap, and its entries are then appended to
                // brepMap.
                var newBrep = new IwPolyBrep(origBrep, connectedFaces, copyAttributes: true, copyAuxVertexData: true, optBackPointers: t_brepMap);
                foreach (var kvp in t_brepMap)
                {
                    brepMap.Add(kvp.Key, kvp.Value);
                }
                double newVolume = 0.0;
                var brepExt = default(IwExtent3d);
                newBrep.CalculateBoundingBox(ref brepExt);
                // A flat or degenerate piece has zero extent on some axis, which makes newVolume 0;
                // its tolerance is then left unscaled.
                newVolume = (brepExt.Max.x - brepExt.Min.x) * (brepExt.Max.y - brepExt.Min.y) * (brepExt.Max.z - brepExt.Min.z);
                // The tolerance is scaled by the ratio of bounding-box volumes. For example, a
                // tolerance of 0.01, an original volume of 1000 and a piece volume of 10 give 0.01
                // × 1000 / 10 = 1.
                if (newVolume > 0.0)
                {
                    newBrep.SetTolerance((origBrep.Tolerance * origVolume) / newVolume, false);
                }
                outputBrepArray.Add(newBrep);
            }
            return outputBrepArray;
        }

        /// <summary>
        /// Moves faces into pTargetBrep through an IwPolyMerge. The merge uses this brep's
        /// tolerance and an angle of one degree, given as π/180 radians, and does not glue edges.
        /// </summary>
        public void MoveFaces(IwTArray<IwPolyFace> rFacesToMove, IwPolyBrep pTargetBrep)
        {
            IwPolyMerge iwPolyMerge = new IwPolyMerge(pTargetBrep, this, Tolerance, Math.PI / 180.0, b_glueEdges: false);
            for (int i = 0; i < rFacesToMove.Size; i++)
            {
                IwPolyFace polyFace = rFacesToMove[index: i];
                // Only faces owned by this brep are moved. Any other face triggers an assertion
                // and is skipped.
                if (polyFace.PolyBrep == this)
                {
                    iwPolyMerge.MoveFace(polyFace, b_glueEdges: false, null);

                    continue;
                }
                IwAssert.Fails();
            }
            // Moving faces can leave vertices behind with no edge at all. These are deleted so the
            // brep does not keep stray standalone vertices.
            IwTArray<IwPolyVertex> polyVertices = new IwTArray<IwPolyVertex>();
            GetPolyVertices(polyVertices);
            for (int j = 0; j < polyVertices.Size; j++)
            {
                IwPolyVertex iwPolyVertex = polyVertices[j];
                if (iwPolyVertex.FirstPolyEdge == null)
                {
                    DeleteStandalonePolyVertex(iwPolyVertex);
                }
            }
        }

        /// <summary>
        /// Modification, transform or destruction removes this brep's entries from the brep object
        /// cache. Every operation, including those three, is then passed to the base class.
        /// </summary>
        public override void Notify(IwNotifyOperation eNotifyOperation, IwAObject pData1 = null, IwAObject pData2 = null)
        {
            switch (eNotifyOperation)
            {
                case IwNotifyOperation.ModificationNotification:
                case IwNotifyOperation.TransformNotification:
                case IwNotifyOperation.DestructionNotification:
                    IwCacheMgr.DeleteObjectsCache(IwObjectCacheType.Brep, this);
                    break;
            }
            base.Notify(eNotifyOperation, pData1, pData2);
        }
    }

}
