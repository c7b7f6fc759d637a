/*
 * Routes SolidWorks document events for part and assembly documents into the add-in's subdivision
 * editor. A feature-edit request on an unsuppressed BaseBody or RefSurface feature loads the
 * add-in context if needed and starts editing. While editing, selection pre-notify admits only the
 * entity types allowed by the static DocumentEventHandler.SelectionFilter and denies all others.
 * Post-notify then clears a plane filter back to None and runs the matching command. The part
 * handler also creates one DocViewHandler per model view and warns on save during editing; the
 * assembly handler tracks the in-context edit target and attaches handlers to components as they
 * resolve. A small checkbox control and an undo hook that forwards SolidWorks undo to the editor
 * complete the code.
 */
using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGASubObjectCommands.Resources.Strings;

using WPFCommon.GlobalFramework;
using Teltazo.VPGASubObjectCommands.GlobalFramework;

using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using System.Drawing;
using System.Windows;
using SolidsApplications;
using System.Windows.Controls;
using Teltazo.VPGAGraphicsClient;

namespace SolidWorksImporter
{
  /// <summary>
  /// Event handler called by attached part model document.
  /// </summary>
  public class PartEventHandler : DocumentEventHandler
  {
    /// <summary>
    /// Same object as the base-class document, typed as a part; the constructor's cast throws
    /// InvalidCastException if a non-part ModelDoc2 is passed in.
    /// </summary>
    private PartDoc doc;

    #region Exposed Properties
    /// <summary>
    /// Read through userAddin on every access, so it always reflects the add-in's current editor;
    /// it can be null, which the selection handlers check first.
    /// </summary>
    private SubdivisionEditor SubDEditor
    {
      get { return this.userAddin.SubDEditor; }
    }

    #endregion

    public PartEventHandler(ModelDoc2 modDoc, SwAddin addin)
      : base(modDoc, addin)
    {
      doc = (PartDoc)document;
    }

    /// <summary>
    /// Only feature deletions are forwarded, identified by the item's name; every other entity type
    /// is ignored, and the result is 0 in all cases.
    /// </summary>
    private int OnDeleteItemPreNotify(int EntityType, string itemName)
    {
      if ((swNotifyEntityType_e)EntityType == swNotifyEntityType_e.swNotifyFeature)
      {
        SwUtilities.DeleteFeatureDeleteSubD(itemName);
      }

      return 0;
    }

    /// <summary>
    /// Creates at most one DocViewHandler per ModelView: the Contains check on openModelViews stops
    /// a second notification for the same view from adding a duplicate handler.
    /// </summary>
    private int NewModelView(object viewBeingAdded)
    {      
      // A direct cast of a null argument yields null, which the next check skips; a non-null
      // object that is not a ModelView makes this cast throw.
      ModelView modView = (ModelView)viewBeingAdded;
      if (modView != null)
      {
        if (!this.openModelViews.Contains(modView))
        {
          DocViewHandler docViewHandler = new DocViewHandler(userAddin, modView, this);

          // The new view gets the same keyboard, mouse and render hooks that the base-class flags
          // record as last attached, so a view opened mid-session behaves like the existing views.
          if (m_lastAttachKeyboard)
            docViewHandler.AttachKeyboardHandlers();
          if (m_lastAttachMouse)
            docViewHandler.AttachMouseHandlers();
          if (m_lastAttachRender)
            docViewHandler.AttachRenderHandlers();

          this.openModelViews.Add(modView, docViewHandler);
        }        
      }

      return 0;
    }

    /// <summary>
    /// The add-in's result of writing its context into this part becomes the event's return value.
    /// </summary>
    private int Save()
    {
      return SubdivisionEditor.Addin.SaveContextToSWDocument(doc);
    }

    /// <summary>
    /// Only warns and never blocks the save: the result is 0 whether or not an object is being
    /// edited.
    /// </summary>
    private int FileSave( string fileName )
    {
      if (Global.CurrentEditingObject != null)
      {
        UICallback.DisplayError("Saving while Power Surfacing is active is not recommended (possible loss of data).  Please convert prior to save.");
      }

      return 0;
    }

    /// <summary>
    /// Same check and message as FileSave, applied to Save As.
    /// </summary>
    private int FileSaveAs(string fileName)
    {
      if (Global.CurrentEditingObject != null)
      {
        UICallback.DisplayError("Saving while Power Surfacing is active is not recommended (possible loss of data).  Please convert prior to save.");
      }

      return 0;
    }

