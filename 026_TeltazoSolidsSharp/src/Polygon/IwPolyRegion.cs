/*
 * A poly brep region that holds shells as list objects, inserting itself into the brep given at
 * construction and reading that brep back through ListOwner.
 */
using System;
using System.ComponentModel.Design;
using System.Runtime.Serialization;

using Teltazo.SolidsSharp.Core;


namespace Teltazo.SolidsSharp.Polygon
{
	[Serializable()]
	public class IwPolyRegion : IwListOwner {

		/// <summary>
		/// ThreadStatic gives each thread its own bin, and Bin creates it on first use because the
		/// field initializer runs on only one thread.
		/// </summary>
		[ThreadStatic]
		static IwTArrayRecycleBin<IwPolyRegion> s_bin = null;

		public static IwTArrayRecycleBin<IwPolyRegion> Bin
		{
			get
			{
				if (s_bin == null)
				{
					s_bin = new IwTArrayRecycleBin<IwPolyRegion>();
				}
				return s_bin;
			}
		}

		public IwPolyRegion(IwPolyBrep pPolyBrep)
		{
			IwAssert.NotNull(pPolyBrep);
			pPolyBrep.PostInsert(this);
		}

		[OnSerializing]
		public void OnSerializing(StreamingContext sc)
		{
		}

		public void GetPolyShells(IwTArray<IwPolyShell> rPolyShells)
		{
			GetListObjects(rPolyShells);
		}
		// End of IwPolyRegion API

		public IwPolyBrep PolyBrep
		{
			get { return (IwPolyBrep)ListOwner; }
		}
	}
}
