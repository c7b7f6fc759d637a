/*
 * Copies chosen faces of a PolyBrep into a new, separate PolyBrep with the same tolerance and
 * exposes the result through NewCopyBrep. The source PolyBrep is only read, so no undo snapshot is
 * taken. Execution acts only on the faces list; an instance built from edges, or with the default
 * constructor, falls through to the assertion branch.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SubCommands
{
    [PersistedContract("psiw.subcommands.iwextractfacespmo", 1)]
    [Serializable]
    public class IwExtractFacesPMO : IwPolyModelingOperation
    {
        #region Protected Properties

        [NonSerialized]
        protected IwTArray<IwPolyFace> m_facesToExtract = null;

        [NonSerialized]
        protected IwTArray<IwPolyEdge> m_edgesToExtract = null;

        #endregion

        #region Public Properties
        /// <summary>
        /// Holds the extracted copy after execution; it stays null until ExecuteCommandInternal
        /// runs with a faces list, and each such run replaces it with a new PolyBrep.
        /// </summary>
        [NonSerialized]
        public IwPolyBrep NewCopyBrep = null;
        #endregion

        #region Public Constructors

        public IwExtractFacesPMO() : base()
        {
        }
        /// <summary>
        /// Copies the specified set of faces into a new PolyBrep
        /// </summary>
        /// <param name="facesToExtract"></param>
        public IwExtractFacesPMO(IwTArray<IwPolyFace> facesToExtract)
        {
            m_facesToExtract = new IwTArray<IwPolyFace>(facesToExtract);
        }
        /// <summary>
        /// Keeps a copy of the specified set of edges
        /// </summary>
        /// <param name="edgesToExtract"></param>
        public IwExtractFacesPMO(IwTArray<IwPolyEdge> edgesToExtract)
        {
            m_edgesToExtract = new IwTArray<IwPolyEdge>(edgesToExtract);
        }
        #endregion

        #region Protected Methods
        protected override IwModelerErrorCodes ExecuteCommandInternal(IwPolyBrep polyBrep)
        {
            if (m_facesToExtract != null)
            {
                IwPolyBrep newBrep = polyBrep;
                NewCopyBrep = new IwPolyBrep(newBrep.Tolerance);
                NewCopyBrep.CopyFacesFrom(newBrep, m_facesToExtract, true, true, null, null, true, false);
                // IDs are generated on the new PolyBrep only after its faces have been copied in,
                // so they cover every copied face.
                NewCopyBrep.IDMappersGenerateUniqueIDs();
            }
            else
            {
                IwAssert.Fails();  // Unrecognized case
            }
            return IwModelerErrorCodes.Success;
        }
        public override IwModelerErrorCodes Update(IwPolyBrep polyBrep)
        {
            return IwModelerErrorCodes.Success;
        }
        #endregion
    }
}
