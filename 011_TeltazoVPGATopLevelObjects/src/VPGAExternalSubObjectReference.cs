using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Core;
using System;
using Teltazo.SubCommands;
using static Teltazo.VPGATopLevelObjects.VPGACommandModeDistributor;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Persisted under a fixed contract name with version 1; renaming the contract breaks files
    /// already saved.
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.vpgatoplevelobjects.vpgaexternalsubobjectreference", 1)]
    public class VPGAExternalSubObjectReference : VPGABrepObject
    {
        #region Constructor/Destructor
        /// <summary>
        /// Construct a new external subobject reference object.
        /// </summary>
        /// <param name="owner">The graph leaf that this object references.</param>
        /// <param name="geomObject">The object that is using the cache of IDs to create brep faces.
        /// </param>
        /// <param name="referenceIndices">This is a cache of brep entity IDs.</param>
        /// <param name="typeOfReferenceIndex">
        /// This are the types of brep entities that are indexed in the object.
        /// </param>
        public VPGAExternalSubObjectReference(GraphNode owner, AbsGeometricObject geomObject, 
            IwTArray<int> referenceIndices, IwTArray<IwTopologyType> typeOfReferenceIndex)
            : base(owner, null)
        {
            // The big depth offset lets the reference draw over geometry that lies on the same
            // surface. None of the constructor arguments besides owner are kept.
            DepthMode = DepthMode.BigDepthOffset;
        }
        #endregion

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Which type of command mode do the sub objects of this get when in the mode.
        /// </summary>
        /// <returns>The default is SubDSubObjectCommandMode</returns>
        public override Type GetSubObjectCommandModeType()
        {
            return typeof(VPGASubDSubObjectSelectionCmdMode);
        }

        /// <summary>
        /// Colored triangles are invalidated on every cache update, so the material colors are
        /// rebuilt each time.
        /// </summary>
        public override void UpdateGraphicCache()
        {
             
            Invalidate(ValidationTypes.MeshGraphics);
            DisplayMaterials = true;
            base.UpdateGraphicCache();
        }
        /// <summary>
        /// Most objects become transparent on editing except for the object that you need to
        /// see the offsetted cross section.
        /// </summary>
        /// <returns>False.</returns>
        public override bool BecomesTransparentOnEditing()
        {
            return false;
        }
        /// <summary>
        /// Returns this object's icon resource URI.
        /// </summary>
        public override Uri GetURI()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/S_ImagePlaneIcon_24.png");
        }
    }
}
