/*
 * Records rotation keyframes and motion paths for scene objects and replays them by setting each
 * object's placement for a chosen frame. An animation node holds a list of AnimationPath entries.
 * Each path keeps the animated object, a B-spline curve for position, and a frame-sorted list of
 * AnimationRotationSequence keyframes. Setting CurrentFrame calls UpdateTransformsToCurrentFrame,
 * which for each path first moves the object along its curve and then applies the rotations
 * accumulated up to that frame. PlayAnimation steps through the frame range and renders each frame
 * to an image file.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGASubObjectCommands;
using System;
using System.ComponentModel;
using System.Text;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// One rotation keyframe: the three arrays are parallel, and index j gives the point, axis and
    /// angle in degrees of the j-th rotation recorded at m_frame.
    /// </summary>
    [Serializable]
    public class AnimationRotationSequence
    {
        public int m_frame;
        public IwTArray<IwVector3d> m_rotationPoints = new IwTArray<IwVector3d>();
        public IwTArray<IwVector3d> m_rotationAxii = new IwTArray<IwVector3d>();
        public IwTArray<double> m_rotationAngleDeg = new IwTArray<double>();

        public AnimationRotationSequence(int frame, IwVector3d point, IwVector3d axis, double angleDeg)
        {
            m_frame = frame;
            m_rotationPoints.Add(point);
            m_rotationAxii.Add(axis);
            m_rotationAngleDeg.Add(angleDeg);
        }

        public void AddRotationDelta(IwVector3d point, IwVector3d axis, double angleDeg)
        {
            // A delta about the same axis as the last entry (squared distance under 1e-24) is
            // merged by adding angles, so two 5° drags about one axis become a single 10° entry.
            // The stored point of that entry is kept and the new point is dropped.
            if (m_rotationAxii.Size > 0 && axis.DistanceBetweenSquared(m_rotationAxii.LastElement) < 1e-24)
            {
                double totalAngle = m_rotationAngleDeg.LastElement + angleDeg;
                m_rotationAngleDeg[m_rotationAngleDeg.Size - 1] = totalAngle;
                return;
            }
            // A new axis is appended to all three arrays together, keeping them the same length.
            m_rotationPoints.Add(point);
            m_rotationAxii.Add(axis);
            m_rotationAngleDeg.Add(angleDeg);
        }
    }

    /// <summary>
    /// Animation data for one object: the start frame and frame count of its motion along
    /// m_animationPath, plus optional rotation keyframes.
    /// </summary>
    [Serializable]
    public class AnimationPath
    {
        public int m_startFrame;
        public int m_numberFrames;
        public int m_nodeUniqueId;
        public IwObjectInWorld m_activeGraphicObject;
        public IwTArray<IwVector3d> m_digitizePoints;
        public IwBSplineCurve m_animationPath;
        public IwAxis2Placement m_nodePivotInverse;
        public IwAxis2Placement m_originalNodePlacement;
        public IwTArray<AnimationRotationSequence> m_rotationSequence;
        public IwTArray<double> m_time = new IwTArray<double>();

        public AnimationPath(IwObjectInWorld node, int startFrameOfClip, int numberFrames)
        {
            m_startFrame = startFrameOfClip;
            m_numberFrames = numberFrames;
            m_nodeUniqueId = node.UniqueId;
            m_activeGraphicObject = node;
            // The inverse pivot and the original placement are captured once here.
            // UpdateTransformsToCurrentFrame maps curve points through the inverse pivot and
            // rebuilds orientation from this starting pose on every frame.
            m_nodePivotInverse = node.NodePivotPlacement.Invert();
            m_originalNodePlacement = node.NodePlacement;
        }

        /// <summary>
        /// Keeps m_rotationSequence sorted by ascending frame, with at most one entry per frame. A
        /// delta at an existing frame merges into that entry; otherwise a new entry is inserted
        /// before the first later frame or appended. Example: with frames 10 and 30 present, a
        /// delta at frame 20 is inserted at index 1.
        /// </summary>
        public void AddNodeDeltaRotation(int currentFrame, IwVector3d point, IwVector3d axis, double angleDeg)
        {
            int insertIndex = -1;
            if (m_rotationSequence == null)
                m_rotationSequence = new IwTArray<AnimationRotationSequence>();

            for (int i = 0; i < m_rotationSequence.Size; i++)
            {
                if (m_rotationSequence[i].m_frame == currentFrame)
                {
                    m_rotationSequence[i].AddRotationDelta(point, axis, angleDeg);
                    return;
                }
                if (m_rotationSequence[i].m_frame > currentFrame)
                {
                    insertIndex = i;
                    break;
                }
            }
            AnimationRotationSequence sequence = new AnimationRotationSequence(currentFrame, point, axis, angleDeg);
            if (insertIndex < 0)
                m_rotationSequence.Add(sequence);
            else
                m_rotationSequence.InsertAt(insertIndex, sequence);
        }

        /// <summary>
        /// Applies every rotation of each keyframe at or before the frame in full, in keyframe
        /// order. The first later keyframe is scaled linearly between the previous keyframe's frame
        /// (0 at the start) and its own, and the loop then stops. Example: keyframes 10 and 30 each
        /// holding 90°, frame 20, gives 90° plus 0.5 × 90° = 135°. m_rotationSequence must be
        /// non-null; the caller checks this.
        /// </summary>
        public IwAxis2Placement ComputeRotationAtFrame(int frame, IwAxis2Placement nodePlace)
        {
            IwAxis2Placement rotation = new IwAxis2Placement(false);
            int previousFrame = 0;
            for (int i = 0; i < m_rotationSequence.Size; i++)
            {
                AnimationRotationSequence sequence = m_rotationSequence[i];
                double fraction = 1.0;
                if (sequence.m_frame > frame)
                    fraction = (frame - previousFrame) / (1.0 * (sequence.m_frame - previousFrame));
                previousFrame = sequence.m_frame;
                for (int j = 0; j < sequence.m_rotationAxii.Size; j++)
                {
                    IwVector3d axis = sequence.m_rotationAxii[j];
                    double angleDeg = sequence.m_rotationAngleDeg[j];
                    // Every rotation turns about nodePlace.Origin, the pivot passed in, not the
                    // point stored with each delta.
                    rotation.RotateAboutAxisAtPointDegrees(fraction * angleDeg, nodePlace.Origin, axis);
                }
                if (sequence.m_frame > frame)
                    return rotation;
            }
            return rotation;
        }
    }

    [Serializable]
    public class VPGAAnimationObject : GraphicNode, IUIEventReceiver
    {
        /// <summary>
        /// Paths animated by this node; nodes made with the copy constructor share these
        /// AnimationPath instances.
        /// </summary>
        public IwTArray<AnimationPath> m_animationPaths = new IwTArray<AnimationPath>();
        protected bool m_playAnimation;
        private int m_currentFrame;
        private int m_AnimationCurvePoints = 8;
        private int m_StartFrameOfClip;
        private int m_NumberClipFrames = 30;
        private int m_StartFrame;
        private int m_EndFrame = 100;

        public VPGAAnimationObject()
            : this((Node)null)
        {
            Name = "Animation_" + NodeNumber.ToString();
        }

        public VPGAAnimationObject(Node owner)
            : base(owner)
        {
            Name = "Animation_" + NodeNumber.ToString();
        }

        /// <summary>
        /// The copy gets a new path list that holds the same AnimationPath objects as source, so
        /// keyframe changes on a path show in both nodes. The name comes from the copy's own
        /// NodeNumber.
        /// </summary>
        public VPGAAnimationObject(VPGAAnimationObject source, CopyConstructorFlags flags)
            : base((Node)source)
        {
            Name = "Animation_" + NodeNumber.ToString();
            for (int i = 0; i < source.m_animationPaths.Size; i++)
                m_animationPaths.Add(source.m_animationPaths[i]);
            m_currentFrame = source.m_currentFrame;
            m_AnimationCurvePoints = source.m_AnimationCurvePoints;
            m_StartFrameOfClip = source.m_StartFrameOfClip;
            m_NumberClipFrames = source.m_NumberClipFrames;
            m_StartFrame = source.m_StartFrame;
            m_EndFrame = source.m_EndFrame;
            DragAnimateOn = source.DragAnimateOn;
        }

        public override string ToString()
        {
            return "Animation: " + NodeNumber + " " + Name;
        }

        /// <summary>
        /// Clears the property grid, then pushes AnimateObjectsCommandMode for interactive editing
        /// of this node.
        /// </summary>
        public override void Edit(EditOptionsFlags options = EditOptionsFlags.NONE)
        {
            SelectionOff();
            AnimateObjectsCommandMode commandMode = new AnimateObjectsCommandMode(this);
            Global.CommandModeController.PushCommandMode(commandMode);
        }

        [Category("Animation Technique")]
        [Param(Title = "Drag Animate On")]
        [Description("Drag Animate On or Off")]
        public bool DragAnimateOn { get; set; }

        [Category("Animation Technique")]
        [Param(Title = "Play Animation")]
        [Description("Play Animation")]
        public bool PlayAnimation
        {
            get { return m_playAnimation; }
            set
            {
                // Setting true renders synchronously inside the setter. Each frame from StartFrame
                // to EndFrame inclusive is applied, all views are repainted and the active
                // viewport is rendered to a JPEG numbered frame + 1, so frames 0 to 100 give files
                // 00001 to 00101. Setting false only stores the flag.
                m_playAnimation = value;
                if (m_playAnimation)
                {
                    for (int frame = StartFrame; frame <= EndFrame; frame++)
                    {
                        CurrentFrame = frame;
                        Global.RepaintAllViews();
                        StringBuilder fileName = new StringBuilder();
                        fileName.AppendFormat("C:/Temp/Animations/Animation{0:00000}.jpg", frame + 1);
                        Global.ActiveViewport.Render(true, fileName.ToString());
                    }
                }
            }
        }

        [Category("Animation Settings")]
        [Param(Title = "Current Frame", Min = 0, Max = 1000000)]
        [Description("Current Frame")]
        public int CurrentFrame
        {
            get { return m_currentFrame; }
            set
            {
                // Every animated object is moved at once, before listeners are notified.
                m_currentFrame = value;
                UpdateTransformsToCurrentFrame();
                NotifyPropertyChanged("CurrentFrame");
            }
        }

        [Category("Animation Settings")]
        [Description("Number of Points for Animation Curve Construction 0 to 1000")]
        public int AnimationCurvePoints
        {
            get { return m_AnimationCurvePoints; }
            set
            {
                m_AnimationCurvePoints = value;
                NotifyPropertyChanged("AnimationCurvePoints");
                Invalidate(ValidationTypes.ALL);
            }
        }

        [Category("Animation Settings")]
        [Description("Start Frame of Clip")]
        public int StartFrameOfClip
        {
            get { return m_StartFrameOfClip; }
            set
            {
                m_StartFrameOfClip = value;
                NotifyPropertyChanged("StartFrameOfClip");
                Invalidate(ValidationTypes.GEOMETRY);
            }
        }

        [Category("Animation Settings")]
        [Description("Number Clip Frames")]
        public int NumberClipFrames
        {
            get { return m_NumberClipFrames; }
            set
            {
                m_NumberClipFrames = value;
                NotifyPropertyChanged("NumberClipFrames");
                Invalidate(ValidationTypes.ALL);
            }
        }

        [Category("Animation Settings")]
        [Description("Start Frame")]
        public int StartFrame
        {
            get { return m_StartFrame; }
            set
            {
                m_StartFrame = value;
                NotifyPropertyChanged("StartFrame");
                Invalidate(ValidationTypes.GEOMETRY);
            }
        }

        [Category("Animation Settings")]
        [Description("End Frame")]
        public int EndFrame
        {
            get { return m_EndFrame; }
            set
            {
                m_EndFrame = value;
                NotifyPropertyChanged("EndFrame");
                Invalidate(ValidationTypes.ALL);
            }
        }

        public void SelectionOn()
        {
            GlobalFramework.UICallback.SetPropertyGridObject(this);
            Global.RepaintAllViews();
        }

        public void SelectionOff()
        {
            GlobalFramework.UICallback.SetPropertyGridObject(null);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// For each path, the current frame is clamped into [start, start + numberFrames] and
        /// normalized to 0..1. It is then passed through a Hermite curve from (0,0) to (1,1), and
        /// that curve's y value becomes the path parameter. Example: start 10 with 30 frames,
        /// current frame 50 clamps to 40, normalizes to 1 and places the object at the path's end;
        /// frame 5 clamps to 10 and gives the start.
        /// </summary>
        public void UpdateTransformsToCurrentFrame()
        {
            IwHermiteCurve easeCurve = new IwHermiteCurve(new IwVector2d(0.0, 0.0), new IwVector2d(1.0, 0.0), new IwVector2d(1.0, 1.0), new IwVector2d(1.0, 0.0), 2);
            IwVector2d easePoint = default(IwVector2d);
            IwVector3d pathPoint = default(IwVector3d);
            foreach (AnimationPath path in m_animationPaths)
            {
                IwExtent1d frameRange = new IwExtent1d(path.m_startFrame, path.m_startFrame + path.m_numberFrames);
                double clampedFrame = frameRange.ClampValue(CurrentFrame);
                double parameter = frameRange.GetNormalizedParameter(clampedFrame);
                easeCurve.EvaluatePoint(parameter, ref easePoint);
                parameter = easePoint.y;
                IwObjectInWorld animatedObject = path.m_activeGraphicObject;
                IwBSplineCurve pathCurve = path.m_animationPath;
                if (pathCurve != null)
                {
                    IwExtent1d interval = pathCurve.NaturalInterval;
                    // The 0..1 parameter is scaled into the curve's own parameter interval. The
                    // point is then mapped through the inverse pivot captured at construction
                    // before it becomes the placement origin.
                    pathCurve.EvaluatePoint(interval.Evaluate(parameter), ref pathPoint);
                    pathPoint = path.m_nodePivotInverse.TransformPoint(pathPoint);
                    IwAxis2Placement placement = animatedObject.NodePlacement;
                    placement.Origin = pathPoint;
                    animatedObject.NodePlacement = placement;
                }
                // Rotation runs after translation, so the pivot is taken from the updated
                // placement. Orientation is rebuilt from m_originalNodePlacement with the new
                // origin, so repeated calls for one frame give the same result instead of
                // compounding.
                if (path.m_rotationSequence != null)
                {
                    IwAxis2Placement pivotInWorld = animatedObject.NodePlacement.TransformAxis2Placement(animatedObject.NodePivotPlacement);
                    IwAxis2Placement basePlacement = path.m_originalNodePlacement;
                    basePlacement.Origin = animatedObject.NodePlacement.Origin;
                    IwAxis2Placement rotation = path.ComputeRotationAtFrame(CurrentFrame, pivotInWorld);
                    IwAxis2Placement newPlacement = basePlacement.TransformAxis2Placement(rotation);
                    animatedObject.NodePlacement = newPlacement;
                }
            }
        }

        /// <summary>
        /// Any UI event invalidates the whole node, reruns its update and repaints, in that order.
        /// </summary>
        public virtual void UIEventHandler(object sender, EventArgs e)
        {
            Invalidate(ValidationTypes.ALL);
            UpdateNode();
            Global.RepaintAllViews();
        }
    }
}
