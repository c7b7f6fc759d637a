using System;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Embellished ParamAttribute used to set the attributes of the <see cref="ButtonParameter"/>.
    /// Two custom properties have been added to give the icon uri of the button.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ButtonParamAttribute : ParamAttribute
    {
        /// <summary>
        /// The default value is the pressed state, so a button property starts pressed unless the
        /// attribute sets another Default.
        /// </summary>
        public ButtonParamAttribute()
        {
            Default = ButtonParameter.Pressed;
        }

        /// <summary>
        /// IconUri is used in light mode; DarkIconUri is used in dark mode.
        /// </summary>
        public string IconUri { get; set; }

        public string DarkIconUri { get; set; }

        /// <summary>
        /// Name of the property that decides whether the button is enabled.
        /// </summary>
        public string EnabledProperty { get; set; }

    }
}