    /// <summary>
    /// Shows each floating window that has a recorded location. The point (-1,-1) marks a window
    /// with none, and such windows stay hidden; for example, a window mapped to (300,120) is shown
    /// and then moved there, while one mapped to (-1,-1) is skipped.
    /// </summary>
    private void ReviveFloatingWindows()
    {
      foreach (KeyValuePair<FloatingWindow, System.Drawing.Point> tWindow in SubdivisionEditor.Addin.SubDEditor.FloatingWindowToLocationMap)
      {
        if (tWindow.Value != new System.Drawing.Point(-1, -1))
        {
          // The form is shown before its Location is applied.
          tWindow.Key.ShowForm();
          tWindow.Key.Location = tWindow.Value;
        }
      }
    }

    /// <summary>
    /// Records the active document in SavedActiveDoc before any test, so even a macro-feature edit
    /// overwrites it. Editing starts only for an unsuppressed BaseBody or RefSurface feature, and
    /// the result is 1 only when editing begins.
    /// </summary>
    private int OnFeatureEdit(Object featureToEdit)
    {
      SwAddin addin = SubdivisionEditor.Addin;
      addin.SavedActiveDoc = SubdivisionEditor.Addin.iSwApp.ActiveDoc;

      Feature curFeature = featureToEdit as Feature;
      if (curFeature != null)
      {
        // If the type name is not a string, fName is null and matches neither test below, so
        // control falls to the final redraw and returns 0.
        String fName = curFeature.GetTypeName2() as String;
        bool isSuppressed = curFeature.IsSuppressed();

        // Macro features return at once without the redraw done at the end.
        if (fName == "MacroFeature")
          return 0;

        if (fName == "BaseBody" || fName == "RefSurface") // No support for sketchcurves.
        {
          if (!isSuppressed)
          {
            // Ignore this event if edit feature is called to interrupt an edit
            // alreddy in progress.
            if (IsInEditingMode())
            {
              // A second edit request while one is active only shows a warning and returns 0, also
              // without the final redraw.
              SubdivisionEditor.Addin.iSwApp.SendMsgToUser2(CommandStrings.SubDNurbs_Err_NoEditingMultiple, (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
              return 0;
            }

            // Ignore this event if edit feature does not hold a macro
            // we can acknowledge, unless the document we were hooked 
            // into was not an assembly document and did have the context we can acknowledge.
            //
            if (Global.OpenContext == null && SubdivisionEditor.Addin.ContextDocMgr.ActivePartContext.HasContextDataWithPid())
            {
              // The context is read from the document only when none is open and the active part's
              // context holds data with a pid; otherwise the check below sees whatever
              // Global.OpenContext already holds.
              SubdivisionEditor.Addin.LoadContextFromSWDocument();
            }
            // if we were able to load the context... start editing.
            if (Global.OpenContext != null)
            {
              // The first argument is true here and false in the assembly handler; the remaining
              // arguments are the same in both.
              SubdivisionEditor.EnableEditingResult res = SubdivisionEditor.Addin.SubDEditor.EnableEditing(true, null, true, true, featureToEdit, true, false);
              // NullBody and UnableToMatchSubd are handled like Success: the UI is set up and 1 is
              // returned.
              if (res == SubdivisionEditor.EnableEditingResult.Success || res == SubdivisionEditor.EnableEditingResult.NullBody || res == SubdivisionEditor.EnableEditingResult.UnableToMatchSubd)  
              {
                ModelDocExtension modDocExt = SubdivisionEditor.Addin.ActiveModDoc.Extension;

                VPGASubDObject subDObj = Global.CurrentEditingObject as VPGASubDObject;
                // The feature is stored on the edited object only when that object is a
                // VPGASubDObject.
                if (subDObj != null)
                  subDObj.EditingFeature = featureToEdit as Feature;

                // The command tab is switched only when no assembly document is found; a SubD
                // object with reference geometry gets the "Power Surfacing RE" tab, any other case
                // gets "Power Surfacing".
                if (SwUtilities.GetAssemModDoc() == null)
                {
                  if (subDObj != null && subDObj.SubDExec.ReferenceGeometry != null)
                    modDocExt.ActiveCommandTab = "Power Surfacing RE";
                  else
                    modDocExt.ActiveCommandTab = "Power Surfacing";

                  // The tab just chosen is looked up by index so it can be made visible.
                  int ix = modDocExt.ActiveCommandTabIndex;
                  modDocExt.set_CommandTabVisible(ix, true);
                }

                ReviveFloatingWindows();
                UICallback.RepaintMainWindow();
                SubDEditor.Redraw();       
                return 1;
              }
            }
          }
        }        
      }

      // Every path that reaches here, including a failed EnableEditing or an unsupported or
      // suppressed feature, redraws and returns 0.
      SubDEditor.Redraw();
      return 0;
    }

    private int Load()
    {
      return SubdivisionEditor.Addin.LoadContextFromSWDocument();
    }

    /// <summary>
    /// The destroy type is passed through to the add-in unchanged.
    /// </summary>
    private int Close(int destroyType)
    {
      SubdivisionEditor.Addin.OnClose(destroyType, doc);
      return 0;
    }

    /// <summary>
    /// Outside editing mode, or with no editor, it returns NOTHING, so no override is applied. In
    /// editing mode, selection is denied unless one rule below admits it. For example, with the
    /// filter at PlanesForOrient, a datum plane passes, but a face is denied unless the sketch
    /// page's surface selector is showing.
    /// </summary>
    private int SelectionPreNotify(int selectionType)
    {
      if (SubDEditor != null && SubdivisionEditor.Addin.SubDEditor.IsEditingMode)
      {
        // Here we are in mode where the SubD page is up
        // Let the selection go through here:
        if ( (DocumentEventHandler.SelectionFilter == CmdSelectionFilter.PlanesForCenterSelection) && 
          ( (swSelectType_e)selectionType == swSelectType_e.swSelDATUMPLANES ) )
        {
          return 0;
        }
        if ( (DocumentEventHandler.SelectionFilter == CmdSelectionFilter.PlanesForOrient) && 
          ((swSelectType_e)selectionType == swSelectType_e.swSelDATUMPLANES))
        {
          return 0;
        }
        if ( (DocumentEventHandler.SelectionFilter == CmdSelectionFilter.PlanesForSnappingRefMeshGeometry) && 
          ((swSelectType_e)selectionType == swSelectType_e.swSelDATUMPLANES))
        {
          return 0;
        }
        if ( (DocumentEventHandler.SelectionFilter == CmdSelectionFilter.PlanesForSnappingSubdGeometry) &&
          ((swSelectType_e)selectionType == swSelectType_e.swSelDATUMPLANES))
        {
          return 0;
        }
        // User can select faces, reference planes or sketches
        if (DocumentEventHandler.SelectionFilter == CmdSelectionFilter.SurfaceOrPlaneOrSketchForConstraint)
        {
          if ((swSelectType_e)selectionType == swSelectType_e.swSelFACES ||
              (swSelectType_e)selectionType == swSelectType_e.swSelDATUMPLANES ||
              (swSelectType_e)selectionType == swSelectType_e.swSelSKETCHES)
          {
            return 0;
          }
        }
        // The sketch page's surface selector lets faces through
        if( SubdivisionEditor.Addin.SketchPage != null && SubdivisionEditor.Addin.SketchPage.ShowSurfaceSelector && 
            (swSelectType_e)selectionType == swSelectType_e.swSelFACES)
        {
          return 0;
        }
        // Here is where we want to allow CConstraintToSketch [SelectSketchPage] to show sketches on visible RevEngCurves objects
        if (SubdivisionEditor.Addin.SketchPage != null && SubdivisionEditor.Addin.SketchPage.ShowSketchSelector) 
        {
          // While the sketch selector is showing, sketches, sketch segments and sketch points,
          // external ones included, pass regardless of the filter.
          if( (swSelectType_e)selectionType == swSelectType_e.swSelSKETCHES ||
              (swSelectType_e)selectionType == swSelectType_e.swSelSKETCHSEGS ||
              (swSelectType_e)selectionType == swSelectType_e.swSelEXTSKETCHSEGS ||
              (swSelectType_e)selectionType == swSelectType_e.swSelSKETCHPOINTS ||
              (swSelectType_e)selectionType == swSelectType_e.swSelEXTSKETCHPOINTS )
          {
            return 0;
          }
        }

        //prevent selection (Deny)
        return (int)swPreSelectOverride_e.swPreSelectOverrideDENY;       
      }

      return (int)swPreSelectOverride_e.swPreSelectOverrideNOTHING;
    }

    /// <summary>
    /// Each plane filter works once. It is reset to None and the page message cleared before the
    /// command runs, so the next selection does not trigger it again; if no plane is selected the
    /// mode simply ends with no command. The constraint filter is not reset and stays armed for
    /// further picks.
    /// </summary>
    private int SelectionPostNotify()
    {
      if ( SubDEditor != null )
      {
        if (DocumentEventHandler.SelectionFilter == CmdSelectionFilter.PlanesForSnappingSubdGeometry )
        {
          // Assumes an open context whose UserPage is an EditSubdPMPage. This branch passes true
          // to ClearPageMessage and does not change BlockCommandUpdates, unlike the branches
          // below.
          DocumentEventHandler.SelectionFilter = CmdSelectionFilter.None;
          (Global.OpenContext.UserPage as EditSubdPMPage).ClearPageMessage( true );
          if ( SwUtilities.HasPlaneSelected() )
          {
            // Execute SnapSubdGeometryToReferenceGeometry
            SubdivisionEditor.Addin.ExecuteCommand( CommandLabels.SnapGeomToPlane );
          }
        }
        else if ( DocumentEventHandler.SelectionFilter == CmdSelectionFilter.PlanesForOrient)
        {
          DocumentEventHandler.SelectionFilter = CmdSelectionFilter.None;
          (Global.OpenContext.UserPage as EditSubdPMPage).ClearPageMessage( false );
          if (SwUtilities.HasPlaneSelected())
          {
            // Execute OrientToPlane
            DocViewHandler.BlockCommandUpdates = false;
            SubdivisionEditor.Addin.ExecuteCommand( CommandLabels.OrientToPlane );
          }
        }
        else if (DocumentEventHandler.SelectionFilter == CmdSelectionFilter.PlanesForSnappingRefMeshGeometry)
        {
          DocumentEventHandler.SelectionFilter = CmdSelectionFilter.None;
          (Global.OpenContext.UserPage as EditSubdPMPage).ClearPageMessage( false );
          if (SwUtilities.HasPlaneSelected())
          {
            // Execute SnapMeshGeometryToReferenceGeometry 
            DocViewHandler.BlockCommandUpdates = false;
            SubdivisionEditor.Addin.ExecuteCommand( CommandLabels.SnapMeshGeomToPlane );
          }
        }
        else if (DocumentEventHandler.SelectionFilter == CmdSelectionFilter.PlanesForCenterSelection)
        {
          DocumentEventHandler.SelectionFilter = CmdSelectionFilter.None;
          (Global.OpenContext.UserPage as EditSubdPMPage).ClearPageMessage( false );
          if (SwUtilities.HasPlaneSelected())
          {
            // Execute OrientToPlane [CenterPage]
            DocViewHandler.BlockCommandUpdates = false;
            SubdivisionEditor.Addin.ExecuteCommand( CommandLabels.CenterSelectionOnPlane );
          }
        }
        else if (DocumentEventHandler.SelectionFilter == CmdSelectionFilter.SurfaceOrPlaneOrSketchForConstraint)
        {
          int res = 0;
          // The command also runs when the check returns false but reports res as 0; for example,
          // false with res 0 runs it, while false with a non-zero res skips it.
          if (SwUtilities.HasSurfacePlaneOrSketchConstraintEntitiesSelected( out res ) || res == 0)
          {
            // Execute AddSurfaceConstraint [ConstraintToSketch]
            DocViewHandler.BlockCommandUpdates = false;
            SubdivisionEditor.Addin.ExecuteCommand( CommandLabels.AddSurfaceConstraint );
            // Unlike the plane branches, updates are blocked again once the constraint command
            // returns.
            DocViewHandler.BlockCommandUpdates = true;            
          }
        }
      }
      return 0;
    }
        
    // This event will always be attached so we know when to detach
    // our subdEditor after a user has closed the document.
    //

    public int OnDestroy()
    {
      // Handlers are detached first, then the add-in is told the document closed, with a fixed
      // destroy type of 1.
      DetachEventHandlers();
      SubdivisionEditor.Addin.OnClose( 1, doc );
      return 0;
    }
  }
    
  /// <summary>
  /// Summary description for AssemblyEventHandler
  /// </summary>
  public class AssemblyEventHandler : DocumentEventHandler
  {
    private AssemblyDoc doc;
    /// <summary>
    /// Keeps the add-in so component-resolve events can check its OpenDocs and attach handlers.
    /// </summary>
    private SwAddin m_swAddin;

    #region Exposed Properties
    private SubdivisionEditor SubDEditor
    {
      get { return this.userAddin.SubDEditor; }
    }

    #endregion

    public AssemblyEventHandler(ModelDoc2 modDoc, SwAddin addin)
      : base(modDoc, addin)
    {
      doc = (AssemblyDoc)document;
      m_swAddin = addin;
    }

    /// <summary>
    /// Handles only part documents: the part becomes the active document in the add-in's context
    /// manager. The IsEditingSelf and IsVirtualComponent3 results are not used.
    /// </summary>
    private int BeginInContextEdit(object docBeingEdited, int DocType)
    {
      PartDoc docBeingEditedPart = docBeingEdited as PartDoc;

      if (docBeingEditedPart != null)
      {
        ModelDoc2 docBeingEditedPartModDoc = docBeingEditedPart as ModelDoc2;
        docBeingEditedPartModDoc.IsEditingSelf();
        object refConfig, rootDocName;
        docBeingEditedPartModDoc.Extension.IsVirtualComponent3(out refConfig, out rootDocName);

        SubdivisionEditor.Addin.ContextDocMgr.SetActivePartDocument(docBeingEditedPart);
      }

      return 0;
    }

    /// <summary>
    /// When a part's in-context edit ends, this assembly becomes active again; when an assembly is
    /// passed, that assembly becomes active; any other object leaves the active document unchanged.
    /// </summary>
    private int EndInContextEdit(object docBeingEdited, int DocType)
    {
      if (docBeingEdited is PartDoc )
      {
        SubdivisionEditor.Addin.ContextDocMgr.SetActiveDocument(doc as ModelDoc2);
      }
      else
      {
        AssemblyDoc docBeingEditedAssem = docBeingEdited as AssemblyDoc;

        if (docBeingEditedAssem != null)
        {
          SubdivisionEditor.Addin.ContextDocMgr.SetActiveDocument(docBeingEditedAssem as ModelDoc2);
        }
      }

      return 0;
    }

    /// <summary>
    /// Differs from the part version: it does not set SavedActiveDoc, tests for a macro feature
    /// before reading the suppression state, and on success returns 1 with no command-tab change,
    /// window revival or redraw.
    /// </summary>
    private int OnFeatureEdit(Object EditFeature)
    {
      Feature curFeature = EditFeature as Feature;
      if (curFeature != null)
      {
        String fName = curFeature.GetTypeName2() as String;
        if (fName == "MacroFeature")
          return 0;
        bool isSuppressed = curFeature.IsSuppressed();
        // The returned body is not used.
        curFeature.GetBody();

        if (fName == "BaseBody" || fName == "RefSurface")
        { 
          if (!isSuppressed)
          {
            // Ignore this event if edit feature is called to interrupt an edit
            // alreddy in progress.
            if (IsInEditingMode())
            {
              SubdivisionEditor.Addin.iSwApp.SendMsgToUser2(CommandStrings.SubDNurbs_Err_NoEditingMultiple, (int)swMessageBoxIcon_e.swMbWarning, (int)swMessageBoxBtn_e.swMbOk);
              return 0;
            }

            // Ignore this event if edit feature does not hold a macro
            // we can acknowledge, unless the document we were hooked 
            // into was not an assembly document and did have the context we can acknowledge.
            //
            if (Global.OpenContext == null)
            {
              // With an assembly active, the feature's owning component is selected and EditPart2
              // is called on this assembly, so the context load below runs with that part in edit;
              // the warnings value is not inspected.
              if ( SwUtilities.GetAssemModDoc() != null )
              {
                Entity pFeatEntity = curFeature as Entity;
                if (pFeatEntity != null)
                {
                  Component2 pFeatureComp = pFeatEntity.GetComponent() as Component2;
                  if (pFeatureComp != null)
                  {
                    pFeatureComp.GetModelDoc2();
                    pFeatureComp.Select4(false, null, false);
                    int warnings = 0;
                    doc.EditPart2(false, false, ref warnings);
                  }
                }
              }

              bool activeDocIsAssem = SwUtilities.IsAssemblyDoc(SubdivisionEditor.Addin.ActiveModDoc);

              // The model document fetched here is not kept; the context load follows in any case.
              if (SubdivisionEditor.Addin.SavedActiveDoc == null ||activeDocIsAssem)
              {
                Entity pFeatEntity = curFeature as Entity;
                if (pFeatEntity != null)
                {
                  Component2 pFeatureComp = pFeatEntity.GetComponent() as Component2;
                  if (pFeatureComp != null)
                  {
                    pFeatureComp.GetModelDoc2();
                  }
                }
              }
              SubdivisionEditor.Addin.LoadContextFromSWDocument();
            }

            // if we were able to load the context... start editing.
            if (Global.OpenContext != null)
            {
              // The first argument is false, where the part handler passes true; the same three
              // results count as success.
              SubdivisionEditor.EnableEditingResult res = SubdivisionEditor.Addin.SubDEditor.EnableEditing(false, null, true, true, EditFeature, true, false);              
              if (res == SubdivisionEditor.EnableEditingResult.Success || res == SubdivisionEditor.EnableEditingResult.NullBody || res == SubdivisionEditor.EnableEditingResult.UnableToMatchSubd)
              {                
                return 1;
              }
            }
          }
        }        
      }

      return 0;
    }

    /// <summary>
    /// The same admission rules as the part handler, except that there is no surface-selector rule
    /// for faces.
    /// </summary>
    private int SelectionPreNotify(int selectionType)
    {
      if (SubDEditor != null && SubdivisionEditor.Addin.SubDEditor.IsEditingMode)
      {
        // Here we are in mode where the SubD page is up
        // Let the selection go through here:
        if ((DocumentEventHandler.SelectionFilter == CmdSelectionFilter.PlanesForCenterSelection) &&
          ((swSelectType_e)selectionType == swSelectType_e.swSelDATUMPLANES))
        {
          return 0;
        }
        if ((DocumentEventHandler.SelectionFilter == CmdSelectionFilter.PlanesForOrient) &&
          ((swSelectType_e)selectionType == swSelectType_e.swSelDATUMPLANES))
        {
          return 0;
        }
        if ((DocumentEventHandler.SelectionFilter == CmdSelectionFilter.PlanesForSnappingRefMeshGeometry) &&
          ((swSelectType_e)selectionType == swSelectType_e.swSelDATUMPLANES))
        {
          return 0;
        }
        if ((DocumentEventHandler.SelectionFilter == CmdSelectionFilter.PlanesForSnappingSubdGeometry) &&
          ((swSelectType_e)selectionType == swSelectType_e.swSelDATUMPLANES))
        {
          return 0;
        }
        // User can select faces, reference planes or sketches
        if (DocumentEventHandler.SelectionFilter == CmdSelectionFilter.SurfaceOrPlaneOrSketchForConstraint)
        {
          if ((swSelectType_e)selectionType == swSelectType_e.swSelFACES ||
              (swSelectType_e)selectionType == swSelectType_e.swSelDATUMPLANES ||
              (swSelectType_e)selectionType == swSelectType_e.swSelSKETCHES)
          {
            return 0;
          }
        }
        // Here is where we want to allow CConstraintToSketch [SelectSketchPage] to show sketches on visible RevEngCurves objects
        if (SubdivisionEditor.Addin.SketchPage != null && SubdivisionEditor.Addin.SketchPage.ShowSketchSelector)
        {
          if ((swSelectType_e)selectionType == swSelectType_e.swSelSKETCHES ||
              (swSelectType_e)selectionType == swSelectType_e.swSelSKETCHSEGS ||
              (swSelectType_e)selectionType == swSelectType_e.swSelEXTSKETCHSEGS ||
              (swSelectType_e)selectionType == swSelectType_e.swSelSKETCHPOINTS ||
              (swSelectType_e)selectionType == swSelectType_e.swSelEXTSKETCHPOINTS)
          {
            return 0;
          }
        }

        //prevent selection (Deny)
        return (int)swPreSelectOverride_e.swPreSelectOverrideDENY;
      }

      return (int)swPreSelectOverride_e.swPreSelectOverrideNOTHING;
    }

    /// <summary>
    /// Same one-shot plane dispatch and armed constraint dispatch as the part handler's
    /// SelectionPostNotify, with the same reliance on Global.OpenContext.UserPage being an
    /// EditSubdPMPage.
    /// </summary>
    private int SelectionPostNotify()
    {
      if ( SubDEditor != null )
      {
        if (DocumentEventHandler.SelectionFilter == CmdSelectionFilter.PlanesForSnappingSubdGeometry )
        {
          DocumentEventHandler.SelectionFilter = CmdSelectionFilter.None;
          (Global.OpenContext.UserPage as EditSubdPMPage).ClearPageMessage( true );
          if ( SwUtilities.HasPlaneSelected() )
          {
            // Execute SnapSubdGeometryToReferenceGeometry
            SubdivisionEditor.Addin.ExecuteCommand( CommandLabels.SnapGeomToPlane );
          }
        }
        else if ( DocumentEventHandler.SelectionFilter == CmdSelectionFilter.PlanesForOrient)
        {
          DocumentEventHandler.SelectionFilter = CmdSelectionFilter.None;
          (Global.OpenContext.UserPage as EditSubdPMPage).ClearPageMessage( false );
          if (SwUtilities.HasPlaneSelected())
          {
            // Execute OrientToPlane
            DocViewHandler.BlockCommandUpdates = false;
            SubdivisionEditor.Addin.ExecuteCommand( CommandLabels.OrientToPlane );
          }
        }
        else if (DocumentEventHandler.SelectionFilter == CmdSelectionFilter.PlanesForSnappingRefMeshGeometry)
        {
          DocumentEventHandler.SelectionFilter = CmdSelectionFilter.None;
          (Global.OpenContext.UserPage as EditSubdPMPage).ClearPageMessage( false );
          if (SwUtilities.HasPlaneSelected())
          {
            // Execute SnapMeshGeometryToReferenceGeometry 
            DocViewHandler.BlockCommandUpdates = false;
            SubdivisionEditor.Addin.ExecuteCommand( CommandLabels.SnapMeshGeomToPlane );
          }
        }
        else if (DocumentEventHandler.SelectionFilter == CmdSelectionFilter.PlanesForCenterSelection)
        {
          DocumentEventHandler.SelectionFilter = CmdSelectionFilter.None;
          (Global.OpenContext.UserPage as EditSubdPMPage).ClearPageMessage( false );
          if (SwUtilities.HasPlaneSelected())
          {
            // Execute OrientToPlane [CenterPage]
            DocViewHandler.BlockCommandUpdates = false;
            SubdivisionEditor.Addin.ExecuteCommand( CommandLabels.CenterSelectionOnPlane );
          }
        }
        else if (DocumentEventHandler.SelectionFilter == CmdSelectionFilter.SurfaceOrPlaneOrSketchForConstraint)
        {
          int res = 0;
          if (SwUtilities.HasSurfacePlaneOrSketchConstraintEntitiesSelected( out res ) || res == 0)
          {
            // Execute AddSurfaceConstraint [ConstraintToSketch]
            DocViewHandler.BlockCommandUpdates = false;
            SubdivisionEditor.Addin.ExecuteCommand( CommandLabels.AddSurfaceConstraint );
            DocViewHandler.BlockCommandUpdates = true;            
          }
        }
      }
      return 0;
    }

        
    // This event will always be attached so we know when to detach
    // our subdEditor after a user has closed the document.
    //
    
    public int OnDestroy()
    {
      // Only detaches handlers; unlike the part handler, it does not call the add-in's OnClose.
      DetachEventHandlers();
      return 0;
    }

    /// <summary>
    /// Attaches a document handler the first time a component's document is seen resolved or fully
    /// resolved; other suppression states are ignored. The non-short-circuit &amp; evaluates
    /// OpenDocs.Contains even when modDoc is null, but the attach runs only when both conditions
    /// hold.
    /// </summary>
    protected int ComponentStateChange(object componentModel, short newCompState)
    {
      // A null componentModel stays null after this cast; a non-null object of another type makes
      // it throw.
      ModelDoc2 modDoc = (ModelDoc2)componentModel;
      switch ((swComponentSuppressionState_e)newCompState)
      {
        case swComponentSuppressionState_e.swComponentFullyResolved:
          if (modDoc != null & !m_swAddin.OpenDocs.Contains(modDoc))
          {
            m_swAddin.AttachModelDocEventHandler(modDoc);
          }
          break;
        case swComponentSuppressionState_e.swComponentResolved:
          if (modDoc != null & !m_swAddin.OpenDocs.Contains(modDoc))
          {
            m_swAddin.AttachModelDocEventHandler(modDoc);
          }
          break;
      }

      return 0;
    }

    /// <summary>
    /// Treats the document as resolved, so display and visual-property notifications can also
    /// attach a handler to a document not seen before.
    /// </summary>
    protected int ComponentStateChange(object componentModel)
    {
      ComponentStateChange(componentModel, (short)swComponentSuppressionState_e.swComponentResolved);
      return 0;
    }

    /// <summary>
    /// The component name and old state are ignored; only the new state decides.
    /// </summary>
    public int ComponentStateChangeNotify2(object componentModel, string CompName, short oldCompState, short newCompState)
    {
      return ComponentStateChange(componentModel, newCompState);
    }

    private int ComponentStateChangeNotify(object componentModel, short oldCompState, short newCompState)
    {
      // call the the generalized method - may work better with resolve added.
      return ComponentStateChange(componentModel, newCompState);
    }

    private int ComponentDisplayStateChangeNotify(object swObject)
    {
      Component2 swComp = (Component2)swObject;
      // The document comes from GetModelDoc and is cast to ModelDoc2 before being treated as
      // resolved.
      ModelDoc2 modDoc = (ModelDoc2)swComp.GetModelDoc();
      return ComponentStateChange(modDoc);
    }

    private int ComponentVisualPropertiesChangeNotify(object swObject)
    {
      Component2 swComp = (Component2)swObject;
      ModelDoc2 modDoc = (ModelDoc2)swComp.GetModelDoc();
      return ComponentStateChange(modDoc);
    }

  }

  /// <summary>
  /// A row of three check boxes for faces, edges and verts, at x = 2, 60 and 118 inside a 171 by 20
  /// control, all on the same background colour.
  /// </summary>
  public class HideTopologyGroup : SwUserControl
  {
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.CheckBox facesCheck;
    private System.Windows.Forms.CheckBox edgesCheck;
    private System.Windows.Forms.CheckBox vertsCheck;

    public HideTopologyGroup()
    {
      InitializeComponent();
    }
    /// <summary> 
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      // components is disposed only when disposing and non-null; the base class is always
      // disposed.
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }
    private void InitializeComponent()
    {
      this.facesCheck = new System.Windows.Forms.CheckBox();
      this.edgesCheck = new System.Windows.Forms.CheckBox();
      this.vertsCheck = new System.Windows.Forms.CheckBox();
      this.SuspendLayout();
      // 
      // facesCheck
      //
      this.Font = SwUtilities.GetDialogFont();
      this.facesCheck.AutoSize = true;
      this.facesCheck.BackColor = System.Drawing.Color.FromArgb(232,232,240);
      this.facesCheck.Location = new System.Drawing.Point(2, 1);
      this.facesCheck.Name = "facesCheck";
      this.facesCheck.Size = new System.Drawing.Size(55, 17);
      this.facesCheck.TabIndex = 0;
      this.facesCheck.Text = "Faces";
      this.facesCheck.UseVisualStyleBackColor = false;
      // 
      // edgesCheck
      // 
      this.edgesCheck.AutoSize = true;
      this.edgesCheck.BackColor = System.Drawing.Color.FromArgb(232,232,240);
      this.edgesCheck.Location = new System.Drawing.Point(60, 1);
      this.edgesCheck.Name = "edgesCheck";
      this.edgesCheck.Size = new System.Drawing.Size(56, 17);
      this.edgesCheck.TabIndex = 1;
      this.edgesCheck.Text = "Edges";
      this.edgesCheck.UseVisualStyleBackColor = false;
      // 
      // vertsCheck
      // 
      this.vertsCheck.AutoSize = true;
      this.vertsCheck.BackColor = System.Drawing.Color.FromArgb(232,232,240);
      this.vertsCheck.Location = new System.Drawing.Point(118, 1);
      this.vertsCheck.Name = "vertsCheck";
      this.vertsCheck.Size = new System.Drawing.Size(50, 17);
      this.vertsCheck.TabIndex = 2;
      this.vertsCheck.Text = "Verts";
      this.vertsCheck.UseVisualStyleBackColor = false;
      // 
      // HideTopologyGroup
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.BackColor = System.Drawing.Color.FromArgb(232,232,240);
      this.Controls.Add(this.vertsCheck);
      this.Controls.Add(this.edgesCheck);
      this.Controls.Add(this.facesCheck);
      this.Name = "HideTopologyGroup";
      this.Size = new System.Drawing.Size(171, 20);
      this.ResumeLayout(false);
      this.PerformLayout();
    }
  }

  /// <summary>
  /// Forwards SolidWorks undo to the subdivision editor, acting only while that editor is in
  /// editing mode.
  /// </summary>
  public class IwUndoAPIHandler : ISwUndoAPIHandler
  {
    private SubdivisionEditor m_Editor;

    /// <summary>
    /// The setter is private, so the editor is fixed by the constructor.
    /// </summary>
    public SubdivisionEditor Editor
    {
      get { return m_Editor; }
      private set { m_Editor = value; }
    }

    public IwUndoAPIHandler( SubdivisionEditor editor )
    {
      this.Editor = editor;
    }

    public void DoUndo()
    {
      // Outside editing mode the undo request is ignored entirely; inside it, the editor undoes
      // with false and SetSWUndoObject is called afterwards.
      if (this.Editor.IsEditingMode)
      {
        this.Editor.UndoCommand( false );
        SwUtilities.SetSWUndoObject();
      }
    }

    /// <summary>
    /// Reset requests are accepted and ignored.
    /// </summary>
    public void UndoReSet()
    {
    }

  }
}
