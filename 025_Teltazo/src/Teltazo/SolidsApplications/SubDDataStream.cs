using System;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Polygon;

namespace Teltazo.SolidsApplications
{
    // The class SubDDataStream provides a structure to carry the essential data around in IOT for a SubD object.
    [Serializable]
    public class SubDDataStream
    {
        // Member Variables
        public IwPolyBrep m_controlMesh; // the control polygon mesh.
        /// <summary>
        /// Serializing this class visits every field, so each field's type must itself be
        /// serializable, or serialization throws.
        /// </summary>
        public IwMesh m_refMesh;         // a reference Mesh for evaluating SubD.
        public IwBrep m_constraintBrep;  // a constraint Brep for evaluating SubD.
        public string m_name;            // a name value.
        public string m_fileName;        // and a file name
        public IwTArray<byte[]> m_pids;  // a persistent object ID
        public IwTArray<byte[]> m_childPids; // child object IDs for constraints; Also for parents of constraint surfaces.
        public double m_transparency; // a 0-1 value.
        public IwBrepTags m_newTagMap;  // a tag ID map for the control mesh.
        public IwBrepTags m_origTagMap; // the tag map for the original control mesh/brep
        public IwTArray<IwBrepTags> m_shellNewTagMaps;
        public IwTArray<IwBrepTags> m_shellOrigTagMaps;
        public bool m_usingSymmetry;
        public bool m_bothSidesOfSymmetry;
        public IwAxis2Placement m_symmetryPlane;

    }
}
