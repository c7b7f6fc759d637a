/*
 * Shows the volume clippers of a platform context as one tree node and handles creating, renaming
 * and deleting them. The list is not stored here: Clippers rebuilds it on every read from the
 * ordered commands of each part history. It takes each live clipper from its creating command,
 * whose Name serves as the clipper's name. Each change checks ownership or the name, acts on the
 * owning command, then calls MarkModified.
 */
namespace Teltazo.VPGATopLevelObjects
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Teltazo.SolidsSharp.Core;
    using Teltazo.SolidsSharp.Core.Persistence;

    [PersistedContract("psiw.vpgatoplevelobjects.volumeclippercontainer", 1)]
    [Serializable]
    public sealed class VolumeClipperContainer : GraphNode
    {
        [NonSerialized]
        private ulong revision;

        public VolumeClipperContainer() 
            : this(null) 
        { 
        }

        public VolumeClipperContainer(PlatformContext parent) 
            : base(parent)
        {
            Name = "Volume Clippers";
            IsCollapsedInTree = true;
            IsNodeNameEditable = false;
        }

        /// <summary>
        /// Yields an empty array when Parent is not a PlatformContext.
        /// </summary>
        public IReadOnlyList<VolumeClipperNode> Clippers =>
            (Parent as PlatformContext)?.GraphicObjContainer.GetChildren<PartHistoryContainer>()
                .SelectMany(part => part.GetOrderedCommands())
                .OfType<CreateVolumeClipperCmd>()
                .Select(command => command.Clipper)
                .Where(clipper => clipper != null && !clipper.IsDisposed)
                .ToArray() ?? Array.Empty<VolumeClipperNode>();

        public ulong Revision => revision;

        [field: NonSerialized]
        public event Action Changed;

        public VolumeClipperNode CreateClipper(string name = null)
        {
            if (IsDisposed)
                throw new ObjectDisposedException(nameof(VolumeClipperContainer));

            if (name is null)
            {
                // Tries "Volume Clipper 1", 2 and so on until no existing name matches, ignoring
                // case. With clippers 1 and 2 present, the result is "Volume Clipper 3".
                int number = 1;
                do
                {
                    name = "Volume Clipper " + number++;
                } while( Clippers.Any( node => string.Equals( node.Parent.Name, name, StringComparison.OrdinalIgnoreCase) ));
            }

            name = ValidateName(name, null);

            CreateVolumeClipperCmd creator = new CreateVolumeClipperCmd(((PlatformContext)Parent).ActivePart) { Name = name };

            var clipper = creator.Clipper;
            MarkModified();
            return clipper;
        }

        public void RenameClipper(VolumeClipperNode clipper, string name)
        {
            RequireOwned(clipper);
            // Passing the clipper as the exception lets it keep its own name or change only its
            // case.
            name = ValidateName( name, clipper );

            // An unchanged name under ordinal comparison returns early with no revision bump or
            // event; a change of case alone still goes through.
            if (clipper.Parent.Name == name)
                return;

            clipper.Parent.Name = name;
            MarkModified();
        }

        public void DeleteClipper(VolumeClipperNode clipper)
        {
            RequireOwned(clipper);
            // The clipper is reached through its owning command, and that command is what gets
            // disposed.
            clipper.Parent.Dispose();
            MarkModified();
        }

        private void RequireOwned(VolumeClipperNode clipper)
        {
            if (clipper is null || clipper.IsDisposed || !(clipper.Parent is CreateVolumeClipperCmd) ||
                    !object.ReferenceEquals(clipper.Context, Parent) || IsDisposed)
                throw new ArgumentException("The clipper does not belong to this model.", nameof(clipper));
        }

        private string ValidateName( string name, VolumeClipperNode except )
        {
            name = name?.Trim();
            // Trimming comes first, so whitespace-only names fail and the 500-character limit
            // applies to the trimmed text.
            if (string.IsNullOrEmpty(name) || name.Length > 500)
                throw new ArgumentException("Enter a clipper name between 1 and 500 characters.", nameof(name));

            if (Clippers.Any(node => !object.ReferenceEquals(node, except) && 
                    string.Equals( node.Parent.Name, name, StringComparison.OrdinalIgnoreCase )))
            {
                throw new ArgumentException("Another volume clipper already has that name.", nameof(name));
            }

            return name;
        }

        internal void MarkModified()
        {
            // During a database operation nothing is bumped or raised. Otherwise the revision, the
            // context's modified flag, the container notification and the Changed event follow in
            // that order.
            if (GlobalCore.InsideDBOperation)
                return;

            revision++;
            if (Parent is PlatformContext context)
                context.IsContextModified = true;

            NotifyContainerChange();
            Changed?.Invoke();
        }
    }
}
