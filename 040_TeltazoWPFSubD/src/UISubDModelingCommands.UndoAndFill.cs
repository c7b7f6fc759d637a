/*
 * Handles the SubD and modeling ribbon actions on the active SubD object: undo and redo, ending
 * command modes, sewing, filling lamina loops, subdividing around holes, resizing, coplanar edge
 * removal, face groups, topology cleanup, edge spinning and hiding faces. Most handlers follow one
 * pattern: return if SubdObject is null, build a topology command against SubdExecutive and call
 * Send, then invalidate the object with kAllInvalid and repaint every view so the display is
 * rebuilt from the changed control mesh. Other handlers instead push an interactive command mode
 * onto the object's CommandModeManager, or open a control window and leave the work to it. Each
 * RibbonCommand property creates its command on the first get and caches it in a static field, so
 * later gets return the same instance.
 */
namespace Teltazo.WPFSubD 
{
    using System;
    using System.Windows;
    using System.Windows.Input;

    using Teltazo.CoreSubD.SubDSolid;
    using Teltazo.CoreSubD.SubDCommandModes;
    using Teltazo.VPGATopLevelObjects;
    using Teltazo.VPGAGraphics.Edit;
    using Teltazo.VPGAGraphManager;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.VPGASubObjectCommands;
    using Teltazo.VPGASubObjectCommands.Resources.Strings;

    using ActiproSoftware.Windows.Controls.Ribbon.Input;
    using Teltazo.SolidsSharp.Polygon;

    /// <summary> All commands for the SubD module and Modeling module. </summary>
    public partial class UISubDModelingCommands
    {
        #region Insert After From Mesh Pick Changes To SubD

        /// <summary> Call back for Mesh Insert After. </summary>
        /// <param name="go"> the picked object to insert. </param>
        /// <param name="donePicking"> tells the caller if we are done picking or not. </param>
        public static void GeomInsertAfterPick(Teltazo.VPGAGraphManager.Node go, out bool donePicking)
        {
            // donePicking is false on every path, including when the picked node is not a SubD
            // object, so this callback never reports that picking is finished.
            donePicking = false;
            VPGASubDObject subD = go as VPGASubDObject;
            if (null != subD)
            {
                // Inverting the current SubD object's placement and applying it to the picked
                // object's placement gives the picked object's frame relative to the current
                // object, which is the frame its mesh must be in before it is inserted there.
                IwAxis2Placement subDThis = SubdObject.NodePlacement.Invert();
                IwAxis2Placement subDCyl = subD.NodePlacement;
                IwAxis2Placement axis2 = subDThis.TransformAxis2Placement(subDCyl);

                // The picked object's control mesh is transformed in place with that relative
                // placement and its scale, and only then handed to TopoInsertCmd, which is sent
                // through AbsExecutive.
                IwPolyBrep polyBrep = subD.SubDExec.ControlMesh;
                polyBrep.Transform(axis2, axis2.Scale);
                TopoInsertCmd topoInsert = new TopoInsertCmd(AbsExecutive, polyBrep);
                topoInsert.Send();

                // SubdObject is read into a local before the selection is cleared and the picked
                // node is disposed, so the later invalidate goes to the object that received the
                // mesh.
                VPGASubDObject drpobj = SubdObject;

                Global.OpenContext.ObjectExec.ClearSelection();
                // The picked node is disposed once its mesh has been inserted, so the picked
                // object is used up by the insert.
                go.Dispose();

                drpobj.Invalidate(ValidationTypes.kAllInvalid);
                Global.RepaintAllViews();
            }
            return;
        }

        #endregion

        #region EndCommand

        /// <summary>
        /// Disabling editing is delegated entirely to the UI callback; there is no check on the
        /// current object or mode.
        /// </summary>
        public static void EndEditing(object sender, ExecutedRoutedEventArgs e)
        {
	                GlobalFramework.UICallback.DisableEditing();
        }

