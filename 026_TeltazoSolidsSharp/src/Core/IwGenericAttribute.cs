using System;

namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// An attribute of any id that only holds the generic elements (longs, doubles and
	/// characters) it was made from, e.g. an attribute read from a database whose class is not
	/// known to the reader.
	/// </summary>
	[Serializable]
	public class IwGenericAttribute : IwAttribute
	{
		private int[] m_alLongs;
		private double[] m_adDoubles;
		private char[] m_acChars;

		/// <summary>
		/// Constructs the attribute from copies of the given elements (null arrays mean none).
		/// </summary>
		/// <param name="lAttributeId">The attribute id.</param>
		/// <param name="eBehavior">The behaviour.</param>
		/// <param name="crLongs">The long elements.</param>
		/// <param name="crDoubles">The double elements.</param>
		/// <param name="crChars">The character elements.</param>
		public IwGenericAttribute(int lAttributeId, IwAttributeBehaviorType eBehavior,
			IwTArray<int> crLongs, IwTArray<double> crDoubles, IwTArray<char> crChars)
			: base(lAttributeId, eBehavior)
		{
			m_alLongs = ToArray(crLongs);
			m_adDoubles = ToArray(crDoubles);
			m_acChars = ToArray(crChars);
		}
		/// <summary>
		/// Copy constructor.
		/// </summary>
		/// <param name="original">The attribute to copy.</param>
		public IwGenericAttribute(IwGenericAttribute original) : base(original)
		{
			m_alLongs = (int[])original.m_alLongs.Clone();
			m_adDoubles = (double[])original.m_adDoubles.Clone();
			m_acChars = (char[])original.m_acChars.Clone();
		}
		private static T[] ToArray<T>(IwTArray<T> crArray)
		{
			int lSize = crArray == null ? 0 : crArray.Size;
			T[] aResult = new T[lSize];
			for (int i = 0; i < lSize; i++)
			{
				aResult[i] = crArray[i];
			}
			return aResult;
		}
		/// <summary>
		/// The character elements as a string.
		/// </summary>
		/// <returns>The string.</returns>
		public string GetString()
		{
			return new string(m_acChars);
		}
		/// <inheritdoc/>
		public override IwAttribute MakeCopy()
		{
			return new IwGenericAttribute(this);
		}
		/// <inheritdoc/>
		public override int NumberOfLongElements
		{
			get
			{
				return m_alLongs.Length;
			}
		}
		/// <inheritdoc/>
		public override int NumberOfDoubleElements
		{
			get
			{
				return m_adDoubles.Length;
			}
		}
		/// <inheritdoc/>
		public override int NumberOfCharacterElements
		{
			get
			{
				return m_acChars.Length;
			}
		}
		/// <inheritdoc/>
		public override int[] LongElementsAddress
		{
			get
			{
				return m_alLongs;
			}
		}
		/// <inheritdoc/>
		public override double[] DoubleElementsAddress
		{
			get
			{
				return m_adDoubles;
			}
		}
		/// <inheritdoc/>
		public override char[] CharacterElementsAddress
		{
			get
			{
				return m_acChars;
			}
		}
	}
}
