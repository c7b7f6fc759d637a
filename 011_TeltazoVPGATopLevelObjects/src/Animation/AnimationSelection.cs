/*
 * Keeps a selection of animation graph nodes (tracks, channels, keyframes and segments) belonging
 * to one sequence. The selection is stored as an ordered list of GUIDs and resolved against the
 * live node tree on each read. AnimationSelection owns the list and the filter. The four typed
 * selections are thin views that delegate to it, so they all share that one state. Mutations raise
 * Changed, but Remove, Prune and the Filter setter raise it only when something actually changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects.Animation;

public sealed class AnimationSelection
{
   public IwAnimationSequence Sequence { get; }
   public AnimationTrackSelection Tracks { get; }
   public AnimationChannelSelection Channels { get; }
   public AnimationKeyframeSelection Keyframes { get; }
   public AnimationSegmentSelection Segments { get; }
   public event Action? Changed;

   /// <summary>
   /// GUIDs in selection order, with the last one marking the active node. Select's Contains check
   /// and Replace's Distinct keep duplicates out.
   /// </summary>
   readonly List<Guid> ids = new();
   AnimationSelectionFilter filter = AnimationSelectionFilter.All;

   public AnimationSelection(IwAnimationSequence sequence)
   {
      Sequence = sequence ?? throw new ArgumentNullException(nameof(sequence));
      Tracks = new AnimationTrackSelection(this);
      Channels = new AnimationChannelSelection(this);
      Keyframes = new AnimationKeyframeSelection(this);
      Segments = new AnimationSegmentSelection(this);
   }

   public AnimationSelectionFilter Filter
   {
      get => filter;
      set
      {
         // Any bit outside All throws. A narrower filter then drops selected ids whose kind it no
         // longer allows.
         if ((value & ~AnimationSelectionFilter.All) != AnimationSelectionFilter.None)
            throw new ArgumentOutOfRangeException(nameof(value));
         if (filter == value) return;
         filter = value;
         var valid = Nodes.Where(n => Allows(n)).Select(n => n.UniqueGUID).ToHashSet();
         ids.RemoveAll(id => !valid.Contains(id));
         Changed?.Invoke();
      }
   }

   /// <summary>
   /// Walks the tree depth-first: a track, then each of its channels followed by that channel's
   /// keyframes and then its segments. Yields nothing once the sequence is disposed.
   /// </summary>
   public IEnumerable<GraphNode> Nodes => Sequence.IsDisposed
      ? Array.Empty<GraphNode>()
      : Sequence.Tracks.SelectMany(t => new GraphNode[] { t }.Concat(t.Channels.SelectMany(c => new GraphNode[] { c }.Concat(c.Keyframes).Concat(c.Segments))));
   public IReadOnlyList<GraphNode> SelectedNodes
   {
      get
      {
         // ToDictionary requires node GUIDs to be unique across the tree. Ids with no live node
         // are skipped here but stay in ids until Prune.
         var nodes = Nodes.ToDictionary(n => n.UniqueGUID);
         return ids.Where(nodes.ContainsKey).Select(id => nodes[id]).ToArray();
      }
   }
   /// <summary>
   /// The most recently added id that still resolves to a node.
   /// </summary>
   public GraphNode? ActiveNode => SelectedNodes.LastOrDefault();
   /// <summary>
   /// The camera track, which drives the view rather than objects; null when the sequence has
   /// none.
   /// </summary>
   public IwAnimationTrack? Driver => Sequence.IsDisposed ? null : Sequence.CameraTrack;
   public int Count => SelectedNodes.Count;

   public bool Contains(GraphNode node) => Owns(node) && ids.Contains(node.UniqueGUID);
   /// <summary>
   /// The node must be undisposed, one of the four kinds, and on a track whose Parent is this
   /// sequence.
   /// </summary>
   public bool Owns(GraphNode? node)
      => node is { IsDisposed: false } && KindOf(node) != AnimationSelectionFilter.None && TrackOf(node)?.Parent == Sequence;
   public bool Allows(GraphNode node) => Owns(node) && (Filter & KindOf(node)) != 0;

   /// <summary>
   /// Checks the node and its ancestors up to and including the sequence, so any hidden ancestor
   /// hides the node. Ancestors above the sequence are not checked.
   /// </summary>
   public static bool IsVisible(GraphNode? node)
   {
      for (var n = node; n is not null; n = n.Parent)
      {
         if (!n.IsNodeVisible) return false;
         if (n is IwAnimationSequence) break;
      }
      return node is { IsDisposed: false };
   }
   public static AnimationSelectionFilter KindOf(GraphNode node) => node switch
   {
      IwAnimationTrack => AnimationSelectionFilter.Tracks,
      IwAnimationChannel => AnimationSelectionFilter.Channels,
      IwAnimationKeyframe => AnimationSelectionFilter.Keyframes,
      IwAnimationSegment => AnimationSelectionFilter.Segments,
      _ => AnimationSelectionFilter.None
   };
   public static IwAnimationTrack? TrackOf(GraphNode node) => node switch
   {
      IwAnimationTrack t => t,
      IwAnimationChannel c => c.Track,
      IwAnimationKeyframe k => k.Track,
      IwAnimationSegment s => s.Track,
      _ => null
   };

   /// <summary>
   /// With respectFilter false, the filter and visibility are skipped but ownership is still
   /// required. Other actions add the node only if absent, so re-selecting a node does not make it
   /// active. Returns true and raises Changed even when ids is left unchanged.
   /// </summary>
   public bool Select(GraphNode node, SelectAction action = SelectAction.ClearSelectionListFirst, bool respectFilter = true)
   {
      if (!Owns(node) || (respectFilter && (!Allows(node) || !IsVisible(node)))) return false;
      if (action == SelectAction.ClearSelectionListFirst) ids.Clear();
      if (action == SelectAction.ToggleSelection && ids.Contains(node.UniqueGUID)) ids.Remove(node.UniqueGUID);
      else if (!ids.Contains(node.UniqueGUID)) ids.Add(node.UniqueGUID);
      Changed?.Invoke();
      return true;
   }
   public void Clear()
   {
      ids.Clear();
      Changed?.Invoke();
   }
   public void Remove(GraphNode? node)
   {
      if (node is not null && ids.Remove(node.UniqueGUID)) Changed?.Invoke();
   }

   public void SelectAll() => Replace(Nodes.Where(n => Allows(n) && IsVisible(n)));
   /// <summary>
   /// The result is the allowed, visible nodes that are not currently selected.
   /// </summary>
   public void Invert() => Replace(Nodes.Where(n => Allows(n) && IsVisible(n) && !Contains(n)).ToArray());
   public void Replace(IEnumerable<GraphNode> nodes)
   {
      // Filters again, so nodes outside the filter or hidden never get in. Input order is kept and
      // duplicates are dropped.
      var matched = nodes.Where(n => Allows(n) && IsVisible(n)).Select(n => n.UniqueGUID).Distinct().ToArray();
      ids.Clear();
      ids.AddRange(matched);
      Changed?.Invoke();
   }

   /// <summary>
   /// Drops ids whose nodes have left the tree, for example deleted keyframes.
   /// </summary>
   public void Prune()
   {
      var live = Nodes.Select(n => n.UniqueGUID).ToHashSet();
      if (ids.RemoveAll(id => !live.Contains(id)) > 0) Changed?.Invoke();
   }
}

/// <summary>
/// A typed view holding only its owner, so every query and change goes through the shared
/// AnimationSelection.
/// </summary>
public abstract class AbstractAnimationSelection<T> : AbstractObjectSelection where T : GraphNode
{
   protected AnimationSelection Owner { get; }
   protected AbstractAnimationSelection(AnimationSelection owner) => Owner = owner;

   public IReadOnlyList<T> GetSelected() => Owner.SelectedNodes.OfType<T>().ToArray();
   public int GetSelectionCount() => GetSelected().Count;
   public bool IsSelected(T node) => Owner.Contains(node);
   /// <summary>
   /// Always respects the owner's filter and visibility.
   /// </summary>
   public bool Select(T node, SelectAction action = SelectAction.ClearSelectionListFirst) => Owner.Select(node, action);
   public void Remove(T node) => Owner.Remove(node);
   /// <summary>
   /// Removes only nodes of type T, raising Changed once per node.
   /// </summary>
   public void Clear() { foreach (var n in GetSelected()) Owner.Remove(n); }
   /// <summary>
   /// Keeps selected nodes of other kinds and appends every T node. Replace then re-filters the
   /// whole list, including the kept nodes.
   /// </summary>
   public void SelectAll() => Owner.Replace(Owner.SelectedNodes.Where(n => n is not T).Concat(Owner.Nodes.OfType<T>()));
   public void Invert() => Owner.Replace(Owner.SelectedNodes.Where(n => n is not T)
      .Concat(Owner.Nodes.OfType<T>().Where(n => !Owner.Contains(n))).ToArray());
}

public sealed class AnimationTrackSelection : AbstractAnimationSelection<IwAnimationTrack> { public AnimationTrackSelection(AnimationSelection owner) : base(owner) { } }
public sealed class AnimationChannelSelection : AbstractAnimationSelection<IwAnimationChannel> { public AnimationChannelSelection(AnimationSelection owner) : base(owner) { } }
public sealed class AnimationKeyframeSelection : AbstractAnimationSelection<IwAnimationKeyframe> { public AnimationKeyframeSelection(AnimationSelection owner) : base(owner) { } }
public sealed class AnimationSegmentSelection : AbstractAnimationSelection<IwAnimationSegment> { public AnimationSegmentSelection(AnimationSelection owner) : base(owner) { } }
