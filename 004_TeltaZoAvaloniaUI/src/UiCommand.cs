using Avalonia;
using Avalonia.Input;
using Avalonia.Media;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using System;

namespace Teltazo.AvaloniaUI {

    /// <summary>
    /// Base Command class for the application framework.
    /// </summary>
    public class UiCommand : RoutedCommand {

        #region Initialization...

        /// <summary>
        /// Leaves all image properties null and never applies a theme, so ImageSourceSmall and
        /// ImageSourceLarge stay null until ApplyColorTheme is called.
        /// </summary>
        public UiCommand() {
        }

        public UiCommand(string name, Type ownerType) : this(name, ownerType, null, (IImage)null, null, null, null, null, null) {
        }

        public UiCommand(string name, Type ownerType, string label) : this(name, ownerType, label, (IImage)null, null, null, null, null, null) {
        }

        /// <summary>
        /// Each image string yields a light source and a dark source that is null when no
        /// ".Dark.png" variant exists.
        /// </summary>
        public UiCommand(string name, Type ownerType, string label, string imageSourceSmall, string imageSourceLarge)
            : this(name, ownerType, label, ToImageSource(imageSourceSmall), ToImageSource(imageSourceLarge), ToImageSourceDark(imageSourceSmall), ToImageSourceDark(imageSourceLarge)) {
        }

        public UiCommand(string name, Type ownerType, string label, string imageSourceSmall, string imageSourceLarge, object screenTipDescription)
            : this(name, ownerType, label, ToImageSource(imageSourceSmall), ToImageSource(imageSourceLarge), ToImageSourceDark(imageSourceSmall), ToImageSourceDark(imageSourceLarge), screenTipDescription) {
        }

        public UiCommand(string name, Type ownerType, string label, string imageSourceSmall, string imageSourceLarge, object screenTipDescription, InputGestureCollection inputGestures)
            : this(name, ownerType, label, ToImageSource(imageSourceSmall), ToImageSource(imageSourceLarge), ToImageSourceDark(imageSourceSmall), ToImageSourceDark(imageSourceLarge), screenTipDescription, inputGestures) {
        }

        public UiCommand(string name, Type ownerType, string label, IImage imageSourceSmall, IImage imageSourceLarge)
            : this(name, ownerType, label, imageSourceSmall, imageSourceLarge, null, null, null, null) {
        }

        public UiCommand(string name, Type ownerType, string label, IImage imageSourceSmall, IImage imageSourceLarge, object screenTipDescription)
            : this(name, ownerType, label, imageSourceSmall, imageSourceLarge, screenTipDescription, null) {
        }

        /// <summary>
        /// Passes the same images as both light and dark sources, so theme changes never swap these
        /// images.
        /// </summary>
        public UiCommand(string name, Type ownerType, string label, IImage imageSourceSmall, IImage imageSourceLarge, object screenTipDescription, InputGestureCollection inputGestures)
            : this(name, ownerType, label, imageSourceSmall, imageSourceLarge, imageSourceSmall, imageSourceLarge, screenTipDescription, inputGestures) {
        }

        public UiCommand(
            string name,
            Type ownerType,
            string label,
            string lightImageSourceSmall,
            string lightImageSourceLarge,
            string darkImageSourceSmall,
            string darkImageSourceLarge,
            object screenTipDescription = null,
            InputGestureCollection inputGestures = null)
            : this(
                  name,
                  ownerType,
                  label,
                     ToImageSource(lightImageSourceSmall),
                     ToImageSource(lightImageSourceLarge),
                     ToImageSource(darkImageSourceSmall),
                     ToImageSource(darkImageSourceLarge),
                  screenTipDescription,
                  inputGestures) {
        }

        /// <summary>
        /// The constructor every other overload ends in. Null gestures become an empty collection,
        /// so the base command always receives a non-null collection.
        /// </summary>
        public UiCommand(
            string name,
            Type ownerType,
            string label,
            IImage lightImageSourceSmall,
            IImage lightImageSourceLarge,
            IImage darkImageSourceSmall,
            IImage darkImageSourceLarge,
            object screenTipDescription = null,
            InputGestureCollection inputGestures = null)
            : base(name, ownerType, inputGestures ?? new InputGestureCollection()) {
            Label = label;
            LightImageSourceSmall = lightImageSourceSmall;
            LightImageSourceLarge = lightImageSourceLarge;
            // A missing dark image falls back to the light image, so a dark theme never blanks an
            // icon that has a light version.
            DarkImageSourceSmall = darkImageSourceSmall ?? lightImageSourceSmall;
            DarkImageSourceLarge = darkImageSourceLarge ?? lightImageSourceLarge;
            ScreenTipDescription = screenTipDescription;

            // Selects the starting images for the current theme, or for Light when no platform
            // settings exist yet. This runs before any handler can subscribe, so
            // ImageSourcesChanged is not observed for this first assignment.
            ApplyColorTheme(Global.PlatformSettings?.ApplicationColorTheme ?? UIColorThemeType.Light);
        }

