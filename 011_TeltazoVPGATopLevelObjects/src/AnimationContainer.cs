/*
 * Keeps animation sequences as children of a graph node and creates, selects and renames them with
 * trimmed names that are unique case-insensitively among all children. It also stores the
 * timeline-visibility flag in a separate workspace-state child. When no database operation is
 * running and the parent is a PlatformContext, changing the selection or the timeline flag marks
 * that context modified. Creating and renaming a sequence is logged to the diagnostic animation
 * journal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.VPGATopLevelObjects.Animation;
using Teltazo.VPGATopLevelObjects.Diagnostics;
namespace Teltazo.VPGATopLevelObjects;
[Serializable]
[PersistedContract("psiw.vpgatoplevelobjects.animationcontainer", 1)]
public class AnimationContainer : GraphNode
{
    /// <summary>Ordered animation sequences contained by this context.</summary>
    public IReadOnlyList<IwAnimationSequence> Animations => GetChildren().OfType<IwAnimationSequence>().ToArray();

    /// <summary>Currently selected animation sequence.</summary>
    public IwAnimationSequence ActiveSequence => ActiveChild as IwAnimationSequence;

    /// <summary>Indicates whether the animation timeline docket is visible.</summary>
    public bool IsTimelineOpen
    {
        // Reads false until a workspace-state child exists; SingleOrDefault throws if more than
        // one such child is present.
        get => GetChildren().OfType<AnimationWorkspaceState>().SingleOrDefault()?.IsTimelineOpen ?? false;
        set
        {
            if (IsTimelineOpen == value)
                return;

            // The state child is created only on the first write, with this container as its
            // parent.
            var state = GetChildren().OfType<AnimationWorkspaceState>().SingleOrDefault() ?? new AnimationWorkspaceState(this);
            state.IsTimelineOpen = value;
            if (!GlobalCore.InsideDBOperation && Parent is PlatformContext context)
                context.IsContextModified = true;
        }
    }

    /// <summary>Creates a new animation sequence and selects it.</summary>
    public IwAnimationSequence CreateAnimation(string? name = null)
    {
        if (name == null)
        {
            // Without a name, tries "Animation 1", then "Animation 2" and so on until no child of
            // any kind matches case-insensitively.
            int next = 1;
            do name = "Animation " + next++;
            while (GetChildren().Any(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase)));
        }

        name = ValidateAnimationName(name);

        // Only the first sequence added collapses the container's tree node.
        if (Animations.Count == 0)
            IsCollapsedInTree = true;

        var animation = new IwAnimationSequence(this) { Name = name };
        // Falls back to Guid.Empty when the parent is not a PlatformContext.
        animation.DocumentId = (Parent as PlatformContext)?.UniqueGUID ?? Guid.Empty;
        SelectAnimation(animation);
        animation.MarkModified();
        DiagnosticAnimationJournal.Changed(Parent as PlatformContext, "Create animation");
        return animation;
    }

    /// <summary>Selects an animation sequence for editing.</summary>
    public void SelectAnimation(IwAnimationSequence animation)
    {
        // A null argument passes this check and clears the selection; a sequence owned by another
        // node, or a disposed one, is rejected.
        if (animation != null && (animation.Parent != this || animation.IsDisposed))
            throw new ArgumentException("The animation does not belong to this scene.");
        if (ActiveChild == animation)
            return;

        ActiveChild = animation;
        if (!GlobalCore.InsideDBOperation && Parent is PlatformContext context)
            context.IsContextModified = true;
    }

    /// <summary>Renames an animation sequence owned by this scene.</summary>
    public void RenameAnimation(IwAnimationSequence animation, string name)
    {
        if (animation == null || animation.Parent != this || animation.IsDisposed)
            throw new ArgumentException("The animation does not belong to this scene.");
        // Excluding the sequence itself lets a case-only rename such as "walk" to "Walk" pass the
        // duplicate check, and the ordinal comparison below then applies it.
        name = ValidateAnimationName(name, animation);
        if (animation.Name == name)
            return;

        animation.Name = name;
        animation.MarkModified();
        NotifyContainerChange();
        DiagnosticAnimationJournal.Changed(Parent as PlatformContext, "Rename animation");
    }

    /// <summary>Validates and normalizes a user-visible animation name.</summary>
    private string ValidateAnimationName(string name, IwAnimationSequence? except = null)
    {
        // Trimming comes first, so "  Walk " is stored as "Walk" and the 500-character limit
        // counts trimmed text; null becomes empty and is rejected.
        name = name?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(name) || name.Length > 500)
            throw new ArgumentException("Enter an animation name between 1 and 500 characters.");
        // Compares against every child, so a sequence cannot take the name of the workspace-state
        // node either.
        if (GetChildren().Any(n => !ReferenceEquals(n, except) && string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException("Another animation already has that name.");
        return name;
    }

    public AnimationContainer() : this(null) { }

    public AnimationContainer(GraphNode context) : base(context)
    {
        Name = "Animations";
        IsCollapsedInTree = true;
    }

    public override string ToString() => "Animation Container: " + NodeNumber;
}
