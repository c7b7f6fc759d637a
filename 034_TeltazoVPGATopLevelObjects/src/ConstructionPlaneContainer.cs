/*
 * Holds the three built-in construction planes and the snap and display settings they share. The
 * constructor builds XY, XZ and YZ planes through the origin, passes this container to each as
 * owner, and makes the XY plane the active child. ConstructionPlane reads and writes snapType by
 * casting its Parent to this type, so every plane under one container snaps the same way.
 */
using System;

using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Debug;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphics;

namespace Teltazo.VPGATopLevelObjects
{
	/// <summary>
	/// Container for a collection of construction planes. These can be created within the current coordinate system or relative to an existing plane or point.
	/// </summary>
	[Serializable]
	public class ConstructionPlaneContainer : NodeContainer
	{
        public ConstructionPlaneDisplayType displayType;
        /// <summary>
        /// Shared snapping mode: ConstructionPlane.Snap switches on this field and its GridSnap
        /// property writes it, so changing it affects every plane in this container at once.
        /// </summary>
        public ConstructionPlaneSnapType snapType;
				
		public void InitializeComponent()
		{
			base.InitializeComponent();
			this.Init();
		}
		
		public void Init()
		{
		}

		public ConstructionPlaneContainer(Context context) : base(context)
		{
			Name = "Construction Plane Container";

            //
            // Create built-in construction planes.
            //
            IwAxis2Placement placement = new IwAxis2Placement();
            // Each placement gets the origin plus two direction vectors, which are the two axes
            // named in that plane's title.
            placement.SetCanonical(new IwVector3d(0.0, 0.0, 0.0), new IwVector3d(1.0, 0.0, 0.0), new IwVector3d(0.0, 1.0, 0.0));
            ConstructionPlane activeConstructionPlane = new ConstructionPlane("X Y Plane", placement, this);

            // Only the XY plane is made active; the XZ and YZ planes receive this container as
            // owner but are not kept in a field here.
            ActiveChild = activeConstructionPlane;

            placement = new IwAxis2Placement();
            placement.SetCanonical(new IwVector3d(0.0, 0.0, 0.0), new IwVector3d(1.0, 0.0, 0.0), new IwVector3d(0.0, 0.0, 1.0));
            ConstructionPlane xzConstructionPlane = new ConstructionPlane("X Z Plane", placement, this);

            placement = new IwAxis2Placement();
            placement.SetCanonical(new IwVector3d(0.0, 0.0, 0.0), new IwVector3d(0.0, 1.0, 0.0), new IwVector3d(0.0, 0.0, 1.0));
            ConstructionPlane yzConstructionPlane = new ConstructionPlane("Y Z Plane", placement, this);

            Init();
		}

		// Release any resources we created.
		public new void Dispose()
		{
			// The new modifier hides the base Dispose, so this runs only through a
			// ConstructionPlaneContainer reference; afterwards ActiveConstructionPlane returns
			// null.
			ActiveChild.Dispose();
			ActiveChild = null;
			base.Dispose();
		}
		
  		/// <summary>
  		/// The cast throws if the active child is not a ConstructionPlane.
  		/// </summary>
  		public ConstructionPlane ActiveConstructionPlane => (ConstructionPlane)ActiveChild;
	}
}
