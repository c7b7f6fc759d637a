using System;
using System.Linq;
using System.Text;
using System.Runtime.Serialization;

using Teltazo.SolidsSharp.Surface;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Performance;

namespace Teltazo.SolidsSharp.Brep
{
    /// <summary>
    /// A region is owned by a Brep through its list owner and in turn owns shells as list children.
    /// </summary>
    public class IwRegion : IwTopology
    {
        /// <summary>
        /// The recycle bin is per thread, so each thread lazily builds its own on first use of Bin
        /// and no locking is needed.
        /// </summary>
        [ThreadStatic]
        private static IwTArrayRecycleBin<IwRegion> ms_oppguBin = null;

        private bool m_bIsVoid;

        static public IwTArrayRecycleBin<IwRegion> Bin
        {
            get
            {
                if (ms_oppguBin == null)
                {
                    ms_oppguBin = new IwTArrayRecycleBin<IwRegion>();
                }
                return ms_oppguBin;
            }
        }
        internal IwRegion()
        {
        }
        /// <summary>
        /// Fires at any Serializing event on the class or the object that uses the class.
        /// </summary>
        /// <param name="sc"></param>
        [OnSerializing]
        public void OnSerializing(StreamingContext sc)
        {
        }
        /// <summary>
        /// Disposes an object of type IwRegion.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (IsDisposed == false)
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Computes area, volume, and moment properties of a region.
        /// </summary>
        /// <param name="dRelativeAccuracy">Relative accuracy. Suupply a value less than 1.0 but greater than zero.</param>
        /// <param name="crOriginOfComputation">Origin for calculating moments. Normally set this to (0, 0, 0)</param>
        /// <param name="dEstimatedArea">The estimated area of the region. Supply a value of zero if you don't know it.</param>
        /// <param name="rdArea">out. Area</param>
        /// <param name="rdVolume">out. Volume</param>
        /// <param name="rMoments">out. The moments are accumulated into its existing entries.</param>
        public void ComputePreciseProperties(double dRelativeAccuracy, IwVector3d crOriginOfComputation, double dEstimatedArea,
            out double rdArea, out double rdVolume, IwTArray<IwVector3d> rMoments)
        {
            // The outputs are zeroed and every moment entry is reset, so any existing entries are
            // discarded before accumulation begins.
            rdArea = 0.0;
            rdVolume = 0.0;

            for (int i = 0; i < rMoments.Size; ++i)
            {
                rMoments[i] = new IwVector3d(0.0, 0.0, 0.0);
            }

            // Scratch array sized like rMoments, so each face call can fill one moment per index k
            // used below.
            IwTArray<IwVector3d> ovMoments = new IwTArray<IwVector3d>(); ovMoments.SetSize(rMoments.Size);

            // A zero or tiny estimate is replaced by a guess from the Brep bounding box: the
            // largest diagonal component squared over ten. For a 10 x 4 x 2 box, 10 * 10 / 10 =
            // 10.
            if (dEstimatedArea < 1e-12)
            {
                IwExtent3d obBox = new IwExtent3d();
                Brep.CalculateBoundingBox(ref obBox, false);
                IwVector3d dyDiag = obBox.DiagonalVector;
                dEstimatedArea = Math.Max(dyDiag.z, Math.Max(dyDiag.x, dyDiag.y));
                dEstimatedArea = dEstimatedArea * dEstimatedArea / 10.0;
            }

            IwTArray<IwShell> shells = new IwTArray<IwShell>();
            IwTArray<IwFaceuse> faceuses = new IwTArray<IwFaceuse>();

            GetShells(shells);
            for (int i = 0; i < shells.Size; i++)
            {
                shells[i].GetFaceuses(faceuses);
                for (int j = 0; j < faceuses.Size; ++j)
                {
                    IwFaceuse spFaceuse = faceuses[j];
                    IwFace pFace = spFaceuse.Face;

                    // A face bounded on both sides by this region contributes through its upward
                    // faceuse only, so it is not counted twice; a face with another region on its
                    // far side always contributes.
                    if (spFaceuse.OtherFaceuse.Shell.Region != this || spFaceuse == pFace.UpwardFaceuse)
                    {
                        double dArea; double dVolume;

                        // The faceuse orientation is passed so that the face's contribution is
                        // signed for this side of the face.
                        pFace.ComputePreciseProperties(spFaceuse.Orientation, dRelativeAccuracy, crOriginOfComputation, dEstimatedArea,
                            0.0, out dArea, out dVolume, ovMoments);

                        rdArea = rdArea + dArea;
                        rdVolume = rdVolume + dVolume;

                        for (int k = 0; k < rMoments.Size; ++k)
                        {
                            rMoments[k] = rMoments[k] + ovMoments[k];
                        }
                    }
                }
            }
        }

