using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace Teltazo.WPFCommon
{
    /// <summary>
    /// Derived converters can be used inline in XAML, for example Converter={local:SomeConverter},
    /// without being declared as a resource. Each such use creates its own instance.
    /// </summary>
    public abstract class VPGAValueConverter : MarkupExtension, IValueConverter
    {
        /// <summary>
        /// Gets the converted value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="targetType">Type of the target.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>The converted value.</returns>
        public abstract object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture);

        /// <summary>
        /// Gets the converted value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <param name="targetType">Type of the target.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>The converted value.</returns>
        public abstract object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture);

        /// <summary>
        /// When implemented in a derived class, returns an object that is provided as the value of the target property for this markup extension.
        /// </summary>
        /// <param name="serviceProvider">Object that can provide services for the markup extension.</param>
        /// <returns>This <see cref="VPGAValueConverter"/> instance.</returns>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // The converter itself is the value the markup extension provides.
            return this;
        }
    }
}
