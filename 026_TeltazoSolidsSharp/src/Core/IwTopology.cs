using System;
using Teltazo.SolidsSharp.Brep;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// The base of every topological element (brep, region, shell, faceuse, face, loopuse, loop,
	/// edgeuse, edge, vertexuse, vertex, sketch elements ...). A topology element is a list node
	/// owned by its parent and a list owner of its children, so the topology graph is walked
	/// through ListOwner, ListHead and the Next/PreviousListNode links inherited from
	/// <see cref="IwListOwner"/>. Two user indices are kept for numbering and mapping passes.
	/// </summary>
	[Serializable]
	[PersistedContract("psiw.solidsharp.core.iwtopology", 1)]
	public class IwTopology : IwListOwner
	{
		#region Fields
		/// <summary>
		/// The type of the children held in this element's list (shells and loopuses can hold
		/// more than one kind).
		/// </summary>
		[PersistedField(1)]
		internal IwTopologyType m_tListType;
		/// <summary>
		/// First user index.
		/// </summary>
		[PersistedIgnore]
		protected int m_lUserIndex1;
		/// <summary>
		/// Second user index.
		/// </summary>
		[PersistedIgnore]
		protected int m_lUserIndex2;
		#endregion Fields

		#region Constructors
		/// <summary>
		/// Default constructor.
		/// </summary>
		public IwTopology()
		{
		}
		#endregion Constructors

		#region Properties
		/// <summary>
		/// First general purpose index, used by numbering passes (e.g. IwBrep.NumberBrep).
		/// </summary>
		public int UserIndex1
		{
			get
			{
				return m_lUserIndex1;
			}
			set
			{
				m_lUserIndex1 = value;
			}
		}
		/// <summary>
		/// Second general purpose index.
		/// </summary>
		public int UserIndex2
		{
			get
			{
				return m_lUserIndex2;
			}
			set
			{
				m_lUserIndex2 = value;
			}
		}
		/// <summary>
		/// The type of the children held in this element's list.
		/// </summary>
		public IwTopologyType ListType
		{
			get
			{
				return m_tListType;
			}
		}
		/// <summary>
		/// The Brep this element belongs to. The default walks up the list owners; an element
		/// with no owner gives null, a brep gives itself.
		/// </summary>
		public virtual IwBrep Brep
		{
			get
			{
				if (this is IwBrep pBrep)
				{
					return pBrep;
				}
				IwTopology pOwner = ListOwner as IwTopology;
				return pOwner?.Brep;
			}
		}
		/// <summary>
		/// The shell this element belongs to. The default walks up the list owners; a shell gives
		/// itself, an element above the shells gives null.
		/// </summary>
		public virtual IwShell Shell
		{
			get
			{
				if (this is IwShell pShell)
				{
					return pShell;
				}
				IwTopology pOwner = ListOwner as IwTopology;
				return pOwner?.Shell;
			}
		}
		#endregion Properties

		#region Copy mapping
		/// <summary>
		/// Records pCopy as the copy of pOriginal in a table indexed by the original's UserIndex1
		/// (set by a numbering pass beforehand).
		/// </summary>
		/// <param name="pOriginal">The element copied from.</param>
		/// <param name="pCopy">Its copy.</param>
		/// <param name="aTopArray">Table of copies, one slot per numbered element.</param>
		public static void CopyTopologyItem(IwTopology pOriginal, IwTopology pCopy, IwTArray<IwTopology> aTopArray)
		{
			int lIndex = pOriginal.UserIndex1;
			IwAssert.IsTrue(lIndex >= 0 && lIndex < aTopArray.Size);
			aTopArray[lIndex] = pCopy;
		}
		/// <summary>
		/// Returns the copy recorded for pOriginal by <see cref="CopyTopologyItem"/>, or null if
		/// none was made yet (or pOriginal is null).
		/// </summary>
		/// <param name="pOriginal">The element copied from.</param>
		/// <param name="aTopArray">Table of copies, one slot per numbered element.</param>
		/// <returns>The copy, or null.</returns>
		public static IwTopology GetTopologyCopy(IwTopology pOriginal, IwTArray<IwTopology> aTopArray)
		{
			if (pOriginal == null)
			{
				return null;
			}
			int lIndex = pOriginal.UserIndex1;
			if (lIndex < 0 || lIndex >= aTopArray.Size)
			{
				IwAssert.Fails();
				return null;
			}
			return aTopArray[lIndex];
		}
		/// <summary>
		/// Attaches to pObject the attributes whose indices (into rAllAttributes) are listed in
		/// crIndices, as read back from a database.
		/// </summary>
		/// <param name="pObject">The object to receive the attributes.</param>
		/// <param name="crIndices">Indices into rAllAttributes; null means none.</param>
		/// <param name="rAllAttributes">All attributes read.</param>
		public static void CopyAttributesToObject(IwAObject pObject, IwTArray<int> crIndices, IwTArray<IwAttribute> rAllAttributes)
		{
			if (crIndices == null)
			{
				return;
			}
			for (int i = 0; i < crIndices.Size; i++)
			{
				int lIndex = crIndices[i];
				if (lIndex < 0 || lIndex >= rAllAttributes.Size || rAllAttributes[lIndex] == null)
				{
					IwAssert.Fails();
					continue;
				}
				pObject.AddAttribute(rAllAttributes[lIndex]);
			}
		}
		#endregion Copy mapping
	}
}