        /// <summary> Command boilerplate. </summary>
        public static RibbonCommand EndCommandCommand
        {
            get
            {
                if (endCommandCommand == null)
                {
                    // The same image path is passed for both image arguments of this command.
                    endCommandCommand = new RibbonCommand("EndCommandCommand"
	                                                      , typeof(ActiproSoftware.Windows.Controls.Ribbon.Ribbon)
	                                                      , CommandLabels.EndCommand
	                                                      , "pack://application:,,,/Cyborg3D;component/Resources/End_Editing_24.png"
	                                                      , "pack://application:,,,/Cyborg3D;component/Resources/End_Editing_24.png"
	                                                      , CommandStrings.UISubDMod_Tip_EndCommand);
                }
                return endCommandCommand;
            }
        }

        /// <summary> Command Callback. </summary>
        /// <param name="sender"> Source of Event. </param>
        /// <param name="e"> Event Arguments. </param>
        public static void EndCommand(object sender, ExecutedRoutedEventArgs e)
        {
            // Acts only when the current command mode is a VPGACommandModeDistributor; any other
            // mode makes this handler do nothing.
            VPGACommandModeDistributor distribCommandMode = Global.CommandModeController.CurrentCommandMode as VPGACommandModeDistributor;

            if (null != distribCommandMode)
            {
                // The top mode is removed only when the stack holds more than one mode, so the
                // bottom mode always stays. Example: a stack of 2 drops to 1; a stack of 1 is left
                // as it is.
                if (1 < distribCommandMode.CommandModeMgr.CommandModeStack.Count)
                {
                    distribCommandMode.RemoveCurrentMode(false);
                }
            }
        }

        #endregion

        #region Undo Command

        /// <summary> Undo command boilerplate. </summary>
        public static RibbonCommand GeomUndoCommand
        {
            get
            {
                if (undoCommand == null)
                {
                    undoCommand = new RibbonCommand("UndoCommand"
                                                  , typeof (ActiproSoftware.Windows.Controls.Ribbon.Ribbon)
                                                  , CommandLabels.Undo
                                                  , "pack://application:,,,/Cyborg3D;component/Resources/S_Undo_32.png"
                                                  , "pack://application:,,,/Cyborg3D;component/Resources/S_Undo_24.png"
                                                  , CommandStrings.UISubDMod_Tip_Undo);
                }
                return undoCommand;
            }
        }

        /// <summary> Command Callback. </summary>
        /// <param name="sender"> Source of Event. </param>
        /// <param name="e"> Event Arguments. </param>
        public static void GeomObjectUndo(object sender, ExecutedRoutedEventArgs e)
        {
            // With no GeomObject nothing happens, not even a repaint.
            if (null != GeomObject)
            {
                GeomObject.Undo();
                // IconsNeedUpdate is set after the undo so icons that depend on the history state
                // refresh; the repaint then shows the restored geometry.
                AbstractExecutive.IconsNeedUpdate = true;
                Global.RepaintAllViews();
            }
        }

        #endregion

        #region Redo Command

        /// <summary> Redo command boilerplate. </summary>
        public static RibbonCommand GeomRedoCommand
        {
            get
            {
                if (redoCommand == null)
                {
                    redoCommand = new RibbonCommand("RedoCommand"
                                                  , typeof (ActiproSoftware.Windows.Controls.Ribbon.Ribbon)
                                                  , CommandLabels.Redo
                                                  , "pack://application:,,,/Cyborg3D;component/Resources/S_Redo_32.png"
                                                  , "pack://application:,,,/Cyborg3D;component/Resources/S_Redo_24.png"
                                                  , CommandStrings.UISubDMod_Tip_Redo);
                }
                return redoCommand;
            }
        }

        /// <summary> Command Callback. </summary>
        /// <param name="sender"> Source of Event. </param>
        /// <param name="e"> Event Arguments. </param>
        public static void GeomObjectRedo(object sender, ExecutedRoutedEventArgs e)
        {
            if (null != GeomObject)
            {
                // Mirrors GeomObjectUndo: the same null check, icon flag and repaint, but stepping
                // forward in the history.
                GeomObject.Redo();
                AbstractExecutive.IconsNeedUpdate = true;
                Global.RepaintAllViews();
            }
        }

