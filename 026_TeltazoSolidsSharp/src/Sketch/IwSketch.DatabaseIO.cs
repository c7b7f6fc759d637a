using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.SolidsSharp.Polygon;
using System.Collections.Generic;
using System.Linq;

namespace Teltazo.SolidsSharp.Sketch
{
    public partial class IwSketch : IwTopology
    {
        /// <summary>
        /// Writes the sketch record: version, optional section brep, equation table, flags and
        /// settings, plane, bounds, six counts, then every sub-object and their attributes.
        /// ReadSketchFromDB reads the same fields in the same order, so any change here must be
        /// mirrored there.
        /// </summary>
        public void WriteSketchToDB(IwDatabaseIO db)
        {
            db.SavePosition();
            // Record version; the reader reads it but does not branch on it.
            db.WriteInt(1);
            if (SectionPoly == null)
            {
                // Presence flag lets the reader skip the section brep when it is null.
                db.WriteBoolean(false);
            }
            else
            {
                db.WriteBoolean(true);
                SectionPoly.WriteToTopLevelDB(db, 50);
            }
            
            IwAObject.WriteObjectToDB(EquationTable, db);

            IwTArray<IwSketchEdge> edges = GetEdges();
            IwTArray<IwSketchVertex> vertices = GetVertices();
            IwTArray<IwSketchFace> faces = GetFaces();
            IwTArray<IwSketchConstraint> constraints = GetConstraints();
            IwTArray<IwSketchDimension> dimensions = GetDimensions();
            IwTArray<IwSketchPrimitive> primitives = GetPrimitives();

            // Order matters: vertices, edges, faces, constraints, dimensions, primitives. The
            // counts below are written in this same order and the reader rebuilds the objects by
            // index, so reordering breaks the relation indices.
            IwTArray<IwSketchSubObject> allPObjects = new IwTArray<IwSketchSubObject>();
            allPObjects.Append(vertices);
            allPObjects.Append(edges);
            allPObjects.Append(faces);
            allPObjects.Append(constraints);
            allPObjects.Append(dimensions);
            allPObjects.Append(primitives);

            // set the save/restore index for each one
            for (int i = 0; i < allPObjects.Size; i++)
            {
                // Each object's position in the combined array becomes its save index, e.g. with 3
                // vertices and 2 edges the edges get 3 and 4, so relations can be stored as plain
                // integers.
                allPObjects[i].SaveRestoreIndex = i;
            }

            db.WriteBoolean(Is3DSketch);
            db.WriteBoolean(SuppressSectionEdges);
            db.WriteBoolean(SuppressSectionVertices);
            db.WriteBoolean(SuppressFillets);
            db.WriteBoolean(SuppressTrimming);
            db.WriteBoolean(SuppressMirrors);
            db.WriteBoolean(MultiFaceMode);
            db.WriteBoolean(SnapToCurves);
            db.WriteDouble(SnapPercent);
            db.WriteDouble(ZOffset);
            db.ABWriteAxis2PlacementFull(SketchPlane);
            IwVector3d bbminp = BoundingBox.Min;
            IwVector3d bbmaxp = BoundingBox.Max;
            db.ABWriteVector3d(bbminp);
            db.ABWriteVector3d(bbmaxp);
            // Write out the counts of each type of primitive in this array.
            db.WriteInt(vertices.Size);
            db.WriteInt(edges.Size);
            db.WriteInt(faces.Size);
            db.WriteInt(constraints.Size);
            db.WriteInt(dimensions.Size);
            db.WriteInt(primitives.Size);
           
            // NOTE: WE MUST USE A FRESH DICTIONARY OR THE ATTRIBUTES WILL NOT BE WRITTEN 
            // IF THEY WERE ALREADY WRITTEN FROM ANOTHER OBJECT
            var backupAttributeIndexDictionary = db.AttributeIndexDictionary;
            try
            {
                
                db.AttributeIndexDictionary = new Dictionary<IwAttribute, int>();  // REMEMBER TO SET THIS BACK
                for (int i = 0; i < allPObjects.Size; i++)
                {
                    // Written strictly in save-index order; the reader appends objects in the
                    // order it reads them, which keeps the indices aligned.
                    allPObjects[i].WriteToDB(db);
                }

                // Since we're writing these one after another the indexes will match up
                IwAttribute.WriteAllAttributesToDB(50, db);            
            }
            finally  // SET ATTRIBUTEDICTIONARY BACK SO OTHER OBJECTS CAN PROFIT FROM ATTRIBUTES SET TO THEM
            {
                // Restored in finally so the outer dictionary is put back even if a write throws.
                db.AttributeIndexDictionary = backupAttributeIndexDictionary;
            }
            // Position marker paired with ValidatePosition at the end of the read.
            db.SavePosition();
            return;
        }


