using System;
using System.Drawing;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Handles all in-memory DebugGraphic vertices and primitives. Implemented as a singleton-type stateful
    /// object. Because of the interface callback structure (Gfx) used above, the Glv_int GlvInt object
    /// implements a multi-threaded solution that is not mirrored here-- everything here is single-threaded.
    /// </summary>
    [Serializable]
    public class DebugGraphics : IDisposable
    {
        #region private_class_members
        /// <summary>
        /// Created lazily by the Instance getter and replaced only through its setter, which
        /// disposes whatever instance is being dropped.
        /// </summary>
        private static DebugGraphics s_instance;
        #endregion private_class_members

        #region constructors
        protected bool disposed;

        /// <summary>
        /// DebugGraphics class constructor. Initializes DebugGraphics as a singleton.
        /// DebugGraphics is implemented as a singleton because the user can't directly
        /// manage instances of objects of this class-- it is only supposed to hold
        /// DebugGraphics state.
        /// </summary>
        public DebugGraphics()
        {
			// Both arrays start empty rather than null, so VertexCount and WriteToDB work on a
			// fresh instance.
			Vertices = new IwTArray<IwVector3d>();
			Primitives = new IwTArray<DebugGraphicPrimitive>();
        }
        #endregion constructors

        /// <summary>
        /// Database version number written with debug graphics data.
        /// </summary>
        private static int DB_VERSION = 1;

        #region public_properties
        #region Instance
        /// <summary>
        /// Gets or sets the singleton instance of the DebugGraphics class.
        /// </summary>
        public static DebugGraphics Instance
        {
            get
            {
                // After Instance has been set to null, the next read here builds a new, empty
                // instance.
                if (s_instance == null)
                {
                    s_instance = new DebugGraphics();
                }
                return s_instance;
            }

            set
            {
                // Assigning the current instance again does not dispose it. Assigning null or
                // another instance disposes the old one, which nulls its Vertices and Primitives,
                // so references to it should not be used afterwards.
                if (s_instance != value)
                {
                    if (s_instance != null)
                    {
                        s_instance.Dispose();
                    }
                }

                s_instance = value;
            }
        }
        #endregion Instance
        #region Vertices
        /// <summary>
        /// Gets or sets the vertex array used by debug graphics.
        /// </summary>
        /// <value>The vertices.</value>
        public IwTArray<IwVector3d> Vertices { get; private set; }
        #endregion Vertices
        #region Primitives
        /// <summary>
        /// Gets or sets the array of debug graphics primitives.
        /// </summary>
        /// <value>The primitives.</value>
        public IwTArray<DebugGraphicPrimitive> Primitives { get; private set; }
        #endregion Primitives
        #endregion public_properties

        #region public_methods
        #region ReadFromFile
        /// <summary>
        /// Read  a fileset into the DebugGraphics singleton instance. Absorbs all exceptions.
        /// </summary>
        /// <param name="sInputFileName">The filename to read.</param>
        public static void ReadFromFile(string sInputFileName)
        {
			try
			{
            IwDatabaseIO pWDBIO =
				new IwDatabaseIO(sInputFileName, IwFileType.BinaryFileType, IwIOType.ReadFromDatabase, false);

            // Disposes the current instance; the getter on the next line then builds a fresh one,
            // so the file is read into empty arrays rather than added to old data. If anything
            // after this throws, the previous contents are already gone.
            Instance = null;  //need to do this for the singleton to create a new one
            Instance.ReadFromDB(DB_VERSION, pWDBIO);
            // Reached only when the read succeeds.
            pWDBIO.CloseFile();

			}
			//don't let a DebugGraphics exception take down the debugger, or anything else for that matter
			catch
			{
				// Every exception from opening or reading ends here. The caller gets no exception
				// or return value, only the assertion.
				IwAssert.Message("Reading DebugGraphics file failed");
				IwAssert.Fails();
			}
        }
        #endregion ReadFromFile
        #region WriteToFile
        /// <summary>
        /// Write the contents of the  DebugGraphics singleton instance to a named fileset.
        /// </summary>
        /// <param name="sOutputFileName">The file name to write to.</param>
        public static void WriteToFile(string sOutputFileName)
        {
            IwDatabaseIO pWDBIO = null;

			try
			{
            pWDBIO =
				new IwDatabaseIO(sOutputFileName, IwFileType.BinaryFileType, IwIOType.WriteToDatabase, true);
			}
			//don't let a DebugGraphics exception take down the debugger
			catch
			{
				IwAssert.Message("Reading DebugGraphics file failed");
				IwAssert.Fails();
				return;
			}

            // Only opening the file is guarded; exceptions from writing or closing reach the
            // caller.
            Instance.WriteToDB(DB_VERSION, pWDBIO); // version
            pWDBIO.CloseFile();
        }
        #endregion WriteToFile
        #region WriteToDB
        /// <summary>
        /// Write the contents of the DebugGraphics singleton instance to a database IO buffer.
        /// </summary>
        /// <param name="lDBVersionNumber">Database version number.</param>
        /// <param name="rDB">The database buffer to write to.</param>
        public void WriteToDB(int lDBVersionNumber, IwDatabaseIO rDB)
        {
            // A null file type writes nothing and reports nothing, whereas ReadFromDB asserts on
            // it.
            if (rDB.FileType == IwFileType.NullFileType)
            {
                return;
            }

            // Layout: version, vertex array, primitive count, then for each primitive its type,
            // start vertex, count and colour. ReadFromDB reads the same fields in this order, so
            // both must change together.
            rDB.WriteInt(lDBVersionNumber);
            rDB.WriteIwVector3dArray(Vertices);
            rDB.WriteInt(Primitives.Size);

            for (int k = 0; k < Primitives.Size; k++)
            {
                DebugGraphicPrimitive pInfo = Primitives[k];

                // The enum is stored as its integer value, so renumbering DebugPrimitiveType
                // changes the meaning of saved files.
                int primitiveType = (int)pInfo.primitiveType;

                rDB.WriteInt(primitiveType);
                rDB.WriteInt(pInfo.startVertex);
                rDB.WriteInt(pInfo.primitiveCount);

                // The colour is stored as a vector and read back through FromIwVector3dNormalized,
                // so this conversion and that one must stay matched.
                IwVector3d color = pInfo.color.ToVector3d();
                
                rDB.WriteIwVector3d(color);
            }
        }
        #endregion WriteToDB
        #region ReadFromDB
        /// <summary>
        /// Read into the DebugGraphics singleton instance from a database IO buffer.
        /// </summary>
        /// <param name="lDBVersionNumber">Database version number.</param>
        /// <param name="rDB">The database buffer to read from.</param>
        public void ReadFromDB(int lDBVersionNumber, IwDatabaseIO rDB)
        {
            if (rDB.FileType == IwFileType.NullFileType)
            {
                IwAssert.Message("DebugGraphics.Read: Error, Buffer Length");
                IwAssert.Fails();
                return;
            }

            int serializationVersionNumber;
            rDB.ReadInt(out serializationVersionNumber);

            // A null result is replaced below, so Vertices is never null after a read.
            Vertices = rDB.ReadIwVector3dArray(true);

            if (Vertices == null)
            {
                Vertices = new IwTArray<IwVector3d>();
            }

            int primitiveCount;
            rDB.ReadInt(out primitiveCount);

            Primitives = new IwTArray<DebugGraphicPrimitive>();
            // Sizing first lets the loop assign by index; a count of zero leaves an empty array.
            Primitives.SetSize(primitiveCount);

            DebugGraphicPrimitive pInfo = new DebugGraphicPrimitive();
            IwVector3d color;

            for (int k = 0; k < primitiveCount; k++)
            {
                int primitiveType;
                rDB.ReadInt(out primitiveType);

                pInfo.primitiveType = (DebugPrimitiveType)primitiveType;
                // The fields are passed directly as out arguments, which requires startVertex and
                // primitiveCount to stay fields rather than properties.
                rDB.ReadInt(out pInfo.startVertex);
                rDB.ReadInt(out pInfo.primitiveCount);

                rDB.ReadIwVector3d(out color);
                pInfo.color = IwColor.FromIwVector3dNormalized(color);
                Primitives[k] = pInfo;
            }
        }
        #endregion ReadFromDB
        #endregion public_methods

        #region private_methods
        #region ClearContents
        /// <summary>
        /// Clear the vertex and primitive arrays.
        /// </summary>
        private void ClearContents()
        {
            Primitives.ReSet();
            Vertices.ReSet();
        }
        #endregion ClearContents
        #region AddVertex
        /// <summary>
        /// Add a vertex to the vertex array.
        /// </summary>
        /// <param name="v">The vertex to add.</param>
        private void AddVertex(IwVector3d v)
        {
            Vertices.Add(v);
        }
        #endregion AddVertex
        #region HelperConversion
        private static Color HelperConversion(IwColor c)
        {
            // Color.FromArgb throws ArgumentException when any value is outside 0 to 255, so the
            // components must already be on that scale.
            return Color.FromArgb(c.A, c.R, c.G, c.B);
        }
        #endregion HelperConversion
        #region EventHandlers
        #region DrawLineEvent
        /// <summary>
        /// DrawLine event handler.
        /// </summary>
        /// <param name="startPt">Start point of line.</param>
        /// <param name="endPt">End point of line.</param>
        /// <param name="color">Line color.</param>
        private static void DrawLine(IwVector3d startPt, IwVector3d endPt, Color color)
        {
        }
        #endregion DrawLineEvent
        #region DrawPolyLineEvent
        /// <summary>
        /// DrawPolyLine event handler.
        /// </summary>
        /// <param name="points">Polyline points array.</param>
        /// <param name="color">Polyline color.</param>
        private static void DrawPolyLine(IwTArray<IwVector3d> points, Color color)
        {
        }
        #endregion DrawPolyLineEvent
        #region DrawPointEvent
        /// <summary>
        /// DrawPoint event handler.
        /// </summary>
        /// <param name="pt">Point to draw.</param>
        /// <param name="color">Point color.</param>
        private static void DrawPoint(IwVector3d pt, Color color)
        {
        }
        #endregion DrawPointEvent
        #region DrawPointsEvent
        /// <summary>
        /// DrawPoints event handler.
        /// </summary>
        /// <param name="points">Points to draw.</param>
        /// <param name="color">Point color.</param>
        private static void DrawPoints(IwTArray<IwVector3d> points, Color color)
        {
        }
        #endregion DrawPointsEvent
        #region DrawTriangleFanEvent
        /// <summary>
        /// DrawTriangleFan event handler.
        /// </summary>
        /// <param name="points">Points to draw.</param>
        /// <param name="color">Color of fan.</param>
        private static void DrawTriangleFan(IwTArray<IwVector3d> points, Color color)
        {
        }
        #endregion DrawTriangleFanEvent
        #endregion EventHandlers
        #region addDebugGraphicPrimitive
        /// <summary>
        /// Add a debug graphics primitve.
        /// </summary>
        /// <param name="d">The debug graphics primitive to add.</param>
        private void AddDebugGraphicPrimitive(DebugGraphicPrimitive d)
        {
            Primitives.Add(d);
        }
        #endregion addDebugGraphicPrimitive
        #endregion private_methods

        #region public_static_methods
        #region ReadListFromFile
        /// <summary>
        /// Read the DebugGraphics singleton instance from a standard fileset.
        /// NOTE: The code does not display a dialog box and therefore could not be
        /// made public and otherwise part of the common code base.
        /// </summary>
        public static void ReadListFromFile()
        {
            string fileSetName =
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
            IwUtil.kDefaultDebugGraphicsFolder + IwUtil.kDefaultDebugGraphicsKey;

            if (!System.IO.File.Exists(fileSetName))
            {
                return;
            }

            ReadFromFile(fileSetName);
        }
        #endregion ReadListFromFile
        #region WriteListToFile
        /// <summary>
        /// Callback for showing the debug window. It no longer writes anything.
        /// </summary>
        /// <param name="center">If true, center on the view box when the fileset is displayed.</param>
        public static void WriteListToFile(bool center)
        {
        }
        #endregion WriteListToFile
        #endregion public_static_methods
        #region public_methods
        #region EraseDebugWindow
        /// <summary>
        /// Erase the debug graphics windows.
        /// </summary>
        private static void EraseDebugWindow()
        {
        }
        #endregion EraseDebugWindow
        #region RegisterEventHandlers
        /// <summary>
        /// RegisterEventHandlers registers the IwEvent callback functions used
        /// by the Gfx class. Because the debugger uses a different mechanism
        /// to intercept and implement the IwEvent callbacks, this method is not
        /// currently used in the debugger, but may very well be in the future.
        /// </summary>
        public void RegisterEventHandlers()
        {
            // Each callback goes only into an empty slot, so handlers set elsewhere take
            // precedence and a second call changes nothing.
            if (Gfx.DrawLineEvent == null)
            {
                Gfx.DrawLineEvent = DrawLine;
            }
            if (Gfx.DrawPolyLineEvent == null)
            {
                Gfx.DrawPolyLineEvent = DrawPolyLine;
            }
            if (Gfx.DrawTriangleFanEvent == null)
            {
                Gfx.DrawTriangleFanEvent = DrawTriangleFan;
            }
            if (Gfx.DrawPointsEvent == null)
            {
                Gfx.DrawPointsEvent = DrawPoints;
            }
            if (Gfx.DrawPointEvent == null)
            {
                Gfx.DrawPointEvent = DrawPoint;
            }
            if (Gfx.ShowDebugWindowEvent == null)
            {
                // The show-window slot gets WriteListToFile, which does nothing.
                Gfx.ShowDebugWindowEvent = WriteListToFile;
            }
            if (Gfx.EraseDebugWindowEvent == null)
            {
                Gfx.EraseDebugWindowEvent = EraseDebugWindow;
            }
        }
        #endregion RegisterEventHandlers
        #region VertexCount
        /// <summary>
        /// Gets the vertex count.
        /// </summary>
        /// <value>The vertex count.</value>
        public virtual int VertexCount
        {
            get { 
				// Vertices is null after Dispose, so this throws on a disposed instance.
				return Vertices.Size; 
			}
        }
		#endregion VertexCount
		#region destructors
		#region Dispose
		/// <summary>
		/// Releases unmanaged and - optionally - managed resources
		/// </summary>
		/// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
		protected virtual void Dispose(bool disposing)
		{
			// The flag makes repeated Dispose calls do nothing.
			if (!disposed)
			{
				if (disposing)
				{
					// get rid of managed resources
					Vertices.Dispose();
					Primitives.Dispose();
					Vertices = null;
					Primitives = null;
				}

				disposed = true;
			}
		}

		/// <summary>
		/// Disposes the associated resources.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#endregion Dispose
		#endregion destructors
	}
	#endregion public_methods
}
