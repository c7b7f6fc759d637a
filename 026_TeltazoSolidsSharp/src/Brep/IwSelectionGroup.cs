using System;
using System.Linq;
namespace Teltazo.SolidsSharp.Brep
{
	[Serializable()]
	public class IwSelectionGroup : Core.IwAObject
	{
		#region Constructors
		public IwSelectionGroup() { }
		public IwSelectionGroup(IwSelectionGroup crSource)
		{
			for (var i = 0; i < crSource.m_rSelTags.Size; ++i)
				m_rSelTags.Add(new IwSelectionTag(crSource.m_rSelTags[i]));
		}
		~IwSelectionGroup()
		{
			for (var i = 0; i < m_rSelTags.Size; ++i)
				m_rSelTags[i].Dispose();
			m_rSelTags.Dispose();
		}
		#endregion

		#region Attributes
		public Core.IwTArray<IwSelectionTag> m_rSelTags = new Core.IwTArray<IwSelectionTag>();
		#endregion

		#region Methods
		/// <summary>
		/// Count of how many selection tags are contained in this selection group.
		/// </summary>
		/// <returns></returns>
		public int GetNumberSelectionTags() { return m_rSelTags.Size; }
		/// <summary>
		/// The group takes the tag and disposes it on ReSet or when finalized.
		/// </summary>
		public void AddSelectionTag(IwSelectionTag pTag) { m_rSelTags.Add(pTag); }
		public void ReSet()
		{
			for (var i = 0; i < m_rSelTags.Size; ++i)
				m_rSelTags[i].Dispose();
			m_rSelTags.ReSet();
		}

		/// <summary>
		/// These methods gather multiple edge selections using the same tag mechanisms as 
		/// the single tag IwSelectionTag::SelectEdges function. Selection tag indexing is performed
		/// when indicated by the caller.
		/// </summary>
		/// <param name="cpBrep"></param>
		/// <param name="rEdges"></param>
		/// <param name="rEdgeIndices"></param>
		/// <param name="pOptAuxData"></param>
		/// <param name="pOptTagIndex"></param>
		public void SelectEdges(Brep.IwBrep cpBrep, Core.IwTArray<Brep.IwEdge> rEdges,
			Core.IwTArray<int> rEdgeIndices, Core.IwTArray<IwSelectionAuxData> pOptAuxData, int? pOptTagIndex)
		{
			rEdges.ReSet();
			rEdgeIndices.ReSet();
			pOptAuxData?.ReSet();

			var tagEdges = new Core.IwTArray<Brep.IwEdge>(32);
			var tagEdgeIndices = new Core.IwTArray<int>(32);

			// We mark edges so that they only appear once in the selection.
			var mark = cpBrep.NewMark();

			// Gather selection edges of all the marked selection tags.
			for (var i = 0; i < m_rSelTags.Size; ++i)
			{
				var pSelTag = m_rSelTags[i];
				// if pOptTagIndex is null, we assume someone wants to resolve all tags
				if (pOptTagIndex.HasValue && pOptTagIndex.Value != i)
					continue;

				// bPickLoop is false here, so the group never grows tangent chains.
				pSelTag.SelectEdges(cpBrep, tagEdges, tagEdgeIndices,
					out var optAuxData, bPickLoop: false);

				for (var j = 0; j < tagEdges.Size; ++j)
				{
					var pEdge = tagEdges[j];
					var edge_index = tagEdgeIndices[j];

					// Unique selection.
					if (!pEdge.IsMarked())
					{
						pEdge.Mark();

						rEdges.Add(pEdge);
						rEdgeIndices.Add(edge_index);
						if (pOptAuxData != null)
						{
							pOptAuxData.Add(pSelTag.m_vAuxData);
						}
					}
				}
			}
		}
		/// <summary>
		/// Same as SelectEdges, but for faces, and without the option to resolve a single tag.
		/// </summary>
		public void SelectFaces(Brep.IwBrep cpBrep, Core.IwTArray<Brep.IwFace> rFaces,
			Core.IwTArray<int> rFaceIndices, Core.IwTArray<Brep.IwSelectionAuxData> pOptAuxData)
		{
			rFaces.ReSet();
			rFaceIndices.ReSet();
			if (pOptAuxData != null)
			{
				pOptAuxData.ReSet();
			}

			Core.IwTArray<Brep.IwFace> rTagFaces = new Core.IwTArray<Brep.IwFace>(32);
			Core.IwTArray<int> rTagFaceIndices = new Core.IwTArray<int>(32);

			// We mark faces so that they only appear once in the selection.
			int lMark = cpBrep.NewMark();

			// Gather selection faces of all the marked selection tags.
			for (int i = 0; i < m_rSelTags.Size; ++i)
			{
				Brep.IwSelectionTag pSelTag = m_rSelTags[i];

				Brep.IwSelectionAuxData rOptAuxData = null;
				pSelTag.SelectFaces(cpBrep, rTagFaces, rTagFaceIndices, out rOptAuxData);
				for (int j = 0; j < rTagFaces.Size; ++j)
				{
					Brep.IwFace pFace = rTagFaces[j];
					int face_index = rTagFaceIndices[j];

					// Unique selection.
					if (!pFace.IsMarked())
					{
						pFace.Mark();

						rFaces.Add(pFace);
						rFaceIndices.Add(face_index);
						if (pOptAuxData != null) pOptAuxData.Add(pSelTag.m_vAuxData);
					}
				}
			}
		}

