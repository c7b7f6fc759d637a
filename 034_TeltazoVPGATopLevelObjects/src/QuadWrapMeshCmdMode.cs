using System;
using System.ComponentModel;
using Cyborg.Core;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphics;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.GlobalFramework;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.VPGATopLevelObjects
{
	public class QuadWrapMeshCmdMode : AbstractConversionCommandMode
	{

		protected bool m_CreateRevEngSubD=true;
		protected bool m_followCurvature = true;
		protected bool m_convertTo5Sided = true;
		protected bool m_notASolid = true;
		protected double m_QuadWrapSizePercentage = 2.0;
		protected double m_creaseAngle = 0;
		protected int m_QuadWrapRefinements = 0;


		public QuadWrapMeshCmd CurrentCommand
		{
			get
			{
				return AbsConversionCmd as QuadWrapMeshCmd;
			}
			set
			{
				AbsConversionCmd = value;
			}
		}

		/// <summary>
		/// Create a reverse engineered subD
		/// </summary>
		[DialogDefaultable]
		public bool CreateRevEngSubD
		{
			get
			{
				return m_CreateRevEngSubD;
			}
			set
			{
				m_CreateRevEngSubD=value;
				NotifyPropertyChanged("CreateRevEngSubD");
			}
		}

		/// <summary>
		/// Follow the curvature of the mesh
		/// </summary>
		[DialogDefaultable]
		public bool FollowCurvature
		{
			get
			{
				return m_followCurvature;
			}
			set
			{
				m_followCurvature=value;
				NotifyPropertyChanged("FollowCurvature");
			}
		}

		/// <summary>
		/// Convert to 5 sided faces
		/// </summary>
		[DialogDefaultable]
		public bool ConvertTo5Sided
		{
			get
			{
				return m_convertTo5Sided;
			}
			set
			{
				m_convertTo5Sided=value;
				NotifyPropertyChanged("ConvertTo5Sided");
			}
		}

		/// <summary>
		/// The result is not a solid
		/// </summary>
		[DialogDefaultable]
		public bool NotASolid
		{
			get
			{
				return m_notASolid;
			}
			set
			{
				m_notASolid=value;
				NotifyPropertyChanged("NotASolid");
			}
		}

		/// <summary>
		/// Quad size as a percentage
		/// </summary>
		[DialogDefaultable]
		public double QuadWrapSizePercentage
		{
			get
			{
				return m_QuadWrapSizePercentage;
			}
			set
			{
				if (m_QuadWrapSizePercentage!=value)
				{
					// Values below 0.05 are clamped to 0.05, and the clamp runs only after the
					// inequality test, so setting 0.01 twice raises a notification both times.
					if (value<0.05)
						value=0.05;
					m_QuadWrapSizePercentage=value;
					NotifyPropertyChanged("QuadWrapSizePercentage");
				}
			}
		}

		/// <summary>
		/// Quad size as an absolute value
		/// </summary>
		[DialogDefaultable]
		public double QuadWrapSizeAbsolute
		{
			// This reads and writes the same field as QuadWrapSizePercentage, so both properties
			// always show one value and only the event name differs.
			get
			{
				return m_QuadWrapSizePercentage;
			}
			set
			{
				if (m_QuadWrapSizePercentage!=value)
				{
					if (value<0.05)
						value=0.05;
					m_QuadWrapSizePercentage=value;
					NotifyPropertyChanged("QuadWrapSizeAbsolute");
				}
			}
		}

		/// <summary>
		/// Crease angle in degrees
		/// </summary>
		[DialogDefaultable]
		public double CreaseAngle
		{
			get
			{
				return m_creaseAngle;
			}
			set
			{
				if (m_creaseAngle!=value)
				{
					// The crease angle is also clamped to at least 0.05 degrees, although the
					// field starts at 0 and only becomes nonzero through this setter or when an
					// existing command is edited.
					if (value<0.05)
						value=0.05;
					m_creaseAngle=value;
					NotifyPropertyChanged("CreaseAngle");
				}
			}
		}

		/// <summary>
		/// Number of refinements
		/// </summary>
		[DialogDefaultable]
		public int QuadWrapRefinements
		{
			get
			{
				return m_QuadWrapRefinements;
			}
			set
			{
				if (m_QuadWrapRefinements!=value)
				{
					// A negative refinement count is stored as 0.
					if (value<0)
						value=0;
					m_QuadWrapRefinements=value;
					NotifyPropertyChanged("QuadWrapRefinements");
				}
			}
		}

		public QuadWrapMeshCmdMode(IwTArray<VPGAMeshObject> meshObjs, QuadWrapMeshCmd optExistingBrepFromSubDCommand)
		{
			//extract the parameters from the existing command if editing
			CurrentCommand=optExistingBrepFromSubDCommand;
			// With no existing command a new one is built from the meshes; otherwise the fields
			// are seeded from that command and it is opened for editing.
			if (CurrentCommand==null)
			{
				//creating a new command
				CurrentCommand = new QuadWrapMeshCmd(meshObjs);
            } else
			{
                m_CreateRevEngSubD=optExistingBrepFromSubDCommand.CreateRevEngSubD;				
                m_QuadWrapSizePercentage=optExistingBrepFromSubDCommand.QuadWrapPercentage;
                m_QuadWrapRefinements=optExistingBrepFromSubDCommand.QuadWrapRefinements;
                m_notASolid=optExistingBrepFromSubDCommand.NotASolid;
                m_followCurvature=optExistingBrepFromSubDCommand.FollowCurvature;
                m_convertTo5Sided=optExistingBrepFromSubDCommand.ConvertTo5Sided;
				// The command keeps the angle as an Angle, while the mode keeps plain degrees.
				m_creaseAngle=optExistingBrepFromSubDCommand.CreaseAngle.InDegrees();
				CurrentCommand.StartEditing();
			}
			// Subscribing only after the fields are seeded means the seeding itself triggers no
			// update.
			PropertyChanged += OnPropertyChange;//this is added so if there is a property change the command will run
		}
		/// <summary>
		/// OnPropertyChange
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="propChangeArg"></param>
		public void OnPropertyChange(object sender, PropertyChangedEventArgs propChangeArg)
		{
			// Every property pushes the whole parameter set, so the command never holds a mix of
			// old and new values.
			if (propChangeArg.PropertyName=="QuadWrapSizePercentage" ||
				propChangeArg.PropertyName == "QuadWrapSizeAbsolute" ||
				propChangeArg.PropertyName=="CreaseAngle" ||
				propChangeArg.PropertyName == "FollowCurvature" ||
				propChangeArg.PropertyName == "ConvertTo5Sided" ||
				propChangeArg.PropertyName=="NotASolid" ||
				propChangeArg.PropertyName=="CreateRevEngSubD" ||
				propChangeArg.PropertyName=="QuadWrapRefinements")
			{
				CurrentCommand.CreateRevEngSubD=CreateRevEngSubD;				
				CurrentCommand.QuadWrapPercentage=QuadWrapSizePercentage;
				CurrentCommand.CreaseAngle=new Angle(AngleUnits.Degrees, CreaseAngle);
				CurrentCommand.QuadWrapRefinements=QuadWrapRefinements;
				CurrentCommand.FollowCurvature = FollowCurvature;
				CurrentCommand.ConvertTo5Sided = ConvertTo5Sided;
				CurrentCommand.NotASolid=NotASolid;
				UpdateCommand();
			}
		}
		/// <summary>
		/// SaveParametersAsDefault
		/// </summary>
		public override void SaveParametersAsDefault()
		{
			// These key strings are what the defaults are stored under, and changing one loses any
			// value already saved under the old name.
			Global.AddCommandDialogDefault("QuadWrapMeshCmd.QuadWrapRefinements", QuadWrapRefinements);
			Global.AddCommandDialogDefault("QuadWrapMeshCmd.QuadSizePercentage", QuadWrapSizePercentage);
			Global.AddCommandDialogDefault("QuadWrapMeshCmd.CreaseAngle", CreaseAngle);
			Global.AddCommandDialogDefault("QuadWrapMeshCmd.CreateRevEndSubD", CreateRevEngSubD);
			Global.AddCommandDialogDefault("QuadWrapMeshCmd.FollowCurvature", FollowCurvature);
			Global.AddCommandDialogDefault("QuadWrapMeshCmd.ConvertTo5Sided", ConvertTo5Sided);
			Global.AddCommandDialogDefault("QuadWrapMeshCmd.NotASolid", NotASolid);
		}

		/// <summary>
		/// PreviewCommandOn
		/// </summary>
		public override void PreviewCommandOn()
		{
            // Crease edge strings are built, and open edges shown, before the base preview runs
            // the command.
            CreateEdgeStrings();

            base.PreviewCommandOn(); //this actually executes the command to show a preview
		}

		public void CreateEdgeStrings()
		{
			foreach (VPGAMeshObject meshObj in CurrentCommand.GetInputMeshObjects())
			{
				if (meshObj != null)
				{
					// This uses a fixed 60 rather than the CreaseAngle property.
					meshObj.Mesh.CreateCreaseEdgeStrings(60);
                    meshObj.Invalidate();
                    meshObj.HideEdges = false;
                    meshObj.DisplayOpenEdge = true;
                }
			}
		}

		public void UpdateCommand()
		{
			// The command is only sent while preview is on; the views are repainted either way.
			if (PreviewCommand)
			{	
				CurrentCommand.FollowCurvature=FollowCurvature;
				CurrentCommand.CreateRevEngSubD=CreateRevEngSubD;				
				CurrentCommand.QuadWrapPercentage=QuadWrapSizePercentage;
				CurrentCommand.CreaseAngle=new Angle(AngleUnits.Degrees, CreaseAngle);
				CurrentCommand.QuadWrapRefinements=QuadWrapRefinements;
				CurrentCommand.NotASolid=NotASolid;
			
				//turn off the user interface while command is being sent
				Global.CommandModeController.UIActionsTurnedOff=true;
				try
				{
					//executes the command to show a preview
					CurrentCommand.Send();
					CurrentCommand.NotifyForward();
				}
				finally
				{
					//reset the user interface flag, so the user can do stuff
					Global.CommandModeController.UIActionsTurnedOff=false;
				}
			}
			Global.RepaintAllViews();
		}

		public override void PauseMode()
		{
			IwAssert.Message("Pause Mode");
			//non-active mode in stack
		}

		/// <summary>
		/// BeginMode
		/// </summary>
		public override void BeginMode()
		{
			base.BeginMode();
			//reset the current command
			CurrentCommand.CreateRevEngSubD=CreateRevEngSubD;			
			CurrentCommand.QuadWrapPercentage=QuadWrapSizePercentage;
			CurrentCommand.QuadWrapRefinements=QuadWrapRefinements;
			CurrentCommand.FollowCurvature=FollowCurvature;
			CurrentCommand.ConvertTo5Sided=ConvertTo5Sided;
			CurrentCommand.NotASolid=NotASolid;			
			// base.BeginMode runs both before and after the parameters are pushed.
			base.BeginMode();
			//change object properties to this command mode
			UICallback.SetPropertyGridObject(this);
			Global.RepaintAllViews();
		}
		/// <summary>
		/// EndMode
		/// </summary>
		/// <param name="cancelCommand"></param>
		public override void EndMode(bool cancelCommand = false)
		{
			// The base always receives false, whatever cancelCommand is.
			base.EndMode(false);
			//open the results for editing
			if (!cancelCommand)
			{
                // On accept the resulting subD object, when there is one, is opened for editing.
                VPGASubDObject newobj = CurrentCommand.ResultingSubDObject;
                 
                if (newobj != null)
                    newobj.Edit();
			}
			//repaint the views
			Global.RepaintAllViews();
		}

		public override string ToString()
		{
			return "Quad Wrap Mesh Command Mode";
		}
	}
}
