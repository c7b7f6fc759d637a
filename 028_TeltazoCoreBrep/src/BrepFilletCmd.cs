using System;
using System.ComponentModel;
using Teltazo.VPGAGraphicModels;
using Teltazo.VPGAGraphicModels.Command.Providers;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Global;
using Teltazo.VPGASubObjectCommands;
using Teltazo.SolidsSharp.BaseGeometry;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Fillet;

namespace Teltazo.CoreBrep
{
	/// <summary>
	/// Provides a UI element to change the parameters of a fillet operation and manages the execution of the fillet operation.
	/// </summary>
	[Serializable]
	public class BrepFilletCmd : AbstractTopLevelBrepCommand
	{
		#region Properties

		//
		// Given that the number of selections can vary dramtically and that there are many properties that
		// are configurable, we create a CFilletSet to hold information about each set.
		public IwTArray<CFilletSet> FilletSets;
		private IwTArray<CFilletSet> m_savedFilletSets;

        #endregion Properties

        public BrepFilletCmd(VPGABrepObject originalObject)
			: base(originalObject)
		{
			FilletSets = new IwTArray<CFilletSet>();
			ResultingGraphicObject.IsVisible = false;
			OriginalGraphicObject.IsVisible = true;

			// Default initialization
			double rad = OriginalGraphicObject.LocalBoundingBox.DiagonalVector.Length() / 100;
			rad = Math.Round(rad, Global.OpenContext.DecimalPlacesToDisplay);
			CFilletSet filletSet1 = new CFilletSet();
			filletSet1.m_bActive = true;
			filletSet1.m_bEvaluateFilletsNow = false;
			filletSet1.m_lCrossSectionType = FilletCrossSectionType.CLOSED;
			filletSet1.m_dBlendScale = 1.0;
			filletSet1.m_lSolverType = FilletShapeType.STANDARD;
			filletSet1.m_lLawBlendingType = FilletLawBlending.SMOOTH;
			// Two equal radii at parameters 0 and 100 give a constant radius along the whole
			// selection.
			filletSet1.m_vRadii.Add(rad);
			filletSet1.m_vParameters.Add(0.0);
			filletSet1.m_vRadii.Add(rad);
			filletSet1.m_vParameters.Add(100.0);
			filletSet1.m_pSelections = null;
			filletSet1.m_bModified = false;
			FilletSets.Add(filletSet1);

			PropertyChanged += new PropertyChangedEventHandler(OnPropertyChange);
		}

		protected override void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					FilletSets.DisposeContents();
					FilletSets.ReSet();
					FilletSets = null;

					if (m_savedFilletSets != null)
					{
						m_savedFilletSets.DisposeContents();
						m_savedFilletSets.ReSet();
						m_savedFilletSets.Dispose();
					}
				}

				base.Dispose(disposing);
			}
		}

        public override Uri GetURI()
        {
            return new Uri("pack://application:,,,/Cyborg3D;component/Resources/S_Fillet_24.png");
        }

        public override void StartEditing()
		{
			// Deep copies are taken so that edits to FilletSets cannot alter the snapshot restored
			// on cancel.
			m_savedFilletSets = new IwTArray<CFilletSet>();
			foreach (CFilletSet filletSet in FilletSets)
			{
				m_savedFilletSets.Add(new CFilletSet(filletSet));
			}

			base.StartEditing();
		}

		public override void CancelEditing()
		{
			if (AreEditingExistingCommand)
			{
				// 
				// Restore the original Fillet Sets
				FilletSets.DisposeContents();
				// The saved copies move back into FilletSets. m_savedFilletSets is then only
				// reset, not disposed, because FilletSets now holds those same objects.
				FilletSets.ReSet();
				FilletSets.Append(m_savedFilletSets);
				m_savedFilletSets.ReSet();

				base.CancelEditing();
			}
		}

		public override void AcceptEditing()
		{
			if (AreEditingExistingCommand)
			{
				// The snapshot is discarded because the edited sets are being kept.
				m_savedFilletSets.DisposeContents();
				base.AcceptEditing();
			}
		}

		/// <summary>
		/// Create the actual fillet operation and store the result in resultingGraphicObject and it will be used the next time we display.
		/// </summary>
		/// <returns></returns>
		protected override GeomCommandExecutionResult ExecuteInternal()
		{
			VPGABrepObject resultBrep = ResultingGraphicObject as VPGABrepObject;
			VPGABrepObject originalBrep = OriginalGraphicObject as VPGABrepObject; 
			if (resultBrep == null || originalBrep == null)
			{
				IwAssert.Fails();
			}

			IwFilletErrorInfo errData = new IwFilletErrorInfo();
			IwBrep blendedBrep = originalBrep.Brep;
			IwBrep resultBlendedBrep = new IwBrep(originalBrep.Brep);
			resultBlendedBrep.IDMappersGenerateUniqueIDs();
			try
			{
				// This rounds edges on the copy, not the original, using every set from index 0 to
				// FilletSets.Size.
				IwFilletInterface.RoundBrepEdges(resultBlendedBrep, false, false,
					FilletSets, 0, FilletSets.Size, 1, false, false, errData );
				resultBlendedBrep.IDMappersGenerateUniqueIDs();

				// A nonzero error code leaves the resulting object unchanged, yet the method still
				// returns OPERATION_VALID.
				if (errData.m_lErrorCode == 0)
				{
					//make sure we always hide our original brep
					OriginalGraphicObject.IsVisible = false;

					// We used to just set the graphical brep to the result of the fillet.  But
					// that causes problems with later fillets and attachments.  Froyo needs to
					// collate the attachments by graph path, which in this case is the Brep3Node.   So when
					// it goes to execute an attachment after filleting, it can't find the brep node because
					// the brep we originally started with was merged with 
					// the result of the filleting.  So the filleting results don't have the same
					// brep3 path as the original brep.
					//
					// What we do instead is keep the original graphical brep now.   And merge the 
					// results of the filleting into it so we are back to only one brep node.
					VPGABrepObject resultBrepObj = ResultingGraphicObject as VPGABrepObject;
					if (resultBrepObj == null)
					{
						IwAssert.Fails();
					}
					// The copy is handed to the resulting object and is not disposed here.
					resultBrepObj.BrepExec.Brep = resultBlendedBrep;
					ResultingGraphicObject.IsVisible = true;
				}
			}
			catch
			{
				// Exceptions are swallowed. Only the copy is disposed, and the result is still
				// reported as valid.
				resultBlendedBrep.Dispose();
			}

			return new GeomCommandExecutionResult( Teltazo.VPGASubObjectCommands.GeomOperationTypes.OPERATION_VALID, GeomCommandExecutionResult.NoMessage);
		}

		/// <summary>
		/// This and any other method/property that begins with ToString are used by the reflection code to get information about commands.
		/// </summary>
		public override string ToString()
		{
			return this.GetName();
		}

		/// <summary>
		/// This and any other method/property that begin with GetName are used by the reflection code to get information about commands.
		/// </summary>
		public override string GetName()
		{
			return VPGASubObjectCommands.Resources.Strings.CommandLabels.BrepFillet;
		}
	}
}