        #region IwRegion methods
        /// <summary>
        /// Gets the Brep that owns this region. Null if none.
        /// </summary>
        public override IwBrep Brep
        {
            get
            {
                // Asserts an owner exists; the cast means a list owner that is not a Brep throws
                // rather than yielding null.
                IwAssert.IsTrue(ListOwner != null);
                return (IwBrep)ListOwner;
            }
        }
        /// <summary>
        /// Get all of the shells that make up this region.
        /// </summary>
        /// <param name="rShells"></param>
        public void GetShells(IwTArray<IwShell> rShells)
        {
            GetListObjects<IwShell>(rShells);
        }
        /// <summary>
        /// Returns all shells of this region
        /// </summary>
        /// <returns></returns>
        public IwTArray<IwShell> GetShells()
        {
            IwTArray<IwShell> rShells = new IwTArray<IwShell>();
            GetListObjects<IwShell>(rShells);
            return rShells;
        }
        /// <summary>
        /// Get all of the unique faces that bound this region.
        /// </summary>
        /// <param name="rFaces"></param>
        public void GetFaces(IwTArray<IwFace> rFaces)
        {
            rFaces.ReSet();

            IwTArray<IwShell> shells = new IwTArray<IwShell>(32);
            IwTArray<IwFace> faces = new IwTArray<IwFace>(256);

            GetShells(shells);

            // Faces shared by several shells are added once: the first sighting marks a face and
            // later sightings are skipped. The mark from NewMark scopes this pass.
            int mark = NewMark();

            for (int i = 0; i < shells.Size; i++)
            {
                shells[i].GetFaces(faces);

                for (int j = 0; j < faces.Size; j++)
                {
                    IwFace pFace = faces[j];

                    if (pFace.IsMarked() == false)
                    {
                        pFace.Mark();
                        rFaces.Add(pFace);
                    }
                }
            }
        }
        /// <summary>
        /// Returns all the faces of this region
        /// </summary>
        /// <returns></returns>
        public IwTArray<IwFace> GetFaces()
        {
            IwTArray<IwFace> rFaces = new IwTArray<IwFace>();
            GetFaces(rFaces);
            return rFaces;
        }

        /// <summary>
        /// Identifies whether this region is a void region. Void regions appear only in wireframes and represent regions for which no face exists.
        /// </summary>
        public bool IsVoidRegion
        {
            get { return m_bIsVoid; }
            set { m_bIsVoid = value; }
        }
        /// <summary>
        /// Prints out all sorts of useful information
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            IwTArray<IwShell> shells = GetShells();
            IwTArray<IwFace> faces = GetFaces();

            StringBuilder os = new StringBuilder();
            bool infiniteRegionFlag = false;

            if (this == this.Brep.InfiniteRegion)
            {
                infiniteRegionFlag = true;
            }

            os.AppendFormat("{0:G}   {1:G} {2:G} {3:G} \n", NodeNumber, infiniteRegionFlag, shells.Size, faces.Size);

            return os.ToString();
        }
        /// <summary>
        /// Draw the shells of this region
        /// </summary>
        public void Draw()
        {
            IwTArray<IwShell> shells = new IwTArray<IwShell>();

            GetShells(shells);
            for (int i = 0; i < shells.Size; i++)
            {
                shells[i].Draw();
            }
        }
        #endregion
    }
}
