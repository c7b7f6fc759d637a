using System;
using System.Drawing;
using System.Linq;
using System.Text;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using System.ComponentModel;
using Teltazo.SolidsSharp.Debug;
using Teltazo.SolidsSharp.GDM;
using Teltazo.SolidsSharp.Surface;
using Teltazo.VPGAGraphics;

namespace Teltazo.VPGATopLevelObjects
{
	/// <summary>
	/// A construction plane is an abstract geometric object whose meshes can be drawn on screen and which
	/// can intersect with rays from the camera to find intersections on its plane.
	/// A construction plane also has snapping, wherby ray intersections are snapped to certain points
	/// contained within the plane.
	/// The plane also has size attributes such as major grid spacing, minor grid spacing, major grid count and minor grid count.
	/// Grid is clipped to the extents of the plane.
	/// </summary>
	[Serializable]
	public class ConstructionPlane : AbstractGeomObject, IUIEventReceiver
	{
		/// <summary>
		/// BSPlane encapsulates the plane in a limited domain plane, meaning that it has an extent defined by its uv domain.
		/// </summary>
		private IwBSPlane m_vPlane;

		/// <summary>
		/// The default grid mode.
		/// </summary>
		[Category("Display"), Param(Title = "Display Type"), Description("Indicates how to display Grid")]
		public ConstructionPlaneDisplayType m_eGridDisplay;

		/// <summary>
		/// Whether the snap points are shown.
		/// </summary>
		[Category("Display"), Param(Title = "Show Snap Points"), Description("Show Snapping Points on Construction Plane")]
		public Boolean m_dShowSnapPoints;

		/// <summary>
		/// The snap size in the current units.
		/// </summary>
		[Category("Settings"), Description("Snap Size on Construction Plane")]
		public Double m_dSnapSize = 1.0;

		/// <summary>
		/// Indicates which objects we would like to snap to in grid mode.
		/// </summary>
		[Category("Settings"), Param(Title = "Snapping"), Description("Indicates Which Objects are Snapped To in Grid")]
		public ConstructionPlaneSnapType GridSnap
		{
			// Snap type lives on the parent container, so changing it on one plane changes it for
			// all.
			get
			{
				return ((ConstructionPlaneContainer)Parent).snapType;
			}

			set
			{
				((ConstructionPlaneContainer)Parent).snapType = value;
			}
		}

		/// <summary>
		/// The color for the snap points.
		/// </summary>
		[NonSerialized]
		[Category("Display"), Param(Title = "Snap Point Color"), Description("Color to Draw Snap Points")]
		public Color m_vSnapPointColor = Color.Black;

		/// <summary>
		/// The spacing of the major grid lines.
		/// </summary>
		[Category("Display"), Description("Space Between Major Grid Lines - Range 0.0 to 10000.0")]
		public Double m_dMajorGridSpacing = 100.0;

		/// <summary>
		/// The counter for the minor grid lines between the major grid lines.
		/// </summary>
		[Category("Display"), Description("Number of Minor Grid Lines between each Major Grid Line - Range 0 to 100")]
		public Int32 m_iMinorGridCount;

		/// <summary>
		/// The number of major grid lines to be shown on the construction plane.
		/// </summary>
		[Category("Display"), Description("Number of Major Grid Lines In Each Direction - Range 1 to 100")]
		public Int32 m_iMajorGridCount = 1;

		/// <summary>
		/// The color of the major grid lines.
		/// </summary>
		[Category("Display"), Description("Color to Draw Major Grid Lines")]
		public Color m_vMajorGridColor = Color.Black;

		/// <summary>
		/// The color of the minor grid lines.
		/// </summary>
		[NonSerialized]
		[Category("Display"), Param(Title = "Minor Grid Color"), Description("Color to Draw Minor Grid Lines")]
		public Color m_vMinorGridColor = Color.DimGray;

		/// <summary>
		/// This constructor create an ordinary, plane-like construction plane that responds to mouse clicks and grid requests.
		/// </summary>
		/// <param name="name"></param>
		/// <param name="owner"></param>
		public ConstructionPlane(String name, IwAxis2Placement placement, Node owner)
			: base(owner)
		{
			this.Name = name;
			this.NodePlacement = placement;
			// The geometric plane always starts at identity; the placement is applied later
			// through TransformGeometry.
			IwBSPlane.CreateCanonical(IwAxis2Placement.Identity, out m_vPlane);

			AbsExecutive = new ConstructionPlaneExecutive(this);
		}

		/// <summary>
		/// This transforms the geometry of the plane the the new placement. The placement's scale is ignored.
		/// This is implemented this way to prevent the UV domain from growing larger and larger during rescale.
		/// </summary>
		/// <param name="placement"></param>
		public override void TransformGeometry(IwAxis2Placement placement)
		{
			// Scale is stripped from the placement and passed separately, so rescaling does not
			// keep enlarging the UV domain.
			var magnitude = placement.Scale;
			placement.Scale = new IwVector3d(1.0,1.0,1.0);
			m_vPlane.Transform(placement,magnitude);
		}

