/*
 * A window for resizing a subdivision object by typing new X, Y and Z lengths. The constructor
 * reads the object's local bounding box into the current sizes and seeds the new lengths with the
 * same values. When uniform scaling is checked, each new-length setter rescales the other two
 * lengths by the same ratio. Apply turns the new and current sizes into per-axis scale factors and
 * sends them as a resize command. It then invalidates and repaints the object and reloads the
 * current sizes from it.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using Avalonia.Interactivity;

using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;

namespace Teltazo.AvaloniaUI
{
	public partial class ResizeObjectControl : ApplicationWindow, System.ComponentModel.INotifyPropertyChanged
	{
		#region private variables
		private VPGASubDObject m_subdivObject = null;
		private IwExtent3d m_localBoundingBox;

		/// <summary>
		/// Current bounding-box sizes, rounded to three decimals. They are the divisors for every
		/// scale ratio.
		/// </summary>
		private double m_CurrentX = 0.0;
		private double m_CurrentY = 0.0;
		private double m_CurrentZ = 0.0;
		public string CurrentXString;
		public string CurrentYString;
		public string CurrentZString;


		private Distance m_newXLength;
		private Distance m_newYLength;
		private Distance m_newZLength;
		#endregion

		// Avalonia event handler that calls the original Click handler
		private void AvaloniaEvent1(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
		{
			Apply_Click(sender, e);
		}

		#region public vars

		#region new lengths
		public Distance NewXLength
		{
			get { return m_newXLength; }
			set
			{
				m_newXLength = value;
				// Example: current X 2.0 and new X 3.0 give a ratio of 1.5, so with uniform
				// scaling a current Y of 4.0 becomes 6.0.
				double ratio = m_newXLength.DistanceInUnits / m_CurrentX;
				// IsChecked is a nullable bool, so comparing with true treats an indeterminate
				// state as unchecked.
				if (uniformScale.IsChecked == true)
				{
					// The backing fields are written directly, so the other setters' ratio logic
					// is not re-entered.
					m_newYLength = new Distance(ratio * m_CurrentY);
					m_newZLength = new Distance(ratio * m_CurrentZ);
				}

				NotifyPropertyChanged();
			}
		}

		public Distance NewYLength
		{
			get { return m_newYLength; }
			set
			{
				m_newYLength = value;
				double ratio = m_newYLength.DistanceInUnits / m_CurrentY;
				if (uniformScale.IsChecked == true)
				{
					m_newXLength = new Distance(ratio * m_CurrentX);
					m_newZLength = new Distance(ratio * m_CurrentZ);
				}
				NotifyPropertyChanged();
			}
		}

		public Distance NewZLength
		{
			get { return m_newZLength; }
			set
			{
				m_newZLength = value;
				double ratio = m_newZLength.DistanceInUnits / m_CurrentZ;
				if (uniformScale.IsChecked == true)
				{
					m_newXLength = new Distance(ratio * m_CurrentX);
					m_newYLength = new Distance(ratio * m_CurrentY);
				}
				NotifyPropertyChanged();
			}
		}
		#endregion

		#region current values
		public double CurrentX
		{
			get { return m_CurrentX; }
			set
			{
				m_CurrentX = value;
				NotifyPropertyChanged();
			}
		}

		public double CurrentY
		{
			get { return m_CurrentY; }
			set
			{
				m_CurrentY = value;
				NotifyPropertyChanged();
			}
		}

		public double CurrentZ
		{
			get { return m_CurrentZ; }
			set
			{
				m_CurrentZ = value;
				NotifyPropertyChanged();
			}
		}
		#endregion

		#endregion

		/// <summary>
		/// The markup loader's constructor: the window without an object to resize.
		/// </summary>
		public ResizeObjectControl()
		{
			this.DataContext = this;
			InitializeComponent();
		}

		public ResizeObjectControl(VPGASubDObject subDObject)
		{
			m_subdivObject = subDObject;
			this.DataContext = this;

			// The object must be set before this call, because the bounding box is read from it.
			UpdateCurrentValues();

			InitializeComponent();
			Left = GlobalCore.UICallback.NewWindowLeft();
			Top = GlobalCore.UICallback.NewWindowTop();
			Owner = GlobalCore.UICallback.GetMainWindow() as Window;
		}

		// Implement the INotifyPropertyChanged interface so the bindings know
		// when one of these variables changes in here.
		public event PropertyChangedEventHandler PropertyChanged;

		private void NotifyPropertyChanged()
		{
			// An empty property name tells bindings that all properties changed. This also
			// refreshes the two lengths changed through their fields.
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(""));
		}

		private void UpdateCurrentValues()
		{
			m_localBoundingBox = m_subdivObject.LocalBoundingBox;
			// current size values
			CurrentXString = String.Format("{0:0.000}", m_localBoundingBox.DiagonalVector.x);
			CurrentYString = String.Format("{0:0.000}", m_localBoundingBox.DiagonalVector.y);
			CurrentZString = String.Format("{0:0.000}", m_localBoundingBox.DiagonalVector.z);
			CurrentX = Convert.ToDouble(CurrentXString);
			CurrentY = Convert.ToDouble(CurrentYString);
			CurrentZ = Convert.ToDouble(CurrentZString);
			// The fields are set directly so that uniform scaling does not run and rescale the
			// other axes.
			m_newXLength = CurrentX.Inches();
			m_newYLength = CurrentY.Inches();
			m_newZLength = CurrentZ.Inches();
		}

		private void Apply_Click(object sender, RoutedEventArgs e)
		{
			ResizeAllCmd cmd = new ResizeAllCmd(m_subdivObject.SubDExec);

			// apply the new values
			IwVector3d scaleVec = new IwVector3d();
			IwAxis2Placement scaleXform = new IwAxis2Placement(IwVector3d.Zero,
													IwVector3d.UnitX, IwVector3d.UnitY);

			// A zero current size gives a factor of 1 for that axis, leaving it unscaled. For
			// example, a current size of 0 with a new length of 5 still scales by 1.
			double xratio = m_CurrentX != 0.0 ? m_newXLength.DistanceInUnits / m_CurrentX : 1.0;
			double yratio = m_CurrentY != 0.0 ? m_newYLength.DistanceInUnits / m_CurrentY : 1.0;
			double zratio = m_CurrentZ != 0.0 ? m_newZLength.DistanceInUnits / m_CurrentZ : 1.0;
			scaleVec = new IwVector3d(xratio, yratio, zratio);
			scaleXform.Scale = scaleVec;
			cmd.Transform = scaleXform;
			cmd.Send();
			m_subdivObject.Invalidate(ValidationTypes.All);
			Global.RepaintAllViews();
			// The resized object becomes the new baseline, so a later Apply scales relative to its
			// new size.
			UpdateCurrentValues();
		}
	}
}
