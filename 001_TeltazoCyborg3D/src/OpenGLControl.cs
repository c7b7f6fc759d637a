/*
 * Docking document window that hosts the OpenGL viewport control inside a Windows Forms host and
 * sends its input to the global command mode controller. The constructor hooks key events on this
 * window and mouse callbacks on the hosted control. Each mouse handler wraps the forms event args
 * in IwMouseData before forwarding them, while key events are passed on unchanged. Size changes
 * copy the graphics interface's viewport size into the active viewport. Every helper assumes
 * windowsFormsHost1.Child is an OpenGLUserControl; otherwise the as-cast yields null and the next
 * call throws.
 */
namespace Teltazo.Cyborg3D
{
  using System;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Input;
  using System.Windows.Forms;
  using ActiproSoftware.Windows.Controls.Docking;
  using Teltazo.OpenGL;
  using Teltazo.VPGASubObjectCommands;
  using Teltazo.VPGATopLevelObjects;
  using MouseEventArgs = System.Windows.Forms.MouseEventArgs;
  using KeyEventArgs = System.Windows.Input.KeyEventArgs;
  using Teltazo.SolidsSharp.Core;

  /// <summary>
  /// This class is a WPF user control that wraps around IwgfxInterface.OpenGLUserControl because
  /// IwgfxInterface.OpenGLUserControl is a WindowsFormsControl and therefore can't host
  /// WPF controls directly and be placed in a WPF Tool or Document
  /// </summary>

  public partial class OpenGLControl : ActiproSoftware.Windows.Controls.Docking.DocumentWindow
  {
    public OpenGLControl()
    {

      // Must run first because it creates windowsFormsHost1, whose child is read below.
      InitializeComponent();

      // So that you can move content tabs between the main document window 
      // and a detached documents window
      this.KeyDown += m_KeyDown;
      this.KeyUp += m_KeyUp;

      // To get rid of the black line on the top
      this.BorderThickness = new System.Windows.Thickness(0);

      // Set up a callback so that we know when the main window changes size
      SizeChanged += m_SizeChanged;

      // Each callback is assigned with =, so it replaces any delegate already set on the hosted
      // control instead of adding to it.
      OpenGLUserControl openglUserControl = windowsFormsHost1.Child as OpenGLUserControl;
      openglUserControl.MouseUpEvent = new OpenGLUserControl.MouseUpCallback(m_MouseUp);
      openglUserControl.MouseDownEvent = new OpenGLUserControl.MouseDownCallback(m_MouseDown);
      openglUserControl.MouseMoveEvent = new OpenGLUserControl.MouseMoveCallback(m_MouseMove);
      openglUserControl.MouseEnterEvent = new OpenGLUserControl.MouseEnterCallback(m_MouseEnter);
      openglUserControl.MouseLeaveEvent = new OpenGLUserControl.MouseLeaveCallback(m_MouseLeave);
      openglUserControl.MouseWheelEvent = new OpenGLUserControl.MouseWheelCallback(m_MouseWheel);
      openglUserControl.MouseDoubleClickEvent = new OpenGLUserControl.MouseDoubleClickCallback(m_MouseDoubleClick);
    }

    public IwVector2d GetViewportSize()
    {
        OpenGLUserControl openglUserControl = windowsFormsHost1.Child as OpenGLUserControl;
        // Delegates to the hosted control, which reports the viewport size.
        return openglUserControl.GetViewportSize();
    }

    public void MinimizedApplication()
    {
      OpenGLUserControl openglUserControl = windowsFormsHost1.Child as OpenGLUserControl;
      openglUserControl.MinimizedApplication();
    }

    public void MaximizedApplication()
    {
      OpenGLUserControl openglUserControl = windowsFormsHost1.Child as OpenGLUserControl;
      openglUserControl.MaximizedApplication();
    }

    //===================================
    // Mouse Message Receivers
    //===================================
    void m_SizeChanged(object sender, SizeChangedEventArgs args)
    {
      var size = args.NewSize;

      // Width and height come from IwgfxInterface rather than from the event's NewSize, and are
      // written to whichever viewport is active at that moment.
      Global.OpenContext.ViewportContainer.ActiveViewport.Width = IwgfxInterface.GetViewportWidth();
      Global.OpenContext.ViewportContainer.ActiveViewport.Height = IwgfxInterface.GetViewportHeight();
    }

    void m_MouseDoubleClick(object sender, MouseEventArgs e)
    {
      // Converts the forms event args into IwMouseData, the form the command mode controller
      // takes; the other mouse handlers do the same.
      IwMouseData m_MouseData = new IwMouseData(sender, e);

      Global.CommandModeController.MouseDoubleClickCMC(sender, m_MouseData);
    }

    void m_KeyDown(object sender, KeyEventArgs e)
    {
      Global.CommandModeController.KeyDownCMC( sender, e);
    }

    //----------------------
    void m_KeyUp(object sender, KeyEventArgs e)
    {
      Global.CommandModeController.KeyUpCMC(sender, e);
    }

    //---------------------
    public void m_MouseLeave(object sender, EventArgs e)
    {
      Global.CommandModeController.MouseLeaveCMC(sender, e);
      // After the controller handles the leave, the cursor is reset to the default; entering does
      // the same.
      GlobalFramework.UICallback.SetDefaultCursor();
    }

    //---------------------
    public void m_MouseEnter(object sender, EventArgs e)
    {
      Global.CommandModeController.MouseEnterCMC( sender, e);

      GlobalFramework.UICallback.SetDefaultCursor();
    }

    public void m_MouseMove(object sender, MouseEventArgs e)
    {
      IwMouseData m_MouseData = new IwMouseData(sender, e);

      Global.CommandModeController.MouseMoveCMC(sender, m_MouseData);
    }

    //-----------------------
    public void m_MouseDown(object sender, MouseEventArgs e)
    {
      IwMouseData m_MouseData = new IwMouseData(sender, e);

      // The as-cast result is dereferenced directly, so GetDockSite must return a DockSite; when
      // it has a context menu, the mini toolbar is hidden before the press reaches the controller.
      if ((GlobalFramework.UICallback.GetDockSite() as ActiproSoftware.Windows.Controls.Docking.DockSite).ContextMenu != null)
      {
        ActiproSoftware.Windows.Controls.Ribbon.UI.MiniToolBarService.Hide();
      }

      Global.CommandModeController.MouseDownCMC(sender, m_MouseData);
    }

    public void m_MouseUp(object sender, MouseEventArgs e)
    {
      IwMouseData m_MouseData = new IwMouseData(sender, e);

      // The order is: the controller handles the release, then the hosted control takes focus,
      // then mouse capture is released last; sender must be an OpenGLUserControl.
      Global.CommandModeController.MouseUpCMC(sender, m_MouseData);
      (sender as OpenGLUserControl).Focus();

      GlobalFramework.UICallback.ReleaseMouse();
    }

    public void m_MouseWheel(object sender, MouseEventArgs e)
    {
      IwMouseData m_MouseData = new IwMouseData(sender, e);

      Global.CommandModeController.MouseWheelCMC(sender, m_MouseData);
    }

    public override void BeginInit()
    {
      base.BeginInit();
    }
  }
}
