/*
 * Represents one tab of viewports inside a container. The constructor that takes a tab name
 * records the layout type, sets the name and creates a viewport at once through MakeViewport.
 * SetUpPredefinedLayout turns a layout type into a series of MakeViewport calls with grid
 * positions. MakeViewport builds a viewport only when none is active and otherwise reuses the
 * active one.
 */
using System.Text.Json;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Silk.NET.Core.Contexts;
using System.Drawing;
using ContextMenu = Avalonia.Controls.ContextMenu;
using Control = Avalonia.Controls.Control;
using Point = System.Drawing.Point;

namespace Teltazo.VPGATopLevelObjects;

[Serializable]
[PersistedContractAttribute("psiw.vpgatoplevelobjects.viewportlayout", 1)]
public class ViewportLayout : GraphNode, IDisposable
{
    /// <summary>
    /// Persisted as field 1 of the contract above, so the chosen layout type is saved and loaded
    /// with the node.
    /// </summary>
    [PersistedFieldAttribute(1)]
    private ViewportLayoutType layoutType;

    protected override void Dispose(bool disposing)
    {
        if (!IsDisposed)
        {
           	base.Dispose(disposing);
            IsDisposed = true;
        }
    }
	
    public ViewportLayout(GraphNode container) : base(container)
    {
    }


    public ViewportLayout(GraphNode container, string tabName, ViewportLayoutType layoutType)
        : base(container)
    {
        this.layoutType = layoutType;
        Name = tabName;

        MakeViewport(0, 0, 0, 0);
    }
    
    public override void InitializeGraphRecursive()
    {
        base.InitializeGraphRecursive();
    }

    public void MakeTableLayoutPanel(int numberColumns, int numberRows)
    {
    }
    
    public void MakeViewport(int column, int row, int columnSpan, int rowSpan)
    {
        Viewport viewport;
        // A new viewport is built only when none is active. It starts at 500 by 300 unless the
        // mesh factory reports a positive width and height; for example, a reported 800 by 0 keeps
        // 500 by 300.
        if (ActiveChild == null)
        {
            Size size = new Size(500,300);
            (int width, int height) = MeshFactory.Instance.GetViewportSize();
            if (width > 0 && height > 0)
            {
                size.Width = width;
                size.Height = height;
            }
            viewport = new Viewport(this, new Point(0,0), size);
        }
        else
            viewport = ActiveChild as Viewport;
        // Every call, whether the viewport is new or reused, names it "View One" and makes it the
        // active child.
        viewport.Name = "View One";
        ActiveChild = viewport;
    }
    

    public void SetUpPredefinedLayout(ViewportLayoutType layoutType)
    {
        // Single-viewport layouts return here and leave whatever viewport already exists.
        if (layoutType == ViewportLayoutType.SingleViewport)
            return;

        if (layoutType == ViewportLayoutType.SingleViewport)
        {
            MakeTableLayoutPanel(1, 1);

            MakeViewport(0, 0, 0, 0);
        }

        if (layoutType == ViewportLayoutType.FourQuadViewports)
        {
            MakeTableLayoutPanel(2, 2);

            // Once ActiveChild is set, each later MakeViewport call reuses that same viewport
            // rather than adding another.
            MakeViewport(0, 0, 0, 0);
            MakeViewport(1, 0, 0, 0);
            MakeViewport(0, 1, 0, 0);
            MakeViewport(1, 1, 0, 0);
        }


        if (layoutType == ViewportLayoutType.BigOnLeft3SmallOnRight)
        {
            MakeTableLayoutPanel(4, 3);

            MakeViewport(2, 0, 0, 0);
            MakeViewport(2, 1, 0, 0);
            MakeViewport(2, 2, 0, 0);
            MakeViewport(0, 0, 3, 3);
        }

        if (layoutType == ViewportLayoutType.BigOnTop7SmallOnBottom)
        {
            MakeTableLayoutPanel(7, 7);

            MakeViewport(0, 1, 0, 0);
            MakeViewport(1, 1, 0, 0);
            MakeViewport(2, 1, 0, 0);
            MakeViewport(3, 1, 0, 0);
            MakeViewport(4, 1, 0, 0);
            MakeViewport(5, 1, 0, 0);
            MakeViewport(6, 1, 0, 0);

            MakeViewport(0, 0, 7, 6);
        }    
    }
}
