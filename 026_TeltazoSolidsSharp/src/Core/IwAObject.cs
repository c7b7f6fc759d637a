using System;
using System.Runtime.InteropServices;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// An IwAObject is the base class for all persistable SolidsSharp objects.
	/// Any IwAObject subclass can be persisted to an IwAFile (SAB, XMT_BINARY, XMT_TEXT) or ACIS file. In addition, codes
	/// can inherit from the IwAObject in order to have the advantages of usage count memory management, for example
	/// the AddRef, ReleaseRef, and GetRefCount methods.
	/// </summary>
	[Serializable]
	public partial class IwAObject
	{
		/// <summary>
		/// The xml routine IwAObject::XMTSave is virtual. That makes it such that if you implement your own derived class with a
		/// new data member, you can set that new member in the XMTSave routine. Just like the "save" overloaded function in IwAObject,
		/// the XMTSave method saves the IwAObject to an XMT_TEXT file.
		/// </summary>
		public virtual void XMTSave (IwAFile rFile)
		{
			// Derived classes that support XMT_TEXT override this; the default writes nothing and
			// only reports to standard error that the base version ran.
			Console.Error.WriteLine("CALLING DEAULT SAVE FUNCTION IwAObject{0}::XMTSave{1}", '{', '}');
		}

		/// <summary>
		/// The xml routine IwAObject::XMTLoad is virtual. That makes it such that if you implement your own derived class with a
		/// new data member, you can set that new member in the XMTLoad routine. Just like the "load" overloaded function in IwAObject,
		/// the XMTLoad method loads the IwAObject from an XMT_TEXT file.
		/// </summary>
		public virtual void XMTLoad (IwAFile rFile)
		{
			// The default loads nothing and leaves the object unchanged; it only reports to
			// standard error, so derived classes must override it to read their members.
			Console.Error.WriteLine("CALLING DEAULT LOAD FUNCTION IwAObject{0}::XMTLoad{1}", '{', '}');
		}

        /// <summary>
        /// Writes the whole array under one name; the stream decides the layout, so load must read
        /// it back under the same name.
        /// </summary>
        static internal void save(IIwFileOutputStream Strm, string name, double[] data)
        {
            Strm.PutDoubleArray(name, data);
        }

        internal virtual void save(IIwFileOutputStream Strm)
        {
            // Reaching this base version means a derived class has no save of its own, so nothing
            // is written for this object.
            Console.Error.WriteLine("\nCALLING DEFAULT SAVE FUNCTION IwAObject{0}::save{1}!!!", '{', '}');
        }

        static internal void saveSubObject(IIwFileOutputStream Strm, string name, IIwSerialized subObject)
        {
            Strm.PutSubOject(name, subObject);
        }

        internal virtual bool load(IIwFileInputStream Strm)
        {
            // Returning false tells the caller that nothing was read, so a class without its own
            // load always reports failure.
            Console.Error.WriteLine("\nCALLING DEFAULT LOAD FUNCTION IwAObject{0}::load{1}!!!", '{', '}');
            return false;
        }

	}
}