		/// <summary>
		/// pOptAuxData may be null; if given, it must hold one entry per topology, matched by
		/// index.
		/// </summary>
		public void GenerateSelectionGroup(Brep.IwBrep cpBrep,
			Core.IwTArray<Core.IwTopology> crTopos, Core.IwTArray<Brep.IwSelectionAuxData> pOptAuxData)
		{
			if (pOptAuxData != null)
			{
				if (pOptAuxData.Size != crTopos.Size)
				{
					Core.IwAssert.Fails();
				}
			}

			ReSet();
			for (int i = 0; i < crTopos.Size; ++i)
			{
				Core.IwTopology pTopo = crTopos[i];

				Brep.IwSelectionAuxData pOptAuxData2 = null;
				if (pOptAuxData != null)
				{
					pOptAuxData2 = pOptAuxData.DataArray[i];
				}

				AddTopoSelection(cpBrep, pTopo, pOptAuxData2);
			}
		}

		/// <summary>
		/// This respects user encoded ordinals, 
		/// there's no reason to deal with them specially here.
		/// </summary>
		/// <param name="crOrdinals"></param>
		public void GenerateOrdinalSelectionGroup(Core.IwTArray<int> crOrdinals)
		{
			ReSet();

			// Assumes that primitive order is never changing.
			for (int i = 0; i < crOrdinals.Size; i++)
			{
				int lOrd = crOrdinals[i];

				Brep.IwSelectionTag pTag = new Brep.IwSelectionTag();

				Core.IwAssert.NotNull(pTag);
				pTag.m_eTagType = IwSelectionTagType.OrdinalByOrdinal;
				pTag.m_lAmbiguityOrdinal = lOrd;
				m_rSelTags.Add(pTag);
			}
		}

		/// <summary>
		/// The curve must already carry a tag attribute; a copy of it is stored.
		/// </summary>
		public void AddCurveSelection(Curve.IwCurve pCurve)
		{
			// Will work with attributed curves only.
			Core.IwTagAttribute pCurveTag = (Core.IwTagAttribute)pCurve.FindAttribute(
				IwSelectionTag.IW_ATTRIBUTE_TYPE_TAG);
			Core.IwAssert.NotNull(pCurveTag);

			Brep.IwSelectionTag pTag = new Brep.IwSelectionTag();

			Core.IwAssert.NotNull(pCurveTag);
			pTag.m_eTagType = IwSelectionTagType.CurvesByTag;
			pTag.m_rTagAttrs.Add(new Core.IwTagAttribute(pCurveTag));

			m_rSelTags.Add(pTag);
		}

		public void AddTopoSelection(Brep.IwBrep cpBrep, Core.IwTopology pTopo, Brep.IwSelectionAuxData pOptAuxData)
		{
			Brep.IwSelectionTag pSelTag = new Brep.IwSelectionTag();

			Core.IwAssert.NotNull(pSelTag);
			pSelTag.GenerateSelectionTag(cpBrep, pTopo, pOptAuxData);

			m_rSelTags.Add(pSelTag);
		}

		/// <summary>
		/// Returns one value per tag. For tags without an ordinal this is the 99999999 marker.
		/// </summary>
		public void SelectOrdinals(Core.IwTArray<int> rOrdinals)
		{
			rOrdinals.ReSet();

			for (int i = 0; i < m_rSelTags.Size; i++)
			{
				Brep.IwSelectionTag pTag = m_rSelTags[i];
				rOrdinals.Add(pTag.m_lAmbiguityOrdinal);
			}
		}
		public void GetSelectionTags(Core.IwTArray<IwSelectionTag> rSelTags)
		{
			rSelTags.ReSet();
			// The output shares the tag objects with this group, which still disposes them.
			int size = rSelTags.Append(m_rSelTags);
		}
		#endregion
	}
}
