/*
 * Holds camera settings for a view: a placement, target distance, projection mode, view angle,
 * aspect ratio, zoom size and a clip range. It is persisted as a database value through the
 * IPersistedDatabaseValue methods, which write and read the seven values in one fixed order. It is
 * also marked for .NET serialization.
 */
using System;
using System.Linq;
using System.Text;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Brep
{
    [Serializable]
    [PersistedValueContract("psiw.solidsharp.brep.iwcamera", 1)]
    public class IwCamera : IPersistedDatabaseValue
    {
        /// <summary>
        /// The defaults give an orthographic camera 25 from its target, with a 90 degree view
        /// angle, aspect ratio 1.5, no zoom and clipping from 0 to 10000.
        /// </summary>
        public IwCamera()
        {
            IsPerspectiveProjection = false;
            TargetDistance   = 25;
            ViewAngleDeg     = 90;
            AspectRatio      = 1.5;
            ViewSize         = 1.0;
            CameraPlacement  = new IwAxis2Placement(false);
            ClipPlanes = new IwExtent1d(0.0, 10000);
        }

        /// <summary>
        /// Copies all seven settings from source.
        /// </summary>
        public IwCamera(IwCamera source)
        {
            CameraPlacement  = source.CameraPlacement;
            TargetDistance   = source.TargetDistance;
            IsPerspectiveProjection = source.IsPerspectiveProjection;
            ViewAngleDeg     = source.ViewAngleDeg;
            AspectRatio      = source.AspectRatio;
            ViewSize         = source.ViewSize;
            ClipPlanes       = source.ClipPlanes;
        }

        public IwAxis2Placement CameraPlacement { get; set;}
        // distance from camera origin to model bbox operational center
        public double TargetDistance { get; set; }
        public bool IsPerspectiveProjection { get; set;}
        public double ViewAngleDeg {get; set;}
        public double AspectRatio {get; set;}
        // view zoom factor (1 is unzoomed)
        public double ViewSize {get; set;}

        public IwExtent1d ClipPlanes {get; set;}

        /// <summary>
        /// Setting Origin builds a new placement from the new origin and the current X and Y axes,
        /// instead of changing the existing placement.
        /// </summary>
        public IwVector3d Origin
        {
            get { return CameraPlacement.Origin; }
            set { CameraPlacement = new IwAxis2Placement(value, CameraPlacement.XAxis, CameraPlacement.YAxis); }
        }

        public override string ToString()
        {
            StringBuilder str = new StringBuilder();
            // ViewSize and IsPerspectiveProjection are not part of this text; the placement
            // follows on a new line.
            str.AppendFormat("TargetDistance={0},ViewAngleDeg={1},AspectRatio={2},ClipPlane=(min={3},max={4})", TargetDistance, ViewAngleDeg, AspectRatio, ClipPlanes.Min, ClipPlanes.Max);
            str.AppendLine();
            str.AppendFormat(",CameraPlacement=({0})", CameraPlacement);
            return str.ToString();
        }

        #region IPersistedDatabaseValue Members

        void IPersistedDatabaseValue.WriteSchemaValue(IwDatabaseIO db)
        {
            db.ABWriteAxis2PlacementFull(CameraPlacement);
            db.WriteDouble(TargetDistance);
            db.WriteBoolean(IsPerspectiveProjection);
            db.WriteDouble(ViewAngleDeg);
            db.WriteDouble(AspectRatio);
            db.WriteDouble(ViewSize);
            db.ABWriteExtent1d(ClipPlanes);
        }

        void IPersistedDatabaseValue.ReadSchemaValue(IwDatabaseIO db)
        {
            // Values are read into locals in the order WriteSchemaValue writes them, and the
            // properties are assigned only after all seven have been read.
            db.ABReadAxis2PlacementFull(out IwAxis2Placement placement);
            db.ReadDouble(out double targetDistance);
            db.ReadBoolean(out bool perspective);
            db.ReadDouble(out double viewAngle);
            db.ReadDouble(out double aspectRatio);
            db.ReadDouble(out double viewSize);
            db.ABReadExtent1d(out IwExtent1d clipPlanes);
            CameraPlacement = placement;
            TargetDistance = targetDistance;
            IsPerspectiveProjection = perspective;
            ViewAngleDeg = viewAngle;
            AspectRatio = aspectRatio;
            ViewSize = viewSize;
            ClipPlanes = clipPlanes;
        }

        #endregion
    }
}
