/*
 * Positions its single child so that the child's centre lines up with the horizontal centre of the
 * hosting window, clamped inside the decorator's own width. The LayoutUpdated handler converts the
 * window centre into local coordinates and stores it in windowCenter. ArrangeOverride then reads
 * that value on the next arrange pass. Until a window centre is known, the child is centred within
 * the decorator itself.
 */
namespace Teltazo.Cyborg3D;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

/// <summary>
/// Decorator that places its child horizontally centred on the window that hosts it,
/// kept within the decorator's own bounds.
/// </summary>
internal sealed class WindowCaptionLayout : Decorator
{
   /// <summary>
   /// Window centre in this control's local x coordinates. It stays null until the first layout
   /// update inside a Window.
   /// </summary>
   private double? windowCenter;

   internal WindowCaptionLayout() => LayoutUpdated += ( _, _ ) =>
                                                      {
                                                         if ( TopLevel.GetTopLevel( this ) is Window w )
                                                         {
                                                            if ( this.TranslatePoint( new(), w ) is Avalonia.Point posInWindow )
                                                            {
                                                               // For example, a window 800 wide with this control
                                                               // at x = 100 gives a local centre of 300.
                                                               double xPos = w.Bounds.Width / 2 - posInWindow.X;
                                                               // The 0.01 threshold stops an endless loop, because
                                                               // each arrange pass raises LayoutUpdated again.
                                                               if ( !this.windowCenter.HasValue || Math.Abs( this.windowCenter.Value - xPos ) > 0.01 )
                                                               {
                                                                  this.windowCenter = xPos;

                                                                  this.InvalidateArrange();
                                                               }
                                                            }
                                                         }
                                                      };

   protected override Size MeasureOverride( Size availableSize )
   {
      if ( Child == null )
         return new();

      Child!.Measure( availableSize );

      return Child.DesiredSize;
   }

   protected override Size ArrangeOverride( Size finalSize )
   {
      if ( Child == null )
         return finalSize;

      Size childSize = Child.DesiredSize;
      // A child wider than the available width is narrowed to fit it.
      double childWidth = Math.Min( childSize.Width, finalSize.Width );
      // With a width of 500, a child 200 wide and a centre of 300, x = 200. With a centre of 450,
      // x would be 350, so it is clamped to 300 and the child sits flush right.
      double childX = Math.Clamp( ( this.windowCenter ?? finalSize.Width / 2.0 ) - childWidth / 2, 0, Math.Max( 0, finalSize.Width - childWidth ) );

      Child.Arrange( new( childX, 0, childWidth, finalSize.Height ) );

      return finalSize;
   }
}