        /// <summary>
        /// Reads a sketch written by WriteSketchToDB; the field order must match the writer
        /// exactly.
        /// </summary>
        public void ReadSketchFromDB(IwDatabaseIO db)
        {

            // Back the original BackPointer up and set it to null while we read - we don't want cross reference like this - we are outside the copy & paste scene and this will cause problems.
            // it will get set back later back to the original after we restore it. we use it to placate other objects while we read in this object.
            // Normally we would set it in Beginread but we can't, we don't know the other guy yet we need to extract it from a handle to a restore.
            object savedbackpointer = db.BackPointer; 
            // Restored in the finally block, so an exception during the read still puts the
            // caller's BackPointer back.
            db.BackPointer = null;
            try
            {
                // Checks against the marker saved at the start of the write.
                db.ValidatePosition();

                int myversion;
                // Read only to advance the stream; no branching on the version.
                db.ReadInt(out myversion);

                bool haveSectionPolyBrep; 
                db.ReadBoolean(out haveSectionPolyBrep);
                if(haveSectionPolyBrep)
                { 
                    SectionPoly = IwPolyBrep.ReadFromDB(db);
                }

                object readObject = IwAObject.ReadObjectFromDB(db);
                // Becomes null if the stored object is not an IwEquationTable.
                EquationTable = readObject as IwEquationTable;

                bool boolValue;
                db.ReadBoolean(out boolValue);
                Is3DSketch = boolValue;

                db.ReadBoolean(out boolValue);
                SuppressSectionEdges = boolValue;


                db.ReadBoolean(out boolValue);
                SuppressSectionVertices = boolValue;

                db.ReadBoolean(out boolValue);
                SuppressFillets = boolValue;

                db.ReadBoolean(out boolValue);
                SuppressTrimming = boolValue;

                db.ReadBoolean(out boolValue);
                SuppressMirrors = boolValue;

                db.ReadBoolean(out boolValue);
                MultiFaceMode = boolValue;

                db.ReadBoolean(out boolValue);
                SnapToCurves = boolValue;

                double d;
                db.ReadDouble(out d);
                SnapPercent = d;

                db.ReadDouble(out d);
                ZOffset = d;

                IwAxis2Placement axis2place3d;
                db.ABReadAxis2PlacementFull(out axis2place3d);
                SketchPlane = axis2place3d;

                IwVector3d bbmin = new IwVector3d();
                IwVector3d bbmax = new IwVector3d();
                db.ABReadVector3d(out bbmin);
                db.ABReadVector3d(out bbmax);
                BoundingBox = new IwExtent3d(bbmin, bbmax);

                int vertexCount;              
                int edgesCount;              
                int facesCount;               
                int constraintsCount;     
                int dimensionsCount; 
                int primitivesCount;    


                db.ReadInt(out vertexCount);
                db.ReadInt(out edgesCount);
                db.ReadInt(out facesCount);
                db.ReadInt(out constraintsCount);
                db.ReadInt(out dimensionsCount);
                db.ReadInt(out primitivesCount);

                // Objects are not read type by type; one loop reads the total, relying on each
                // record to carry its own type for CreateFromDB.
                int totalObjectCount = vertexCount + edgesCount + facesCount + constraintsCount + dimensionsCount + primitivesCount;

                // Create a dictionary to store sub-object RelationIndices until after all sub-objects are created
                Dictionary<IwDataBaseObject, IwTArray<IwRelationIndexStruct>> relationIndices = new Dictionary<IwDataBaseObject, IwTArray<IwRelationIndexStruct>>();
                // Create the full size sub-object array
                // NOTE: There must never be any null objects left in the array when the read is completed OR the hydrate and all read DB funcs must remove the null object
                IwTArray<IwDataBaseObject> allSubObjects = new IwTArray<IwDataBaseObject>(256);
                // create array to streamline the object attribute READ call at the end of the function
                IwTArray<IwAttribute> allAttributes = new IwTArray<IwAttribute>();

                for (int i = 0; i < totalObjectCount; i++)
                {
                    // CreateFromDB builds the concrete type; a result that is not a sketch
                    // sub-object becomes null and fails on the next call.
                    IwSketchSubObject pIwSKSubObject = IwAObject.CreateFromDB(db) as IwSketchSubObject;

                    // Read the object - with it's relations to the place holder dictionary - NOTE make sure you create the objects FIRST
                    // This function will add 1 or more IwRelationIndexStructs to the dictionary keyed off of the object calling it.
                    // These will not be all of the RelationIndices the object will eventually contain due to marked attributes which are
                    // Read in after sub-objects.
                    pIwSKSubObject.ReadFromDB(db, this, relationIndices, allAttributes);
                    // Append order rebuilds the save indices, so relations read as integers can be
                    // resolved against this array.
                    allSubObjects.Add(pIwSKSubObject);
                }

                // Add relations per object based on what made it into the relation indices dictionary
                AddAllRelations(allSubObjects, relationIndices);

                // add the attributes back when we are absolutely done with all other object reads.
                IwAttribute.ReadAllAttributesFromDB(allAttributes, db, 50);

                db.EndReadObject(this, null);
                // Confirms the read ended at the writer's closing position marker.
                db.ValidatePosition();

                // We don't have guids or unique ids in v1, so regenerate unique ids now
                IDMappersGenerateUniqueIDs();
            }
            finally
            {
                db.BackPointer = savedbackpointer;
            }
        }