		public override void UIEventHandler(Object sender, EventArgs e)
		{
			Invalidate(ValidationTypes.Geometry);
			UpdateGraphicsEvent?.Invoke();
		}

		/// <summary>
		/// This returns the euclidian point determined by transforming the uv coordiantes using the plane.
		/// </summary>
		/// <param name="planeUVPoint"></param>
		/// <param name="euclidianPoint"></param>
		public void Evaluate(IwVector2d planeUVPoint, out IwVector3d euclidianPoint)
		{
			m_vPlane.EvaluatePointFast(planeUVPoint, out euclidianPoint);
		}

		/// <summary>
		/// This shows the status of a particular construction plane, invoked as a result of mouse click.
		/// </summary>
		public override void PrintWindowStatus()
		{
			StringBuilder statusText = new StringBuilder();
			statusText.AppendFormat("Construction Plane {0} Selected.", Name);
            
            GlobalFramework.UICallback.SetRibbonWindowStatus(statusText.ToString());
		}

		/// <summary>
		/// This helper function determines whether a ray intersects the construction plane.
		/// the output is the isIntersection boolean, and the point of intersection in the UV domain of the plane.
		/// </summary>
		/// <param name="rayStart"></param>
		/// <param name="rayVector"></param>
		/// <param name="isIntersecting"></param>
		/// <param name="planeUVPoint"></param>
		public void IntersectRay(IwVector3d rayStart, IwVector3d rayVector, out Boolean isIntersecting, out IwVector2d planeUVPoint)
		{
			planeUVPoint = new IwVector2d();
			isIntersecting = false;

			//get plane coordinates
			var position = m_vPlane.Position;

			var normal = position.ZAxis;
			var origin = position.Origin;

			try
			{
				Double parameter;
				bool isParallel;
				// A failed intersection or a parallel ray leaves isIntersecting false and the UV
				// point zero.
				bool rayIntersectsPlane = IwGeometryUtilities.LinePlaneIntersect(rayStart, rayVector, origin, normal, out parameter, out isParallel);

				if (rayIntersectsPlane == false)
				{
					return;
				}

				if (isParallel)
				{
					return;
				}

				// The intersection point is rayStart + t*rayVector; with start (0,0,5), vector
				// (0,0,-1) and t=5 it is the origin.
				IwVector3d euclidianIntersectionPoint = rayStart + (parameter * rayVector);

				m_vPlane.ProjectPointToUVDomain(euclidianIntersectionPoint, out planeUVPoint);

				//calculate isect point
				isIntersecting = true;
				// The returned UV point is always snapped by the current container setting.
				planeUVPoint = Snap(planeUVPoint);
			}
			catch
			{
				isIntersecting = false;
			}
		}

		/// <summary>
		/// This takes the point provided (in UV domain of plane) and snaps according to the active snapping setting.
		/// Service provided to facilitate the sketch UI.
		/// </summary>
		/// <param name="planeUVPoint"></param>
		/// <returns></returns>
		public IwVector2d Snap(IwVector2d planeUVPoint)
		{
			ConstructionPlaneContainer conPlaneContainer = (ConstructionPlaneContainer)Parent;

			// The nearest grid coordinate: with snap size 1.0, x=2.6 becomes 3.0. The Int32 cast
			// overflows for values beyond about 2.1e9 times the snap size, and a zero snap size
			// gives NaN.
			double point1 = (Int32)(Math.Round(planeUVPoint.x / m_dSnapSize)) * m_dSnapSize;
			double point2 = (Int32)(Math.Round(planeUVPoint.y / m_dSnapSize)) * m_dSnapSize;

			switch (conPlaneContainer.snapType)
			{
				case ConstructionPlaneSnapType.SnapToPointsOnly:
					{
						planeUVPoint.x = point1;
						planeUVPoint.y = point2;
						break;
					}
				case ConstructionPlaneSnapType.SnapToLinesOnly:
					{

						// Snaps the axis closest to a grid line. The other axis snaps only within
						// 1/20 of the snap size, e.g. 0.05 for size 1.0.
						if (Math.Abs(point1 - planeUVPoint.x) < Math.Abs(point2 - planeUVPoint.y))
						{
							planeUVPoint.x = point1;

							if (Math.Abs(point2 - planeUVPoint.y) < (m_dSnapSize / 20.0))
							{
								planeUVPoint.y = point2;
							}
						}
						else
						{
							planeUVPoint.y = point2;

							if (Math.Abs(point1 - planeUVPoint.x) < m_dSnapSize / 20.0)
							{
								planeUVPoint.x = point1;
							}
						}

						break;
					}
				case ConstructionPlaneSnapType.SnapToPointsAndLines:
					{
						// Same as lines-only, but with a wider 1/5 corner tolerance (0.2 for size
						// 1.0), so points win more often.
						if (Math.Abs(point1 - planeUVPoint.x) < Math.Abs(point2 - planeUVPoint.y))
						{
							planeUVPoint.x = point1;

							if (Math.Abs(point2 - planeUVPoint.y) < (m_dSnapSize / 5.0))
							{
								planeUVPoint.y = point2;
							}
						}
						else
						{
							planeUVPoint.y = point2;

							if (Math.Abs(point1 - planeUVPoint.x) < m_dSnapSize / 5.0)
							{
								planeUVPoint.x = point1;
							}
						}

						break;
					}
			}

			// An unhandled snap type returns the point unchanged.
			return planeUVPoint;
		}

