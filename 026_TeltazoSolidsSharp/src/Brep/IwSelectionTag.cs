using System;

namespace Teltazo.SolidsSharp.Brep
{
	/// <summary>
	/// Turns a chosen edge or face into tags that can find it again after a rebuild; a fallback
	/// index is used when tags are missing or ambiguous.
	/// </summary>
	public class IwSelectionTag : Core.IwAObject
	{
		internal const int IW_ATTRIBUTE_TYPE_TAG = 106;

		#region Constructors
		public IwSelectionTag() { }
		public IwSelectionTag(IwSelectionTag crSource)
		{
			m_eTagType = crSource.m_eTagType;
			m_lNumPrimaryTags = crSource.m_lNumPrimaryTags;
			m_lAmbiguityOrdinal = crSource.m_lAmbiguityOrdinal;
			m_lID = crSource.m_lID;
			m_vAuxData = crSource.m_vAuxData;

			// Selection tag attributes will have been split and primary tags will appear first.
			for (int i = 0; i < crSource.m_rTagAttrs.Size; ++i) m_rTagAttrs.Add(new Core.IwTagAttribute(crSource.m_rTagAttrs[i]));
		}
		/// <summary>
		/// The finalizer disposes the attributes, so anything added to m_rTagAttrs belongs to this
		/// tag.
		/// </summary>
		~IwSelectionTag()
		{
			for (int i = 0; i < m_rTagAttrs.Size; ++i) m_rTagAttrs[i].Dispose();
			m_rTagAttrs.Dispose();
		}
		#endregion

		#region Attributes
		public int m_lID = 0; // Unique tag ID, or bad_tag if not necessary.

		public IwSelectionTagType m_eTagType = IwSelectionTagType.EdgesByEdgeTag;

		/// <summary>
		/// Only ReSet writes it, with 99999999; SelectEdges never reads it.
		/// </summary>
		public int m_lNumPrimaryTags;

		// This is often unnecessary, but guarantees a proper selection.
		public int m_lAmbiguityOrdinal;

		public IwSelectionAuxData m_vAuxData = null;

		public Core.IwTArray<Core.IwTagAttribute> m_rTagAttrs = new Core.IwTArray<Core.IwTagAttribute>(); // IwTags of type IW_ATTRIBUTE_TYPE_TAG.
		#endregion

		#region Accessors
		public IwSelectionTagType GetTagType() { return m_eTagType; }
		public IwSelectionAuxData GetAuxData() { return m_vAuxData; }
		public int GetID() { return m_lID; }
		public void SetID(int lID) { m_lID = lID; }
		#endregion

