using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// Provides common raster pixel format names shared with WPF-compatible callers.
    /// </summary>
    [PersistedEnum("psiw.avaloniaui.pixelformat")]
    public enum PixelFormat
    {
        /// <summary>
        /// Non premultiplied BGRA with eight bits per channel.
        /// </summary>
        Bgra32,

        /// <summary>
        /// Premultiplied BGRA with eight bits per channel.
        /// </summary>
        Pbgra32,

        /// <summary>
        /// RGB with sixteen bits per channel and no alpha channel.
        /// </summary>
        Rgb48
    }

    /// <summary>
    /// Exposes WPF-style names for Avalonia pixel format values.
    /// </summary>
    public static class PixelFormats
    {
        /// <summary>
        /// Gets the non premultiplied BGRA pixel format.
        /// </summary>
        public const PixelFormat Bgra32 = PixelFormat.Bgra32;

        /// <summary>
        /// Gets the premultiplied BGRA pixel format.
        /// </summary>
        public const PixelFormat Pbgra32 = PixelFormat.Pbgra32;

        /// <summary>
        /// Gets the sixteen bit RGB pixel format without alpha.
        /// </summary>
        public const PixelFormat Rgb48 = PixelFormat.Rgb48;
    }

    /// <summary>
    /// Specifies the WPF-compatible image plane identifiers used by imposter image setup.
    /// </summary>
    public enum ImagePlaneType
    {
        /// <summary>
        /// Gets the front plane, normal to the negative Y axis in the upright right-handed world coordinate system.
        /// </summary>
        FrontPlane = 0,

        /// <summary>
        /// Gets the back plane, normal to the positive Y axis in the upright right-handed world coordinate system.
        /// </summary>
        BackPlane = 1,

        /// <summary>
        /// Gets the left plane, normal to the positive X axis in the upright right-handed world coordinate system.
        /// </summary>
        LeftPlane = 2,

        /// <summary>
        /// Gets the right plane, normal to the negative X axis in the upright right-handed world coordinate system.
        /// </summary>
        RightPlane = 3,

        /// <summary>
        /// Gets the top plane, normal to the positive Z axis in the upright right-handed world coordinate system.
        /// </summary>
        TopPlane = 4,

        /// <summary>
        /// Gets the bottom plane, normal to the negative Z axis in the upright right-handed world coordinate system.
        /// </summary>
        BottomPlane = 5
    }

    /// <summary>
    /// Specifies how Avalonia size-sensitive content maps workspace pixels.
    /// </summary>
    [PersistedEnum("psiw.avaloniaui.viewportsizemode")]
    public enum ViewportSizeMode
    {
        /// <summary>
        /// Uses every available workspace pixel.
        /// </summary>
        FillWindow = 0,

        /// <summary>
        /// Fits the defined render rectangle inside the available workspace.
        /// </summary>
        FitRenderFrame = 1,

        /// <summary>
        /// Maps one defined render pixel to one Avalonia device-independent pixel when available.
        /// </summary>
        ActualPixels = 2
    }

    /// <summary>
    /// Specifies how bitmap source data is cached after a decoder has been loaded.
    /// </summary>
    [PersistedEnum("psiw.avaloniaui.bitmapcacheoption")]
    public enum BitmapCacheOption
    {
        /// <summary>
        /// Uses the stream cache behavior selected by the decoder.
        /// </summary>
        Default,

        /// <summary>
        /// Caches complete decoded image data when the decoder is loaded.
        /// </summary>
        OnLoad,

        /// <summary>
        /// Performs no explicit decoder stream caching.
        /// </summary>
        None,

        /// <summary>
        /// Caches image data on demand.
        /// </summary>
        OnDemand
    }

    /// <summary>
    /// Specifies WPF-compatible bitmap construction flags.
    /// </summary>
    [PersistedEnum("psiw.avaloniaui.bitmapcreateoptions")]
    [Flags]
    public enum BitmapCreateOptions
    {
        /// <summary>
        /// Applies no special construction behavior.
        /// </summary>
        None = 0,

        /// <summary>
        /// Preserves the source pixel format when a conversion is otherwise selected automatically.
        /// </summary>
        PreservePixelFormat = 1 << 0,

        /// <summary>
        /// Defers bitmap creation until required.
        /// </summary>
        DelayCreation = 1 << 1,

        /// <summary>
        /// Ignores embedded color profile information.
        /// </summary>
        IgnoreColorProfile = 1 << 2,

        /// <summary>
        /// Ignores decoder caching after loading.
        /// </summary>
        IgnoreImageCache = 1 << 3
    }

    /// <summary>
    /// Specifies the buttons requested for a <see cref="MessageBox"/> presentation.
    /// </summary>
    /// <remarks>
    /// <para>
    /// These values mirror the WPF <c>System.Windows.MessageBoxButton</c> enumeration.
    /// </para>
    /// </remarks>
    [PersistedEnum("psiw.avaloniaui.messageboxbutton")]
    public enum MessageBoxButton
    {
        /// <summary>
        /// Indicates that the message box presents a single <strong>OK</strong> button.
        /// </summary>
        OK,

        /// <summary>
        /// Indicates that the message box presents <strong>OK</strong> and <strong>Cancel</strong> buttons.
        /// </summary>
        OKCancel,

        /// <summary>
        /// Indicates that the message box presents <strong>Yes</strong> and <strong>No</strong> buttons.
        /// </summary>
        YesNo,

        /// <summary>
        /// Indicates that the message box presents <strong>Yes</strong>, <strong>No</strong>, and <strong>Cancel</strong>
        /// buttons.
        /// </summary>
        YesNoCancel
    }

    /// <summary>
    /// Specifies the semantic image supplied to the <see cref="MessageBox"/> host.
    /// </summary>
    [PersistedEnum("psiw.avaloniaui.messageboximage")]
    public enum MessageBoxImage
    {
        /// <summary>
        /// Indicates that no image is supplied.
        /// </summary>
        None,

        /// <summary>
        /// Indicates an informational message.
        /// </summary>
        Information = 3,

        /// <summary>
        /// Indicates a query that requires a user response.
        /// </summary>
        Question = 4,

        /// <summary>
        /// Indicates a warning to the user.
        /// </summary>
        Warning = 2,

        /// <summary>
        /// Indicates a critical failure.
        /// </summary>
        Error = 1,

        /// <summary>
        /// Legacy alias for <see cref="Hand"/>.
        /// </summary>
        Stop = Hand,

        /// <summary>
        /// Legacy alias for <see cref="Error"/>.
        /// </summary>
        Hand = Error,

        /// <summary>
        /// Legacy alias for <see cref="Warning"/>.
        /// </summary>
        Exclamation = Warning,

        /// <summary>
        /// Legacy alias for <see cref="Information"/>.
        /// </summary>
        Asterisk = Information
    }

    /// <summary>
    /// Specifies the result returned from a <see cref="MessageBox"/> presentation.
    /// </summary>
    [PersistedEnum("psiw.avaloniaui.messageboxresult")]
    public enum MessageBoxResult
    {
        /// <summary>
        /// Indicates that no user choice was made.
        /// </summary>
        None,

        /// <summary>
        /// Indicates that the user chose <strong>OK</strong>.
        /// </summary>
        OK,

        /// <summary>
        /// Indicates that the user chose <strong>Cancel</strong>.
        /// </summary>
        Cancel,

        /// <summary>
        /// Indicates that the user chose <strong>Yes</strong>.
        /// </summary>
        Yes,

        /// <summary>
        /// Indicates that the user chose <strong>No</strong>.
        /// </summary>
        No
    }

    /// <summary>
    /// Handles a routed command can-execute query.
    /// </summary>
    public delegate void CanExecuteRoutedEventHandler(object sender, CanExecuteRoutedEventArgs args);

    /// <summary>
    /// Handles a routed command execution.
    /// </summary>
    public delegate void ExecutedRoutedEventHandler(object sender, ExecutedRoutedEventArgs args);

    /// <summary>
    /// Handles a routed property change.
    /// </summary>
    public delegate void RoutedPropertyChangedEventHandler<T>(object sender, RoutedPropertyChangedEventArgs<T> args);

    /// <summary>
    /// Represents the result of a dialog.
    /// </summary>
    [PersistedEnum("psiw.avaloniaui.dialogresult")]
    public enum DialogResult
    {
        /// <summary>
        /// Zero makes None the default value, so a DialogResult that was never assigned reads as
        /// None. OK and Cancel take the implicit values 1 and 2, the same numbers MessageBoxResult
        /// gives its OK and Cancel members, but this type has no Yes or No.
        /// </summary>
        None = 0,
        OK,
        Cancel
    }

    /// <summary>
    /// Specifies the result for the WPF-compatible common file dialogs.
    /// </summary>
    [PersistedEnum("psiw.avaloniaui.commonfiledialogresult")]
    public enum CommonFileDialogResult
    {
        /// <summary>Dialog result could not be determined.</summary>
        None = 0,

        /// <summary>User clicked OK/Save.</summary>
        Ok,

        /// <summary>User cancelled the dialog.</summary>
        Cancel
    }

    /// <summary>
    /// Specifies the Avalonia rendering equivalent of various WPF metadata options.
    /// </summary>
    [PersistedEnum("psiw.avaloniaui.frameworkpropertymetadataoptions")]
    [Flags]
    public enum FrameworkPropertyMetadataOptions
    {
        /// <summary>
        /// None is zero, so Enum.HasFlag(None) returns true for every value, including None. Test
        /// for no options by comparing the whole value to None instead.
        /// </summary>
        None = 0,
        /// <summary>
        /// Each option below is a separate bit, so several combine with bitwise OR. For example,
        /// AffectsMeasure | AffectsRender is 2 | 4 = 6, and all four options together are 15.
        /// </summary>
        BindsTwoWayByDefault = 1 << 0,
        AffectsMeasure = 1 << 1,
        AffectsRender = 1 << 2,
        AffectsArrange = 1 << 3
    }

    /// <summary>
    /// Describes a document by name and location.
    /// </summary>
    public interface IDocumentReference
    {
        /// <summary>Gets the document name.</summary>
        string Name { get; }

        /// <summary>Gets the document location.</summary>
        Uri Location { get; }
    }

    /// <summary>
    /// Specifies the editors presented by the shared texture browser.
    /// </summary>
    [PersistedEnum("psiw.avaloniaui.texturebitmapbrowserselectionmode")]
    public enum TextureBitmapBrowserSelectionMode
    {
        /// <summary>Allows the user to browse existing bitmap textures.</summary>
        Browse = 0,

        /// <summary>Allows the user to inspect, import, or modify bitmap texture data.</summary>
        Bitmap,

        /// <summary>Allows the user to inspect, import, or modify a PBR material package.</summary>
        PbrMaterial
    }

    /// <summary>
    /// Identifies the phase of an import job.
    /// </summary>
    [PersistedEnum("psiw.avaloniaui.importjobphase")]
    internal enum ImportJobPhase
    {
        /// <summary>
        /// Creating is zero and therefore the default phase of a new value. Only these two phases
        /// are defined, so any other number cast to this type matches no named member.
        /// </summary>
        Creating = 0,
        Tessellating = 1
    }

    /// <summary>
    /// Identifies the stage reported by a remote animation render.
    /// </summary>
    [PersistedEnum("psiw.avaloniaui.remoteanimationprogressstage")]
    internal enum RemoteAnimationProgressStage
    {
        /// <summary>
        /// The stages are numbered from 0 to 5 in the order listed here. Zero makes
        /// UploadingSharedScene the default of an unassigned value. Keep the numbers explicit when
        /// inserting a stage so the existing members keep their values.
        /// </summary>
        UploadingSharedScene = 0,
        UploadingFrames = 1,
        WaitingForWorkers = 2,
        Rendering = 3,
        Downloading = 4,
        /// <summary>
        /// Saving has the highest value, 5, of the reported stages.
        /// </summary>
        Saving = 5
    }

    /// <summary>
    /// Identifies a command category used when aggregating or filtering command metadata.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Values are kept as distinct bits so filters and property editors can compose them.
    /// </para>
    /// <para>
    /// <strong>All</strong> represents either an unrestricted request or an aggregation of every subsystem.
    /// </para>
    /// </remarks>
    [PersistedEnum("psiw.avaloniaui.commandsubsystem")]
    [Flags]
    public enum CommandSubsystem
    {
        /// <summary>Unrestricted or aggregate value for all subsystems.</summary>
        All = 0,
        /// <summary>
        /// Each named subsystem holds one distinct bit so that filters can compose them. For
        /// example, Sketch | Brep is 4 | 32 = 36. All is zero rather than the union of these bits,
        /// so OR-ing All into a filter leaves the filter unchanged.
        /// </summary>
        General = 1 << 0,
        Creation = 1 << 1,
        Sketch = 1 << 2,
        SubD = 1 << 3,
        SubDReverseEngineering = 1 << 4,
        Brep = 1 << 5,
        Mesh = 1 << 6,
        /// <summary>
        /// This is the highest bit in use, 128. A value holding every named subsystem is 255, not
        /// All, so code must handle both 0 and 255 when it treats a value as unrestricted.
        /// </summary>
        MeshReverseEngineering = 1 << 7
    }

    /// <summary>
    /// Carries the state of a checkable command.
    /// </summary>
    public interface ICheckableCommandParameter
    {
        /// <summary>Gets or sets whether the command handled the checked-state update internally.</summary>
        bool Handled { get; set; }

        /// <summary>Gets or sets the new checked state. Null represents an indeterminate state.</summary>
        bool? IsChecked { get; set; }

        /// <summary>Gets or sets additional command-specific state.</summary>
        object? Tag { get; set; }
    }

    /// <summary>Opens regression scripts.</summary>
    public interface IRegressionScriptHost
    {
        /// <summary>Opens the regression script at the given path.</summary>
        /// <param name="path">The script path.</param>
        void OpenRegressionScript(string path);
    }

    /// <summary>
    /// Defines the Avalonia realization of the legacy WPF parsed numeric editor used by compatibility layers.
    /// </summary>
    public interface IWpfParsedNumberBox
    {
        /// <summary>
        /// Gets or sets the current parsed value. A null value indicates an indeterminate input.
        /// </summary>
        double? Value { get; set; }

        /// <summary>
        /// Gets or sets the value increment applied by spinners, keyboard arrows, and the mouse wheel.
        /// </summary>
        double Increment { get; set; }

        /// <summary>
        /// Gets or sets the lower limit of the editable range.
        /// </summary>
        double? Minimum { get; set; }

        /// <summary>
        /// Gets or sets the upper limit of the editable range.
        /// </summary>
        double? Maximum { get; set; }

        /// <summary>
        /// Gets or sets whether the compatibility editor can be changed by the user.
        /// </summary>
        bool IsEnabled { get; set; }

        /// <summary>
        /// Gets the textbox through which direct numeric input and keyboard stepping are performed.
        /// </summary>
        TextBox EditorTextBox { get; }

        /// <summary>
        /// Gets the spinner button that increases the current value.
        /// </summary>
        Button IncreaseSpinnerButton { get; }

        /// <summary>
        /// Gets the spinner button that decreases the current value.
        /// </summary>
        Button DecreaseSpinnerButton { get; }

        /// <summary>
        /// Occurs when <see cref="Value"/> changes.
        /// </summary>
        event RoutedPropertyChangedEventHandler<double?> ValueChanged;

        /// <summary>
        /// Occurs when the allowed range changes.
        /// </summary>
        event EventHandler RangeChanged;

        /// <summary>
        /// Occurs when any Avalonia property publishes a change.
        /// </summary>
        event EventHandler<AvaloniaPropertyChangedEventArgs> PropertyChanged;

        /// <summary>
        /// Limits the supplied value to the configured minimum and maximum values.
        /// </summary>
        /// <param name="value">The input value.</param>
        /// <returns>The value after applying the configured range.</returns>
        double? LimitValue(double? value);

        /// <summary>
        /// Assigns <see cref="Value"/> while preserving an existing inbound binding.
        /// </summary>
        /// <param name="value">The new local value.</param>
        void SetCurrentValuePreservingBinding(double? value);
    }

    /// <summary>
    /// Specifies the output written for a turntable render.
    /// </summary>
    [PersistedEnum("psiw.avaloniaui.turntableoutputmode")]
    internal enum TurntableOutputMode
    {
        /// <summary>Only the final PNG is written.</summary>
        FinalPngOnly = 0,

        /// <summary>The separated layers are written.</summary>
        SeparatedLayers = 1
    }

    /// <summary>
    /// Identifies the display family used for a KeyShot pass preview.
    /// </summary>
    [PersistedEnum("psiw.avaloniaui.keyshotpasspreviewkind")]
    internal enum KeyShotPassPreviewKind
    {
        /// <summary>
        /// Color is zero and therefore the default preview kind. The five kinds are plain values,
        /// not flags, so one preview has exactly one kind.
        /// </summary>
        Color = 0,
        Scalar = 1,
        Depth = 2,
        Normal = 3,
        Identifier = 4
    }

    /// <summary>
    /// Basic, Product and Production take the implicit values 0, 1 and 2, the same names and
    /// numbers as in RenderExportPreset. Reordering or inserting a member in either type stops a
    /// numeric cast between them from pairing like-named members. Each type carries its own
    /// persisted identifier.
    /// </summary>
    [PersistedEnum("psiw.avaloniaui.renderexportprofile")]
    internal enum RenderExportProfile { Basic, Product, Production }

    /// <summary>
    /// This type mirrors RenderExportProfile member for member, and the values 0, 1 and 2 come from
    /// declaration order. Any member added here needs the same position in the profile type to keep
    /// the two aligned.
    /// </summary>
    [PersistedEnum("psiw.avaloniaui.renderexportpreset")]
    internal enum RenderExportPreset { Basic, Product, Production }
}