        #endregion

        #region CollapseCommandStack

        /// <summary> Command boilerplate. </summary>
        public static RibbonCommand CollapseCommandStackCommand
        {
            get
            {
                if (collapseCommandStackCommand == null)
                {
                    collapseCommandStackCommand =
	                    new RibbonCommand("CollapseCommandStack", typeof (ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
		                                   CommandLabels.CollapseCommandStack,
		                                                      "pack://application:,,,/Cyborg3D;component/Resources/Undo_24.png",
		                                                      "pack://application:,,,/Cyborg3D;component/Resources/Undo_24.png",
		                                                      CommandStrings.UISubDMod_Tip_CollapseCmdStack);
                }
                return collapseCommandStackCommand;
            }
        }
        /// <summary> Callback for Function. </summary>
        /// <param name="sender"> Source of Event. </param>
        /// <param name="e"> Event Arguments. </param>
        public static void CollapseCommandStack(object sender, ExecutedRoutedEventArgs e)
        {
            // Unlike most handlers here, this has no null check on the current object; the command
            // goes straight through AbsExecutive.
            new CollapseCommandStackCommand(AbsExecutive).Send();
        }
        
        #endregion

        #region Constraint Offset

        public static void SubDConstraintOffset(object sender, ExecutedRoutedEventArgs e)
        {
            if (null == SubdObject) return;

            // Pushes the constraint offset mode by type, so the manager creates the mode and the
            // user's interaction happens there rather than in this handler.
            SubdObject.CommandModeManager.PushCommandMode<VPGAConstraintOffsetCmdMode>();
        }

        #endregion

        #region Sew

        public static void SubDSew(object sender, ExecutedRoutedEventArgs e)
        {
            if (null == SubdObject) return;

            // Sewing is sent at once with no input from this handler; whatever the command sews
            // comes from the executive's own state. The invalidate and repaint afterwards refresh
            // the display.
            new TopoSewCmd(SubdExecutive).Send();
    
            SubdObject.Invalidate(ValidationTypes.kAllInvalid);
            Global.RepaintAllViews();
        }

        #endregion

        #region SewSelect

        public static void SubDSewSelected(object sender, ExecutedRoutedEventArgs e)
        {
            if (null == SubdObject) return;

            // Unlike SubDSew, this pushes an interactive mode, so the sew runs later from that
            // mode and not from this handler.
            SubdObject.CommandModeManager.PushCommandMode<VPGASewSelectedCmdMode>();
        }

        #endregion

        #region Quad Fill Laminal Loops

        /// <summary> Quad fill the selected edge loops. </summary>
        public static void SubDQuadFillLaminaLoops( object sender, ExecutedRoutedEventArgs e )
        {
            if ( null == SubdObject ) return;

            // The quad fill command is configured before Send; its flags are read when it runs.
            TopoQuadFillLaminaLoopsCmd topoQuadFill = new TopoQuadFillLaminaLoopsCmd(SubdExecutive);

            // ForceIgnoreMesh is true here and false in SubDSmartFillLaminaLoops, which is the
            // only setting that separates the two fills apart from the license check.
            topoQuadFill.ForceIgnoreMesh = true;
            // A licensed precision modeler product always triangulates; the triangle count below
            // can only turn Triangulate on, never off.
            if (Global.PlatformSettings.IsProductLicensed(PlatformSettings.StandaloneProductBitFlags.kCybPrecisionModeler))
            {
                topoQuadFill.Triangulate = true;
            }

            IwTArray<IwPolyFace> polyFaces =  SubdObject.SubDExec.ControlMesh.GetPolyFaces();
            int triCount = 0;

            // Counts faces with exactly three edges in the current control mesh to decide whether
            // the mesh is mostly triangles.
            for (int i = 0; i < polyFaces.Size; ++i)
            {
                if (3 == polyFaces [i].GetNumberOfPolyEdges())
                {
                    ++triCount;
                }
            }
            // Integer division makes this a strict majority. Example: 10 faces with 6 triangles
            // gives 6 > 5, so it triangulates, while 5 triangles does not; 7 faces gives 7/2 = 3,
            // so 4 triangles is enough. An empty mesh gives 0 > 0, which is false.
            if ( triCount > polyFaces.Size / 2 )
            {
                topoQuadFill.Triangulate = true;
            }
            
            topoQuadFill.Send();

            SubdObject.Invalidate(ValidationTypes.kAllInvalid);
            Global.RepaintAllViews();
        }

        #endregion

        #region Smart Fill Laminal Loops

        /// <summary> Quad fill the selected edge loops. </summary>
        public static void SubDSmartFillLaminaLoops( object sender, ExecutedRoutedEventArgs e )
        {
            if ( null == SubdObject ) return;

            TopoQuadFillLaminaLoopsCmd topoQuadFill = new TopoQuadFillLaminaLoopsCmd(SubdExecutive);

            // ForceIgnoreMesh is false and there is no license check, so here Triangulate is set
            // only by the triangle majority rule.
            topoQuadFill.ForceIgnoreMesh = false;
            IwTArray<IwPolyFace> polyFaces =  SubdObject.SubDExec.ControlMesh.GetPolyFaces();
            int triCount = 0;

            for (int i = 0; i < polyFaces.Size; ++i)
            {
                if (3 == polyFaces [i].GetNumberOfPolyEdges())
                {
                    ++triCount;
                }
            }
            // The same majority test as the quad fill: triangulate when more than half of the
            // control mesh faces are triangles.
            if ( triCount > polyFaces.Size / 2 )
            {
                topoQuadFill.Triangulate = true;
            }
            
            topoQuadFill.Send();

            SubdObject.Invalidate(ValidationTypes.kAllInvalid);
            Global.RepaintAllViews();
        }

        #endregion

        #region Face Fill Laminal Loops

		/// <summary> Face fill the selected edge loops. </summary>
		public static void SubDFaceFillLaminaLoops( object sender, ExecutedRoutedEventArgs e )
		{
			if ( null == SubdObject ) return;

			// The face fill is sent with its default settings; the triangle check used by the
			// other two fills is not applied.
			TopoFaceFillLaminaLoopsCmd topoFaceFill = new TopoFaceFillLaminaLoopsCmd(SubdExecutive);

			IwTArray<IwPolyFace> polyFaces =  SubdObject.SubDExec.ControlMesh.GetPolyFaces();
            
			topoFaceFill.Send();

			SubdObject.Invalidate(ValidationTypes.kAllInvalid);
			Global.RepaintAllViews();
		}

		#endregion

		#region Unsew

		public static void SubDUnSewSelected(object sender, ExecutedRoutedEventArgs e)
		{
			// The handler goes on if either a SubD object or a mesh object is present, and the
			// unsew is still sent through SubdExecutive.
			if ( null == SubdObject && null == MeshObject ) return;

			new TopoUnSewSelectedCmd( SubdExecutive ).Send();
	    
			// GeomObject, not SubdObject, is invalidated here, and only when it is non-null; the
			// views are repainted in either case.
			if ( null != GeomObject )
			{
					GeomObject.Invalidate( ValidationTypes.kAllInvalid );
			}
			Global.RepaintAllViews();
			
		}

		#endregion

		#region Subdivide Around Hole

		/// <summary> Subdivide around the selected hole. </summary>
		public static void SubdivideAroundHole(  object sender, ExecutedRoutedEventArgs e )
		{
			if ( null == SubdObject ) return;

			// The subdivision is sent with no extra settings, then the SubD object is refreshed as
			// in the other topology handlers.
			new SubdivideAroundHoleCmd(SubdExecutive).Send();

			SubdObject.Invalidate(ValidationTypes.kAllInvalid);
			Global.RepaintAllViews();
		}

		/// <summary> Command boilerplate. </summary>
		public static RibbonCommand SubdivideAroundHoleCommand
		{
			get
			{
				if (subdivideAroundHoleCommand == null)
				{
					// This command reuses the smart fill images.
					subdivideAroundHoleCommand = new RibbonCommand("SubdivideAroundHoleCommand"
												  , typeof (ActiproSoftware.Windows.Controls.Ribbon.Ribbon)
												  , CommandLabels.SubdivideAroundHole
												  , "pack://application:,,,/Cyborg3D;component/Resources/S_SmartFill_32.png"
												  , "pack://application:,,,/Cyborg3D;component/Resources/S_SmartFill_24.png"
												  , CommandStrings.UISubDMod_Tip_SubdivideAroundHole);
				}
				return subdivideAroundHoleCommand;
			}
		}

		#endregion

		#region Quad Fill

        /// <summary> Fill the selected face loops. </summary>
        public static void SubDLaminaQuadFill(  object sender, ExecutedRoutedEventArgs e )
        {
            if ( null == SubdObject ) return;

            // Sends a plain TopoQuadFillCmd, which is a different command type from the lamina
            // loop fills above.
            new TopoQuadFillCmd(SubdExecutive).Send();

            SubdObject.Invalidate(ValidationTypes.kAllInvalid);
            Global.RepaintAllViews();
        }

        /// <summary> Command boilerplate. </summary>
        public static RibbonCommand SubDSmartFillCommand
        {
            get
            {
                // The instance for SubDSmartFillCommand is cached in the subDQuadFillCommand
                // field.
                if (subDQuadFillCommand == null)
                {
                    subDQuadFillCommand = new RibbonCommand("SubDSmartFillCommand"
                                                  , typeof (ActiproSoftware.Windows.Controls.Ribbon.Ribbon)
                                                  , CommandLabels.SubDSmartFill
                                                  , "pack://application:,,,/Cyborg3D;component/Resources/S_SmartFill_32.png"
                                                  , "pack://application:,,,/Cyborg3D;component/Resources/S_SmartFill_24.png"
                                                  , CommandStrings.UISubDMod_Tip_SubDSmartFill);
                }
                return subDQuadFillCommand;
            }
        }

        #endregion

        #region Resize

        public static void ResizeObject(object sender, ExecutedRoutedEventArgs e)
        {
            if ( null == SubdObject ) return;

            // Opens a resize control bound to the current SubD object; the handler ends after
            // Show, and any change is made through the control.
            ResizeObjectControl resizeControl = new ResizeObjectControl(SubdObject);
            resizeControl.Show();
        }

        public static void RepositionObject( object sender, ExecutedRoutedEventArgs e )
        {
            if ( null == SubdObject ) return;

            // Works like ResizeObject but opens a reposition control; there is no ribbon command
            // property for it here.
            RepositionObjectControl repositionControl = new RepositionObjectControl(SubdObject);
            repositionControl.Show();
        }

        /// <summary> Command boilerplate. </summary>
        public static RibbonCommand ResizeObjectCommand
        {
            get
            {
                if (resizeObjectCommand == null)
                {
                    resizeObjectCommand = new RibbonCommand("ResizeObjectCommand"
                                                  , typeof (ActiproSoftware.Windows.Controls.Ribbon.Ribbon)
                                                  , CommandLabels.ResizeObject
                                                  , "pack://application:,,,/Cyborg3D;component/Resources/S_Resize_32.png"
                                                  , "pack://application:,,,/Cyborg3D;component/Resources/S_Resize_24.png"
                                                  , CommandStrings.UISubDMod_Tip_ResizeObject);
                }
                return resizeObjectCommand;
            }
        }

        #endregion

        #region Coplanar Edge Removal

        /// <summary> Command boilerplate. </summary>
        public static RibbonCommand CoPlanarEdgeRemovalCommand
        {
            get
            {
                if (coPlanarEdgeRemovalCommand == null)
                {
                    // Uses a shorter constructor than the other commands: null and an empty string
                    // for the image arguments and no tooltip argument.
                    coPlanarEdgeRemovalCommand = new RibbonCommand("CoplanarEdgeRemovalCommand"
                                                  , typeof (ActiproSoftware.Windows.Controls.Ribbon.Ribbon)
                                                  , CommandLabels.CoplanarEdgeRemoval
                                                   , (string)null
                                                   , "");

                }
                return coPlanarEdgeRemovalCommand;
            }
        }


        /// <summary> Command Callback. </summary>
        /// <param name="sender"> Source of Event. </param>
        /// <param name="e"> Event Arguments. </param>
        public static void CoPlanarEdgeRemoval(object sender, ExecutedRoutedEventArgs e)
        {
			// The edit is made directly on the control mesh instead of through a sent command.
			if ( null == SubdObject ) return;
			VPGASubDObject theItem = SubdObject;
			IwPolyBrep theMesh = SubdObject.SubDExec.ControlMesh;

			// Removing coplanar edges changes the mesh's faces and edges, so the ID mappers
			// regenerate unique IDs afterwards, before the object is updated.
			theMesh.RemoveCoPlanarEdges();
			theMesh.IDMappersGenerateUniqueIDs();
			// ForceFullUpdate(true) is used here in place of the Invalidate call that the other
			// handlers make.
			theItem.ForceFullUpdate( true );
			Global.RepaintAllViews();
		}
        #endregion

		#region FaceGroups

        public static void DefineFaceGroup(object sender, ExecutedRoutedEventArgs e)
        {
            if ( null == SubdObject ) return;

			// The highest face material ID on the reference mesh is found so the boundary command
			// knows where the reference IDs end. It starts at 0, so a missing reference mesh, an
			// empty ID array or all-negative IDs all give 0. Example: IDs {2, 7, 4} give 7.
			VPGAMeshObject referenceMesh = SubdObject.ReferenceGeometry as VPGAMeshObject;
			int maxReferenceMeshID = 0;
			if (null != referenceMesh )
			{
				IwTArray<int> referenceMeshIDs = referenceMesh.Mesh.FaceMaterialIDs;
				for (int mapperIndex = 0; mapperIndex < referenceMeshIDs.Size; ++mapperIndex)
				{
					if (maxReferenceMeshID < referenceMeshIDs[mapperIndex])
					{
						maxReferenceMeshID = referenceMeshIDs[mapperIndex];
					}
				}
			}
			SurfaceBoundaryCmd boundaryCmd = new SurfaceBoundaryCmd(SubdExecutive);
			// The value must be set before Send, since the command reads it when it runs.
			boundaryCmd.MaxReferenceMeshID = maxReferenceMeshID;
            PolyFaceSelection faces = SubdExecutive.CurrentSelection as PolyFaceSelection;
			IwTArray<int> faceIndices = (null != faces) ? faces.GetSelectedFaces() : null;

            // ClearBoundaries false makes this call define a boundary from the current state
            // rather than clear boundaries.
            boundaryCmd.ClearBoundaries = false;
            boundaryCmd.Send();

            // Hidden edges are turned back on after a group is defined; if edges were already
            // shown, nothing changes.
            if (SubdObject.HideEdges)
            {
                SubdObject.HideEdges = false;
            }

            // The boundary update list is added only after the command has run, so it reflects the
            // new boundary.
            GlobalFramework.UICallback.AddBoundaryUpdateList();
            SubdObject.Invalidate( ValidationTypes.kAllInvalid );
            Global.RepaintAllViews();

            return;
        }

        public static void ClearAllFaceGroups(object sender, ExecutedRoutedEventArgs e)
        {
            if ( null == SubdObject ) return;
			// ClearBoundaries with ClearSelectedBoundaries false clears every boundary, and the
			// update list is then deleted with true; ClearFaceGroups uses the opposite values of
			// both flags.
			new SurfaceBoundaryCmd(SubdExecutive)
			{ ClearBoundaries = true, ClearSelectedBoundaries = false }.Send();

            GlobalFramework.UICallback.DeleteBoundaryUpdateList(true);
            SubdObject.Invalidate( ValidationTypes.kAllInvalid );
            Global.RepaintAllViews();

            return;
        }

        public static void ClearFaceGroups(object sender, ExecutedRoutedEventArgs e)
        {
            if ( null == SubdObject ) return;
			// ClearSelectedBoundaries true limits the clear to the selected boundaries, and the
			// update list is deleted with false to match.
			new SurfaceBoundaryCmd(SubdExecutive)
			{ ClearBoundaries = true, ClearSelectedBoundaries = true }.Send();

            GlobalFramework.UICallback.DeleteBoundaryUpdateList(false);
            SubdObject.Invalidate( ValidationTypes.kAllInvalid );
            Global.RepaintAllViews();

            return;
        }
		#endregion

        #region SubD Topo Cleanup

        public static void SubDTopoCleanup( object sender, ExecutedRoutedEventArgs e )
        {
            if ( null == SubdObject ) return;

            // The cleanup is sent with default settings, then the object is invalidated and views
            // repainted as in the other topology handlers.
            new TopoCleanupCmd(SubdExecutive).Send();

            SubdObject.Invalidate(ValidationTypes.kAllInvalid);
            Global.RepaintAllViews();
        }

        /// <summary> Command boilerplate. </summary>
        public static RibbonCommand SubDTopoCleanupCommand
        {
            get
            {
                if (subDTopoCleanupCommand == null)
                {
                    subDTopoCleanupCommand = new RibbonCommand("SubDTopoCleanupCommand"
                                                  , typeof (ActiproSoftware.Windows.Controls.Ribbon.Ribbon)
                                                  , CommandLabels.SubDTopoCleanup
                                                  , "pack://application:,,,/Cyborg3D;component/Resources/RotateEdge_32.png"
                                                  , "pack://application:,,,/Cyborg3D;component/Resources/RotateEdge_32.png"
                                                  , CommandStrings.UISubDMod_Tip_CleanupTopology);
                }
                return subDTopoCleanupCommand;
            }
        }

        #endregion

        #region SubD Spin Edge Command

        public static RibbonCommand SubDSpinEdgeCommand
        {
            get
            {
                if (subDSpinEdgeCommand == null)
                {
                    // The same 32-pixel image is used for both image arguments of this command.
                    subDSpinEdgeCommand = new RibbonCommand("SubDSpinEdgeCommand", typeof (ActiproSoftware.Windows.Controls.Ribbon.Ribbon),
						CommandLabels.SubDSpinEdge, "pack://application:,,,/Cyborg3D;component/Resources/quadizeSelected_32.png",
						"pack://application:,,,/Cyborg3D;component/Resources/quadizeSelected_32.png", CommandStrings.UISubDMod_Tip_SubDSpinEdge);
                }
                return subDSpinEdgeCommand;
            }
        }

        /// <summary> Handle execution of the command. </summary>
        /// <param name="sender"> The sender. </param>
        /// <param name="e"> The event args. </param>
        public static void SubDSpinEdge(object sender, ExecutedRoutedEventArgs e)
        {
            // The only handler in this group with a braced null check; its behaviour is the same
            // early return.
            if (null == SubdObject)
            {
                return;
            }
            new SpinEdgeCmd(SubdExecutive).Send();

            SubdObject.Invalidate(ValidationTypes.kAllInvalid);
            Global.RepaintAllViews();
        }

        #endregion

        /// <summary>
        /// Hiding faces has no ribbon command property here; the handler only sends the hide
        /// command and refreshes the object and views.
        /// </summary>
        public static void SubDHideFaces(object sender, ExecutedRoutedEventArgs e)
        {
            if ( null == SubdObject ) return;

            new TopoHideFacesCmd(SubdExecutive).Send();

            SubdObject.Invalidate(ValidationTypes.kAllInvalid);
            Global.RepaintAllViews();
        }
    }
}