		/// <summary>
		/// This is straightforward, although in the case of equal edge tags ambiguity resolution resorts to
		/// ordinals on the premise that equal tags are often generated from copies of a topology and are
		/// thus ordered in a manner that is topologically consistent across such copies.  The ambiguity
		/// resolver doesn't handle face tags because of the complicating little detail of face reversal.
		/// 
		/// So ambiguities resolved this way are slightly fragile, but normally work.
		/// </summary>
		/// <param name="cpBrep"></param>
		/// <param name="rEdges"></param>
		/// <param name="rEdgeIndices"></param>
		/// <param name="pOptAuxData"></param>
		/// <param name="bPickLoop"></param>
		public void SelectEdges(Brep.IwBrep cpBrep, Core.IwTArray<Brep.IwEdge> rEdges,
			Core.IwTArray<int> rEdgeIndices, out Brep.IwSelectionAuxData pOptAuxData, bool bPickLoop)
		{
			// The outputs are cleared first, so callers can reuse the same arrays between calls.
			rEdges.ReSet();
			rEdgeIndices.ReSet();
			pOptAuxData = m_vAuxData;

			Core.IwTArray<int> rpExactMatchIndices =
				new Core.IwTArray<int>(32);
			Core.IwTArray<Brep.IwFace> rFaceArray =
				new Core.IwTArray<Brep.IwFace>(32);

			Core.IwTArray<Brep.IwEdge> pEdges =
				new Core.IwTArray<Brep.IwEdge>(256);
			cpBrep.GetEdges(pEdges);
			for (int i = 0; i < pEdges.Size; ++i)
			{
				Brep.IwEdge pCandidateEdge = pEdges[i];

				// Compare tags attributed to this edge.
				if (m_eTagType == IwSelectionTagType.EdgesByEdgeTag)
				{
					Core.IwTagAttribute pCandidateTag =
						(Core.IwTagAttribute)pCandidateEdge.FindAttribute(
							IW_ATTRIBUTE_TYPE_TAG);

					if (pCandidateTag != null) // Normal case will be to succeed here.
					{
						bool bEqual;
						int lMatchQuality;
						// Only the first attribute counts in edge-tag mode, and an empty list
						// throws here.
						Core.IwTagAttribute pEdgeTag = m_rTagAttrs[0];

						// Pre-qualify candidates for ambiguity resolution.
						if ((pEdgeTag.m_lPrimaryOrdinal != 0) &&
							(pEdgeTag.m_lPrimaryOrdinal == pCandidateTag.m_lPrimaryOrdinal))
						{
							rpExactMatchIndices.Add(i);
						}
						pCandidateTag.MatchCheck(m_rTagAttrs[0],
							/*rbEqual:*/out bEqual, /*rlMatchQuality:*/out lMatchQuality);
						if (bEqual)
						{
							rEdges.Add(pCandidateEdge);
							rEdgeIndices.Add(i);
						}
					}
				}

				// Compare summation of attributed tags on sidefaces w. tags attributed to this edge.
				if (m_eTagType == IwSelectionTagType.EdgesBySideFacesTags)
				{
					// Every stored face tag must equal the tag of some face on this edge. Faces
					// without a tag are skipped, and extra faces on the edge don't matter.
					pCandidateEdge.GetFaces(rFaceArray);
					bool bFullMatch = true;
					for (int j = 0; j < m_rTagAttrs.Size; ++j)
					{
						Core.IwTagAttribute pFaceTag = m_rTagAttrs[j];

						bool bIsMatch = false;
						for (int k = 0; k < rFaceArray.Size; ++k)
						{
							Core.IwTagAttribute pCandidateFaceTag =
								(Core.IwTagAttribute)rFaceArray[k].FindAttribute(
									IW_ATTRIBUTE_TYPE_TAG);

							if (pCandidateFaceTag != null)
							{
								bool bEqual;
								int lMatchQuality;

								pCandidateFaceTag.MatchCheck(pFaceTag,
									/*rbEqual:*/out bEqual, /*rlMatchQuality:*/out lMatchQuality);
								if (bEqual)
								{
									bIsMatch = true;
									break;
								}
							}
						}
						if (!bIsMatch)
						{
							bFullMatch = false;
							break;
						}
					}
					if (bFullMatch)
					{
						rEdges.Add(pCandidateEdge);
						rEdgeIndices.Add(i);
					}
				}

				// By ordinal we mean by the Nth edge based on a generated tag, not the original's ordinal.
				if ((m_eTagType == IwSelectionTagType.EdgesByOrdinal) &&
					(m_lAmbiguityOrdinal == i))
				{
					rEdges.Add(pCandidateEdge);
					rEdgeIndices.Add(i);
				}
			}

			// Return tag ambiguity resolution if configured.
			if ((rEdges.Size == 0) && (rpExactMatchIndices.Size > 0))
			{
				for (int i = 0; i < rpExactMatchIndices.Size; ++i)
				{
					int n = rpExactMatchIndices[i];
					rEdges.Add(pEdges[n]);
					rEdgeIndices.Add(n);
				}
			}
			if (rEdges.Size == 0)
			{
				return;
			}
			// Trims several matches down to one. When the ordinal is past the end, the last match
			// is kept. With 3 matches, ordinal 1 keeps the second match and ordinal 5 keeps the
			// third.
			if (m_lAmbiguityOrdinal != 99999999)
			{
				if (m_lAmbiguityOrdinal < rEdges.Size)
				{
					Brep.IwEdge pAmbEdge = rEdges[m_lAmbiguityOrdinal];
					int pAmbObjIndex = rEdgeIndices[m_lAmbiguityOrdinal];

					rEdges.ReSet();
					rEdges.Add(pAmbEdge);

					rEdgeIndices.ReSet();
					rEdgeIndices.Add(pAmbObjIndex);
				}
				else if (rEdges.Size > 0) // Fallback selection requested.
				{
					Brep.IwEdge pAmbEdge = rEdges.LastElement;
					int pAmbObjIndex = rEdgeIndices.LastElement;

					rEdges.ReSet();
					rEdges.Add(pAmbEdge);

					rEdgeIndices.ReSet();
					rEdgeIndices.Add(pAmbObjIndex);
				}
			}

			// Convert edge selection to an edge loop selection.
			if (bPickLoop)
			{
				Brep.IwEdgeuse[] pEdgeuses = new Brep.IwEdgeuse[2];

				// Tag edges using user index 1 when gathering for modification return later.
				cpBrep.GetEdges(pEdges);
				// UserIndex1 holds the index of each edge in the brep list, so edges added to the
				// chain get the same kind of index as the direct matches.
				for (int i = 0; i < pEdges.Size; ++i) pEdges[i].UserIndex1 = i;

				Core.IwTArray<Brep.IwEdge> pConnectedEdges =
					new Core.IwTArray<Brep.IwEdge>(32);
				for (int i = 0, edges_size = rEdges.Size; i < edges_size; ++i)
				{
					Brep.IwEdge pEdge = rEdges[i];

					bool bIsLamina = pEdge.IsLamina();
					bool bIsWire = pEdge.IsWire();

					pEdgeuses[0] = pEdge.PrimaryEdgeuse;
					pEdgeuses[1] = pEdge.PrimaryEdgeuse.Mate;
					bool bBreakout = false;
					for (int j = 0; j < 2; ++j)
					{
						// From one end of a selected edge, we search a path to a termination
						// looking for additional edges.
						Brep.IwEdgeuse pEdgeuse = pEdgeuses[j];
						Brep.IwVertex pVertex;

						bool bAdded;
						do // Extender.
						{
							pVertex = pEdgeuse.Vertexuse.Vertex;
							// pEdges is reused here for the edges at the vertex, so the brep-wide
							// list is gone after this point.
							pVertex.GetEdges(pEdges);

							pConnectedEdges.ReSet();
							for (int k = 0, nEdges = pEdges.Size; k < nEdges; ++k)
							{
								Brep.IwEdge pEdge2 = pEdges[k];

								int lIndex;
								bool bFound = rEdges.FindElement(pEdge2, /*rlIndex:*/out lIndex);
								if (!bFound)
								{
									// A lamina edge only chains to lamina edges, and a wire edge
									// only to wire edges.
									if (((!bIsLamina) || pEdge2.IsLamina()) &&
										((!bIsWire) || pEdge2.IsWire()))
									{
										pConnectedEdges.Add(pEdge2);
									}
								}
							}

							if (pConnectedEdges.Size == 0) break; // No more edges, end of string.

							Core.IwVector3d uOriginalEdgeuseEdgeTangentAtVertex = new Core.IwVector3d();
							Core.IwVector3d uP = new Core.IwVector3d();
							pEdgeuse.NormalizedEvaluate((double)0.0, /*bParamIsArchLength:*/false,
								/*pofPosition:*/ref uOriginalEdgeuseEdgeTangentAtVertex, /*pofFirstDeriv:*/ref uP);

							bAdded = false;
							for (int k = 0; k < pConnectedEdges.Size; ++k)
							{
								Brep.IwEdgeuse candidate = pConnectedEdges[k].PrimaryEdgeuse;
								for (int l = 0; l < 2; ++l)
								{
									if (l == 1)
									{
										candidate = candidate.Mate;
									}

									if (candidate.Vertexuse.Vertex == pVertex)
									{
										double lfAngleRad;
										Core.IwVector3d vTangentAtCandidateVertex = new Core.IwVector3d();
										candidate.NormalizedEvaluate((double)0.0, false,
											/*rofPosition:*/ref uOriginalEdgeuseEdgeTangentAtVertex, /*rofFirstDeriv:*/ref vTangentAtCandidateVertex);
										// The candidate's derivative is reversed so it points back
										// into the vertex, which makes it comparable with uP.
										vTangentAtCandidateVertex = -vTangentAtCandidateVertex;
										vTangentAtCandidateVertex.AngleBetweenInRadians(uP, /*rlfAngleRad:*/out lfAngleRad);
										if (lfAngleRad < 0.05235987755982988) // 3 degrees.
										{
											pEdgeuse = candidate.Mate;
											// Getting back to the starting edge means the chain is
											// a closed loop, so the other end is not walked.
											if (pEdgeuse.Edge == pEdge)
											{
												bBreakout = true;
												break;
											}
											bAdded = true;
											rEdges.Add(pEdgeuse.Edge);
											rEdgeIndices.Add(pEdgeuse.Edge.UserIndex1);
											break;
										}
									}
								}
							}
						} while (!bBreakout && bAdded);
						if (bBreakout) break;
					}
				}
			}
		}

