/*
 * Tracks whether the selected faces of a subdivision object share the quad, triangle or planar
 * face style, and exposes this as three bindable flags. The constructor subscribes to the
 * executive's SelectionChanged event and refreshes at once, so the flags follow each selection
 * change. SendStyleCommand applies a style through a command, sets the matching flag, then
 * invalidates the object and repaints the views. Setting any flag to true clears the other two
 * fields directly, and no change notification is raised for those two.
 */
using System.ComponentModel;
using System;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGASubObjectCommands;
using Teltazo.SolidsSharp.Polygon;


namespace Teltazo.VPGATopLevelObjects
{
  public class FaceStyleViewModel : INotifyPropertyChanged
  {
    #region cTor 

    public FaceStyleViewModel(AbstractGeomObject geomObject)
    {
      // At most one of these casts succeeds; for any other object both stay null. The refresh only
      // reads the subdivision object, so a brep object's flags stay false.
      m_subdivObject = geomObject as VPGASubDObject;
      m_brepObject = geomObject as VPGABrepObject;

      geomObject.AbsExecutive.SelectionChanged += RefreshSelectionProperties;
      RefreshSelectionProperties();
    }

    #endregion

    #region Properties

    public bool SelectionIsQuad
    {
      get { return m_selectionIsQuad; }
      set
      {
        if (m_selectionIsQuad == value)
          return;

        if (value)
        {
          m_selectionIsTriangle = false;
          m_selectionIsPlanar = false;
        }

        m_selectionIsQuad = value;
        OnPropertyChanged("SelectionIsQuad");
      }
    }

    #endregion

    #region Members
    
    bool m_selectionIsQuad;
    bool m_selectionIsTriangle;
    bool m_selectionIsPlanar;

    VPGASubDObject m_subdivObject;
    VPGABrepObject m_brepObject;

    #endregion

    #region methods

    public bool SelectionIsTriangle
    {
      get { return m_selectionIsTriangle; }
      set
      {
        if (m_selectionIsTriangle == value)
          return;

        if (value)
        {
          m_selectionIsQuad = false;
          m_selectionIsPlanar = false;
        }

        m_selectionIsTriangle = value;
        OnPropertyChanged("SelectionIsTriangle");
      }
    }

    public bool SelectionIsPlanar
    {
      get { return m_selectionIsPlanar; }
      set
      {
        if (m_selectionIsPlanar == value)
          return;

        if (value)
        {
          m_selectionIsQuad = false;
          m_selectionIsTriangle = false;
        }

        m_selectionIsPlanar = value;
        OnPropertyChanged("SelectionIsPlanar");
      }
    }

    void RefreshSelectionProperties()
    {
      if (m_subdivObject != null)
      {
        // A selection that is not a face selection clears all three flags.
        PolyFaceSelection selection = m_subdivObject.SubDExec.CurrentSelection as PolyFaceSelection;
        if (selection == null)
        {
          SelectionIsTriangle = false;
          SelectionIsQuad = false;
          SelectionIsPlanar = false;
          return;
        }

        IwTArray<IwPolyFace> selectedFaces = selection.GetSelectedFaces();

        // An empty face selection returns early and leaves the previous flags as they were.
        if (selectedFaces.Size == 0)
          return;

        // Each check starts true and is dropped by the first face whose style differs. Faces
        // without a style attribute change nothing. For example, quad, quad, tri leaves all three
        // false, which clears every flag.
        bool checkIsQuad = true;
        bool checkIsTriangle = true;
        bool checkIsPlanar = true;

        foreach (IwPolyFace face in selectedFaces)
        {
          if (face != null)
          {
            FaceSubDAttr attr = face.FindAttribute((int)AttributeTags.IW_AT_SUBD_FACESTYLE) as FaceSubDAttr;
            if (attr != null)
            {
              if (attr.Style != FaceSubDStyle.IW_FSS_QUAD)
                checkIsQuad = false;
              if (attr.Style != FaceSubDStyle.IW_FSS_TRI)
                checkIsTriangle = false;
              if (attr.Style != FaceSubDStyle.IW_FSS_PLANAR)
                checkIsPlanar = false;
            }

            // Once all three checks are false, no later face can change the result.
            if (!checkIsPlanar && !checkIsQuad && !checkIsTriangle)
              break;
          }
        }

        // If no selected face carries a style attribute, all checks stay true and quad wins by
        // this order.
        if (checkIsQuad)
          SelectionIsQuad = true;
        else if (checkIsTriangle)
          SelectionIsTriangle = true;
        else if (checkIsPlanar)
          SelectionIsPlanar = true;
        else
        {
          SelectionIsTriangle = false;
          SelectionIsQuad = false;
          SelectionIsPlanar = false;
        }
      }
    }

    public void SendStyleCommand(FaceSubDStyle style)
    {
      // This assumes a subdivision object; with m_subdivObject null this line throws.
      SetFacesStyleCmd cmd = new SetFacesStyleCmd(m_subdivObject.SubDExec);
      cmd.FaceStyle = style;
      cmd.Send();

      // The flag is set here rather than waiting for a later selection refresh.
      switch (style)
      {
        case FaceSubDStyle.IW_FSS_PLANAR:
          SelectionIsPlanar = true;
          break;

        case FaceSubDStyle.IW_FSS_QUAD:
          SelectionIsQuad = true;
          break;

        case FaceSubDStyle.IW_FSS_TRI:
          SelectionIsTriangle = true;
          break;

        default:
          // An unsupported style still reaches the command before this assertion.
          IwAssert.Fails();
          break;
      }

      //Geometry has been modified.
      m_subdivObject.Invalidate();
      Global.RepaintAllViews();
    }


    #endregion

    #region INotifyPropertyChanged Implementation

    /// <summary>
    /// The field target keeps the event's delegate list out of serialization.
    /// </summary>
    [field: NonSerializedAttribute]
    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged(string propertyName)
    {
      if (PropertyChanged != null)
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }

    #endregion;
  }
}
