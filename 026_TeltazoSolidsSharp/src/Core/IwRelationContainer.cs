using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Relation holders class responsible for:
    /// - informing the Tracking
    /// - informing visuals/data waiting for this generation
    /// </summary>
    [Serializable]
    [PersistedContract("psiw.solidsharp.core.iwrelationcontainer", 1)]
    public class IwRelationContainer : IwAObject
    {
        [field: NonSerialized]
        internal HashSet<IwRelationHalf> RelationNodes { get; set; } = new HashSet<IwRelationHalf>();

        /// <summary>
        /// Destroy the Half of the relationship.
        /// </summary>
        public void RemoveRelationshipHalf(IwRelationHalf rel)
        {
            if (RelationNodes.Contains(rel))
            {
                RelationNodes.Remove(rel);
            }
            else
			{
                IwAssert.Fails();
			}	
        }

        /// <summary>
        /// Transfer the individual Halves of the relationship from one container into another.
        /// </summary>
        public void AddNewRelatioships(IwRelationContainer other)
        {
            foreach (IwRelationHalf half in other.RelationNodes)
            {
                half.Container = this;
                this.RelationNodes.Add(half);
            }
            other.RelationNodes.Clear();  // Empty the other container.
        }

        //--------------------------------------------------------

        private static int SerializationVersion = 1;

        static private IwTArray<IwRelationHalf>
            GetAndIndexAllRelations(IwTArray<IwRelationHalf> orderedRelations,
                                    out IwTArray<int> mateSerializationIndexArray,
                                    out IwTArray<int> graphNodeSerializationIndexArray)
        {

            int total_nrelationships = orderedRelations.Size;
            mateSerializationIndexArray = new IwTArray<int>(total_nrelationships, total_nrelationships);
            graphNodeSerializationIndexArray = new IwTArray<int>(total_nrelationships,
                                                                 total_nrelationships);
            for (int i = 0; i < total_nrelationships; i++)
            {
                IwRelationHalf r = orderedRelations[i];
                r.SerializationIndex = i;   // note that we use the same index for the relation and its graphnode, but its unique to HALF of a relationship
                graphNodeSerializationIndexArray[i] = r.GraphNode.IndexForSerialization;
            }
            for (int r_index = 0; r_index < orderedRelations.Size; r_index++)
            {
                IwRelationHalf r = orderedRelations[r_index];
                mateSerializationIndexArray[r_index] = r.Mate.SerializationIndex;
            }

            return orderedRelations;
        }

        /// <summary>
        /// Write all the relationships between graph nodes in the specificed order.
        ///  Which graph node to use for each half of a relationship is stored in the relations half layer, Relation.cs
        /// </summary>
        static public void WriteRelationContainerToDB(IwDatabaseIO db,
                                                      IwTArray<IwRelationHalf> orderedRelations)
        {
            db.DebugWritePosition();
            db.SavePosition();
            // Index all relations and their respective graphnodes!
            IwTArray<int> mateIndices;
            IwTArray<int> gnodeIndices;
            IwTArray<IwRelationHalf> localOrderedRelations;

            localOrderedRelations = GetAndIndexAllRelations(orderedRelations,
                                                             out mateIndices,
                                                             out gnodeIndices);
            int size = localOrderedRelations.Size;
            IwTArray<int> direction_code_array = new IwTArray<int>(size, size);
            IwTArray<string> name_array = new IwTArray<string>(size, size);
            for (int index = 0; index < size; index++)
            {
                IwRelationHalf rel = localOrderedRelations[index];
                direction_code_array[index] = (int)(rel.Direction);
                name_array[index] = rel.Name;
            }

            db.WriteInt(SerializationVersion);
            db.WriteIntArray(direction_code_array);
            db.WriteStringArray(name_array);
            db.WriteIntArray(mateIndices);
            db.WriteIntArray(gnodeIndices);
            db.DebugWritePosition();
            db.SavePosition();
        }
        static public IwRelationContainer CreateRelationContainerFromDB(IwDatabaseIO db, IwTArray<GraphNode> orderedGraphNodes)
        {
            IwRelationContainer rc_output = new IwRelationContainer();
            db.DebugWritePosition();
            db.ValidatePosition();
            int version;
            db.ReadInt(out version);
            var directionCodeArray = db.ReadIntArray(false);
            var nameArray = db.ReadStringArray(false);
            var mateIndexArray = db.ReadIntArray(false);
            var gnodeIndexArray = db.ReadIntArray(false);

            var size = directionCodeArray.Size;
            var newRelationArray = new IwTArray<IwRelationHalf>(size, size);

            // First, we create all the Halves
            for (int i = 0; i < size; i++)
            {
                IwRelationDirection dir = (IwRelationDirection)directionCodeArray[i];
                string string_name = nameArray[i];
                IwRelationHalf created_half_relation = new IwRelationHalf(rc_output, dir, string_name);
                newRelationArray[i] = created_half_relation;
            }
            // Second, set the graph references
            for (int i = 0; i < size; i++)
            {
                IwRelationHalf halfRel = newRelationArray[i];

                //1. set the mate
                int mate_index = mateIndexArray[i];
                var mate_half = newRelationArray[mate_index];
                halfRel.Mate = mate_half;

                //2. set the graphnode, and also notify that
                int gnode_index = gnodeIndexArray[i];
                GraphNode mygnode = orderedGraphNodes[gnode_index];
                halfRel.GraphNode = mygnode;
                halfRel.GraphNode.AddRelationshipHalf(halfRel);

            }
            db.DebugWritePosition();
            db.ValidatePosition();
            return rc_output;
        }
    }

}