		/// <summary>
		/// Once we have the curves attributed we expect the tag to be definitive and unambiguous,
		/// otherwise the IwEdge version of this method might also be used.
		/// </summary>
		/// <param name="rCurves"></param>
		/// <param name="rbFound"></param>
		/// <param name="rlFoundIndex"></param>
		public void SelectCurve(Core.IwTArray<Curve.IwCurve> rCurves, bool rbFound, int rlFoundIndex)
		{
			rbFound = false;
			// Exactly one tag attribute is expected. With several, only the first is compared.
			if (m_rTagAttrs.Size != 1)
			{
				Core.IwAssert.Fails();
			}
			// rbFound and rlFoundIndex are value parameters, so the caller never sees these
			// results.
			for (int i = 0; i < rCurves.Size; ++i)
			{
				Core.IwTagAttribute pCandidateTag =
					(Core.IwTagAttribute)rCurves[i].FindAttribute(
						IW_ATTRIBUTE_TYPE_TAG);
				if (pCandidateTag == null)
				{
					continue;
				}

				bool bEqual = false;
				int lMatchQuality = 0;
				Core.IwTagAttribute pTag = m_rTagAttrs[0];
				pCandidateTag.MatchCheck(pTag,
					/*rbEqual:*/out bEqual, /*rlMatchQuality:*/out lMatchQuality);
				if (bEqual)
				{
					rbFound = true;
					rlFoundIndex = i;
					return;
				}
			}
		}

