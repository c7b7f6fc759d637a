/*
 * Keeps a most-recent-first list of opened files, split into saved documents (.pwrsrf and
 * .pwrsrf_root) and imported sources, and mirrors it into RecentDocumentItem controls bound as the
 * control's ItemsSource. The Notify methods and Deserialize normalize each location and then call
 * RefreshDocuments, which sorts the list, trims it to MaxDocumentCount and rebuilds every item.
 * Open sends a chosen entry to the open-file or import command, depending on its extension. Each
 * item also gets pointer handlers: a press arms a pending activation, and a matching release
 * queues a background fallback that runs the open command only if the normal Button command did
 * not. A generation counter lets queued fallbacks detect that their press was superseded or
 * cleared.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Input;
using System.Xml;
using System.Xml.Linq;
using ActiproSoftware.UI.Avalonia.Controls;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using System.Runtime.CompilerServices;
using Teltazo.AvaloniaUI;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Avalonia.Threading;

namespace Teltazo.Cyborg3D
{
    public sealed class RecentDocumentManager : RecentDocumentControl
    {
    public enum EntryKind { SavedDocument, ImportedSource }
    public sealed record Entry(string Name, Uri Location, bool Pinned, DateTime Opened,
        EntryKind Kind = EntryKind.SavedDocument) : IDocumentReference;
    /// <summary>
    /// Authoritative history. After each refresh it is ordered pinned-first, then newest-first, and
    /// holds at most MaxDocumentCount entries.
    /// </summary>
    private readonly List<Entry> documents = new();
    private readonly ObservableCollection<RecentDocumentItem> recentItems = new();
    /// <summary>
    /// Pointer-activation state shared by every item's handlers. The entry and pointer come from
    /// the latest armed press. The generation is bumped on every clear. The dispatched flag is set
    /// by Open when the command reaches the pending entry's location.
    /// </summary>
    private Entry pendingPointerActivation;
    private Avalonia.Input.IPointer pendingPointer;
    private long pointerActivationGeneration;
    private bool pointerActivationDispatched;

    protected override Type StyleKeyOverride => typeof(RecentDocumentControl);
    /// <summary>
    /// Returns the live list itself, whereas the two properties below return array snapshots.
    /// </summary>
    public IReadOnlyList<Entry> FilteredDocuments => documents;
    public IReadOnlyList<Entry> SavedDocuments => documents.Where(d => d.Kind == EntryKind.SavedDocument).ToArray();
    public IReadOnlyList<Entry> ImportedDocuments => documents.Where(d => d.Kind == EntryKind.ImportedSource).ToArray();

    public RecentDocumentManager()
    {
        ItemsSource       = recentItems;
        // RefreshDocuments keeps no more than this many entries, and pinned entries count toward
        // the limit.
        MaxDocumentCount  = 20;
        OpenCommand       = new DelegateCommand(Open);
    }

    /// <summary>
    /// Extension match ignores case, so "Model.PWRSRF" counts as saved. Null, empty or whitespace
    /// paths never do.
    /// </summary>
    public static bool IsSavedDocumentPath(string path) =>
        !string.IsNullOrWhiteSpace(path) &&
        (path.EndsWith(".pwrsrf", StringComparison.OrdinalIgnoreCase) ||
         path.EndsWith(".pwrsrf_root", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only absolute file URIs can be saved documents. Relative or non-file URIs fall to the
    /// imported kind.
    /// </summary>
    private static bool IsSavedDocumentLocation(Uri location) =>
        location?.IsAbsoluteUri == true && location.IsFile && IsSavedDocumentPath(location.LocalPath);

    internal static bool TryNormalizeFileLocation(Uri location, out Uri normalized) =>
        DocumentFileLocation.TryNormalize(location, out normalized);

    public void NotifySavedDocumentOpened(Uri location) => Add(location, EntryKind.SavedDocument);
    public void NotifySourceImported(Uri location) => Add(location, EntryKind.ImportedSource);
    /// <summary>
    /// The kind is inferred from the extension here, so callers need not know it. Add normalizes
    /// the location again, which is harmless for an already-normalized URI.
    /// </summary>
    public void NotifyDocumentOpened(Uri location)
    {
        if (!TryNormalizeFileLocation(location, out location))
            return;

        Add(location, IsSavedDocumentLocation(location)
            ? EntryKind.SavedDocument : EntryKind.ImportedSource);
    }

    private void Add(Uri location, EntryKind kind)
    {
        // A notification whose kind contradicts the extension is dropped silently. For example,
        // NotifySourceImported on a .pwrsrf file adds nothing.
        if (!TryNormalizeFileLocation(location, out location) ||
            (kind == EntryKind.SavedDocument && !IsSavedDocumentLocation(location)) ||
            (kind == EntryKind.ImportedSource && IsSavedDocumentLocation(location)))
            return;
        // The old entry is read before removal so its pin state survives a reopen. The file then
        // moves to the front with a fresh UTC time and the requested kind.
        var existing = documents.FirstOrDefault(d => d.Location == location);
        documents.RemoveAll(d => d.Location == location);
        documents.Insert(0, new Entry(Path.GetFileName(location.LocalPath), location,
            existing?.Pinned == true, DateTime.UtcNow, kind));
        RefreshDocuments();
    }

    private void RefreshDocuments()
    {
        // Every item is about to be replaced, so any armed press is discarded. Bumping the
        // generation also makes already-queued fallbacks skip.
        ClearPointerActivation(pointerActivationGeneration);
        // With 25 entries, the 20 kept are all pinned ones first, then the newest unpinned.
        // Writing the result back into documents makes the trim permanent.
        var visible = documents.OrderByDescending(d => d.Pinned)
            .ThenByDescending(d => d.Opened)
            .Take(MaxDocumentCount)
            .ToArray();
        documents.Clear();
        documents.AddRange(visible);
        recentItems.Clear();
        foreach (var entry in documents)
        {
            var item = new RecentDocumentItem
            {
                DocumentName = entry.Name,
                Location = entry.Location,
                LastOpenedDateTime = entry.Opened,
                IsPinned = entry.Pinned,
                Command = OpenCommand,
                CommandParameter = entry
            };
            // Tunnel routing with handledEventsToo lets this handler see the press even when the
            // inner Button marks it handled.
            item.AddHandler(InputElement.PointerPressedEvent, (_, args) =>
            {
                var properties = args.GetCurrentPoint(item).Properties;
                // A left-button press or any touch contact counts as a primary press.
                var armed = properties.PointerUpdateKind == PointerUpdateKind.LeftButtonPressed ||
                    properties.IsLeftButtonPressed || args.Pointer.Type == PointerType.Touch;
                var pinButton = IsPinButtonSource(item, args.Source);
                // Every press clears earlier state first, so only the latest press can ever be
                // armed.
                ClearPointerActivation(pointerActivationGeneration);
                var decision = !item.IsEffectivelyEnabled ? "disabled" :
                    !armed ? "non-primary-button" :
                    pinButton ? "pin-button" : "armed";
                if (decision == "armed")
                {
                    pendingPointerActivation = entry;
                    pendingPointer = args.Pointer;
                    pointerActivationDispatched = false;
                }
                TraceRecentPointer("recent-item-input", item, entry, args, decision, pinButton);
            }, RoutingStrategies.Tunnel, true);
            item.AddHandler(InputElement.PointerReleasedEvent, (_, args) =>
            {
                var primary = args.InitialPressMouseButton == MouseButton.Left ||
                    args.Pointer.Type == PointerType.Touch;
                var pinButton = IsPinButtonSource(item, args.Source);
                var within = IsPointerWithin(item, args.GetPosition(item));
                // Checks run in order and the first failure names the decision. Only a primary
                // release by the same pointer, on the same entry, inside the item and not on the
                // pin button queues the fallback.
                var decision =
                    !primary ? "non-primary-button" :
                    pendingPointerActivation == null ? "no-pending-press" :
                    !ReferenceEquals(pendingPointerActivation, entry) ? "different-entry" :
                    !ReferenceEquals(pendingPointer, args.Pointer) ? "different-pointer" :
                    !item.IsEffectivelyEnabled ? "disabled" :
                    pinButton ? "pin-button" :
                    !within ? "outside-item" : "fallback-queued";
                TraceRecentPointer("recent-item-release", item, entry, args, decision, pinButton);
                // Captured now so the queued work can tell whether anything cleared or re-armed
                // the state before it runs.
                var generation = pointerActivationGeneration;
                if (decision != "fallback-queued")
                {
                    // The routed Button command, when Avalonia delivers one to this
                    // item, remains primary. The release is therefore only a safe
                    // fallback for missed command dispatch after this pointer ended.
                    if (primary && ReferenceEquals(pendingPointer, args.Pointer))
                        ClearPointerActivation(generation);
                    return;
                }

                // Background priority lets the Button's own command dispatch run first. If that
                // reached Open for this location, pointerActivationDispatched is set and the
                // fallback skips.
                Dispatcher.UIThread.Post(() =>
                {
                    try
                    {
                        // The first failing check becomes the skip reason. A changed generation
                        // covers refreshes, detaches and newer presses that happened in between.
                        var invalid = generation != pointerActivationGeneration ? "superseded-or-detached" :
                            !ReferenceEquals(pendingPointerActivation, entry) ? "different-entry" :
                            pointerActivationDispatched ? "already-dispatched" :
                            !item.IsEffectivelyEnabled ? "disabled" :
                            OpenCommand?.CanExecute(entry) != true ? "command-unavailable" : null;
                        if (invalid != null)
                        {
                            DocumentFileDiagnostics.Write("recent-item-fallback-skipped",
                                entry.Location?.OriginalString,
                                $"reason={invalid} queuedGeneration={generation} {PointerActivationState()}");
                            return;
                        }

                        DocumentFileDiagnostics.Write("recent-item-fallback-dispatch",
                            entry.Location?.OriginalString,
                            $"command={OpenCommand?.GetType().FullName ?? "null"} {PointerActivationState()}");
                        OpenCommand.Execute(entry);
                    }
                    finally
                    {
                        // This is a no-op when the generation has already advanced, so a newer
                        // armed press is never wiped by stale work.
                        ClearPointerActivation(generation);
                    }
                }, DispatcherPriority.Background);
            }, RoutingStrategies.Tunnel, true);
            // Capture loss is only logged and does not change the activation state.
            item.AddHandler(InputElement.PointerCaptureLostEvent, (_, args) =>
                DocumentFileDiagnostics.Write("recent-item-capture-lost", entry.Location?.OriginalString,
                    $"source={args.Source?.GetType().FullName} {PointerActivationState()}"),
                RoutingStrategies.Bubble, true);
            // An item removed while holding the pending entry clears it, so a later release or
            // fallback cannot act on a vanished item.
            item.DetachedFromVisualTree += (_, _) =>
            {
                if (!ReferenceEquals(pendingPointerActivation, entry))
                    return;
                DocumentFileDiagnostics.Write("recent-item-detached", entry.Location?.OriginalString,
                    PointerActivationState());
                ClearPointerActivation(pointerActivationGeneration);
            };
            // A pin toggle replaces the immutable record in documents and persists the history.
            // The list is not re-sorted until the next refresh.
            item.PropertyChanged += (_, e) =>
            {
                if (e.Property == RecentDocumentItem.IsPinnedProperty)
                {
                    // The replacement is built from the entry captured at refresh time, keeping
                    // that entry's name, time and kind.
                    var index = documents.FindIndex(d => d.Location == entry.Location);
                    if (index >= 0)
                        documents[index] = entry with { Pinned = item.IsPinned };
                    GlobalUI.SaveRecentDocuments();
                }
            };
            recentItems.Add(item);
        }

        DocumentFileDiagnostics.Write("recent-items-wired", null,
            $"inputInstrumentation=recent-pointer-v3 count={recentItems.Count}");
    }

    /// <summary>
    /// Walks visual parents from the event source up to, but not including, the item. It returns
    /// true when it meets a Button bound to the item's TogglePinCommand.
    /// </summary>
    internal static bool IsPinButtonSource(RecentDocumentItem item, object source)
    {
        for (var visual = source as Visual; visual != null && !ReferenceEquals(visual, item);
             visual = visual.GetVisualParent())
        {
            if (visual is Button button && ReferenceEquals(button.Command, item.TogglePinCommand))
                return true;
        }

        return false;
    }

    /// <summary>
    /// The point is in item-local coordinates and edges are inclusive. On an item 200 wide, X=200
    /// is within and X=200.5 is not.
    /// </summary>
    internal static bool IsPointerWithin(RecentDocumentItem item, Point point) =>
        point.X >= 0 && point.Y >= 0 &&
        point.X <= item.Bounds.Width && point.Y <= item.Bounds.Height;

    /// <summary>
    /// The clear happens only when the caller's generation is still current, and the generation
    /// then advances. Callers passing the live generation therefore always clear.
    /// </summary>
    private void ClearPointerActivation(long generation)
    {
        if (generation != pointerActivationGeneration)
            return;
        pendingPointerActivation = null;
        pendingPointer = null;
        pointerActivationDispatched = false;
        pointerActivationGeneration++;
    }

    private string PointerActivationState() =>
        $"generation={pointerActivationGeneration} " +
        $"pendingPointerActivation={pendingPointerActivation != null} " +
        $"pointerActivationDispatched={pointerActivationDispatched}";

    /// <summary>
    /// Writes one diagnostic line for a press or release. It records the visual route from the
    /// source, up to 12 visuals and stopping at the item.
    /// </summary>
    private void TraceRecentPointer(string stage, RecentDocumentItem item, Entry entry,
        PointerEventArgs args, string decision, bool pinButton)
    {
        var localPoint = args.GetPosition(item);
        var properties = args.GetCurrentPoint(item).Properties;
        var route = new List<string>();
        for (Visual visual = args.Source as Visual; visual != null && route.Count < 12;
             visual = visual.GetVisualParent())
        {
            var name = visual.Name;
            var command = visual is Button button
                ? $"[command={button.Command?.GetType().FullName ?? "null"}]" : "";
            route.Add($"{visual.GetType().Name}#{name}{command}");
            if (ReferenceEquals(visual, item))
                break;
        }
        var releaseButton = args is PointerReleasedEventArgs release
            ? release.InitialPressMouseButton.ToString() : "n/a";
        // Numbers in the first part are formatted with the invariant culture, so the log does not
        // vary with locale.
        DocumentFileDiagnostics.Write(stage, entry.Location?.OriginalString,
            FormattableString.Invariant($"decision={decision} enabled={item.IsEffectivelyEnabled} handled={args.Handled} localPoint=({localPoint.X:F3},{localPoint.Y:F3}) localSize=({item.Bounds.Width:F3},{item.Bounds.Height:F3}) parentOrigin=({item.Bounds.X:F3},{item.Bounds.Y:F3}) within={IsPointerWithin(item, localPoint)} renderScaling={TopLevel.GetTopLevel(item)?.RenderScaling} ") +
            $"pointerType={args.Pointer.Type} updateKind={properties.PointerUpdateKind} " +
            $"leftPressed={properties.IsLeftButtonPressed} releasedButton={releaseButton} " +
            $"pinButton={pinButton} captured={args.Pointer.Captured?.GetType().FullName ?? "null"} " +
            $"sourceRoute={string.Join(" -> ", route)} " +
            $"command={item.Command?.GetType().FullName ?? "null"} " +
            PointerActivationState());
    }

    /// <summary>
    /// Accepts every parameter shape the open command may receive. Any other type yields null,
    /// which is then passed on to ResolvePath.
    /// </summary>
    private static string GetLocationValue(object parameter) => parameter switch
    {
        IDocumentReference document => document.Location?.OriginalString,
        RecentDocumentItem item => item.Location?.OriginalString,
        Uri uri => uri.OriginalString,
        string value => value,
        _ => null
    };
    private void Open(object parameter)
    {
        var locationValue = GetLocationValue(parameter);
        // An ordinal match with the armed entry's original location marks the press as dispatched,
        // so its queued fallback will not open the file a second time.
        if (pendingPointerActivation != null &&
            string.Equals(locationValue, pendingPointerActivation.Location?.OriginalString, StringComparison.Ordinal))
            pointerActivationDispatched = true;
        DocumentFileDiagnostics.Write("recent-command-dispatch", locationValue,
            $"parameter={parameter?.GetType().FullName ?? "null"} {PointerActivationState()}");
        try
        {
            // Resolution or command failures land in the catch below. They are logged and reported
            // to the user instead of propagating.
            var path = DocumentFileLocation.ResolvePath(locationValue, "recent-menu");
            DocumentFileLocation.TryNormalize(locationValue, out var normalizedLocation);
            GlobalUI.RibbonWindowArtToPart?.CloseFileMenu();
            var reference = new RecentDocumentReference(Path.GetFileName(path), normalizedLocation);
            (IsSavedDocumentPath(path) ? UISubdApplicationCommands.OpenFileRibbonCmd
                : UISubdApplicationCommands.FileImportRibbonCmd).Execute(reference);
        }
        catch (Exception ex)
        {
            DocumentFileDiagnostics.Write("recent-failed", null, null, ex);
            GlobalCore.UICallback.DisplayError($"Could not open the recent file. {ex.Message}");
        }
    }

    /// <summary>
    /// Stores each location as its absolute URI string, which Deserialize can parse back.
    /// </summary>
    public string Serialize()
    {
        var json = JsonSerializer.Serialize(documents.Select(entry =>
            new { entry.Name, Location = entry.Location.AbsoluteUri, entry.Pinned, entry.Opened, entry.Kind }), new JsonSerializerOptions
        {
            WriteIndented = true
        });
        // CRLF is collapsed to LF first and then every LF is expanded. Mixed endings therefore
        // become uniform CRLF without producing "\r\r\n".
        return json.Replace("\r\n", "\n").Replace("\n", "\r\n");
    }
    /// <summary>
    /// Empty or whitespace text leaves the current list untouched. Any other text replaces it
    /// entirely, even when parsing fails.
    /// </summary>
    public void Deserialize(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;
        documents.Clear();
        try
        {
            // Input starting with '<' is read as XML. Any element carrying a Location or Uri
            // attribute becomes an unpinned entry dated DateTime.MinValue, so it sorts below every
            // dated entry.
            if (text.TrimStart().StartsWith("<"))
            {
                foreach (var node in XDocument.Parse(text).Descendants())
                {
                    if (!Uri.TryCreate(node.Attributes().FirstOrDefault(a => a.Name.LocalName is "Location" or "Uri")?.Value,
                            UriKind.RelativeOrAbsolute, out var uri) ||
                        !TryNormalizeFileLocation(uri, out uri) ||
                        documents.Any(d => d.Location == uri))
                        continue;
                    documents.Add(new Entry(Path.GetFileName(uri.LocalPath), uri, false, DateTime.MinValue,
                        IsSavedDocumentLocation(uri) ? EntryKind.SavedDocument : EntryKind.ImportedSource));
                }
            }
            else
            {
                // JSON may be an array of entries or a single entry object.
                using var parsed = JsonDocument.Parse(text);
                var nodes = parsed.RootElement.ValueKind == JsonValueKind.Array
                    ? parsed.RootElement.EnumerateArray().ToArray() : [parsed.RootElement];
                foreach (var node in nodes)
                {
                    Entry entry;
                    // A malformed single entry is skipped and the rest are kept. The stored kind
                    // is ignored and recomputed from the extension below.
                    try { entry = JsonSerializer.Deserialize<Entry>(node); }
                    catch (JsonException) { continue; }
                    if (!TryNormalizeFileLocation(entry?.Location, out var uri) ||
                        documents.Any(d => d.Location == uri))
                        continue;
                    var kind = IsSavedDocumentLocation(uri) ? EntryKind.SavedDocument : EntryKind.ImportedSource;
                    documents.Add(entry with { Location = uri, Kind = kind });
                }
            }
        }
        catch (Exception ex) when (ex is JsonException or XmlException or ArgumentException)
        {
            // Bad user history must not prevent startup. The next explicit save
            // overwrites the invalid setting using the current serializer format.
            documents.Clear();
            // Only JSON, XML and argument errors are absorbed here. Any other exception propagates
            // to the caller.
            Console.Error.WriteLine($"[RecentDocuments] Ignoring unreadable history: {ex.Message}");
        }
        // This runs after failures too, so the items always match the list, which may now be
        // empty.
        RefreshDocuments();
    }

    /// <summary>
    /// Always executable and never raises CanExecuteChanged, so the fallback's CanExecute check
    /// passes whenever OpenCommand is this command.
    /// </summary>
    private sealed class DelegateCommand : ICommand
    {
        private readonly Action<object> execute;
        public DelegateCommand(Action<object> execute) => this.execute = execute;
        public event EventHandler CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object parameter) => true;
        public void Execute(object parameter) => execute(parameter);
    }
    }
}
