/*
 * Supplies the settings window with a static control template that displays only a headered
 * content control's header, plus static properties that each turn one enum type into a value list
 * through EnumValuesExtension. The template's root border takes its background, border brush,
 * border thickness and padding from the templated control, and holds a single presenter that shows
 * the header.
 */
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
    public partial class WpfApplicationSettingsWindow : ApplicationWindow
    {
        // Shows only the header of a headered content control, framed by its own border settings.
        private static readonly IControlTemplate HeaderOnlyTemplate =
            new FuncControlTemplate<HeaderedContentControl>((control, scope) =>
            {
                // Template bindings keep the frame in step with the control, so later changes to
                // its background or border still reach this border.
                var border = new Border();
                border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
                border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
                border.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));

                var presenter = new ContentPresenter();
                border.Child = presenter;
                // The control's content alignment settings place the header inside the frame.
                presenter.Bind(Layoutable.HorizontalAlignmentProperty, new TemplateBinding(ContentControl.HorizontalContentAlignmentProperty));
                presenter.Bind(Layoutable.VerticalAlignmentProperty, new TemplateBinding(ContentControl.VerticalContentAlignmentProperty));
                presenter.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true, BindingPriority.Template);
                // The presenter is bound to Header rather than Content, so the control's Content
                // is never shown by this template.
                presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(HeaderedContentControl.HeaderProperty));
                presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(HeaderedContentControl.HeaderTemplateProperty));

                return border;
            });

        /// <summary>
        /// The property is expression-bodied, so each read builds a new extension and calls
        /// ProvideValue with a null service provider. Nothing is cached.
        /// </summary>
        private static object ContextMenuSizeTypes =>
            new EnumValuesExtension { EnumType = typeof(ContextMenuSizeType) }.ProvideValue(null);

        private static object UIColorThemeTypes =>
            new EnumValuesExtension { EnumType = typeof(UIColorThemeType) }.ProvideValue(null);

        private static object RibbonUserInterfaceDensities =>
            new EnumValuesExtension { EnumType = typeof(RibbonUserInterfaceDensity) }.ProvideValue(null);

        private static object SelectionBoxDisplayTypes =>
            new EnumValuesExtension { EnumType = typeof(SelectionBoxDisplayType) }.ProvideValue(null);

        /// <summary>
        /// Same pattern, applied to the unit enum.
        /// </summary>
        private static object UnitTypes =>
            new EnumValuesExtension { EnumType = typeof(IwUnits) }.ProvideValue(null);
    }
}
