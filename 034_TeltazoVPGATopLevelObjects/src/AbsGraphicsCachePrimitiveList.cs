/*
 * Holds one flat vertex array and a list of primitive records (point lists, line strips and
 * triangle fans), each of which indexes a run of those vertices, together with hidden, pickable
 * and z-buffer flags. The Add methods append a primitive record first and then its vertices, so
 * each record's start index is the vertex count at the moment it is added. Binary serialization
 * goes through ISerializable, which wraps the output of WriteToDB and ReadFromDB in a byte array,
 * and the two must keep the same field order. Pick projects every vertex through the global active
 * viewport, tests points and line-strip segments against a squared pixel tolerance, and reports
 * each hit to the global selection list. Drawing is left to subclasses, and CreateInFactory always
 * produces an OglGraphicsCachePrimitiveList.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using Teltazo.SolidsSharp.Core;
using System.Windows.Media.Media3D;

using SolidsColor = System.Drawing.Color;
using WpfColor = System.Windows.Media.Color;

namespace Teltazo.VPGATopLevelObjects
{
    /// <summary>
    /// Abstract base whose Draw and SetModelViewMatrix bodies are empty, so a concrete subclass
    /// supplies any rendering; Dispose here releases only the two per-primitive flag arrays.
    /// </summary>
    [Serializable]
    public abstract class AbsGraphicsCachePrimitiveList : IDisposable, ISerializable
    {
        //******* Basic Properties *************************************
        #region Basic Properties
        public bool Hidden { get; set; }
        /// <summary>
        /// When true, Pick returns false at once, without projecting vertices or adding any hits.
        /// </summary>
        public bool NotPickable { get; set; }
        /// <summary>
        /// Per-primitive flags indexed like primitives. Pick does not read this array, and the DB
        /// methods neither write nor read it, so serialization drops it while Copy keeps it.
        /// </summary>
        public IwTArray<bool> HiddenPrimitives { get; set; }
        /// <summary>
        /// Indexed by primitive position. In Pick, a null array or an index past its end counts as
        /// pickable, and only an explicit false entry skips that primitive.
        /// </summary>
        public IwTArray<bool> PickablePrimitives { get; set; }
        /// <summary>
        /// Stored and serialized here; any effect on drawing lies in a subclass.
        /// </summary>
        public bool ZBufferEnabled { get; set; }
        #endregion

        //******* Serialization ***************************************
        #region Serialization
        public AbsGraphicsCachePrimitiveList() { }

        /// <summary>
        /// Guards Dispose(bool) so the flag arrays are released once, even if Dispose is called
        /// repeatedly.
        /// </summary>
        protected bool disposed = false;

        /// <summary>
        /// Deserialization constructor used by the formatter. It rebuilds state from the byte array
        /// stored under "primitiveList", the same key that GetObjectData writes.
        /// </summary>
        public AbsGraphicsCachePrimitiveList(SerializationInfo info,
                                             StreamingContext context)
        {
            // The version from the info bag is passed to ReadFromDB, which also reads its own
            // version integer from the stream because WriteToDB writes one first.
            int version = info.GetInt32("version");
            byte[] primitiveByteArray = (byte[])info.GetValue("primitiveList", typeof(byte[]));
            IwTArray<IwAttribute> attributes = new IwTArray<IwAttribute>();
            Stream inputStream = new MemoryStream(primitiveByteArray);
            // The reader is opened over the whole saved blob, and ReadFromDB must consume it in
            // exactly the order WriteToDB produced it.
            IwDatabaseIO rDB = new IwDatabaseIO(IwIOType.READER, inputStream);
            ReadFromDB(version, rDB);
        }

        /// <summary>
        /// Explicit interface implementation, so it is reached only through ISerializable. It
        /// always stamps the data with the static CurrentVersion.
        /// </summary>
        void ISerializable.GetObjectData(SerializationInfo info,
                                         StreamingContext context)
        {

            int version = CurrentVersion;

            using (MemoryStream memStream = new MemoryStream())
            {
                using (IwDatabaseIO rDB = new IwDatabaseIO(IwIOType.WRITER, memStream))
                {
                    WriteToDB(version, rDB);

                    // The bytes written to the memory stream become the "primitiveList" entry,
                    // paired with the version under "version"; the deserialization constructor
                    // reads both keys back.
                    byte[] primitiveByteArray = memStream.ToArray();

                    info.AddValue("primitiveList", primitiveByteArray);
                    info.AddValue("version", version);
                }
            }
        }

        /// <summary>
        /// Binary layout: version, Hidden, NotPickable, ZBufferEnabled, the vertex array, the
        /// primitive count, then for each primitive its type as an int, startVertex,
        /// primitiveCount, isTemporary, isScreenSpace and its color as a vector. ReadFromDB relies
        /// on this exact order, so adding a field means changing both methods.
        /// </summary>
        public void WriteToDB(int lDBVersionNumber, IwDatabaseIO rDB)
        {
            // For an ASCII database nothing is written at all, so a later read would find no data.
            if (rDB.FileType == IwFileType.ASCII)
                return;

            rDB.WriteInt(lDBVersionNumber);
            rDB.WriteBoolean(Hidden);
            rDB.WriteBoolean(NotPickable);
            rDB.WriteBoolean(ZBufferEnabled);
            rDB.WriteIwVector3dArray(vertices);
            //hiddenPrimitives and PickablePrimitives are transient
            rDB.WriteInt(primitives.Size);
            for (int i = 0; i < primitives.Size; i++)
            {
                GraphicPrimitive prim = primitives[i];
                // The enum is stored as its integer value, so reordering the PrimitiveType members
                // would change what earlier data decodes to.
                int primType = (int)prim.primitiveType;
                rDB.WriteInt(primType);
                rDB.WriteInt(prim.startVertex);
                rDB.WriteInt(prim.primitiveCount);
                rDB.WriteBoolean(prim.isTemporary);
                rDB.WriteBoolean(prim.isScreenSpace);
                // Color is stored as a three-component vector; ReadFromDB turns it back into a
                // color with FromIwVector3dNormalized.
                IwVector3d color = prim.color.ToVector3d();
                rDB.WriteIwVector3d(color);
            }
        }

        /// <summary>
        /// Mirrors WriteToDB field by field and replaces vertices and primitives with freshly read
        /// arrays.
        /// </summary>
        public void ReadFromDB(int lDBVersionNumber, IwDatabaseIO rDB)
        {
            // ASCII input trips the assertion and returns without touching any field.
            if (rDB.FileType == IwFileType.ASCII)
            {
                IwAssert.Message("ASCII read/write not yet implemented");
                IwAssert.Fails();
                return;
            }

            int version;
            // This read only advances past the leading version integer; nothing below branches on
            // it or on lDBVersionNumber.
            rDB.ReadInt(out version);
            bool temp;
            rDB.ReadBoolean(out temp);
            Hidden = temp;
            rDB.ReadBoolean(out temp);
            NotPickable = temp;
            rDB.ReadBoolean(out temp);
            ZBufferEnabled = temp;
            // The vertex array comes before the primitives, matching the write order, so the
            // stored start indices refer into this array.
            vertices = rDB.ReadIwVector3dArray(true);
            IwVector3d color = new IwVector3d();
            int size;
            rDB.ReadInt(out size);
            primitives = new IwTArray<GraphicPrimitive>();
            // The array is sized to the stored count up front, so the loop assigns by index
            // instead of calling Add.
            primitives.SetSize(size);
            // One GraphicPrimitive variable serves every entry, and each iteration overwrites all
            // six of its fields before storing it at index i.
            GraphicPrimitive prim = new GraphicPrimitive();
            for (int i = 0; i < size; i++)
            {
                int primType;
                rDB.ReadInt(out primType);
                prim.primitiveType = (PrimitiveType)primType;
                rDB.ReadInt(out prim.startVertex);
                rDB.ReadInt(out prim.primitiveCount);
                rDB.ReadBoolean(out prim.isTemporary);
                rDB.ReadBoolean(out prim.isScreenSpace);
                rDB.ReadIwVector3d(ref color);
                prim.color = IwColor.FromIwVector3dNormalized(color);
                primitives[i] = prim;
            }

            return;
        }
        #endregion

        //
        //    END SERIALIZATION
        //********************************************

        public static AbsGraphicsCachePrimitiveList CreateInFactory()
        {
            // Returns an OglGraphicsCachePrimitiveList whatever the runtime type of the caller, so
            // Copy always yields that type.
            return new OglGraphicsCachePrimitiveList();
        }    
        
        /// <summary>
        /// Builds the copy through CreateInFactory, copies the three flags, and gives the copy a
        /// new array object built from each non-null source array; a null array stays null.
        /// PickTolMultiplier is not assigned, so the copy keeps its initial 1.0.
        /// </summary>
        public void Copy(out AbsGraphicsCachePrimitiveList copy)
        {
            copy = CreateInFactory();
            copy.Hidden = Hidden;
            copy.NotPickable = NotPickable;
            copy.ZBufferEnabled = ZBufferEnabled;
            
            if (HiddenPrimitives == null)
                copy.HiddenPrimitives = null;
            else
                copy.HiddenPrimitives = new IwTArray<bool>(HiddenPrimitives);

            if (PickablePrimitives == null)
                copy.PickablePrimitives = null;
            else
                copy.PickablePrimitives = new IwTArray<bool>(PickablePrimitives);
        
            if (vertices == null)
                copy.vertices = null;
            else
                copy.vertices = new IwTArray <IwVector3d>(vertices);
            
            if (primitives == null)
                copy.primitives = null;
            else
                copy.primitives = new IwTArray<GraphicPrimitive>(primitives); 
        }

        /// <summary>
        /// Drops every primitive and vertex, whether or not a primitive was flagged isTemporary.
        /// </summary>
        public void ClearTemporaryGeometry()
        {
            primitives.ReSet();
            vertices.ReSet();
        }

        /// <summary>
        /// Appends a vertex without creating a primitive. A caller that uses it directly must also
        /// add a primitive whose startVertex and count cover the new vertices.
        /// </summary>
        public void AddVertex(IwVector3d vert)
        {
            vertices.Add(vert);
        }

        //These methods are used to fill the vertex array and the primitive row in the array for the 
        //current graphic object.
        public virtual void AddLine(IwVector3d start, IwVector3d end, SolidsColor color, bool temporary = false, bool screenSpace = false)
        {
            // The record is created before its vertices are added, so startVertex equals the
            // current vertex count. With 4 vertices already stored, the line gets startVertex 4
            // and its ends land at indices 4 and 5, forming a one-segment LineStrip.
            GraphicPrimitive aLine = new GraphicPrimitive();
            // The drawing color is converted to a WPF color and then cast to IwColor, the form
            // that serialization writes as a vector.
            aLine.color = (IwColor)color.ToWPFColor();
            aLine.startVertex = vertices.Size;
            aLine.primitiveCount = 1;
            aLine.primitiveType = PrimitiveType.LineStrip;
            aLine.isTemporary = temporary;
            aLine.isScreenSpace = screenSpace;

            AddPrimitive(aLine);
            AddVertex(start);
            AddVertex(end);
        }

        public virtual void AddPolyLine(IwTArray<IwVector3d> polyLine, SolidsColor color, bool temporary = false, bool screenSpace = false)
        {
            GraphicPrimitive aLine = new GraphicPrimitive();
            aLine.color = (IwColor)color.ToWPFColor();
            aLine.startVertex = vertices.Size;
            // A LineStrip's count is its number of segments, one less than its number of points.
            // Five points give 4 segments, and a single point gives 0, which Pick's segment loop
            // then skips.
            aLine.primitiveCount = polyLine.Size - 1;
            aLine.primitiveType = PrimitiveType.LineStrip;
            aLine.isTemporary = temporary;
            aLine.isScreenSpace = screenSpace;

            AddPrimitive(aLine);

            foreach (IwVector3d vertex in polyLine)
                AddVertex(vertex);
        }

        public virtual void AddPoint(IwVector3d point, SolidsColor color, bool temporary = false, bool screenSpace = false)
        {
            GraphicPrimitive aPoint = new GraphicPrimitive();
            aPoint.color = (IwColor)color.ToWPFColor();
            aPoint.startVertex = vertices.Size;
            aPoint.primitiveCount = 1;
            aPoint.primitiveType = PrimitiveType.PointList;
            aPoint.isTemporary = temporary;
            aPoint.isScreenSpace = screenSpace;

            AddPrimitive(aPoint);
            AddVertex(point);
        }

        public virtual void AddPoints(IwTArray<IwVector3d> points, SolidsColor color, bool temporary = false, bool screenSpace = false)
        {
            GraphicPrimitive aPoint = new GraphicPrimitive();
            aPoint.color = (IwColor)color.ToWPFColor();
            aPoint.startVertex = vertices.Size;
            // A PointList's count equals its number of points, one vertex each; Pick tests every
            // one of them.
            aPoint.primitiveCount = points.Size;
            aPoint.primitiveType = PrimitiveType.PointList;
            aPoint.isTemporary = temporary;
            aPoint.isScreenSpace = screenSpace;

            AddPrimitive(aPoint);

            foreach (IwVector3d vertex in points)
                AddVertex(vertex);

        }

        /// <summary>
        /// Unlike the other Add methods it is not virtual, and it takes its start index from the
        /// virtual VertexCount property, so a subclass that overrides VertexCount decides where the
        /// fan begins.
        /// </summary>
        public void AddTriangleFan(IwTArray<IwVector3d> polyFan, SolidsColor color, bool temporary = false, bool screenSpace = false)
        {
            GraphicPrimitive aLine = new GraphicPrimitive();
            aLine.color = (IwColor)color.ToWPFColor();
            aLine.startVertex = VertexCount;
            // A fan of n vertices holds n − 2 triangles, so 5 vertices give 3.
            aLine.primitiveCount = polyFan.Size - 2;
            aLine.primitiveType = PrimitiveType.TriangleFan;
            aLine.isTemporary = temporary;
            aLine.isScreenSpace = screenSpace;

            AddPrimitive(aLine);

            foreach (IwVector3d vertex in polyFan)
                AddVertex(vertex);
        }

        /// <summary>
        /// Appends the record only. The Add methods call it before appending vertices, so the
        /// record's start index is still the vertex count from before.
        /// </summary>
        public void AddPrimitive(GraphicPrimitive dxPrimitive)
        {
            primitives.Add(dxPrimitive);
        }

        public virtual int VertexCount { get { return vertices.Size; } }

        /// <summary>
        /// Empties both arrays but leaves the flags and the per-primitive flag arrays as they are.
        /// </summary>
        public virtual void Clear()
        {
            vertices.Clear(); primitives.Clear();
        }

        /// <summary>
        /// The base version ignores the matrix; only a subclass gives it meaning.
        /// </summary>
        public virtual void SetModelViewMatrix(IwMatrix modelView)
        {}

        /// <summary>
        /// The three Draw overloads do nothing here, so a list created without a subclass override
        /// draws nothing.
        /// </summary>
        public virtual void Draw(GraphicObject graphObj)
        {}
        public virtual void Draw(Viewport viewport, GraphicObject graphObj)
        {}
        public virtual void Draw(IwMatrix transform, GraphicObject graphObject)
        { }
        
        /// <summary>
        /// With disposing false, only the flag is set and the arrays are left alone.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (HiddenPrimitives != null)
                        HiddenPrimitives.Dispose();
                    HiddenPrimitives = null;

                    if (PickablePrimitives != null)
                        PickablePrimitives.Dispose();
                    PickablePrimitives = null;
                }
                // Indicate that the instance has been disposed.
                disposed = true;   
            }
        }

        /// <summary>
        /// Static and writable. GetObjectData stamps each saved blob with whatever value it holds
        /// at that moment.
        /// </summary>
        public static int CurrentVersion = 1;
        
        /// <summary>
        /// Shared by all primitives. Each record refers into this array through startVertex, so
        /// removing or reordering vertices breaks the existing records.
        /// </summary>
        public IwTArray<IwVector3d> vertices = new IwTArray<IwVector3d>();
        public IwTArray<GraphicPrimitive> primitives = new IwTArray<GraphicPrimitive>();
        public float PickTolMultiplier = 1.0f;

        /// <summary>
        /// Returns true if any primitive was hit. Every qualifying point or segment adds its own
        /// SelectionHit, so one primitive can add several, each tagged with primitiveCacheIndex and
        /// the primitive's position.
        /// </summary>
        public virtual bool Pick(int screenX, int screenY, int primitiveCacheIndex, GraphicObject hitObject)
        {
            if (NotPickable)
                return false;

            // the pick position in screen coordinates
            IwVector3d pickPosition = new IwVector3d(screenX, screenY, 0);

            double wholePickDitanceInPixels = hitObject.GetWireframePickDistanceInPixels();
            // The tolerance is squared so the comparisons need no square root. A pick distance of
            // 5 pixels gives 25, and a point 3 px across and 4 px down (squared distance 25) is
            // not strictly less, so it misses.
            float pickTolerance = (float)(wholePickDitanceInPixels * wholePickDitanceInPixels);

            // Projects all vertices once through Global.ActiveViewport, so the tests below index
            // screenPositions with the same indices as vertices.
            IwVector3d[] screenPositions = new IwVector3d[vertices.Size];
            int vertIndex;
            for (vertIndex = 0; vertIndex < vertices.Size; vertIndex++)
            {
                IwVector3d vertex = vertices[vertIndex];
                screenPositions[vertIndex] = Global.ActiveViewport.ProjectWorldToScreen(vertex);
            }

            bool hit = false;
            int cnt = 0;
            foreach (GraphicPrimitive primitive in primitives)
            {
                if (PickablePrimitives != null &&
                    cnt < PickablePrimitives.Size && !PickablePrimitives[cnt])
                {
                    // cnt must advance for skipped primitives too, so it keeps matching the
                    // primitive index used for the flag lookup and the hit record.
                    cnt++;
                    continue;
                }

                switch (primitive.primitiveType)
                {
                    case PrimitiveType.PointList:
                        // Tests each vertex in the run from startVertex to startVertex +
                        // primitiveCount − 1.
                        for (int i = primitive.startVertex;
                             i < (primitive.startVertex + primitive.primitiveCount);
                             i++)
                        {
                            double dx = pickPosition.x - screenPositions[i].x;
                            double dy = pickPosition.y - screenPositions[i].y;
                            if ((dx * dx + dy * dy) < pickTolerance)
                            {
                                hit = true;
                                IwVector3d pickPoint = vertices[i];
                                IwVector3d rayPoint;
                                IwVector3d rayDirection;
                                double pickDistanceToLine;

                                //Since this is orthographic projection, we don't need the depth, 
                                //we just need the ray direction from the current camera and use 
                                //that to determine the distance to the current point.
                                Global.ActiveViewport.CreateWorldSpaceRay64(screenX,
                                                                            screenY, 
                                                                            out rayPoint, 
                                                                            out rayDirection);
                                rayDirection.Unitize();

                                IwGeometryUtilities.LineClosestPoint(rayPoint,
                                                                 rayDirection,
                                                                 pickPoint,
                                                                 out pickDistanceToLine);

                                // Point hits pass 0 for the dimension argument.
                                Global.AddSelectionHit(new SelectionHit(rayPoint,
                                                                   rayDirection,
                                                                   pickDistanceToLine,
                                                                   0, //Dimension
                                                                   primitiveCacheIndex,
                                                                   cnt,
                                                                   hitObject,
                                                                   GraphicsCacheObjType.Unknown));
                            }
                        }
                        break;
                    case PrimitiveType.LineStrip:
                        // A strip walks count + 1 vertices: a count of 4 starting at 10 visits
                        // vertices 10 to 14 and tests segments 10–11 through 13–14. Setting z to
                        // zero keeps the test purely two-dimensional.
                        IwVector3d startScreenPos = screenPositions[primitive.startVertex];
                        startScreenPos.z = 0.0;
                        for (int i = primitive.startVertex + 1;
                             i <= (primitive.startVertex + primitive.primitiveCount);
                             i++)
                        {
                            IwVector3d nextScreenPos = screenPositions[i];
                            nextScreenPos.z = 0.0;
                            //Do any segments have positive length?
                            if (startScreenPos.DistanceBetweenSquared(nextScreenPos) > 1e-24)
                            {
                                double dist = 0.0;
                                double locationParam = 0.0;
                                // Yields the squared screen distance from the pick position to the
                                // segment and the parameter of the closest point along it.
                                IwGeometryUtilities.SegmentPointDistanceSquared(startScreenPos, 
                                                                           nextScreenPos, 
                                                                           pickPosition, 
                                                                           ref dist, 
                                                                           ref locationParam);

                                if (dist < pickTolerance)
                                {
                                    hit = true;
                                    // The screen-space parameter is reused to interpolate between
                                    // the two world vertices. This matches only when projection
                                    // keeps ratios along a line, as in the orthographic case the
                                    // comment above describes.
                                    IwVector3d pickPoint = vertices[i-1] + 
                                        locationParam * (vertices[i] - vertices[i - 1]);
                                    IwVector3d rayPoint, rayDirection;
                                    Global.ActiveViewport.CreateWorldSpaceRay64(screenX,
                                                                            screenY,
                                                                            out rayPoint,
                                                                            out rayDirection);
                                    rayDirection.Unitize();

                                    double pickDistanceToLine;
                                    IwGeometryUtilities.LineClosestPoint(rayPoint,
                                                                     rayDirection,
                                                                     pickPoint, 
                                                                     out pickDistanceToLine);


                                    // Line hits pass 2 for the dimension argument, where point
                                    // hits pass 0.
                                    Global.AddSelectionHit(new SelectionHit(rayPoint,
                                                                       rayDirection,
                                                                       pickDistanceToLine,
                                                                       2, //Dimension
                                                                       primitiveCacheIndex,
                                                                       cnt,
                                                                       hitObject,
                                                                       GraphicsCacheObjType.Unknown));

                                }
                            }
                            // The end of this segment becomes the start of the next one, so each
                            // vertex is projected only once per strip.
                            startScreenPos = nextScreenPos;
                        }
                        break;
                }
                // Advanced once per primitive of any type, including types neither case handles,
                // such as TriangleFan, so cnt stays equal to the primitive index.
                cnt++;
            }
            return hit;
        }
        /// <summary>
        /// Runs the disposing path and then tells the garbage collector not to run a finalizer for
        /// this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }
    }
}
