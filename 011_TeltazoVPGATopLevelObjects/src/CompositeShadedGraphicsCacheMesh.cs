/*
 * Groups several shaded graphics caches so they act as one, forwarding drawing, picking, attribute
 * setting, hiding and highlight removal to each child in the order they are stored. Where a call
 * returns a value, the children's answers are combined: picking keeps the nearest hit, pick
 * tolerance keeps the largest value, face lookups merge the face ids and point queries join the
 * point lists. The children are owned by this object and are disposed with it.
 */
using Avalonia.Platform.Storage;
using Teltazo.Imaging;
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using static System.Net.Mime.MediaTypeNames;

namespace Teltazo.VPGATopLevelObjects
{
    public class CompositeShadedGraphicsCacheMesh : ShadedGraphicsCacheMesh
    {
        public IwTArray<ShadedGraphicsCacheMesh> ShadedCaches = [];

        /// <summary>
        /// The base receives a null first argument and opaque white, since the children carry their
        /// own geometry and colours.
        /// </summary>
        public CompositeShadedGraphicsCacheMesh(IwTArray<ShadedGraphicsCacheMesh> shadedCaches, GraphicsCacheObjType cacheType, bool visible = true) :
            base(null, new IwColor(255, 255, 255, 255), cacheType, visible)
        {
            // Adds the given children to this object's own array, which starts out empty, rather
            // than storing the passed array as the field.
            ShadedCaches.Append(shadedCaches);
        }

        protected override void Dispose(bool disposing)
        {
            // After disposal ShadedCaches is null, so the disposed flag stops a second call from
            // touching it.
            if (disposing && !disposed)
            {
                // Each child is disposed before the array that holds it.
                ShadedCaches.DisposeContents<ShadedGraphicsCacheMesh>();
                ShadedCaches.Dispose();
                ShadedCaches = null;
                disposed = true;
            }
        }

        /// <summary>
        /// Reports a hit if any child hits. pickedDistance holds the distance of the nearest hit.
        /// </summary>
        public override bool Pick(int screenX, int screenY, int meshIndex, AbsGeometricObject hitObject, out double pickedDistance)
        {
            bool toReturn = false;
            // With no child hit the method returns false and the distance stays 0.
            pickedDistance = 0.0;
            foreach (ShadedGraphicsCacheMesh mesh in ShadedCaches)
            {
                if (mesh.Pick(screenX, screenY, meshIndex, hitObject, out double childDistance))
                {
                    // The first hit always sets the distance and later hits replace it only when
                    // nearer; children hitting at 5.0 and then 3.0 give 3.0.
                    if (!toReturn || childDistance < pickedDistance)
                        pickedDistance = childDistance;
                    toReturn = true;
                }
            }

            return toReturn;
        }

        public override void Draw(IwMatrix worldTransform = null, AbsGeometricObject graphicNode = null)
        {
            foreach (ShadedGraphicsCacheMesh mesh in ShadedCaches)
                mesh.Draw(worldTransform, graphicNode);
        }

        public override IwTArray<IwVector3d> GetPoints()
        {
            IwTArray<IwVector3d> toReturn = [];
            foreach (var mesh in ShadedCaches)
                toReturn.Append(mesh.GetPoints());
            return toReturn;
        }

        public override void RemoveHighlights(bool removeHiddenAlso)
        {
            foreach (var mesh in ShadedCaches)
                mesh.RemoveHighlights(removeHiddenAlso);
        }

        public override void HideEntities(IwTArray<int> facesToHide)
        {
            foreach (var mesh in ShadedCaches)
                mesh.HideEntities(facesToHide);
        }

        /// <summary>
        /// Returns the largest pick tolerance of the contained shaded caches at <paramref name="pointOnObject"/>.
        /// </summary>
        /// <param name="pointOnObject"> Point at which the tolerance is measured. </param>
        /// <returns> A double representing the opengl pick tolerance. </returns>
        public override double ComputePickTolerance(IwVector3d pointOnObject)
        {
            // Starting from 0 means an empty group returns 0; children reporting 0.5 and 2.0 give
            // 2.0.
            double maxPickTolerance = 0.0;
            
            foreach (var shadedCache in ShadedCaches)
                maxPickTolerance = Math.Max(shadedCache.ComputePickTolerance(pointOnObject), maxPickTolerance);

            return maxPickTolerance;
        }

        public override HashSet<int> GetMeshFaces(IwTArray<IIdentifiable> subObjects)
        {
            // A HashSet drops face ids that several children report.
            var toReturn = new HashSet<int>();
            foreach (ShadedGraphicsCacheMesh mesh in ShadedCaches)
            {
                var shadedMeshes = mesh.GetMeshFaces(subObjects);
                toReturn.UnionWith(shadedMeshes);
            }
            return toReturn;
        }

        public override IEnumerable<int> GetMeshFaces(int iControlID)
        {
            // Unlike the overload above, this list keeps duplicates, and it reads each child's
            // Mapper directly.
            IwTArray<int> toReturn = [];
            foreach (ShadedGraphicsCacheMesh mesh in ShadedCaches)
            {
                var correspondingUids = mesh.Mapper.GetCorrespondingMeshIDs(iControlID);
                if (correspondingUids.Size > 0)
                    toReturn.Append(correspondingUids);
            }
            return toReturn;
        }

        public override void SetAttributes(AbsGeometricObject go, object topLevelObj, IwTArray<IwMaterialInstance> materials,
                                           AbstractTopologySelection selection, bool allSelected, IwTArray<int> hoveredIDs, bool allHovered, bool hasBrepConstraint, bool objectBeingEdited,
                                           HashSet<int> idsToUpdate = null, IwTArray<int> secondarySelectionIDs = null)
        {
            foreach (ShadedGraphicsCacheMesh mesh in ShadedCaches)
            {
                // Null entries are skipped here.
                if (mesh != null)
                    mesh.SetAttributes(go, topLevelObj, materials, selection, allSelected, hoveredIDs, allHovered, hasBrepConstraint, objectBeingEdited, idsToUpdate, secondarySelectionIDs);
            }
        }
    }
}