        /// <summary>
        /// Resolves each object's stored relation indices against the full object array. Objects
        /// with no entry in the dictionary are skipped.
        /// </summary>
        public void AddAllRelations(IwTArray<IwDataBaseObject> allSubObjects, Dictionary<IwDataBaseObject, IwTArray<IwRelationIndexStruct>> relationIndices)
        {
            foreach(var subObject in allSubObjects)
            {
                if(relationIndices.ContainsKey(subObject))
                {
                    IwTArray<IwRelationIndexStruct> relations = relationIndices[subObject];
                    subObject.AddObjectRelations(allSubObjects, relations);
                }
            }           
        }

        /// <summary>
        /// Scales vertex points about the origin, scales circle and arc radii, rebuilds edge
        /// curves, and scales dimension offsets. For example, a factor of 2 moves (1,3,0) to
        /// (2,6,0) and a radius of 5 to 10. Dimension values are not changed.
        /// </summary>
        public void ScaleByFactor(double factor)
        {
            IwTArray<IwSketchVertex> pVertices = new IwTArray<IwSketchVertex>();
            this.GetVertices(pVertices, false);
            foreach (var pVertex in pVertices)
            {
                IwVector3d newPoint = pVertex.Point * factor;
                pVertex.Point = newPoint;
            }

            IwTArray<IwSketchEdge> pEdges = new IwTArray<IwSketchEdge>();
            this.GetEdges(pEdges, false);
            foreach(var pEdge in pEdges)
            {
                if (pEdge.IsCircle)
                    ((pEdge as IwSketchCircleEdge).Radius) *= factor;
                if (pEdge.IsArc)
                    ((pEdge as IwSketchArcEdge).Radius) *= factor;
                // Rebuilds the curve after the points and radius have changed, so it matches the
                // new geometry.
                pEdge.UpdateCurve();
            }

            IwTArray<IwSketchDimension> pDimensions = this.GetDimensions();
            foreach (var pDimension in pDimensions)
            {
                pDimension.OffsetVector = (pDimension.OffsetVector * factor);
            }
        }

