/*
 * Builds a grid of poly faces from the B-spline surface pSweep and moves it into subd's control
 * mesh. The public fields, including pSweep, subd, viewPoint and viewVector, must be set before
 * execution. createSolids picks the path. The box path builds a grid from rows only, then sews it
 * and fills its holes. The cylinder path builds a rows-by-columns grid, snaps every vertex onto
 * the SubD reference geometry and marks it constrained. Both paths orient the grid against the
 * view and record the faces they create, and Undo deletes those faces.
 */
using System;
using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Construction;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Graph;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using Teltazo.VPGAGraphManager;


namespace Teltazo.VPGASubObjectCommands
{
	[Serializable]
	public class IwWrapAroundPMO : IwPolyModelingOperation
	{
		/// <summary>
		/// True selects CreateBoxGrid and false selects CreateCylinderGrid.
		/// </summary>
		public bool createSolids;
        public int numberRows;
        public int numberCols;
        /// <summary>
        /// ValidateBrepOrientation uses viewPoint to pick the nearest face and viewVector as the
        /// direction its normal is compared with.
        /// </summary>
        public IwVector3d viewPoint;
        public IwVector3d viewVector;

        public SubDExecutive subd;
        public IwBSplineSurface pSweep;

        public IwTArray<IwVector2d> uvParamsOfRails;

		public IwTArray<IwBSplineCurve> openCurves;
		public IwTArray<IwBSplineCurve> closedCurves;

	   /// <summary>
	   /// Not serialized, so an instance built without the constructor has a null list; Undo checks
	   /// for that.
	   /// </summary>
	   [NonSerialized]
        private IwTArray<IwPolyFace> createdFaces;

		/// <summary>
		/// Defaults to a 10 by 10 grid on the cylinder path.
		/// </summary>
		public IwWrapAroundPMO()
		{
            createSolids = false;
            numberCols = 10;
            numberRows = 10;
            createdFaces = new IwTArray<IwPolyFace>();

		}

		protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
		{
			WritePolyBrepToUndoStream(polyBrep);

            if (createSolids)
            {
                CreateBoxGrid(pSweep);
            }
            else
            {
                CreateCylinderGrid(pSweep);
            }
            return IwModelerErrorCodes.Success;
		}
        /// <summary>
        /// Picks the face whose GetPoint is nearest viewPoint; the strict comparison keeps the
        /// first face on ties. The brep owning faces[0] is reversed when that face's normal has a
        /// non-negative dot product with the unit view vector. For example, normal (0,0,1) and view
        /// (0,0,-5) give -1, so nothing changes.
        /// </summary>
        public void ValidateBrepOrientation(IwTArray<IwPolyFace> faces)
        {
            IwPolyBrep topoBrep = faces[0].PolyBrep;
            // Starts above any expected distance, so the first face is always taken as the initial
            // candidate.
            double minDist = 1.7976931348623158e+307;
            IwPolyFace chFace = null;
            for (int i = 0; i < faces.Size; i++)
            {
                double dist = faces[i].GetPoint().DistanceBetween(viewPoint);
                if (dist < minDist)
                {
                    minDist = dist;
                    chFace = faces[i];

                }
            }
            IwVector3d normalSurf = chFace.GetNormal();
            IwVector3d normalPlane = viewVector;
            normalPlane.Unitize();
            // A normal perpendicular to the view (dot exactly 0) also triggers a reversal.
            if (normalSurf.Dot(normalPlane) >= 0)
            {
                topoBrep.ReverseOrientation();
            }
            

        }
        private void CreateSurfaceAndSew(IwBSplineSurface pSweep)
		{
            createdFaces.ReSet();
            IwPolyBrep polyBrep = new IwPolyBrep(1e-12);
            IwTArray<IwPointGrid> pointGrids = new IwTArray<IwPointGrid>();
            IwTArray<IwPolyVertexGrid> polyVertexGrids = new IwTArray<IwPolyVertexGrid>();

            for (int i = 0; i < this.uvParamsOfRails.Size; i++)
            {
                double minv = uvParamsOfRails[i].x;
                double maxv;
                if (i == uvParamsOfRails.Size)
                {
                    maxv = uvParamsOfRails[0].x;
                }
                else
                {
                    maxv = uvParamsOfRails[i].x;
                }

                IwPointGrid pointGrid = new IwPointGrid((int)(maxv-minv) * numberRows, numberCols);
                pointGrids.Add(pointGrid);
            }
            int numSet = pointGrids.Size;

            for (int i = 0; i < pointGrids.Size; i++)
            {
                IwPolyVertexGrid polyVertexGrid = new IwPolyVertexGrid(polyBrep, pointGrids[0]);
                polyVertexGrids.Add(polyVertexGrid);
            }
            
		}

