/*
 * Describes a set of animation commands and builds the controls that show and run them. Each
 * descriptor class gives a label, a tooltip and two PNG asset URIs, for 24 and 32 pixels.
 * AnimationCommandUI turns a name, tip and URI pair into a UiCommand with light and dark images,
 * caching every bitmap by URL in one static dictionary. It then wires that command into plain
 * buttons, ribbon buttons or menu items: it registers a command binding, routes clicks through the
 * command and swaps icons when the theme variant changes. AnimationDockWindow sets the name, title
 * and sizes of the dockable window that holds the timeline.
 */
using ActiproSoftware.UI.Avalonia.Themes;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Styling;
using Teltazo.PelsaVia.Animation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Teltazo.PelsaVia.Animation
{
    /// <summary>
    /// Each descriptor class holds four fixed strings: a label, a tooltip, and two avares URIs that
    /// differ only in the _24 or _32 suffix. LoadDark later derives a .Dark.png sibling from these
    /// paths, so a dark asset must share the light file's name with .Dark inserted before the
    /// extension.
    /// </summary>
    internal static class FollowCameraAnimationCmd
    {
        public static string GetCommandName()
        {
            return "Follow camera";
        }

        public static string GetToolTip()
        {
            return "Follow the animated camera during playback and scrubbing. Turn off to edit object paths from your own view. Rendered camera animation is unchanged.";
        }

        /// <summary>
        /// The avares scheme loads from embedded Avalonia resources of the assembly named in the
        /// URI, not from disk, so a misspelled path fails at load time rather than at build time.
        /// </summary>
        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/FollowCamera_24.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/FollowCamera_32.png";
        }
    }

    /// <summary>
    /// The tooltip promises only viewport behaviour during playback and scrubbing; nothing in this
    /// class enforces it, so any change to the wording should follow the code that acts on the
    /// toggle.
    /// </summary>
    internal static class MoveObjectsAnimationCmd
    {
        public static string GetCommandName()
        {
            return "Move objects";
        }

        public static string GetToolTip()
        {
            return "Move objects during playback and scrubbing. Turn off to hold existing tracks at their current positions while animating a new object. Tracks already turned off stay off. Final renders are unchanged.";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/MoveObjects_24.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/MoveObjects_32.png";
        }
    }

    /// <summary>
    /// The tooltip text states that releasing the playhead always applies the chosen time, whatever
    /// this toggle is set to.
    /// </summary>
    internal static class PreviewOnScrubAnimationCmd
    {
        public static string GetCommandName()
        {
            return "Preview while dragging";
        }

        public static string GetToolTip()
        {
            return "Preview the animated camera while dragging the playhead. Releasing always applies the selected time.";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/PreviewOnScrub_24.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/PreviewOnScrub_32.png";
        }
    }

    internal static class LoopAnimationCmd
    {
        public static string GetCommandName()
        {
            return "Loop";
        }

        public static string GetToolTip()
        {
            return "Repeat the animation when playback reaches the end.";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/Loop_24.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/Loop_32.png";
        }
    }

    internal static class SnapAnimationCmd
    {
        public static string GetCommandName()
        {
            return "Snap";
        }

        public static string GetToolTip()
        {
            return "Snap timeline edits to frame boundaries.";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/Snap_24.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/Snap_32.png";
        }
    }

    /// <summary>
    /// The Filter descriptors below (tracks, channels, keyframes, segments, all, scene objects)
    /// share the same layout and differ only in label, tip and asset name.
    /// </summary>
    internal static class FilterTracksAnimationCmd
    {
        public static string GetCommandName()
        {
            return "Tracks";
        }

        public static string GetToolTip()
        {
            return "Select animation tracks.";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/FilterTracks_24.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/FilterTracks_32.png";
        }
    }

    internal static class FilterChannelsAnimationCmd
    {
        public static string GetCommandName()
        {
            return "Channels";
        }

        public static string GetToolTip()
        {
            return "Select animation channels.";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/FilterChannels_24.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/FilterChannels_32.png";
        }
    }

    internal static class FilterKeyframesAnimationCmd
    {
        public static string GetCommandName()
        {
            return "Keyframes";
        }

        public static string GetToolTip()
        {
            return "Select animation keyframes, including camera and scalar keys.";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/FilterKeyframes_24.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/FilterKeyframes_32.png";
        }
    }

    internal static class FilterSegmentsAnimationCmd
    {
        public static string GetCommandName()
        {
            return "Segments";
        }

        public static string GetToolTip()
        {
            return "Select path segments between animation keyframes.";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/FilterSegments_24.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/FilterSegments_32.png";
        }
    }

    internal static class FilterAllAnimationCmd
    {
        public static string GetCommandName()
        {
            return "All";
        }

        public static string GetToolTip()
        {
            return "Select any animation item type.";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/FilterAll_24.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/FilterAll_32.png";
        }
    }

    /// <summary>
    /// Unlike the other filter descriptors, this one targets scene geometry rather than animation
    /// items.
    /// </summary>
    internal static class FilterObjectsAnimationCmd
    {
        public static string GetCommandName()
        {
            return "Scene objects";
        }

        public static string GetToolTip()
        {
            return "Select scene objects and geometry instead of animation items.";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/FilterObjects_24.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/FilterObjects_32.png";
        }
    }

    /// <summary>
    /// Select all, invert and hide, described here and below, are worded in terms of the active
    /// selection filter and visible items.
    /// </summary>
    internal static class SelectAllAnimationCmd
    {
        public static string GetCommandName()
        {
            return "Select all";
        }

        public static string GetToolTip()
        {
            return "Select all visible animation items allowed by the selection filter.";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/SelectAll_24.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/SelectAll_32.png";
        }
    }

    internal static class InvertSelectionAnimationCmd
    {
        public static string GetCommandName()
        {
            return "Invert selection";
        }

        public static string GetToolTip()
        {
            return "Invert animation selection within the active filter.";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/InvertSelection_24.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/InvertSelection_32.png";
        }
    }

    internal static class HideSelectionAnimationCmd
    {
        public static string GetCommandName()
        {
            return "Hide selection";
        }

        public static string GetToolTip()
        {
            return "Hide selected animation items in the timeline and viewport.";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/HideSelection_24.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/HideSelection_32.png";
        }
    }

    internal static class ShowAllItemsAnimationCmd
    {
        public static string GetCommandName()
        {
            return "Show all items";
        }

        public static string GetToolTip()
        {
            return "Show all animation items, including hidden keyframes and channels.";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/ShowAllItems_24.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/ShowAllItems_32.png";
        }
    }

    /// <summary>
    /// F-Curve and Delete Key target scalar property curves rather than object paths or camera
    /// keys.
    /// </summary>
    internal static class AddFCurveAnimationCmd
    {
        public static string GetCommandName()
        {
            return "Add F-Curve";
        }

        public static string GetToolTip()
        {
            return "Create an editable scalar property curve.";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/AddFCurve_24.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/AddFCurve_32.png";
        }
    }

    internal static class DeleteScalarKeyAnimationCmd
    {
        public static string GetCommandName()
        {
            return "Delete Key";
        }

        public static string GetToolTip()
        {
            return "Delete the selected property keyframe. Undo restores it.";
        }

        public static string GetURI24Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/DeleteScalarKey_24.png";
        }

        public static string GetURI32Resource()
        {
            return "avares://PowerSurfacingStudio/Resources/Animation/DeleteScalarKey_32.png";
        }
    }

    internal static class AnimationCommandUI
    {
        /// <summary>
        /// Shared by every command built in this class and keyed by the exact URL with ordinal
        /// comparison, so equal URLs give the same IImage instance. Entries are never removed.
        /// </summary>
        private static readonly Dictionary<string, IImage> images = new Dictionary<string, IImage>(StringComparer.Ordinal);

        /// <summary>
        /// Image that shows a command's light or dark bitmap at 24 or 32 pixels and picks it again
        /// whenever the resolved theme variant changes.
        /// </summary>
        internal sealed class Icon : Image
        {
            private readonly Teltazo.AvaloniaUI.UiCommand command;
            private readonly bool large;

            internal Icon(Teltazo.AvaloniaUI.UiCommand command, bool large = false)
            {
                this.command = command;
                this.large = large;
                // Sizes match the _24 and _32 assets, so bitmaps draw at native size and Uniform
                // stretch only matters if a bitmap's size differs.
                Width = Height = large ? 32 : 24;
                Stretch = Stretch.Uniform;
                // Sets the initial source right away; the handler below only reacts to later
                // variant changes, such as when the icon is attached under a dark host.
                Refresh();
                ActualThemeVariantChanged += (_, _) => Refresh();
            }

            private void Refresh()
            {
                // Any variant other than Dark, including Light or an unresolved default, falls
                // back to the light images.
                Source = ActualThemeVariant == ThemeVariant.Dark
                    ? (large ? command.DarkImageSourceLarge : command.DarkImageSourceSmall)
                    : (large ? command.LightImageSourceLarge : command.LightImageSourceSmall);
            }
        }

        /// <summary>
        /// True only when an open, undisposed context holds at least one live geometric object. The
        /// query goes through the top-level children of type PartHistoryContainer, then each part's
        /// ordered commands, then each command's children filtered to AbsGeometricObject. Any stops
        /// at the first undisposed match. A null or disposed context returns false before the
        /// container is touched.
        /// </summary>
        internal static bool SceneHasObjects
        {
            get
            {
                var context = Teltazo.VPGATopLevelObjects.Global.OpenContext;
                return context is not null && !context.IsDisposed &&
                    context.GraphicObjContainer.GetChildren()
                        .OfType<Teltazo.VPGATopLevelObjects.PartHistoryContainer>()
                        .SelectMany(part => part.GetOrderedCommands())
                        .SelectMany(command => command.GetChildren())
                        .OfType<Teltazo.VPGATopLevelObjects.AbsGeometricObject>()
                        .Any(item => !item.IsDisposed);
            }
        }

        /// <summary>
        /// On a miss a BitmapImage is built from the URL and stored, all in one expression; later
        /// calls with the same URL return the cached instance without reloading.
        /// </summary>
        private static IImage Load(string url)
        {
            if (!images.TryGetValue(url, out var image))
                images.Add(url, image = new Teltazo.AvaloniaUI.BitmapImage(new(url)));
            return image;
        }

        private static IImage LoadDark(string url)
        {
            // Replace changes every ".png" in the string, e.g. ".../Loop_24.png" becomes
            // ".../Loop_24.Dark.png". If that asset is missing, the light URL is loaded, so light
            // and dark share one cached image.
            var dark = url.Replace(".png", ".Dark.png");
            return Load(AssetLoader.Exists(new(dark)) ? dark : url);
        }

        /// <summary>
        /// The command id is "Animation" followed by the given id, e.g. "Loop" gives
        /// "AnimationLoop", with UIAnimationCommands as the owner type. All four images are loaded
        /// or taken from the cache at creation, not on first display.
        /// </summary>
        internal static Teltazo.AvaloniaUI.UiCommand Create(string id, string name, string tip,
            string small, string large)
        {
            return new("Animation" + id, typeof(UIAnimationCommands), name,
                Load(small), Load(large), LoadDark(small), LoadDark(large), tip);
        }

        /// <summary>
        /// The button's content is the label string, and the template turns it into either an icon
        /// alone or an icon plus a wrapping label in an Auto/star grid. The tooltip and automation
        /// name are set in both cases, so an icon-only button still has an accessible name.
        /// </summary>
        internal static void Appearance(Button button, Teltazo.AvaloniaUI.UiCommand command,
            bool iconOnly = false)
        {
            button.Content = command.Label;
            // The template builds a new Icon each time it runs, and each one follows theme changes
            // for itself.
            button.ContentTemplate = new FuncDataTemplate<object>((value, _) =>
            {
                var icon = new Icon(command);
                if (iconOnly) return icon;
                var row = new Grid
                {
                    ColumnDefinitions = new("Auto,*"),
                    ColumnSpacing = 6
                };
                row.Children.Add(icon);
                var label = new TextBlock
                {
                    Text = value?.ToString(),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                };
                Grid.SetColumn(label, 1);
                row.Children.Add(label);
                return row;
            });
            ToolTip.SetTip(button, command.ScreenTipDescription);
            AutomationProperties.SetName(button, command.Label);
        }

        /// <summary>
        /// Adds a command binding on the button: the executed handler marks the event handled and
        /// runs the action. The can-execute handler uses the supplied delegate, or the button's
        /// IsEnabled when none is given. The Click handler runs the command itself and marks the
        /// click handled, which stops Avalonia's built-in command call from running it a second
        /// time.
        /// </summary>
        internal static void Bind(Button button, Teltazo.AvaloniaUI.UiCommand command,
            Action action, Func<bool> canExecute = null)
        {
            var bindings = new Teltazo.AvaloniaUI.CommandBindingCollection(button);
            bindings.Add(new(command,
                (_, e) => { e.Handled = true; action(); },
                (_, e) => { e.CanExecute = canExecute?.Invoke() ?? button.IsEnabled; e.Handled = true; }));
            button.Command = command;
            button.Click += (_, e) =>
            {
                // A click that another handler already marked handled is left alone.
                if (e.Handled) return;
                e.Handled = true;
                if (button.IsEffectivelyEnabled && command.CanExecute(button.CommandParameter))
                    command.Execute(button.CommandParameter);
            };
        }

        internal static Button Button(Teltazo.AvaloniaUI.UiCommand command, Action action,
            string name = null, bool iconOnly = false, Func<bool> canExecute = null)
        {
            // Stretches across its container with centred content; padding and minimum height give
            // a consistent hit area for both icon-only and labelled buttons.
            var button = new Button { Name = name, Padding = new(6, 3), MinHeight = 30, HorizontalContentAlignment = HorizontalAlignment.Center, HorizontalAlignment=HorizontalAlignment.Stretch };
            Bind(button, command, action, canExecute);
            Appearance(button, command, iconOnly);
            return button;
        }

        /// <summary>
        /// Ribbon buttons start with light icons and Sync sets them again once the button is
        /// attached and its theme is known. With a null action only the command is assigned and no
        /// binding is added here. Otherwise the action runs only while SceneHasObjects, and
        /// can-execute requires SceneHasObjects and the optional delegate, which defaults to true.
        /// For example, an empty scene disables the button even if canExecute returns true.
        /// </summary>
        internal static ActiproSoftware.UI.Avalonia.Controls.Bars.BarButton RibbonButton(
            Teltazo.AvaloniaUI.UiCommand command, Action action, string name = null,
            Func<bool> canExecute = null)
        {
            var button = new ActiproSoftware.UI.Avalonia.Controls.Bars.BarButton
            {
                Name = name,
                Label = command.Label,
                ScreenTipHeader = command.Label,
                SmallIcon = command.LightImageSourceSmall,
                MediumIcon = command.LightImageSourceSmall,
                LargeIcon = command.LightImageSourceLarge
            };
            // Static, so it captures nothing and takes the command and button as arguments. Small
            // and medium icons share the small image.
            static void Sync(Teltazo.AvaloniaUI.UiCommand c,
                ActiproSoftware.UI.Avalonia.Controls.Bars.BarButton b)
            {
                var dark = b.ActualThemeVariant == ThemeVariant.Dark;
                b.SmallIcon = b.MediumIcon = dark ? c.DarkImageSourceSmall : c.LightImageSourceSmall;
                b.LargeIcon = dark ? c.DarkImageSourceLarge : c.LightImageSourceLarge;
            }
            if (action is null) button.Command = command;
            else Bind(button, command, () =>
            {
                if (SceneHasObjects) action();
            }, () => SceneHasObjects && (canExecute?.Invoke() ?? true));
            ToolTip.SetTip(button, command.ScreenTipDescription);
            button.ActualThemeVariantChanged += (_, _) => Sync(command, button);
            // The resolved theme variant can change when the button joins the visual tree, so
            // icons are synced again on attach as well as on variant changes.
            button.AttachedToVisualTree += (_, _) => Sync(command, button);
            return button;
        }

        /// <summary>
        /// Same wiring as Bind, but canExecute is required because every path calls it: the
        /// executed handler checks it again before the action, and a click also needs
        /// IsEffectivelyEnabled and command.CanExecute. The cast back to T holds because
        /// MenuAppearance returns the item it was given.
        /// </summary>
        internal static T BindMenu<T>(T item, Teltazo.AvaloniaUI.UiCommand command,
            Action action, Func<bool> canExecute) where T : MenuItem
        {
            var bindings = new Teltazo.AvaloniaUI.CommandBindingCollection(item);
            bindings.Add(new(command,
                (_, e) => { e.Handled = true; if (canExecute()) action(); },
                (_, e) => { e.CanExecute = canExecute(); e.Handled = true; }));
            item.Command = command;
            item.Click += (_, e) =>
            {
                if (e.Handled) return;
                e.Handled = true;
                if (item.IsEffectivelyEnabled && canExecute() && command.CanExecute(item.CommandParameter))
                    command.Execute(item.CommandParameter);
            };
            return (T)MenuAppearance(item, command);
        }

        /// <summary>
        /// Sets the header, a theme-aware Icon and the tooltip. The command is stored in Tag so
        /// later code can get it from the item. BarMenuItem also gets Label and a SmallIcon that is
        /// synced immediately, on attach and on each variant change.
        /// </summary>
        internal static MenuItem MenuAppearance(MenuItem item, Teltazo.AvaloniaUI.UiCommand command)
        {
            item.Header = command.Label;
            item.Icon = new Icon(command);
            item.Tag = command;
            if (item is ActiproSoftware.UI.Avalonia.Controls.Bars.BarMenuItem bar)
            {
                bar.Label = command.Label;
                void Sync() => bar.SmallIcon = bar.ActualThemeVariant == ThemeVariant.Dark
                    ? command.DarkImageSourceSmall : command.LightImageSourceSmall;
                bar.ActualThemeVariantChanged += (_, _) => Sync();
                bar.AttachedToVisualTree += (_, _) => Sync();
                Sync();
            }
            ToolTip.SetTip(item, command.ScreenTipDescription);
            return item;
        }

    }

    /// <summary>
    /// Tool window that holds the animation timeline. It is found by the name "animationTimeline",
    /// docks at 900 by 190 and cannot shrink below 300 by 145. The base constructor gets null for
    /// its four optional arguments, and padding is zero so the content fills the window to its
    /// edges.
    /// </summary>
    public sealed class AnimationDockWindow : ActiproSoftware.UI.Avalonia.Controls.Docking.ToolWindow
    {
        public AnimationDockWindow(ActiproSoftware.UI.Avalonia.Controls.Docking.DockSite dockSite)
            : base(dockSite, null, null, null, null)
        {
            Name = "animationTimeline";
            Title = "Animation";
            CanClose = true;
            ContainerDockedSize = new Avalonia.Size(900, 190);
            ContainerMinSize = new Avalonia.Size(300, 145);
            Padding = new Thickness(0);
        }
    }
}