		public void SelectFaces(Brep.IwBrep cpBrep, Core.IwTArray<Brep.IwFace> rFaces,
			Core.IwTArray<int> rFaceIndices, out Brep.IwSelectionAuxData pOptAuxData)
		{
			rFaces.ReSet();
			rFaceIndices.ReSet();
			pOptAuxData = m_vAuxData;

			Core.IwTArray<Brep.IwFace> pFaces =
				new Core.IwTArray<Brep.IwFace>(256);
			cpBrep.GetFaces(pFaces);
			for (int i = 0; i < pFaces.Size; ++i)
			{
				Brep.IwFace pCandidateFace = pFaces[i];

				// Compare tags attributed to this face.
				if (m_eTagType == IwSelectionTagType.FacesByFaceTag)
				{
					Core.IwTagAttribute pCandidateTag =
						(Core.IwTagAttribute)pCandidateFace.FindAttribute(
							IW_ATTRIBUTE_TYPE_TAG);

					if (pCandidateTag != null) // Normal case will be to succeed here.
					{
						bool bEqual;
						int lMatchQuality;
						pCandidateTag.MatchCheck(m_rTagAttrs[0],
							/*rbEqual:*/out bEqual, /*rlMatchQuality:*/out lMatchQuality);
						if (bEqual)
						{
							rFaces.Add(pCandidateFace);
							rFaceIndices.Add(i);
						}
					}
				}

				// By ordinal we mean by the Nth face based on a generated tag, not the original's ordinal.
				if ((m_eTagType == IwSelectionTagType.FacesByOrdinal) &&
					(m_lAmbiguityOrdinal == i))
				{
					rFaces.Add(pCandidateFace);
					rFaceIndices.Add(i);
				}
			}
		}

