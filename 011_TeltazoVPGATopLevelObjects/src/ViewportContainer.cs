/*
 * Holds viewport layouts as graph children and resolves which viewport is current. It walks from
 * the container's active layout down to that layout's active viewport, and picks the first child
 * at each level when nothing is active yet.
 */
using System.Drawing;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects;

[Serializable]
[PersistedContractAttribute("psiw.vpgatoplevelobjects.viewportcontainer", 1)]
public class ViewportContainer : GraphNode
{
    protected override void Dispose(bool disposing)
    {
        // The IsDisposed guard makes repeat calls do nothing, so the base disposal runs only once.
        if (!IsDisposed)
        {
           	base.Dispose(disposing);
            IsDisposed = true;
        }
    }
    
    public ViewportContainer() : base(null!)
    {
        
    }

    public ViewportContainer(GraphNode context) : base(context)
    {
        
    }
    
    /// <summary>
    /// Reading this property can change state: it assigns ActiveChild on the container and on the
    /// layout when they are unset, so later reads return the same viewport. It returns null when
    /// either level has no children.
    /// </summary>
    public Viewport ActiveViewport
    {
        get
        {
            if (ActiveChild == null)
            {
                if (Children.Size > 0)
                {
                    ViewportLayout viewportLayout = Children[0] as ViewportLayout;
                    ActiveChild = viewportLayout;
                }
                else
                    return null;
            }

            ViewportLayout viewLayout = ActiveChild as ViewportLayout;
            if (viewLayout.ActiveChild==null)
            {
                if(viewLayout.Children.Size > 0)
                {
                    Viewport viewPort = viewLayout.Children[0] as Viewport;
                    viewLayout.ActiveChild = viewPort;
                }
                else
                    return null;
            }


            return viewLayout.ActiveChild as Viewport;
        }
    }
}
