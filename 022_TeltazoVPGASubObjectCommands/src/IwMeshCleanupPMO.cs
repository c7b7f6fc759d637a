using Teltazo.SolidsSharp.BrepOperations;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using System;

namespace Teltazo.VPGASubObjectCommands
{
    [Serializable]
    public class IwMeshCleanupPMO : IwPolyModelingOperation
    {
        [NonSerialized]
        protected IwTArray<IwPolyFace> m_facesToCleanup;
        /// <summary>
        /// A null face list is rejected here; an empty one is copied as it is.
        /// </summary>
        public IwMeshCleanupPMO(
            IwTArray<IwPolyFace> faces
        )
        {
            if (faces == null)
                throw new ArgumentNullException("faces");
            m_facesToCleanup = new IwTArray<IwPolyFace>(faces);
        }

        protected override IwModelerErrorCodes ExecuteCommandInternal(
            IwPolyBrep polyBrep
        )
        {
            if (m_facesToCleanup != null)
            {
                // create the sampleBrep
                IwPolyBrep sampleBrep = new IwPolyBrep(polyBrep.Tolerance);
                // The cleaner works on a separate copy of the faces, so polyBrep itself is not
                // changed here.
                sampleBrep.CopyFacesFrom(
                polyBrep,
                m_facesToCleanup,
            false,
            false,
            null,
            null
            );

                // Cleans up the sample polybrep passed into the constructor.
                IwQuadMeshTopoCleaner cleaner =
                    new IwQuadMeshTopoCleaner(
                // sample mesh
                  sampleBrep,
                  // no bias surface
                  null,
                  // pass in the same tessellator which generated the mesh. Use NULL if you didn't
                  // use QuadTessellation algorithm to generate the mesh
                  null);
                // Operates only on sampleBrep, which is local and is never copied back.
                cleaner.CleanupMesh(true);
            }
            return IwModelerErrorCodes.Success;
        }

        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            return IwModelerErrorCodes.UnknownError;
        }
    }
}
