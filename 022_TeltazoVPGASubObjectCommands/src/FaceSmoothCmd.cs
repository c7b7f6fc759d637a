/*
 * Smooths mesh faces as an undoable interactive command. SetFaceSelection stores the unique IDs of
 * the selected faces. ExecuteInternal maps those IDs back to faces, creates or reuses one
 * IwSmoothFacesPMO, gives it the faces, a world-space radius and the strength, and runs it on the
 * control mesh. UndoInternal asks that same object to reverse its change, so it needs a prior
 * execution.
 */
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands.Resources.Strings;
using DisplayStrings = Teltazo.VPGASubObjectCommands.Resources.Strings.CommandLabels;

namespace Teltazo.VPGASubObjectCommands
{
	[System.Serializable]
	public class FaceSmoothCmd : InteractiveCommand
	{
		/// <summary>
		/// Created on the first execution and reused afterwards, so the constraint state at that
		/// first run decides whether it gets reference geometry.
		/// </summary>
		protected IwSmoothFacesPMO m_smooth;
		/// <summary>
		/// Holds IDs rather than face objects, so each execution looks the faces up again in the
		/// current control mesh.
		/// </summary>
		IwTArray<int> m_selectedFaceIds;

		[Param(Title = "RadiusInPixels", Default = 50.0, Inc = 5.0)]
		[DialogDefaultable]
		public double RadiusInPixels
		{
			get { return GetValue<double>("RadiusInPixels"); }
			set { SetValue("RadiusInPixels", value); }
		}

		[Param(Title = "Strength", Default = 0.3, Inc = 0.1)]
		[DialogDefaultable]
		public double Strength
		{
			get { return GetValue<double>("Strength"); }
			set { SetValue("Strength", value); }
		}

		/// <summary>
		/// Scales RadiusInPixels to world units. Copy leaves it at 0, which gives a radius of 0.
		/// </summary>
		public double OnePixelSize { get; set; }

		public FaceSmoothCmd(SubDExecutive executive) : base(executive)
		{
		}

		protected override void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					if (m_smooth != null)
					{
						m_smooth.Dispose();
					}
					if (m_selectedFaceIds != null)
					{
						m_selectedFaceIds.Dispose();
					}
				}
				base.Dispose(disposing);
			}
		}

		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			this.SubDExec.Invalidate(ValidationTypes.Recompute);
			this.SubDExec.Invalidate(ValidationTypes.Draw);

         // there should be specific selected faces, but use all the faces with null to start
         IwTArray<IwPolyFace> facesToSmooth = null;
         if (m_selectedFaceIds != null && m_selectedFaceIds.Size > 0)
         {
            facesToSmooth = new IwTArray<IwPolyFace>();
            for (int i = 0; i < m_selectedFaceIds.Size; i++)
            {
               var item = SubDExec.ControlMesh.IDMappersGetPolyFace(m_selectedFaceIds[i]);
               if (item != null)
               {
                  facesToSmooth.Add(item);
               }
               else
               {
                  // A single stored ID that no longer resolves to a face aborts the execution
                  // before smoothing runs.
                  throw new IwException();
               }
            }
         }

         var refGeom = this.SubDExec.ReferenceGeometry;
         if (m_smooth == null)
         {
            if (SubDExec.IsConstrainedToReferenceGeometry || SubDExec.ConstraintBrep != null)
            {
               m_smooth = new IwSmoothFacesPMO(refGeom);
            }
            else
            {
               m_smooth = new IwSmoothFacesPMO();
            }
         }
         m_smooth.facesToSmooth = facesToSmooth;
			// For example, 50 pixels at 0.02 per pixel gives a radius of 1.0.
			m_smooth.radius = (RadiusInPixels*OnePixelSize);
			m_smooth.strength = Strength;
			m_smooth.ExecuteCommand(SubDExec.ControlMesh);

			return new GeomCommandExecutionResult(GeomOperationTypes.ForceFullUpdate);
		}

		public override AbstractSubObjectCommand Copy()
		{
			// The copy has no stored face IDs, so it executes with facesToSmooth null until
			// SetFaceSelection is called on it.
			return new FaceSmoothCmd(this.SubDExec)
			       	{
			       		RadiusInPixels = RadiusInPixels,
			       		Strength = Strength
			       	};
		}

		protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
		{
			m_smooth.Undo(SubDExec.ControlMesh);
			return GeomOperationTypes.All;
		}

		public override string GetName()
		{
			return CommandLabels.Thicken;
		}

		///<summary>
		/// Call this function to ensure the current selection of faces is 
		/// saved and stored for use when the command is actually executed
		///</summary>
		public void SetFaceSelection()
		{
			if (m_selectedFaceIds == null)
			{
				m_selectedFaceIds = new IwTArray<int>();
			}
			else
			{
				m_selectedFaceIds.ReSet();
			}
			// If the current selection is not a PolyFaceSelection, the as-cast yields null and
			// this call throws.
			var faces = (this.SubDExec.CurrentSelection as Teltazo.VPGASubObjectCommands.PolyFaceSelection).GetSelectedFaces();

			for (int i = 0; i < faces.Size; i++)
			{
				m_selectedFaceIds.Add(faces[i].UniqueId);
			}
		}
	}
}
