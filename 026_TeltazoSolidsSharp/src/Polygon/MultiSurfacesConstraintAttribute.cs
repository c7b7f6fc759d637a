using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
    /// <summary>
    /// Only the constraint type is persisted. The target brep is excluded from serialization and
    /// must be set again after loading.
    /// </summary>
    [Serializable]
    public class MultiSurfacesConstraintAttribute : IwAttribute
    {
        #region Constructors
        /// <summary>
        /// 328 is this attribute's type identifier, passed on every construction path. Reference
        /// behavior is always used.
        /// </summary>
        public MultiSurfacesConstraintAttribute() : base(328, IwAttributeBehaviorType.Reference)
        { }
        public MultiSurfacesConstraintAttribute(MultiSurfacesConstraintType MultiSurfType)
            : base(328, IwAttributeBehaviorType.Reference)
        {
            MultiSrfConstraintType = MultiSurfType;
        }
        public MultiSurfacesConstraintAttribute(MultiSurfacesConstraintAttribute source)
            : base(328, IwAttributeBehaviorType.Reference)
        {
            // The target brep is shared with the source, not duplicated.
            ConstraintTarget = source.ConstraintTarget;
            MultiSrfConstraintType = source.MultiSrfConstraintType;
        }
        #endregion

        #region Properties
        public IwBrep ConstraintTarget
        {
            get { return m_constraintTarget; }
            set { m_constraintTarget = value; }
        }

        public MultiSurfacesConstraintType MultiSrfConstraintType
        { get; set; }

        [NonSerialized]
        public IwBrep m_constraintTarget;
        /// <summary>
        /// Written after the behavior value and checked on read. A different version leaves the
        /// constraint type at its default.
        /// </summary>
        const int DatabaseVersion = 1;
        /// <summary>
        /// This attribute's type identifier (the 328 passed to the base).
        /// </summary>
        public const int SubdMultiFacesConstraintId = 328;
        #endregion
        #region Methods
        /// <summary>
        /// This method reads the constraint from the data extracted from the database
        /// </summary>
        /// <param name="rDB">Database to read from</param>
        /// <param name="id">
        /// Integer representation of AttributeID. To be set as the same id as read from database, 
        /// so that to keep all references consistent
        /// </param>
        /// <param name="behavior">Option for attribute's lifetime management</param>
        /// <returns>The constructed Constraint attribute</returns>
        public static MultiSurfacesConstraintAttribute DirectRead(IwDatabaseIO rDB, int id,
                        IwAttributeBehaviorType behavior)
        {
            MultiSurfacesConstraintAttribute at = new MultiSurfacesConstraintAttribute();
            // The ID and behavior come from the caller, which has already read them from the
            // stream ahead of the version.
            at.m_eBehavior = behavior;
            at.m_lAttributeId = id;

            if (rDB.FileType == IwFileType.ASCIIFileType)
            {
                // In text files, the type token is only consumed when the version matches.
                if (Convert.ToInt32(rDB.ReadNextTextToken()) == DatabaseVersion)
                   at.MultiSrfConstraintType = (MultiSurfacesConstraintType)(Convert.ToInt32(rDB.ReadNextTextToken()));
            }
            else
            {
                int lVersion;
                rDB.ReadInt(out lVersion);

                if (lVersion == DatabaseVersion)
                {
                    int lTemp;
                    rDB.ReadInt(out lTemp);
                    at.MultiSrfConstraintType = (MultiSurfacesConstraintType)(lTemp);
                }
            }

            return at;
        }

        /// <summary>
        /// Write(Save) Multi surface constraint to data base
        /// </summary>
        /// <param name="database">Database the constraint is to be written</param>
        /// <returns>true if successful</returns>
        public override Boolean DirectWrite(IwDatabaseIO database)
        {
            // Field order must match DirectRead: ID and behavior are read by the caller, then
            // version and type are read here.
            int iID = AttributeId;
            int iBehavior = (int)Behavior;
            int iType = (int)MultiSrfConstraintType;
            if (database.FileType == IwFileType.ASCIIFileType)
            {
                //Filed definition for text file: ID IwAttributeBehaviorType Database_version
                //                 ConstraintType
                database.OutStreamPtr.WriteLine("{0} {1} {2} {3}", iID, iBehavior, DatabaseVersion, iType);
            }
            else
            {
                //Filed definition for binary file: ID IwAttributeBehaviorType Database_version
                //                 ConstraintType
                database.WriteInt(iID);
                database.WriteInt(iBehavior);
                database.WriteInt(DatabaseVersion);
                database.WriteInt(iType);
            }
            return true;
        }

        /// <summary>
        /// This function is required for polygon to patch conversion when a polygon edges and/or polygon
        /// vertices is removed. This function is called as a result of an edge or vertex removal.
        /// <para>According to our Soap File, the "splitted" object is the first object or the object that you did not want it
        /// being deleted after the split. while the rest are the objects that got out of the split.</para>
        /// </summary>
        /// <param name="objectToSplit"> object that is being split into 2 seperate two objects
        /// <para>Note that you only need to override this function if you store any references to the parent object. (for example "vertices or edges")</para>
        /// </param>
        /// <param name="newObject1"> object that has been created as a result of the split</param>
        /// <param name="newObject2"> object that has been created as the result of the split</param>
        public override void Split(IwAObject objectToSplit, IwAObject newObject1, IwAObject newObject2)
        {
            base.Split(objectToSplit, newObject1, newObject2);

            // Refine edge cases
            IwPolyEdge oldEdge = objectToSplit as IwPolyEdge;
            if(oldEdge != null)
            {
                IwPolyEdge newEdge1 =  newObject1 as IwPolyEdge;
                IwPolyEdge newEdge2 = newObject2 as IwPolyEdge;
                if (newEdge1 != null && newEdge2 != null)
                {
                    // Whichever new edge is not the original object is the newly created half.
                    IwPolyEdge betEdge = (newEdge1 == objectToSplit) ? newEdge2 : newEdge1;
                    // The vertex between the two halves is taken as the old edge's end vertex, and
                    // the far end as the new half's end vertex.
                    IwPolyVertex betVertex = oldEdge.EndVertex;
                    
                    if (betVertex != null)
                    {
                        IwPolyVertex startVertex = oldEdge.StartVertex;
                        IwPolyVertex endVertex = betEdge.EndVertex;
                        if (startVertex != null && endVertex != null)
                        {
                            MultiSurfacesConstraintAttribute constrAtStart = startVertex.FindAttribute(SubdMultiFacesConstraintId) as MultiSurfacesConstraintAttribute;
                            MultiSurfacesConstraintAttribute constrAtEnd = endVertex.FindAttribute(SubdMultiFacesConstraintId) as MultiSurfacesConstraintAttribute;

                            // The middle vertex inherits this constraint only when both outer ends
                            // carry this same instance. A vertex that already has a constraint
                            // keeps it.
                            if (constrAtStart == constrAtEnd && constrAtStart == this)
                            {
                                if (betVertex.FindAttribute(SubdMultiFacesConstraintId) == null)
                                    betVertex.AddAttribute(this);
                            }
                            
                        }
                    }
                }
            }

        }//method Split

        /// <summary>
        /// Makes a whole copy of this attribute, including stored references of different objects.
        /// </summary>
        /// <returns> the duplicate attribute</returns>
        public override IwAttribute MakeCopy()
        {
            // The copy shares the target brep and the type with this attribute.
            return new MultiSurfacesConstraintAttribute(this);
        }
        //
        // Summary:
        //     set all constraint targets  for the brep.
        //
        // Parameters:
        //   polyBrep:
        //     brep built from polygon model.
        //
        //   constraintBrep
        //     constraint brep
        public static void PrepareBrepConstraints(IwAObject polyBrep, IwBrep constraintBrep)
        {
            // get the vertices of the polygon brep
            IwPolyBrep pBrepSmoothSrf = polyBrep as IwPolyBrep;
            IwTArray<IwPolyVertex> aVertices = new IwTArray<IwPolyVertex>();
            pBrepSmoothSrf.GetPolyVertices(aVertices);

            // for each vertex, find the constraint ID 
            int lVertNo = aVertices.Size;
            // Several vertices can share one attribute instance. The set makes sure each instance
            // gets its target assigned once.
            HashSet<MultiSurfacesConstraintAttribute> attributeSet = new HashSet<MultiSurfacesConstraintAttribute>();
            for (int i = 0; i < lVertNo; i++)
            {
                IwAttribute foundAt = aVertices[i].FindAttribute(SubdMultiFacesConstraintId);
                if (foundAt != null)
                {
                    MultiSurfacesConstraintAttribute pBoundaryEdgeConstraintAttribute = foundAt as MultiSurfacesConstraintAttribute ;
                    if (!attributeSet.Contains(pBoundaryEdgeConstraintAttribute))
                    {
                        // Every constraint found on the polygon brep gets the same target brep.
                        pBoundaryEdgeConstraintAttribute.ConstraintTarget = constraintBrep;
                        attributeSet.Add(pBoundaryEdgeConstraintAttribute);
                    }
                }// if ptr is not NULL.

            }// for vertices
        }

        public static MultiSurfacesConstraintAttribute FindMultiSurfConstraintWithSameType(IwTArray<MultiSurfacesConstraintAttribute> constraints, MultiSurfacesConstraintType type)
        {
            // Returns the first match in array order, or null if the array is empty or has no
            // constraint of that type.
            MultiSurfacesConstraintAttribute ret = null;
            int size = constraints.Size;
            for (int i = 0; i < size; ++i)
            {
                MultiSurfacesConstraintAttribute elem = constraints[i];
                if (elem.MultiSrfConstraintType == type)
                {
                    ret = elem;
                    break;
                }
            }
            return ret;
        }
        #endregion
    }
}