		/// <summary>
		/// This creates the grid meshes to display the plane and grid.
		/// </summary>
		public override void UpdateMeshes()
		{
			
			if (IsValid(ValidationTypes.Geometry | ValidationTypes.ScreenBasedEdge | ValidationTypes.ScreenBasedFace) == false)
			{
				// The domain is symmetric about the origin: a count of 1 and spacing 100 give -100
				// to 100 on both axes.
				IwVector2d lowVertex = new IwVector2d(-m_iMajorGridCount * m_dMajorGridSpacing, -m_iMajorGridCount * m_dMajorGridSpacing);
				IwVector2d highVertex = new IwVector2d(m_iMajorGridCount * m_dMajorGridSpacing, m_iMajorGridCount * m_dMajorGridSpacing);

				IwExtent2d domain = new IwExtent2d(lowVertex, highVertex);

				m_vPlane.AdjustSTEPUVDomain(domain);

				AbsScreenSpaceEdgeGCM screenBasedCrossHatchgrid;
				AbsScreenSpacePointGCM invCrossHatchGrid;

				// Two major cells per count, one on each side of the origin.
				Int32 sz = 2 * m_iMajorGridCount;

				PlatformContext.CreatePlaneCrossHatchMesh(m_vPlane, sz, sz, out screenBasedCrossHatchgrid, out invCrossHatchGrid);
								
				AssignMeshCollection(MeshTypes.ConstructionPlaneMesh, null, screenBasedCrossHatchgrid, invCrossHatchGrid, null, null);

				// Validated only after the meshes are assigned, so they are rebuilt on the next
				// call after any invalidation.
				Validate(ValidationTypes.Geometry | ValidationTypes.ScreenBasedEdge | ValidationTypes.ScreenBasedFace);
			}
		}

		/// <summary>
		/// This generates the mesh that creates axis lines at the origin of the construction plane.
		/// The axis lines are used in sketch mode to tell the user about constraints in profile.
		/// </summary>
		private void UpdateAxisMesh()
		{
			AbsScreenSpaceEdgeGCM vAxisMesh;
			PlatformContext.CreateAxisMesh(m_vPlane, out vAxisMesh);

			AssignMeshCollection(MeshTypes.AxisMesh, null, vAxisMesh, null, null, null);
		}

		public override void SetScreenSpaceEdgeMeshAttributes(MeshTypes meshID)
		{
		}

		public override void SetScreenSpaceVertexMeshAttributes(MeshTypes meshID)
		{
		}

		/// <summary>
		/// The screen-based grid is intelligently drawn in screen space and does not need draw invalidation.
		/// </summary>
		public override void Draw()
		{
			//get uv domain
			IwVector2d lowVertex = new IwVector2d(-m_iMajorGridCount * m_dMajorGridSpacing, -m_iMajorGridCount * m_dMajorGridSpacing);
			IwVector2d highVertex = new IwVector2d(m_iMajorGridCount * m_dMajorGridSpacing, m_iMajorGridCount * m_dMajorGridSpacing);

			IwExtent2d domain = new IwExtent2d(lowVertex,highVertex);

			m_vPlane.AdjustSTEPUVDomain(domain);
			
			Gfx.SetColor(m_vMinorGridColor);
			// Minor lines: 2*count*minor cells per axis. A minor count of 0 asks for zero
			// divisions.
			m_vPlane.DrawUV(m_iMajorGridCount * 2 * m_iMinorGridCount, m_iMajorGridCount * 2 * m_iMinorGridCount);

			Gfx.SetColor(m_vMajorGridColor);
			m_vPlane.DrawUV(m_iMajorGridCount * 2, m_iMajorGridCount * 2);

			// calculate and draw snap point grid
			if (m_dShowSnapPoints)
			{
				// Snap points span the full domain width; width 200 with size 1.0 gives 201 x 201
				// points. A width smaller than the snap size gives 0 and divides by zero below.
				Int32 numSnapPoints = (int)(domain.DiagonalVector.x / m_dSnapSize);
				IwTArray<IwVector3d> points = new IwTArray<IwVector3d>((numSnapPoints + 1) * (numSnapPoints + 1));

				IwVector3d pPoint;
				Gfx.SetColor(m_vSnapPointColor);

				// grid snap points
				for (Int32 i = 0; i <= numSnapPoints; i++)
				{
					for (Int32 j = 0; j <= numSnapPoints; j++)
					{
						// Normalized parameters i/n place points evenly from low to high corner.
						IwVector2d pUVPoint = domain.Evaluate((double) i / (double) numSnapPoints, (double) j / (double) numSnapPoints);
						m_vPlane.EvaluatePoint(pUVPoint, out pPoint);
						points.Add(pPoint);
					}
				}
				Gfx.DrawPoints(points);
			}
		}
	}
}
