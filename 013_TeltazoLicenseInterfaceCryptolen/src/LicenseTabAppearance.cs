/*
 * Restyles the tab items of a TabControl in place. Light and dark palettes of six brushes go into
 * the control's theme dictionaries. A shared ControlTheme draws each header as a rounded Border,
 * with nested styles for the hover, selected and keyboard-focus states. Each item's content is
 * then rewrapped in a bordered surface. Brushes are looked up as dynamic resources by key, so they
 * follow the active theme variant. Only items present when Apply runs are changed.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;

namespace Teltazo.LicenseInterfaceCryptolens.UI;

internal static class LicenseTabAppearance
{
    /// <summary>
    /// Call after the tabs are populated; the items loop at the end sees only the current TabItem
    /// instances.
    /// </summary>
    internal static void Apply(TabControl tabs)
    {
        // Arguments are positional in Palette's order: inactive, surface, border, text, accent,
        // hover.
        tabs.Resources.ThemeDictionaries[ThemeVariant.Light] = Palette("#E5E8ED", "#FFFFFF", "#C4C9D1", "#303640", "#225FA4", "#D7E6F8");
        tabs.Resources.ThemeDictionaries[ThemeVariant.Dark] = Palette("#272B33", "#343A44", "#646D7B", "#F0F2F5", "#91BFFF", "#3D4D62");

        // One theme instance is built per call and shared by every item of this TabControl.
        var template = new ControlTheme(typeof(TabItem))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("LicenseTabInactive")),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("LicenseTabText")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("LicenseTabBorder")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(7, 7, 0, 0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 10)),
                new Setter(Layoutable.MinWidthProperty, 150d),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 4, 5, 0)),
                new Setter(InputElement.FocusableProperty, true),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<TabItem>((_, _) =>
                {
                    var header = new ContentPresenter
                    {
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    // Template bindings make the header follow the item's own Header and
                    // HeaderTemplate.
                    header.Bind(ContentPresenter.ContentProperty, new TemplateBinding(HeaderedContentControl.HeaderProperty));
                    header.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(HeaderedContentControl.HeaderTemplateProperty));

                    // The border copies the item's background, brush, thickness, radius and
                    // padding, so the setters and state styles below restyle it without touching
                    // the template.
                    var border = new Border { Name = "LicenseTabHeader", Child = header };
                    border.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
                    border.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
                    border.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
                    border.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
                    border.Bind(Border.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
                    return border;
                }))
            }
        };
        // Nesting targets the TabItem using this theme; the selected style is added later and wins
        // its background where both states apply.
        template.Children.Add(new Style(s => s.Nesting().Class(":pointerover"))
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("LicenseTabHover")) }
        });
        // The selected tab drops its 4px top margin to stand taller and uses a 3px accent top
        // edge. It has no bottom edge, and its -1 bottom margin overlaps the surface border, so
        // tab and page read as one shape.
        template.Children.Add(new Style(s => s.Nesting().Class(":selected"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("LicenseTabSurface")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("LicenseTabAccent")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1, 3, 1, 0)),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 5, -1))
            }
        });
        template.Children.Add(new Style(s => s.Nesting().Class(":focus-visible"))
        {
            Setters = { new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("LicenseTabAccent")) }
        });

        // OfType skips items that are not TabItem controls.
        foreach (var item in tabs.Items.OfType<TabItem>())
        {
            item.Theme = template;
            // The content must be a non-null Control; null content throws at the SetValue call.
            var content = (Control)item.Content!;
            // Detaching first is required because a control may have only one parent, and the
            // Border below becomes its new one.
            item.Content = null;
            // A local value outranks inherited and styled ones, keeping the selected tab's
            // SemiBold out of the page text.
            content.SetValue(TextElement.FontWeightProperty, FontWeight.Normal, BindingPriority.LocalValue);
            content.Margin = new Thickness(0);
            // The square top-left corner lets the surface meet the leftmost tab flush.
            var surface = new Border
            {
                Child = content,
                Padding = new Thickness(16),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(0, 6, 6, 6)
            };
            surface.Bind(Border.BackgroundProperty, new DynamicResourceExtension("LicenseTabSurface"));
            surface.Bind(Border.BorderBrushProperty, new DynamicResourceExtension("LicenseTabBorder"));
            item.Content = surface;
        }
    }

    /// <summary>
    /// Each hex string becomes a SolidColorBrush under the keys the theme's dynamic resources ask
    /// for; an unparsable string throws.
    /// </summary>
    private static ResourceDictionary Palette(
        string inactive,
        string surface,
        string border,
        string text,
        string accent,
        string hover)
        => new()
        {
            ["LicenseTabInactive"] = SolidColorBrush.Parse(inactive),
            ["LicenseTabSurface"] = SolidColorBrush.Parse(surface),
            ["LicenseTabBorder"] = SolidColorBrush.Parse(border),
            ["LicenseTabText"] = SolidColorBrush.Parse(text),
            ["LicenseTabAccent"] = SolidColorBrush.Parse(accent),
            ["LicenseTabHover"] = SolidColorBrush.Parse(hover)
        };
}