		/// <summary>
		/// Tries the strongest tag first: for an edge, its own tag, then its side-face tags, then
		/// its index in the brep. For a face, its own tag, then its index. Each stage is kept only
		/// if selecting with it finds something.
		/// </summary>
		public void GenerateSelectionTag(Brep.IwBrep cpBrep, Core.IwTopology cpTopology,
			Brep.IwSelectionAuxData pOptAuxData)
		{
			m_vAuxData = pOptAuxData;

			Brep.IwEdge pEdge = cpTopology as Brep.IwEdge;
			if (pEdge != null) // IwEdge is selected.
			{
				Core.IwTArray<Brep.IwEdge> rEdges =
					new Core.IwTArray<Brep.IwEdge>(32);
				Core.IwTArray<int> rEdgeIndices =
					new Core.IwTArray<int>(32);
				Core.IwTArray<Brep.IwFace> rFaceArray =
					new Core.IwTArray<Brep.IwFace>(16);

				// ReSet clears old attributes, so each stage below starts from an empty list.
				ReSet();
				Core.IwTagAttribute pEdgeTagAttr =
					(Core.IwTagAttribute)pEdge.FindAttribute(
						IW_ATTRIBUTE_TYPE_TAG);
				if (pEdgeTagAttr != null)
				{
					m_eTagType = IwSelectionTagType.EdgesByEdgeTag;
					m_rTagAttrs.Add(pEdgeTagAttr);
					try
					{
						Brep.IwSelectionAuxData rOptAuxData = null;
						SelectEdges(cpBrep, rEdges, rEdgeIndices, /*rOptAuxData:*/out rOptAuxData,
							/*bPickLoop:*/false);
						if (rEdges.Size > 0)
						{
							// When the tag matches several edges, the position of this edge among
							// them is stored.
							SetAmbiguityOrdinal(pEdge, rEdges);
							// The edge's own attribute is swapped for a copy, so the tag owns what
							// it later disposes.
							m_rTagAttrs[0] = new Core.IwTagAttribute(pEdgeTagAttr);
							return;
						}
					}
					catch
					{
						m_rTagAttrs.ReSet();
					}
					m_rTagAttrs.ReSet();
				}

				// Reached when the edge has no tag or its own tag found nothing. The side-face
				// tags are collected from here.
				pEdge.GetFaces(rFaceArray);
				for (int i = 0; i < rFaceArray.Size; ++i)
				{
					Core.IwTagAttribute facetagattr =
						(Core.IwTagAttribute)rFaceArray[i].FindAttribute(
							IW_ATTRIBUTE_TYPE_TAG);
					if (facetagattr != null)
					{
						m_rTagAttrs.Add(facetagattr);
					}
				}

				if (m_rTagAttrs.Size > 0)
				{
					m_eTagType = IwSelectionTagType.EdgesBySideFacesTags;
					try
					{
						Brep.IwSelectionAuxData rOptAuxData = null;
						SelectEdges(cpBrep, rEdges, rEdgeIndices, /*rOptAuxData:*/out rOptAuxData,
							/*bPickLoop:*/false);
						if (rEdges.Size > 0)
						{
							try
							{
								SetAmbiguityOrdinal(pEdge, rEdges);
							}
							catch
							{
								m_rTagAttrs.ReSet();
								Core.IwAssert.Fails();
							}
							m_eTagType = IwSelectionTagType.EdgesBySideFacesTags;

							// By clearing attributes reversal is desirable, generating heterogenous face tags
							// When the attribute resulted from a CopyRev, face tags are not expected to reverse.
							for (int i = 0; i < m_rTagAttrs.Size; ++i)
							{
								// Replaced by copies for the same ownership reason as the edge-tag
								// case.
								m_rTagAttrs[i] = new Core.IwTagAttribute(m_rTagAttrs[i]);
							}
							return;
						}
					}
					catch
					{
						m_rTagAttrs.ReSet();
					}
				}
				else
				{
					// The last resort is the edge's index in the list, which only holds while the
					// edge order stays the same.
					cpBrep.GetEdges(rEdges);
					for (int i = 0; i < rEdges.Size; ++i)
					{
						if (rEdges[i] == pEdge)
						{
							m_eTagType = IwSelectionTagType.EdgesByOrdinal;
							m_lAmbiguityOrdinal = i;
							return;
						}
					}
				}
			}

			Brep.IwFace pFace = cpTopology as Brep.IwFace;
			if (pFace != null) // IwFace is selected.
			{
				Core.IwTArray<int> rFaceIndices =
					new Core.IwTArray<int>(32);
				Core.IwTArray<Brep.IwFace> rFaces =
					new Core.IwTArray<Brep.IwFace>(16);

				ReSet();
				Core.IwTagAttribute pFaceTagAttr =
					(Core.IwTagAttribute)pFace.FindAttribute(
						IW_ATTRIBUTE_TYPE_TAG);
				if (pFaceTagAttr != null)
				{
					m_eTagType = IwSelectionTagType.FacesByFaceTag;
					m_rTagAttrs.Add(pFaceTagAttr);
					try
					{
						Brep.IwSelectionAuxData rOptAuxData = null;
						SelectFaces(cpBrep, rFaces, rFaceIndices, /*rOptAuxData:*/out rOptAuxData);
						if (rFaces.Size > 0)
						{
							SetAmbiguityOrdinal(pFace, rFaces);
							m_rTagAttrs[0] = new Core.IwTagAttribute(pFaceTagAttr);
							return;
						}
					}
					catch
					{
						m_rTagAttrs.ReSet();
					}
					m_rTagAttrs.ReSet();
				}

				cpBrep.GetFaces(rFaces);
				for (int i = 0; i < rFaces.Size; ++i)
				{
					if (rFaces[i] == pFace)
					{
						m_eTagType = IwSelectionTagType.FacesByOrdinal;
						m_lAmbiguityOrdinal = i;
						return;
					}
				}
			}
			// Reached when the topology is neither an edge nor a face, or when no stage found it.
			Core.IwAssert.Message("IW - SELECTION - WARNING: Failed to generate a selection tag. Please contact support.");
			Core.IwAssert.Fails();
		}

