/*
 * Renders a geometric node through a graphics cache that is created lazily on the first Render
 * call, and gives subclasses a per-viewport size hook before each draw.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects
{
    [Serializable]
    [PersistedContract("psiw.vpgatoplevelobjects.screenspacegraphicnode", 1)]
    public class ScreenSpaceGraphicNode : AbsGeometricObject
    {
        
        public ScreenSpaceGraphicNode(GraphNode owner) : base(owner)
        {
        }

        public virtual void ValidateScreenSize(Viewport viewport)
        {
        }

        public override void Render(Viewport viewport)
        {
            // Only on the first render, this creates the cache and invalidates the node with a
            // fixed combination of ValidationTypes flags.
            if (GraphicCache == null)
            {
                GraphicCache = new GraphicsCache();
                Invalidate((ValidationTypes)1572831L);
            }

            // This is empty here; overrides run before every draw, after the cache exists.
            ValidateScreenSize(viewport);
            GraphicCache.Draw(viewport, this);
        }

    }
}