        #endregion

        #region Properties...

        /// <summary>Text that is displayed along with image.</summary>
        public string Label { get; set; }

        /// <summary>Keytip name of this command.</summary>
        public string KeyTipAccessText { get; set; }

        /// <summary>
        /// Image that is displayed in the gallery item and other UI items that displays images.
        /// LargeImage (if present), otherwise will display Image scaled up to large image size.
        /// </summary>
        public IImage ImageSourceSmall { get; private set; }

        /// <summary>
        /// LargeImage that is displayed in the gallery item and other UI items if image is not appropriate.
        /// </summary>
        public IImage ImageSourceLarge { get; private set; }

        public IImage LightImageSourceSmall { get; }
        public IImage LightImageSourceLarge { get; }
        public IImage DarkImageSourceSmall { get; }
        public IImage DarkImageSourceLarge { get; }

        /// <summary>Screentip Description information that is to be displayed when user hoovers
        /// over command in the gallery.</summary>
        public object ScreenTipDescription { get; set; }

        /// <summary>Screentip Header information that is to be displayed when user hoovers
        /// over command in the gallery.</summary>
        public object ScreenTipHeader { get; set; }

        /// <summary>Screentip Footer information that is to be displayed when user hoovers
        /// over command in the gallery.</summary>
        public object ScreenTipFooter { get; set; }

        /// <summary>Uri to HelpTopic.</summary>
        public Uri ScreenTipHelpUri { get; set; }

        /// <summary>Image that is displayed in screentip of command in the gallery.</summary>
        public IImage ScreenTipImageSource { get; set; }

        /// <summary>Custom Tag.</summary>
        public object Tag { get; set; }

        public event EventHandler ImageSourcesChanged;

        #endregion

        /// <summary>
        /// Swaps the active images to the set for the given theme and raises ImageSourcesChanged
        /// only when at least one active image reference changed. Every theme other than Dark uses
        /// the light images.
        /// </summary>
        public void ApplyColorTheme(UIColorThemeType colorTheme) {
            bool isDark = colorTheme == UIColorThemeType.Dark;

            IImage newSmall = colorTheme == UIColorThemeType.Dark
                ? DarkImageSourceSmall
                : LightImageSourceSmall;

            IImage newLarge = isDark
                ? DarkImageSourceLarge
                : LightImageSourceLarge;

            // avoid unnecessary updates
            if (ImageSourceSmall == newSmall && ImageSourceLarge == newLarge)
                return;

            // Both properties are assigned before the event fires, so handlers read a consistent
            // pair.
            ImageSourceSmall = newSmall;
            ImageSourceLarge = newLarge;

            ImageSourcesChanged?.Invoke(this, EventArgs.Empty);
        }

        #region Utility...

        /// <summary>
        /// Converts a Uri into a BitmapImage if the file exists.
        /// </summary>
        /// <param name="imageUri"></param>
        /// <returns></returns>
        internal static BitmapImage ToImageSource(string imageUri) {
            if (string.IsNullOrWhiteSpace(imageUri))
                return null;

            return WpfResourceHelper.Exists(imageUri)
                ? new BitmapImage(new Uri(imageUri, UriKind.RelativeOrAbsolute))
                : null;
        }

        /// <summary>
        /// Returns null for null, empty or whitespace input, or when the resolved resource does not
        /// exist.
        /// </summary>
        private static BitmapImage ToImageSourceDark(string imageUri) {
            if (string.IsNullOrWhiteSpace(imageUri))
                return null;

            // Every ".png" occurrence is replaced, so "x.png/y.png" becomes
            // "x.Dark.png/y.Dark.png". A path without ".png" is checked unchanged, so it returns
            // the plain image if that exists.
            if (imageUri.Contains(".png")) {
                imageUri = imageUri.Replace(".png", ".Dark.png");
            }

            return WpfResourceHelper.Exists(imageUri)
                ? new BitmapImage(new Uri(imageUri, UriKind.RelativeOrAbsolute))
                : null;
        }

        #endregion

    }

}
