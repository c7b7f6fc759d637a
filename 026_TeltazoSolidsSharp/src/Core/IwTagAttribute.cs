using System;
using System.Collections.Generic;
namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// This attribute is designed for objects not directly participating in the overall solid modeling database.
	/// Client data of this type is also not directly or individually transform save or restorable.
	/// Solid modeling may allow it to become attached to autonomous objects that then may be transform saved or restored.
	/// </summary>
	[Serializable]
	[PersistedContract("psiw.solidsharp.core.iwtagattribute", 1)]
	public class IwTagAttribute : IwAttribute
	{
	//#region Constants

	// Types
		// No type
		public const int IW_TI_UNDEFINED						= 0;
		// Generator
		public const int IW_TI_GENERATOR_CURVE					= 1;
		// SweepCurve index step
		public const int IW_TI_SWEEP_STEP_DELTA					= 100000;
		/// <summary>
		/// Type values 1, 2 and 3 lie well below the sweep markers and step delta, so they do not
		/// collide with those offsets.
		/// </summary>
		public const int IW_TI_ORDINAL							= 2;
		// Sweep markers
		public const int IW_TI_START_OF_SWEEP					= -100000;
		/// <summary>
		/// The two sweep markers are negative, so they sort below every non-negative ID in
		/// RangeCheck comparisons.
		/// </summary>
		public const int IW_TI_END_OF_SWEEP						= -200000;
		// Operation - stored in the first element of the first tag on all elements of the union solid
		public const int IW_TI_COMBO_OPERATION					= 100000;
		// Face
		public const int IW_TI_INTERSECTION_EDGES				= 3;
		// Attribute id under which tags are attached to edges, faces and curves
		public const int TagEdgeIdentifier						= 106;

	//#endregion

	//#region Constructors/Destructors

		/// <summary>
		/// Copy constructor.
		/// </summary>
		/// <param name="original" type="IwTagAttribute">
		///		<para>
		///    	Tag attribute to be copied.
		///		</para>
		/// </param>
		public IwTagAttribute
		(
			IwTagAttribute			original
		)
		:
			base(original)
		{
			// All eight long fields and the three GUIDs are copied, so the copy round-trips through
			// LongElementsAddress and GuidElementsAddress with identical values.
			m_lPrimaryID						= original.m_lPrimaryID;
			m_lPrimaryOrdinal					= original.m_lPrimaryOrdinal;
			m_lSecondaryIDType					= original.m_lSecondaryIDType;
			m_lSecondaryID						= original.m_lSecondaryID;
			m_lSecondaryOrdinal					= original.m_lSecondaryOrdinal;
			m_lThirdIDType						= original.m_lThirdIDType;
			m_lThirdID							= original.m_lThirdID;
			m_lThirdOrdinal						= original.m_lThirdOrdinal;
			m_gPrimaryGUID						= original.m_gPrimaryGUID;
			m_gSecondaryGUID					= original.m_gSecondaryGUID;
			m_gThirdGUID						= original.m_gThirdGUID;
		}

		/// <summary>
		/// Full constructor.
		/// </summary>
		/// <param name="attributeId" type="int">
		///		<para>
		///    	Type used by attribute management functions.
		///		</para>
		/// </param>
		/// <param name="lPrimaryID" type="int">
		///		<para>
		///    	Objective being referenced.
		///		</para>
		/// </param>
		/// <param name="lPrimaryOrdinal" type="int">
		///		<para>
		///    	Step number.
		///		</para>
		/// </param>
		/// <param name="lSecondaryIDType" type="int">
		///		<para>
		///    	Subobjective being referenced.
		///		</para>
		/// </param>
		/// <param name="lSecondaryID" type="int">
		///		<para>
		///    	Step number.
		///		</para>
		/// </param>
		/// <param name="lSecondaryOrdinal" type="int">
		///		<para>
		///    	Step number.
		///		</para>
		/// </param>
		/// <param name="lThirdIDType" type="int">
		///		<para>
		///    	Subobjective action being referenced.
		///		</para>
		/// </param>
		/// <param name="lThirdID" type="int">
		///		<para>
		///    	Step number.
		///		</para>
		/// </param>
		/// <param name="lThirdOrdinal" type="int">
		///		<para>
		///    	Step number.
		///		</para>
		/// </param>
		/// <param name="behavior" type="IwAttributeBehaviorType">
		///		<para>
		///    	Copy behavior of the attribute.
		///		</para>
		/// </param>
		public IwTagAttribute
		(
			int						attributeId,
			int						lPrimaryID,
			int						lPrimaryOrdinal,
			int						lSecondaryIDType,
			int						lSecondaryID,
			int						lSecondaryOrdinal,
			int						lThirdIDType,
			int						lThirdID,
			int						lThirdOrdinal,
			IwAttributeBehaviorType	behavior		// Must be NOCOPY
		)
		:
			base (attributeId, behavior)
		{
			// Fields are stored exactly as given with no range checks. Zero values later act as
			// wildcards when this tag is used as range or match criteria.
			m_lPrimaryID						= lPrimaryID;
			m_lPrimaryOrdinal					= lPrimaryOrdinal;
			m_lSecondaryIDType					= lSecondaryIDType;
			m_lSecondaryID						= lSecondaryID;
			m_lSecondaryOrdinal					= lSecondaryOrdinal;
			m_lThirdIDType						= lThirdIDType;
			m_lThirdID							= lThirdID;
			m_lThirdOrdinal						= lThirdOrdinal;
		}

		/// <summary>
		/// Sketch emulation convenience constructor.
		/// </summary>
		/// <param name="attributeId" type="int">
		///		<para>
		///    	Type used by attribute management functions.
		///		</para>
		/// </param>
		/// <param name="lPrimaryID" type="int">
		///		<para>
		///    	Objective being referenced.
		///		</para>
		/// </param>
		/// <param name="lPrimaryOrdinal" type="int">
		///		<para>
		///    	Step number.
		///		</para>
		/// </param>
		public IwTagAttribute
		(
			int				attributeId,
			int				lPrimaryID,
			int				lPrimaryOrdinal
		)
		:
			base (attributeId, IwAttributeBehaviorType.Copy)
		{
			// Secondary and third fields stay 0, so as criteria this tag matches on primary ID and
			// ordinal only.
			m_lPrimaryID						= lPrimaryID;
			m_lPrimaryOrdinal					= lPrimaryOrdinal;
		}

		/// <summary>
		/// Tag naming an object by its GUID: the primary ID holds the tag type, the primary ordinal
		/// the index of the piece within that object. Attached under <see cref="TagEdgeIdentifier"/>.
		/// </summary>
		public IwTagAttribute
		(
			int				lTagType,
			Guid			primaryGUID,
			int				lPrimaryOrdinal
		)
		:
			this (TagEdgeIdentifier, lTagType, lPrimaryOrdinal)
		{
			m_gPrimaryGUID						= primaryGUID;
		}

		/// <summary>
		/// GUID tag with a secondary level: the secondary ID type and GUID name the sub-object
		/// (for example the SubD face a brep face came from).
		/// </summary>
		public IwTagAttribute
		(
			int				lTagType,
			Guid			primaryGUID,
			int				lPrimaryOrdinal,
			int				lSecondaryIDType,
			Guid			secondaryGUID
		)
		:
			this (lTagType, primaryGUID, lPrimaryOrdinal)
		{
			m_lSecondaryIDType					= lSecondaryIDType;
			m_gSecondaryGUID					= secondaryGUID;
		}

		/// <summary>
		/// Tag naming a whole object by its GUID (primary ordinal 0).
		/// </summary>
		public IwTagAttribute
		(
			int				lTagType,
			Guid			primaryGUID
		)
		:
			this (lTagType, primaryGUID, 0)
		{
		}

		/// <summary>
		/// Tag types held in the primary ID.
		/// </summary>
		public static class TypeTag
		{
			/// <summary>
			/// The object was made by the command whose GUID the tag holds.
			/// </summary>
			public const int CreatedBy = 40;
		}

	//#endregion

	//#region Methods

	// Subclass:IwAttribute
		/// <summary>
		/// Returns the exact number of long elements this instance type requires in order to serialize.
		/// </summary>
		public override int NumberOfLongElements
		{
			// This count must equal the length of the array built by LongElementsAddress.
			get { return 8; }
		}

		/// <summary>
		/// Returns the exact number of double elements this instance type requires in order to serialize.
		/// </summary>
		public override int NumberOfDoubleElements
		{
			get { return 0; }
		}

		/// <summary>
		/// Returns the exact number of character elements this instance type requires in order to serialize.
		/// </summary>
		public override int NumberOfCharacterElements
		{
			get { return 0; }
		}

		/// <summary>
		/// Returns a reference to a block of memory from which the subclass can recover the state of a newly instantiated instance after load->attribute of the boundary representation model in which they were created.
		/// It is assumed the subclass implementing this method knows how to allocate the memory with sufficient
		/// capacity to set up the instance.
		/// </summary>
		public override int[] LongElementsAddress
		{
			// A new array is built on each call, so writing to it does not change the tag. The
			// order of elements here is the serialized layout.
			get { return new int[]{
				m_lPrimaryID,
				m_lPrimaryOrdinal,
				m_lSecondaryIDType,
				m_lSecondaryID,
				m_lSecondaryOrdinal,
				m_lThirdIDType,
				m_lThirdID,
				m_lThirdOrdinal
			};
			}
		}

		/// <summary>
		/// Returns a reference to a block of memory from which the subclass can recover the state of a newly instantiated instance after load->attribute of the boundary representation model in which they were created.
		/// It is assumed the subclass implementing this method knows how to allocate the memory with sufficient
		/// capacity to set up the instance.
		/// </summary>
		public override double[] DoubleElementsAddress
		{
			// Null matches the zero count declared by NumberOfDoubleElements.
			get { return null; }
		}

		/// <summary>
		/// Returns a reference to a block of memory from which the subclass can recover the state of a newly instantiated instance after load->attribute of the boundary representation model in which they were created.
		/// It is assumed the subclass implementing this method knows how to allocate the memory with sufficient
		/// capacity to set up the instance.
		/// </summary>
		public override char[] CharacterElementsAddress
		{
			get { return null; }
		}

		/// <summary>
		/// The three GUIDs (primary, secondary, third) of the tag.
		/// </summary>
		public override int NumberOfGuidElements
		{
			get { return 3; }
		}

		/// <summary>
		/// A new array on each call, in the order primary, secondary, third.
		/// </summary>
		public override Guid[] GuidElementsAddress
		{
			get { return new Guid[] { m_gPrimaryGUID, m_gSecondaryGUID, m_gThirdGUID }; }
		}

		/// <summary>
		/// Type of the primary tag (held in the primary ID).
		/// </summary>
		public int FirstTagType
		{
			get { return m_lPrimaryID; }
		}

		/// <summary>
		/// GUID of the object the primary tag names.
		/// </summary>
		public Guid FirstGUID
		{
			get { return m_gPrimaryGUID; }
		}

		/// <summary>
		/// Index of the piece within the object the primary tag names.
		/// </summary>
		public int FirstOrdinal
		{
			get { return m_lPrimaryOrdinal; }
		}

		/// <summary>
		/// Index of the piece within the object the secondary tag names.
		/// </summary>
		public int SecondOrdinal
		{
			get { return m_lSecondaryOrdinal; }
		}

		/// <summary>
		/// Nests the tag inside a new primary tag: the secondary level moves to the third (the old
		/// third is dropped), the primary to the secondary, and the primary becomes the given GUID,
		/// ordinal and tag type.
		/// </summary>
		public void AddNestingToTag(Guid guid, int lOrdinal, int lTagType)
		{
			m_lThirdIDType						= m_lSecondaryIDType;
			m_lThirdID							= m_lSecondaryID;
			m_lThirdOrdinal						= m_lSecondaryOrdinal;
			m_gThirdGUID						= m_gSecondaryGUID;
			m_lSecondaryIDType					= m_lPrimaryID;
			m_lSecondaryID						= 0;
			m_lSecondaryOrdinal					= m_lPrimaryOrdinal;
			m_gSecondaryGUID					= m_gPrimaryGUID;
			m_lPrimaryID						= lTagType;
			m_lPrimaryOrdinal					= lOrdinal;
			m_gPrimaryGUID						= guid;
		}

		/// <summary>
		/// True when every ID, ordinal and GUID of the two tags is equal.
		/// </summary>
		public bool DoTagsMatch(IwTagAttribute other)
		{
			return other != null &&
				m_lPrimaryID == other.m_lPrimaryID && m_lPrimaryOrdinal == other.m_lPrimaryOrdinal &&
				m_lSecondaryIDType == other.m_lSecondaryIDType && m_lSecondaryID == other.m_lSecondaryID &&
				m_lSecondaryOrdinal == other.m_lSecondaryOrdinal && m_lThirdIDType == other.m_lThirdIDType &&
				m_lThirdID == other.m_lThirdID && m_lThirdOrdinal == other.m_lThirdOrdinal &&
				m_gPrimaryGUID == other.m_gPrimaryGUID && m_gSecondaryGUID == other.m_gSecondaryGUID &&
				m_gThirdGUID == other.m_gThirdGUID;
		}

		/// <summary>
		/// Replaces each GUID of the tag that the map holds by the GUID it maps to.
		/// </summary>
		public void UpdateGuids(Dictionary<Guid, Guid> guidMap)
		{
			if (guidMap.TryGetValue(m_gPrimaryGUID, out Guid g1)) m_gPrimaryGUID = g1;
			if (guidMap.TryGetValue(m_gSecondaryGUID, out Guid g2)) m_gSecondaryGUID = g2;
			if (guidMap.TryGetValue(m_gThirdGUID, out Guid g3)) m_gThirdGUID = g3;
		}

		/// <summary>
		/// The copy made through the copy constructor carries over all eight tag fields and the three GUIDs.
		/// </summary>
		public override IwAttribute MakeCopy()
		{
			return new IwTagAttribute(
				this
			);
		}

		/// <summary>
		/// Test to see if this tag is between start and end criteria.
		/// </summary>
		/// <param name="rStart" type="IwTagAttribute">
		///		<para>
		///    	Starting criteria.
		///		</para>
		/// </param>
		/// <param name="rEnd" type="IwTagAttribute">
		///		<para>
		///    	Ending criteria.
		///		</para>
		/// </param>
		/// <param name="rbIsInRange" type="bool">
		///		<para>
		///    	True if in range.
		///		</para>
		/// </param>
		/// <param name="rlSelectionStatus" type="int">
		///		<para>
		///    	Pass fail status of individual elements.
		///		</para>
		/// </param>
		public void RangeCheck
		(
			IwTagAttribute				rStart,
			IwTagAttribute				rEnd,
			out bool						rbIsInRange,
			out int						rlSelectionStatus
		)
		{
			rbIsInRange							= false;
			rlSelectionStatus					= 0;
			// Primary ID is always compared, never treated as a wildcard, and both bounds are
			// inclusive. The out status is left at 0 on every path.
			if (m_lPrimaryID < rStart.m_lPrimaryID || m_lPrimaryID > rEnd.m_lPrimaryID)
			{
				return;
			}
			// A zero in a start criterion field means "any", so that level is skipped. Only rStart
			// decides the wildcard; rEnd supplies the upper bound alone.
			if (rStart.m_lPrimaryOrdinal != 0)
			{
				if (m_lPrimaryOrdinal < rStart.m_lPrimaryOrdinal || m_lPrimaryOrdinal > rEnd.m_lPrimaryOrdinal)
				{
					return;
				}
			}
			// Secondary ID and ordinal are tested only when the start criterion names a secondary
			// type. A tag with secondary fields set still passes against criteria whose secondary
			// type is 0.
			if (rStart.m_lSecondaryIDType != 0)
			{
				if (rStart.m_lSecondaryID != 0)
				{
					if (m_lSecondaryID < rStart.m_lSecondaryID || m_lSecondaryID > rEnd.m_lSecondaryID)
					{
						return;
					}
				}
				if (rStart.m_lSecondaryOrdinal != 0)
				{
					if (m_lSecondaryOrdinal < rStart.m_lSecondaryOrdinal || m_lSecondaryOrdinal > rEnd.m_lSecondaryOrdinal)
					{
						return;
					}
				}
			}
			// The third level follows the same rule as the secondary level. It is gated by
			// rStart's third type, and zero ID or ordinal values in rStart are ignored.
			if (rStart.m_lThirdIDType != 0)
			{
				if (rStart.m_lThirdID != 0)
				{
					if (m_lThirdID < rStart.m_lThirdID || m_lThirdID > rEnd.m_lThirdID)
					{
						return;
					}
				}
				if (rStart.m_lThirdOrdinal != 0)
				{
					if (m_lThirdOrdinal < rStart.m_lThirdOrdinal || m_lThirdOrdinal > rEnd.m_lThirdOrdinal)
					{
						return;
					}
				}
			}
			// Reached only when every level that was tested fell inside its inclusive range.
			rbIsInRange							= true;
		}

		/// <summary>
		/// Test to see if this tag matches the criteria.
		/// </summary>
		/// <param name="rTag" type="IwTagAttribute">
		///		<para>
		///    	Criteria.
		///		</para>
		/// </param>
		/// <param name="rbIsMatch" type="bool">
		///		<para>
		///    	True if matches.
		///		</para>
		/// </param>
		/// <param name="rlSelectionStatus" type="int">
		///		<para>
		///    	Pass fail status of individual elements.
		///		</para>
		/// </param>
		public void MatchCheck
		(
			IwTagAttribute				rTag,
			out bool						rbIsMatch,
			out int						rlSelectionStatus
		)
		{
			rbIsMatch							= false;
			rlSelectionStatus					= 0;
			// Primary ID must match exactly even when it is 0. All other fields act as wildcards
			// when the criterion holds 0.
			if (m_lPrimaryID != rTag.m_lPrimaryID)
			{
				return;
			}
			if (rTag.m_lPrimaryOrdinal != 0 && m_lPrimaryOrdinal != rTag.m_lPrimaryOrdinal)
			{
				return;
			}
			// With a criterion secondary type of 0, this tag's secondary fields are never looked
			// at.
			if (rTag.m_lSecondaryIDType != 0)
			{
				if (rTag.m_lSecondaryID != 0 && m_lSecondaryID != rTag.m_lSecondaryID)
				{
					return;
				}
				if (rTag.m_lSecondaryOrdinal != 0 && m_lSecondaryOrdinal != rTag.m_lSecondaryOrdinal)
				{
					return;
				}
			}
			if (rTag.m_lThirdIDType != 0)
			{
				if (rTag.m_lThirdID != 0 && m_lThirdID != rTag.m_lThirdID)
				{
					return;
				}
				if (rTag.m_lThirdOrdinal != 0 && m_lThirdOrdinal != rTag.m_lThirdOrdinal)
				{
					return;
				}
			}
			// The out status stays 0 whether or not the tag matches.
			rbIsMatch							= true;
		}


	//#endregion

	//#region Fields

		[PersistedField(1)]
		public int							m_lPrimaryID;
		[PersistedField(2)]
		public int							m_lPrimaryOrdinal;
		[PersistedField(3)]
		public int							m_lSecondaryIDType;
		[PersistedField(4)]
		public int							m_lSecondaryID;
		[PersistedField(5)]
		public int							m_lSecondaryOrdinal;
		[PersistedField(6)]
		public int							m_lThirdIDType;
		[PersistedField(7)]
		public int							m_lThirdID;
		[PersistedField(8)]
		public int							m_lThirdOrdinal;
		[PersistedField(9)]
		public Guid							m_gPrimaryGUID;
		[PersistedField(10)]
		public Guid							m_gSecondaryGUID;
		[PersistedField(11)]
		public Guid							m_gThirdGUID;

	//#endregion
	}
}
