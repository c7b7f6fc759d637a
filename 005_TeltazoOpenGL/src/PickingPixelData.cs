using System;

namespace Teltazo.OpenGL
{
    /// <summary>
    /// One pixel's picking result: its coordinates and the face and object identifiers at that
    /// pixel.
    /// </summary>
    public struct PickingPixelData
    {
        /// <summary>
        /// The X-coordinate of the pixel.
        /// </summary>
        public int X { get; set; }

        /// <summary>
        /// The Y-coordinate of the pixel.
        /// </summary>
        public int Y { get; set; }

        /// <summary>
        /// The face Id picked.
        /// </summary>
        public uint FaceId { get; set; }

        /// <summary>
        /// The Object Id picked.
        /// </summary>
        public uint ObjectId { get; set; }

        /// <summary>
        /// The <see cref="PickingPixelData"/> constructor.
        /// </summary>
        /// <param name="x">The X-coordinate of the pixel.</param>
        /// <param name="y">The Y-coordinate of the pixel.</param>
        /// <param name="faceId">The face Id picked.</param>
        /// <param name="objectId">The object Id picked.</param>
        public PickingPixelData(int x, int y, uint faceId, uint objectId)
        {
            X       = x;
            Y       = y;
            FaceId  = faceId;
            ObjectId = objectId;
        }

        public override string ToString()
        {
            return
                "X- " + X.ToString() +
                " Y- " + Y.ToString() +
                " FaceId = " + FaceId.ToString() +
                " ObjectId = " + ObjectId.ToString();
        }
    }
}
