/*
 * A shell of a poly region that holds faces as list objects, reaches upward through PolyRegion and
 * PolyBrep, and can be drawn with Draw. Construction inserts the shell into its region, and each
 * thread lazily gets its own recycle bin through Bin.
 */
using System;
using System.ComponentModel.Design;
using System.Runtime.Serialization;

using Teltazo.SolidsSharp.Core;


namespace Teltazo.SolidsSharp.Polygon
{
	[Serializable()]
	public class IwPolyShell : IwListOwner
	{
		/// <summary>
		/// A null region throws here, since no assertion comes before the call.
		/// </summary>
		public IwPolyShell(IwPolyRegion pPolyRegion)
		{
			pPolyRegion.PostInsert(this);
		}

		[ThreadStatic]
		static IwTArrayRecycleBin<IwPolyShell> s_bin = null;

		public static IwTArrayRecycleBin<IwPolyShell> Bin
		{
			get
			{
				if (s_bin == null)
				{
					s_bin = new IwTArrayRecycleBin<IwPolyShell>();
				}
				return s_bin;
			}
		}

		[OnSerializing]
		public void OnSerializing(StreamingContext sc)
		{
		}

		#region IwPolyShell API

		public static IwTArray<IwPolyShell> CreateArray()
		{
			return new IwTArray<IwPolyShell>();
		}

		public int GetNumberPolyFaces()
		{
			return ListCount;
		}

		public void GetPolyFaces(IwTArray<IwPolyFace> rPolyFaces)
		{
			GetListObjects(rPolyFaces);
		}

		/// <summary>
		/// This overload returns a new array filled by the overload above.
		/// </summary>
		public IwTArray<IwPolyFace> GetPolyFaces()
		{
			IwTArray<IwPolyFace> rPolyFaces = new IwTArray<IwPolyFace>();
			GetPolyFaces(rPolyFaces);
			return rPolyFaces;
		}

		// End of IwPolyShell API
		#endregion

		public IwPolyRegion PolyRegion
		{
			get
			{
				IwAssert.NotNull(ListOwner);
				return (IwPolyRegion)ListOwner;
			}
		}

		public IwPolyBrep PolyBrep
		{
			get
			{
				IwPolyRegion pPolyRegion = PolyRegion;
				IwAssert.NotNull(pPolyRegion);
				return pPolyRegion.PolyBrep;
			}
		}

		#region Internals

		public void Draw()
		{
			// The loops of all faces are drawn first, then each face's edges, each in a colour
			// chosen by its kind.
			IwTArray<IwPolyFace> pPolyFaces = GetPolyFaces();

			foreach (IwPolyFace pPolyFace in pPolyFaces)
			{
				pPolyFace.DrawLoops();
			}
			IwTArray<IwPolyEdge> pPolyEdges = IwPolyEdge.CreateArray();
			foreach (IwPolyFace pPolyFace in pPolyFaces)
			{
				pPolyFace.GetPolyEdges(pPolyEdges);
				foreach (IwPolyEdge pPolyEdge in pPolyEdges)
				{
					// An edge that matches none of the three tests is drawn in whatever colour was
					// set last.
					if (pPolyEdge.IsManifold())
						Gfx.Black();
					else if (pPolyEdge.IsNonManifold())
						Gfx.Green();
					else if (pPolyEdge.IsLamina())
						Gfx.Red();

					pPolyEdge.Draw();
				}
			}
			Gfx.Show(false);

		}
		#endregion

		/// <summary>
		/// The shell that holds this shell's faces after merging. MergeShells moves the faces of
		/// the other shell and disposes it, so a shell still in use is its own target.
		/// </summary>
		public IwPolyShell MergedInto
		{
			get { return this; }
		}
	}
}
