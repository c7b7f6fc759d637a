/*
 * Marks a SubD control mesh automatically. Edges whose two adjacent faces meet at more than
 * CreaseMinimumAngle degrees become crease edges. Faces that lie flat within a tolerance, and that
 * are either fully bounded by creases or have more than PlanarMinimumEdgeCount edges, get the
 * BestFit face style. ExecuteInternal finds creases first, because FindPlanarFaces tests face
 * boundaries against that crease set. AddPlanarFacesEdges then grows both the crease list and the
 * crease set with the planar faces' edges, and face attributes are applied before edge attributes.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using System.Collections.Generic;

namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// The command to automatically set the face and edge attributes of the selected SubD mesh.
    /// </summary>
    [Serializable]
    public class SetAttributesAutoCmd : SubDCommand
    {
        public SetAttributesAutoCmd(SubDExecutive exec) : base(exec)
        {
            
        }

        /// <summary>
        /// The copy carries the four parameter values into a new command on the same executive; the
        /// execution state is not shared with it.
        /// </summary>
        public override AbstractSubObjectCommand Copy()
        {
            return new SetAttributesAutoCmd(this.SubDExec)
            {
                CreaseMinimumAngle = this.CreaseMinimumAngle,
                PlanarMaximumPlaneDeviation = this.PlanarMaximumPlaneDeviation,
                PlanarMinimumEdgeCount = this.PlanarMinimumEdgeCount,
                DefaultFilletDistance = this.DefaultFilletDistance,
            };
        }


        #region Parameters

        /// <summary>
        /// Each parameter reads and writes its value through GetValue/SetValue under a string key,
        /// so the getter and setter keys must stay identical for a value to round-trip.
        /// </summary>
        [Param(Default = 50, Title = "Crease Edges Minimum Angle")]
        public double CreaseMinimumAngle
        {
            get { return GetValue<double>("CreaseMinimumAngle"); }
            set { SetValue("CreaseMinimumAngle", value); }
        }

        /// <summary>
        /// Used with a strict greater-than test, so with the default of 6 a face needs at least
        /// seven edges to qualify on edge count alone.
        /// </summary>
        [Param(Default = 6, Title = "Planar Faces Minimum Edge Count")]
        public int PlanarMinimumEdgeCount
        {
            get { return GetValue<int>("PlanarMinimumEdgeCount"); }
            set { SetValue("PlanarMinimumEdgeCount", value); }
        }

        [Param(Default = 0, Title = "Planar Faces Maximum Distance From Plane")]
        public double PlanarMaximumPlaneDeviation
        {
            get { return GetValue<double>("PlanarMaximumPlaneDeviation"); }
            set { SetValue("PlanarMaximumPlaneDeviation", value); }
        }

        [Param(Title = "Default Fillet Distance", Default = 1)]
        public double DefaultFilletDistance
        {
            get { return GetValue<double>("DefaultFilletDistance"); }
            set { SetValue("DefaultFilletDistance", value); }
        }
        #endregion

        #region Execute
        
        /// <summary>
        /// Execute the command.
        /// </summary>
        /// <returns></returns>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            IwPolyBrep controlMesh = SubDExec.ControlMesh;

            // The crease edges are collected twice: the array is handed to the edge PMO, and the
            // hash set gives constant-time membership tests in FindPlanarFaces and
            // AddPlanarFacesEdges.
            IwTArray<IwPolyEdge> creaseEdges = new IwTArray<IwPolyEdge>(FindCreaseEdges(controlMesh));
            HashSet<IwPolyEdge> creaseEdgesSet = new HashSet<IwPolyEdge>(creaseEdges);
            EdgeSubDAttr creaseAttribute = new EdgeSubDAttr();
            creaseAttribute.Style = EdgeSubDStyle.Crease;
            
            // A negative fillet distance fails the assertion.
            if(DefaultFilletDistance < 0)
            {
                IwAssert.Fails();
            }
            
            // The crease set must be complete before this call, because a face qualifies when all
            // of its boundary edges are creases.
            IwTArray<IwPolyFace> planarFaces = FindPlanarFaces(controlMesh, creaseEdgesSet);
            FaceSubDAttr planarFaceAttr = new FaceSubDAttr();
            planarFaceAttr.Style = FaceSubDStyle.BestFit;
            // After this call, the planar faces' boundary edges and their radial partners are also
            // in creaseEdges, so they receive the Crease style below.
            AddPlanarFacesEdges(planarFaces, creaseEdges, creaseEdgesSet);

            // The planar faces get the BestFit style before the crease attribute is set on the
            // edges.
            IwSetFacesAttributePMO setPlanarFacesPMO = new IwSetFacesAttributePMO(planarFaces, planarFaceAttr);
            setPlanarFacesPMO.ExecuteCommand(controlMesh);

            IwSetEdgesAttributePMO setCreaseEdgesPMO = new IwSetEdgesAttributePMO( creaseEdges, creaseAttribute);
            setCreaseEdgesPMO.ExecuteCommand( controlMesh );

            return new GeomCommandExecutionResult(GeomOperationTypes.SubD);
        }

        /// <summary>
        /// Adds every edge bounding a planar face to the crease list and the crease set, together
        /// with its Radial partner. For example, a quad with no crease edges adds 4 edges plus 4
        /// radials, which is 8 entries.
        /// </summary>
        private static void AddPlanarFacesEdges(IEnumerable<IwPolyFace> planarFaces, IwTArray<IwPolyEdge> creasePolyEdges, HashSet<IwPolyEdge> creaseEdgesSet)
        {
            IwTArray<IwPolyEdge> planarFaceEdges = new IwTArray<IwPolyEdge>();
            foreach (IwPolyFace planarFace in planarFaces)
            {
                planarFace.GetPolyEdges(planarFaceEdges);
                foreach (IwPolyEdge planarFaceEdge in planarFaceEdges)
                {
                    // Only the edge itself is checked. Once an edge is added, its radial is in the
                    // set too, so the shared edge of two adjacent planar faces is not added a
                    // second time when the neighbouring face is visited.
                    if (!creaseEdgesSet.Contains(planarFaceEdge))
                    {
                        creaseEdgesSet.Add(planarFaceEdge);
                        creaseEdgesSet.Add(planarFaceEdge.Radial);
                        creasePolyEdges.Add(planarFaceEdge);
                        creasePolyEdges.Add(planarFaceEdge.Radial);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the edges whose face normal and radial face normal differ by more than
        /// CreaseMinimumAngle degrees. Folds of 90 degrees pass with the default of 50, and
        /// coplanar neighbours at 0 degrees do not.
        /// </summary>
        private IEnumerable<IwPolyEdge> FindCreaseEdges(IwPolyBrep polyBrep)
        {
            // filter out the wire or lamina edges
            IwTArray<IwPolyEdge> allEdges = new IwTArray<IwPolyEdge>();
            polyBrep.GetPolyEdges(allEdges);
            // Wire and lamina edges are dropped first, along with edges whose radial is a wire, so
            // that every remaining edge has two faces whose normals can be compared.
            return allEdges.Where(pe => !pe.IsWire() && !pe.IsLamina() && !pe.Radial.IsWire())
                                .Select( pe => new { pe, face = pe.PolyFace })
                                .Select( e => new { e.pe, e.face, radialFace = e.pe.Radial.PolyFace })
                                .Select(e => new { e.pe, e.face, radialFace = e.radialFace, angle = e.face.GetNormal().AngleBetweenInDegrees(e.radialFace.GetNormal()) })
                                .Where(e => e.angle > CreaseMinimumAngle)
                                .Select(e => e.pe);             
        }


        /// <summary>
        /// A face is kept only when it passes two tests in order: it must be a candidate
        /// (crease-bounded or having many edges), and then every edge start point must lie close to
        /// the face's plane.
        /// </summary>
        private IwTArray<IwPolyFace> FindPlanarFaces(IwPolyBrep polyBrep, HashSet<IwPolyEdge> creaseEdgesSet)
        {
            IwTArray<IwPolyFace> allFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyFace> planarFaces = new IwTArray<IwPolyFace>();
            IwTArray<IwPolyEdge> allFaceEdges = new IwTArray<IwPolyEdge>();
            // Add in all faces where the surrounding edges are all crease edges
            polyBrep.GetPolyFaces(allFaces);
            for (int i = 0; i < allFaces.Size; i++)
            {
                IwPolyFace fi = allFaces[i];
                fi.GetPolyEdges(allFaceEdges);
                if (allFaceEdges.All(e => creaseEdgesSet.Contains(e))
                    || allFaceEdges.Size > PlanarMinimumEdgeCount )
                {
                    IwVector3d facePt = fi.GetPoint(true);
                    IwVector3d faceNormal = fi.GetNormal(true);
                    // The tolerance is a hundred times the face's own tolerance; for example, a
                    // face tolerance of 0.001 allows points up to 0.1 off the plane measured along
                    // the normal.
                    double tol = fi.Tolerance * 100;
                    // The distance is the dot product of the face normal with the offset from the
                    // face point, so only each edge's start point is tested.
                    if (allFaceEdges.All(e => {
                        IwVector3d edgeStartPt = e.StartPoint;
                        // The distance is compared on either side of the plane.
                        return (Math.Abs(faceNormal.Dot(edgeStartPt - facePt)) < tol);
                    }))
                    {
                        planarFaces.Add(fi);
                    }
                }
            }
            return planarFaces;
        }

        #endregion

        #region Properties

        public override bool IsGeometricOnly
        {
            get { return true; }
        }

        #endregion
    }
}
