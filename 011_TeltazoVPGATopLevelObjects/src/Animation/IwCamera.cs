/*
 * Stores saved scene views as a tree. A CameraContainer holds SceneCamera nodes, and each camera
 * keeps its pose in an IwCameraKeyframe child, its editing locks in a SceneCameraConstraints child
 * and its drawing in a CameraContainerCmd child; each of these children is created on first write
 * or use. Save checks the pose, the locks and the name before it touches the tree, then writes the
 * name, view and locks and marks the owning context modified. Render draws each visible camera
 * through its command unless the container is hidden or suppressed.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;

namespace Teltazo.VPGATopLevelObjects.Animation
{
    /// <summary>Camera-editor lock state persisted beneath one Scene Camera.</summary>
    public sealed record CameraLockSettings(bool LockDistance=true,bool LockHeight=false,IwCameraVector? UpLock=null,double Height=0)
    {
        /// <summary>
        /// Rejects a non-finite height or one beyond 1e15 in magnitude. It also rejects an up lock
        /// whose squared length differs from 1 by more than 1e-8; for example (0,0,2) has squared
        /// length 4 and is refused.
        /// </summary>
        public void Validate()
        {
            if(!double.IsFinite(Height)||Math.Abs(Height)>1e15)throw new InvalidDataException("Enter a finite camera height within the supported range.");
            if(UpLock is {} up&&(!double.IsFinite(up.X)||!double.IsFinite(up.Y)||!double.IsFinite(up.Z)||Math.Abs(up.LengthSquared()-1)>1e-8))throw new InvalidDataException("The camera up lock must be a unit direction.");
        }
    }

    /// <summary>Persisted editing constraints of one Scene Camera.</summary>
    [Serializable,PersistedContract("psiw.camera-constraints",1)]
    public sealed class SceneCameraConstraints:GraphNode
    {
        public SceneCameraConstraints():this(null!){}
        /// <summary>
        /// Lock state is kept as flat persisted fields; lockUp records whether upLockDirection
        /// holds a meaningful direction.
        /// </summary>
        [PersistedField(1,"true")] bool lockDistance=true;[PersistedField(2,"false")] bool lockHeight;[PersistedField(3,"false")] bool lockUp;
        [PersistedField(4,"[0,0,0]")] IwVector3d upLockDirection;[PersistedField(5,"0")] double lockedEyeHeight;
        public SceneCameraConstraints(GraphNode parent):base(parent){Name="Camera editing constraints";}
        /// <summary>
        /// Builds a new record on each read, and fills UpLock only when lockUp is set.
        /// </summary>
        public CameraLockSettings Settings{get=>new(lockDistance,lockHeight,lockUp?IwCameraVector.From(upLockDirection):null,lockedEyeHeight);
            // Validates before writing any field, so a rejected value leaves the stored state
            // unchanged. A null UpLock clears the flag and resets the stored direction to default.
            set{ArgumentNullException.ThrowIfNull(value);value.Validate();lockDistance=value.LockDistance;lockHeight=value.LockHeight;lockedEyeHeight=value.Height;lockUp=value.UpLock is not null;upLockDirection=value.UpLock is {} u?new(u.X,u.Y,u.Z):default;}}
    }

    /// <summary>One saved view stored in a <see cref="CameraContainer"/>.</summary>
    [Serializable,PersistedContract("psiw.scene-camera",1)]
    public sealed class SceneCamera:GraphNode
    {
        public SceneCamera():this(null!){}
        public SceneCamera(GraphNode parent):base(parent){Name="Camera";IsCollapsedInTree=true;}

        protected override void Dispose(bool disposing)
        {
            // Clears global hover references that point at this camera and removes it from the
            // open context's object executor, all before the base disposal.
            if(disposing&&!IsDisposed)
            {
                if(Global.ObjectUnderMouse is VPGACameraObject hovered&&ReferenceEquals(hovered.SceneCamera,this))Global.HitUnderMouse=null;
                if(ReferenceEquals(Global.ObjectViewerNodeUnderMouse,this))Global.ObjectViewerNodeUnderMouse=null;
                Global.OpenContext?.ObjectExec?.RemoveObject(this);
            }
            base.Dispose(disposing);
        }

        public CameraLockSettings LockSettings{
            // SingleOrDefault throws when more than one constraints child exists. With none, the
            // record defaults apply: distance locked, height unlocked, no up lock and height 0.
            get=>GetChildren().OfType<SceneCameraConstraints>().SingleOrDefault()?.Settings??new();
            // Validates first, then reuses the existing constraints child or creates one under
            // this camera.
            set{ArgumentNullException.ThrowIfNull(value);value.Validate();(GetChildren().OfType<SceneCameraConstraints>().SingleOrDefault()??new SceneCameraConstraints(this)).Settings=value;}
        }
        /// <summary>
        /// Creates the drawing command child lazily, except during a database operation, when it
        /// yields null instead of adding a node.
        /// </summary>
        public CameraContainerCmd GraphicsCommand=>GetChildren().OfType<CameraContainerCmd>().SingleOrDefault()??(GlobalCore.InsideDBOperation?null:new(this));
        public VPGACameraObject? CameraObject=>GraphicsCommand?.CameraObject;

        /// <summary>The view stored in this camera's keyframe.</summary>
        public IwCameraPose? View
        {
            get=>GetChildren().OfType<IwCameraKeyframe>().SingleOrDefault()?.StoredView;
            set
            {
                // A null or invalid pose throws before a keyframe child is created, so a failed
                // write adds nothing to the tree.
                ArgumentNullException.ThrowIfNull(value);value.Validate();
                (GetChildren().OfType<IwCameraKeyframe>().SingleOrDefault()??new IwCameraKeyframe(this)).View=value;
                CameraObject?.Invalidate(ValidationTypes.AllGraphics|ValidationTypes.None|ValidationTypes.AllGraphics);
            }
        }
    }

    /// <summary>Object container for Scene Cameras.</summary>
    [Serializable,PersistedContract("psiw.camera-container",1)]
    public sealed class CameraContainer:GraphNode
    {
        /// <summary>
        /// Kept out of serialization and given no persisted field, so suppression lives only in
        /// memory.
        /// </summary>
        [NonSerialized] bool suppressEditorGraphics;
        /// <summary>Hides Scene Camera markers while the caller preserves their saved visibility flags.</summary>
        public bool SuppressEditorGraphics{get=>suppressEditorGraphics;set=>suppressEditorGraphics=value;}
        /// <summary>True while the container is visible, not disposed and not suppressed.</summary>
        public bool GraphicsVisible=>!suppressEditorGraphics&&IsNodeVisible&&!IsDisposed;

        public CameraContainer():this(null!){}
        public CameraContainer(GraphNode parent):base(parent){Name="Cameras";IsCollapsedInTree=true;}
        public IReadOnlyList<SceneCamera> Cameras=>GetChildren().OfType<SceneCamera>().ToArray();

        /// <summary>Trims a label, or generates a free name when <paramref name="name"/> is empty, and checks that it is unique.</summary>
        public string CameraName(string? name,SceneCamera? except=null)
        {
            name=name?.Trim();
            // Whitespace-only input is empty after trimming and so gets a generated name.
            // Generation tries Camera 1, Camera 2 and so on until no camera has that name,
            // ignoring case; with Camera 1 and camera 2 taken, it returns Camera 3.
            if(string.IsNullOrEmpty(name))
            {
                int i=1;
                do name=$"Camera {i++}";while(Cameras.Any(c=>string.Equals(c.Name,name,StringComparison.OrdinalIgnoreCase)));
            }
            // The except argument lets a renamed camera keep its own name. Any other camera with
            // the same name ignoring case, or a name over 500 characters, causes a rejection.
            if(name.Length>500||Cameras.Any(c=>!ReferenceEquals(c,except)&&string.Equals(c.Name,name,StringComparison.OrdinalIgnoreCase)))
                throw new InvalidDataException("Choose a unique camera name (up to 500 characters).");
            return name;
        }

        public SceneCamera Save(IwCameraPose pose,string? name,SceneCamera? camera=null,CameraLockSettings? locks=null)
        {
            // All checks run before any node is created or changed, so a failed save leaves the
            // scene as it was.
            pose.Validate();locks?.Validate();
            if(camera is not null&&(!ReferenceEquals(camera.Parent,this)||camera.IsDisposed))throw new InvalidDataException("This camera no longer belongs to the scene.");
            // The name is resolved before a new camera exists; otherwise that camera's default
            // name Camera would already count as taken and would block a label of that name.
            name=CameraName(name,camera);
            camera??=new(this);camera.Name=name;camera.View=pose;
            // Locks are replaced only when given; null keeps the camera's current constraints.
            if(locks is not null)camera.LockSettings=locks;
            MarkModified();return camera;
        }

        public void Render(Viewport viewport)
        {
            if(!GraphicsVisible)return;
            // Hidden or disposed cameras are skipped; asking a camera for its command may create
            // one.
            foreach(var camera in Cameras)if(camera.IsNodeVisible&&!camera.IsDisposed)camera.GraphicsCommand?.Render(viewport);
        }

        public void MarkModified()
        {
            // The context is flagged modified only outside a database operation, but the container
            // change notification and the journal entry happen on every call.
            if(!GlobalCore.InsideDBOperation&&Parent is PlatformContext context)context.IsContextModified=true;NotifyContainerChange();
            DiagnosticAnimationJournal.Changed(Parent as PlatformContext,"Scene camera",Guid.Empty);
        }
    }
}
