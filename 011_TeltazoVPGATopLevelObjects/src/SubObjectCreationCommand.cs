/*
 * A persisted graph node that records, in three optional string fields, which sub-object kinds a
 * creation step covers, filled in from the topology type given at construction.
 */
using Teltazo.OpenGL;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SubCommands;
using System;
using System.Net.NetworkInformation;

namespace Teltazo.VPGATopLevelObjects
{
    [Serializable]
    [PersistedContract("psiw.vpgatoplevelobjects.subobjectcreationcommand", 1)]
    public class SubObjectCreationCommand : GraphNode
    {
        [field: PersistedField(1)]
        public string Vertices { get; set; }
        [field: PersistedField(2)]
        public string Edges { get; set; }
        [field: PersistedField(3)]
        public string Faces { get; set; }
        public SubObjectCreationCommand(GraphNode owner, TopologyType type) :base(owner)
        {
            // An edge sets all three names and a vertex or a face sets only its own. Any other
            // type asserts and leaves all three fields null.
            if(type == TopologyType.Edge)
            {
                Edges = "Edges";
                Vertices = "Vertices";
                Faces = "Faces";
            }
            else if(type == TopologyType.Vertex)
            {
                Vertices = "Vertices";
            }
            else if(type == TopologyType.Face)
            {
                Faces = "Faces";
            }
            else
            {
                IwAssert.Fails();
            }
        }
    }
}
