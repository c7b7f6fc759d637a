/*
 * Builds the window's template parts in code. One part is a content host: a visual layer manager
 * that wraps a named content presenter. Template bindings make the presenter follow the owner's
 * padding, content, content template and alignments. The other part is a small filled triangle
 * used as a drop-down arrow.
 */
namespace Teltazo.AvaloniaUI;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Path = Avalonia.Controls.Shapes.Path;

public partial class WpfGraphicsToolbarWindow : ApplicationWindow
{
	private static Control BuildContentHost(TemplatedControl owner, INameScope scope)
	{
		VisualLayerManager layerManager = new VisualLayerManager();
		ContentPresenter presenter = new ContentPresenter();
		layerManager.Child = presenter;
		presenter.Name = "PART_ContentPresenter";
		// The scope entry uses the same name as Name, so template lookups by that name find this
		// presenter.
		scope.Register("PART_ContentPresenter", presenter);
		// Template priority lets local values set on the presenter take precedence over these
		// defaults.
		presenter.SetValue(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(16777215u), BindingPriority.Template);
		presenter.SetValue(ContentPresenter.BorderBrushProperty, new ImmutableSolidColorBrush(16777215u), BindingPriority.Template);
		presenter.SetValue(ContentPresenter.BorderThicknessProperty, new Thickness(0.0, 0.0, 0.0, 0.0), BindingPriority.Template);
		presenter.Bind(ContentPresenter.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
		presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
		presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
		presenter.Bind(ContentPresenter.HorizontalContentAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
		presenter.Bind(ContentPresenter.VerticalContentAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
		// The caller gets the layer manager, with the presenter as its only child.
		return layerManager;
	}

	private static Path CreateDropDownArrow()
	{
		// The path data draws a downward triangle with its top edge from (0,0) to (8,0) and its
		// apex at (4,5), which fills the 8 by 5 box.
		return new Path
		{
			Width = 8.0,
			Height = 5.0,
			Data = Geometry.Parse("M 0 0 L 8 0 L 4 5 Z"),
			Fill = new ImmutableSolidColorBrush(4281348144u),
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center
		};
	}
}
