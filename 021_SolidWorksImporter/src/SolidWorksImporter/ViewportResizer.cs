/*
 * Fits the model view to given bounds once: the first UpdateView call that finds a document pads
 * the bounds by a relative 0.01, makes them the visible bounds and zooms to fit.
 */
using Teltazo.SolidsSharp.Core;


namespace SolidWorksImporter
{
	public class ViewportResizer
	{
		bool m_firstResize = true;
		double m_resizeSmallerFactor = 0.50;
		double m_resizeLargerFactor = 1.25;

		public ViewportResizer()
		{
		}
		public ViewportResizer(double resizeSmaller, double resizeLarger)
		{
			this.m_resizeLargerFactor = resizeLarger;
			this.m_resizeSmallerFactor = resizeSmaller;
		}

		public void UpdateView( IwExtent3d objectBounds )
		{
			var doc = SwUtilities.GetPartModDoc( );
			var assy = SwUtilities.GetAssemModDoc( );

			// An assembly document, when found, takes precedence over a part document.
			if( assy != null )
			{
				doc = assy;
			}

			if( doc != null )
			{
				// The flag is cleared only inside the non-null document branch, so calls made
				// before any document is found keep the fit pending.
				if( m_firstResize == true )
				{
					m_firstResize = false;
					objectBounds.ExpandRelative( 0.01 );
					SwUtilities.SetVisibleBounds( objectBounds );
					doc.ViewZoomtofit2( );
				}
			}
		}
	}
}