        /// <summary>
        /// Returns the vertex nearest to point whose distance is within snapTolerance, or null if
        /// there is none. Among equal distances, the first one found wins.
        /// </summary>
        public IwSketchVertex FindVertexWithinRadius(IwVector3d point, double snapTolerance)
        {
            IwTArray<IwSketchVertex> pVertices = new IwTArray<IwSketchVertex>();
            this.GetVertices(pVertices, false);
            // Starting sentinel larger than any real distance, so the first vertex within
            // tolerance always wins.
            double radius = 1.7976931348623158e+307;
            IwSketchVertex closestVertex = null;
            foreach (var pVertex in pVertices)
            {
                double dist = point.DistanceBetween(pVertex.Point);
                if (dist <= snapTolerance)
                {
                    if(dist < radius)
                    {
                        radius = dist;
                        closestVertex = pVertex;
                    }
                }

            }

            return closestVertex;
        }


        /// <summary>
        /// Disposes vertices, edges, constraints, dimensions and primitives that fail their
        /// validity check. Each Get call returns a collection taken before that loop, and faces are
        /// not checked.
        /// </summary>
        public void CleanupInvalidObjects()
        {
            foreach(var pVertex in this.GetVertices())
            {
                if(!pVertex.IsValid())
                { 
                    pVertex.Dispose();
                }
            }

            foreach (var pEdge in this.GetEdges())
            {
                // Edges are judged by NeedsMorePoints rather than IsValid.
                if(pEdge.NeedsMorePoints())
                {
                    pEdge.Dispose();
                }
            }

            foreach(var pConstraint in this.GetConstraints())
            {
                if(!pConstraint.IsValid())
                {
                    pConstraint.Dispose();
                }
            }

            foreach(var pDimension in this.GetDimensions())
            {
                if(!pDimension.IsValid())
                {
                    pDimension.Dispose();
                }
            }

            foreach(var pPrimitive in this.GetPrimitives())
            {
                if(!pPrimitive.IsValid())
                {
                    pPrimitive.Dispose();
                }
            }
        }

        public override string ToString()
        {
            IwTArray<IwSketchVertex> pVertices = this.GetVertices();
            IwTArray<IwSketchEdge> pEdges = this.GetEdges();
            IwTArray<IwSketchConstraint> pConstraints = this.GetConstraints();
            IwTArray<IwSketchDimension> pDimensions = this.GetDimensions();
            IwTArray<IwSketchPrimitive> pPrimitives = this.GetPrimitives();

            return "Sketch - Vertices= " + pVertices.Size.ToString() + " Edges= " + pEdges.Size.ToString()
                + " Constraints= " + pConstraints.Size.ToString() + " Dimensions= " + pDimensions.Size.ToString()
                + " Primitives= " + pPrimitives.Size.ToString();
        }


        public void Draw()
        {
            IwTArray<IwSketchEdge> pEdges = this.GetEdges();
            IwTArray<IwSketchVertex> pVertices = this.GetVertices();
            foreach (IwSketchEdge pEdge in pEdges)
            {
                // An edge without a curve is skipped.
                pEdge.Curve?.Draw();
            }

            foreach (IwSketchVertex pVertex in pVertices)
            {
                pVertex.Point.Draw();
            }
            // Called once after all the geometry, so the display updates a single time.
            Gfx.Show(false);
        }
    }
}