        /// <summary>
        /// Only numberRows is passed to the grid on this path; numberCols is not used.
        /// </summary>
        private void CreateBoxGrid(IwBSplineSurface pSweep)
        {

            createdFaces.ReSet();
            IwPolyBrep polyBrep = new IwPolyBrep(1e-12);

            IwPolyVertexGrid polyVertexGrid = new IwPolyVertexGrid(polyBrep, pSweep, numberRows);

            polyVertexGrid.CreatePolyVertices();
            IwPolyShell polyShell = polyBrep.CreateEmptyShell();
            polyVertexGrid.CreateFacesFromVertexGrid(polyShell);

            IwTArray<IwPolyFace> polyFacesArray = new IwTArray<IwPolyFace>();
            polyBrep.GetPolyFaces(polyFacesArray);

            ValidateBrepOrientation(polyFacesArray);

            IwTArray<IwPolyEdge> laminaEdges = new IwTArray<IwPolyEdge>();

            polyBrep.GetPolyEdges(laminaEdges);
            bool wasSewed;
            int maxTries;
            // Every edge of the grid, not only lamina edges, is offered to topology-only sewing.
            polyBrep.SewWithTopologyOnly(laminaEdges, polyBrep.Tolerance, true, true, 0.0, out wasSewed, out maxTries);

            // Holes are filled after sewing, so the fill works on the sewn boundaries; null arrays
            // are passed, and the faces it adds are picked up by the re-query below.
            polyBrep.FillLaminaHoles(10, null, null, false, false);

            polyBrep.GetPolyFaces(polyFacesArray);

            foreach (IwPolyFace polyFace in polyFacesArray)
            {
                createdFaces.Add(polyFace);
            }

            IwPolyBrep cageBrep = subd.ControlMesh;

            // createdFaces keeps references to the moved faces, and Undo deletes them from the
            // brep it is given.
            polyBrep.MoveFaces(polyFacesArray, cageBrep);
            
        }

        private void CreateCylinderGrid(IwBSplineSurface pSweep)
        {
            createdFaces.ReSet();
            IwPolyBrep polyBrep = new IwPolyBrep(1e-12);

            IwPolyVertexGrid polyVertexGrid = new IwPolyVertexGrid(polyBrep, pSweep, numberRows, numberCols);

            polyVertexGrid.CreatePolyVertices();
            IwPolyShell polyShell = polyBrep.CreateEmptyShell();
            polyVertexGrid.CreateFacesFromVertexGrid(polyShell);

            IwTArray<IwPolyFace> polyFacesArray = new IwTArray<IwPolyFace>();
            polyBrep.GetPolyFaces(polyFacesArray);
            // Faces are recorded before sewing; this path fills no holes, so the grid faces are
            // all that need to be recorded.
            foreach (IwPolyFace face in polyFacesArray)
            {
                createdFaces.Add(face);
            }
            ValidateBrepOrientation(polyFacesArray);
            // Despite its name, this array holds every vertex of the new grid.
            IwTArray<IwPolyVertex> laminaLoops = new IwTArray<IwPolyVertex>();
            polyBrep.GetPolyVertices(laminaLoops);

            IwTArray<IwPolyFace> laminaFaces = new IwTArray<IwPolyFace>();
            IwVector3d P = default;
            double dist = default;
            int nFace = default;
            for (int i = 0; i < laminaLoops.Size; i++)
            {
                IwVector3d pt = laminaLoops[i].Point;
                laminaLoops[i].IsConstrainedToReference = true;

                // When ClosestPoint fails within 1e-6, the vertex keeps its point but stays
                // flagged as constrained.
                if (subd.ReferenceGeometry.ClosestPoint(pt, 1e-6, ref dist, ref P,ref nFace))
                {
                    laminaLoops[i].Point = P;
                }
            }
            IwTArray<IwPolyEdge> lamina = new IwTArray<IwPolyEdge>();
            polyBrep.GetPolyEdges(lamina);
            bool wasSewed;
            int maxTries;
            polyBrep.SewWithTopologyOnly(lamina, polyBrep.Tolerance, true, true, 0.0, out wasSewed, out maxTries);

            IwPolyBrep cageBrep = subd.ControlMesh;

            polyBrep.MoveFaces(polyFacesArray, cageBrep);

            // Runs on the cage after the move, so it acts on the laminas of the combined control
            // mesh.
            cageBrep.CreateWireEdgesOnLaminas();


        }

        #region Commands
        public override IwModelerErrorCodes Undo(IwPolyBrep polyBrep)
		{
            if (createdFaces != null)
            {
                foreach (IwPolyFace polyFace in createdFaces)
                {
                    polyBrep.DeletePolyFace(polyFace, false, true, true);
                }
            }
		    return IwModelerErrorCodes.Success;
		}

		public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
		{
			return IwModelerErrorCodes.Success;
		}
		#endregion
	};

}
