/*
 * A graph command node that stands for one mesh face group, keyed by FaceGroupGUID, and holds the
 * face group object as a child. It reaches its mesh by walking up the parents to the nearest
 * MeshContainerCmd, then looks the group up by GUID in that mesh's face group container. Disposal
 * goes depth first: nested face group commands are disposed before this one disposes its own
 * group. Editing enters mesh editing and then pushes a command mode, and rendering recurses into
 * nested commands and face group objects.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Mesh;


namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// The contract name and version 1 tie the persisted fields, numbered 1 and 2 below, to this
    /// type.
    /// </summary>
    [PersistedContract("psiw.vpgatoplevelobjects.meshfacegroupcontainercmd", 1)]
    [Serializable]
    public class MeshFaceGroupContainerCmd : AbstractTopLevelCommand
    {
        /// <summary>Face group guid.</summary>
        [field: PersistedField(1)] public Guid FaceGroupGUID { get; set; } = Guid.Empty;

        #region Constructor/Destructor

        public MeshFaceGroupContainerCmd(GraphNode parent) : base(parent){}

        public MeshFaceGroupContainerCmd(GraphNode parent, VPGAMeshFaceGroupObject faceGroupObj) : base(parent) 
        {
            AddChild(faceGroupObj); // add parameterize face group
        }

        /// <summary>
        /// Starts from the given node's parent, so the node itself never matches. It returns the
        /// closest MeshContainerCmd ancestor, or null once it climbs past the root.
        /// </summary>
        public MeshContainerCmd FindMeshContainerParentTree(GraphNode node)
        {
            if (node.Parent == null)
            {
                return null;
            }

            if (node.Parent is MeshContainerCmd meshContainerCmd)
            {
                return meshContainerCmd;
            }

            return FindMeshContainerParentTree(node.Parent);
        }

        public VPGAMeshObject MeshObject
        {
            get
            {
                var meshContainer = FindMeshContainerParentTree(this);
                // Reaching here means the command is not under any mesh container. The assertion
                // flags that before returning null.
                if (meshContainer == null)
                {
                    IwAssert.Fails();
                    return null;
                }
                return meshContainer.MeshObject;
            }
        }

        public VPGAMeshFaceGroupObject FaceGroupObject
        {
            get
            {
                if (Children == null)
                {
                    return null;
                }

                // Returns the first face group object among the children, so any later ones are
                // ignored.
                foreach (GraphNode node in Children)
                {
                    if (node is VPGAMeshFaceGroupObject)
                    {
                        return node as VPGAMeshFaceGroupObject;
                    }
                }
                return null;
            }
        }

        public MeshFaceGroup GetMeshFaceGroup()
        {
            if (MeshObject == null)
            {
                return null;
            }
            // Returns null when the mesh's container holds no group with this GUID.
            return MeshObject.MeshExec.Mesh.FaceGroupContainer.FindFaceGroup(FaceGroupGUID);
        }

        public ImplicitSurfaceDefinition ImplicitSurfaceOfMFG
        {
            get
            {
                var mfg = GetMeshFaceGroup();
                if (mfg != null)
                {
                    return mfg.ImplicitSurface;
                }
                return null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed)
            {
                if (disposing)
                {
                    // Nested face group commands go first, while this one is still under its
                    // mesh, so each finds the mesh and disposes its own group.
                    foreach (var child in GetChildren<MeshFaceGroupContainerCmd>())
                        child.Dispose();

                    // This lookup runs before base.Dispose, while the node is still attached under
                    // its mesh, so the ancestor walk can still succeed.
                    VPGAMeshObject meshObject = FindMeshContainerParentTree(this)?.MeshObject;

                    // A mesh that is already disposed is treated as absent, so its face groups are
                    // not looked up.
                    var mesh = meshObject != null && !meshObject.IsDisposed ? meshObject.Mesh : null;

                    var faceGroup = mesh?.FaceGroupContainer?.FindFaceGroup(FaceGroupGUID);
                    if (faceGroup == null)
                    {
                        // The FaceGroup was already destroyed when the mesh was destroyed.
                    }
                    else
                    {
                        faceGroup.Dispose();
                    }
                }

                // Runs once, because of the IsDisposed guard. It runs whether or not disposing is
                // true.
                base.Dispose(disposing);
            }
        }

        #endregion

        #region Editing

        public override void Edit(EditOptionsFlags options = EditOptionsFlags.None)
        {
            // Enters editing of the owning mesh first, unless a mesh object is already the one
            // being edited.
            if (!(Global.CurrentEditingObject is VPGAMeshObject))
            {
                MeshObject.Edit(EditOptionsFlags.None);
            }

            // The UI callback may supply no mode. Only a mode's runtime type is pushed, with this
            // command passed alongside it.
            var type = GlobalCore.UICallback.CreateTLCommandMode(this)?.GetType();
            if (type != null)
            {
                MeshObject.CommandModeManager.PushCommandModeType(type, this);
            }
        }

        /// <summary>
        /// Recursively update the FaceGroups this FaceGroup effects.
        /// </summary>
        public virtual void UpdateFaceGroupGeometry()
        {
            if (FaceGroupObject == null)
            {
                return;
            }

            // Each node on the "Related FG" output is updated in turn, and each recursively
            // updates its own related groups. The base version does no other work.
            var relatedFaceGroups = FaceGroupObject.GetNamedOutputs("Related FG");
            foreach (var node in relatedFaceGroups)
            {
                (node as MeshFaceGroupContainerCmd).UpdateFaceGroupGeometry();
            }
        }

        #region Preview

        public override bool ShouldEditOnSelection()
        {
            return true;
        }

        public override string GetTypeName()
        {
            return "Mesh Face Group";
        }

        /// <summary>
        /// Persisted as field 2, so the preview flag survives save and load.
        /// </summary>
        [field: PersistedField(2)] public virtual bool PreviewCommand { get; set; }

        public override void PreviewCommandOn()
        {
            GlobalCore.UICallback.SetBusyCursor();
            // Forces a full graphics update before executing, so the preview shows freshly
            // computed geometry.
            Invalidate(ValidationTypes.ForceFullGraphicsUpdate);
            PublicExecuteInternal();
            SetPreview(true);
            // The mesh being edited and its parent are made visible so the preview can be seen.
            VPGAMeshObject meshObject = Global.CurrentEditingObject as VPGAMeshObject;

            meshObject.IsNodeVisible = true;
            meshObject.Parent.IsNodeVisible = true;

            GlobalCore.UICallback.SetDefaultCursor();

            Global.RepaintAllViews();
        }

        public override void PreviewCommandOff()
        {
            SetPreview(false);
            Global.RepaintAllViews();
        }

        #endregion

        public override bool IsSelfEditingCommand()
        {
            return true;
        }

        #endregion

        #region Rendering

        /// <summary>
        /// A hidden node skips its whole subtree, nested face group commands included.
        /// </summary>
        public override void Render(Viewport viewport)
        {
            if (!IsNodeVisible)
            {
                return;
            }

            var childrenToRender = base.GetChildren();
            foreach (var node in childrenToRender)
            {
                if (node is MeshFaceGroupContainerCmd meshFaceGroupCmd)
                {
                    meshFaceGroupCmd.Render(viewport);
                }
                else if (node is VPGAMeshFaceGroupObject meshFaceGroupObject)
                {
                    // The graphic cache is refreshed right before each draw. Children of any other
                    // type are not drawn.
                    meshFaceGroupObject.UpdateGraphicCache();
                    meshFaceGroupObject.Render(viewport);
                }
            }
        }

        #endregion
    }
}