		public void ReSet()
		{
			m_eTagType = IwSelectionTagType.None;
			// 99999999 is the shared "no value" marker checked by SelectEdges and
			// SetAmbiguityOrdinal.
			m_lNumPrimaryTags = 99999999;
			m_lAmbiguityOrdinal = 99999999;
			for (int i = 0; i < m_rTagAttrs.Size; ++i) m_rTagAttrs[i].Dispose();
			m_rTagAttrs.ReSet();
		}

		/// <summary>
		/// Stores the position of cpEdge in crEdges, which is the match list SelectEdges returned.
		/// The order of that list must not change between generating and selecting.
		/// </summary>
		public void SetAmbiguityOrdinal(Brep.IwEdge cpEdge, Core.IwTArray<Brep.IwEdge> crEdges)
		{
			// We attempt to set the ordinal in the list of edges that match the primary tags.
			m_lAmbiguityOrdinal = 99999999;
			if (crEdges.Size == 1)
			{
				if (crEdges[0] != cpEdge)
				{
					Core.IwAssert.Fails();
				}
				// Use bad_ordinal because there's no ambiguity to resolve.
				return;
			}
			for (int i = 0; i < crEdges.Size; ++i)
			{
				if (crEdges[i] == cpEdge)
				{
					m_lAmbiguityOrdinal = i;
					break;
				}
			}
			if (m_lAmbiguityOrdinal == 99999999)
			{
				Core.IwAssert.Fails();
			}
		}

		public void SetAmbiguityOrdinal(Brep.IwFace cpFace, Core.IwTArray<Brep.IwFace> crFaces)
		{
			// We attempt to set the ordinal in the list of faces that match the primary tags.
			m_lAmbiguityOrdinal = 99999999;
			if (crFaces.Size == 1)
			{
				if (crFaces[0] != cpFace)
				{
					Core.IwAssert.Fails();
				}
				// Use bad_ordinal because there's no ambiguity to resolve.
				return;
			}
			for (int i = 0; i < crFaces.Size; ++i)
			{
				if (crFaces[i] == cpFace)
				{
					m_lAmbiguityOrdinal = i;
					break;
				}
			}
			if (m_lAmbiguityOrdinal == 99999999)
			{
				Core.IwAssert.Fails();
			}
		}
	}
}
