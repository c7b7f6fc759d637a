/*
 * Holds a percentage number exactly as given and compares instances by that number. ToString
 * appends " %", so 50 prints as "50 %".
 */
using System;

namespace Teltazo.SolidsSharp.Core
{
    [Serializable]
    public struct Percent : IComparable
    {
        private double m_percentValue;

        public double PercentValue
        {
            get => m_percentValue;
            set => m_percentValue = value;
        }

        public int CompareTo(object otherPercent)
        {
            // The unboxing cast throws InvalidCastException for other types and
            // NullReferenceException for null.
            Percent percent = (Percent)otherPercent;
            return this.PercentValue.CompareTo(percent.PercentValue);
        }

		public Percent(double  percent)
		{
			m_percentValue = percent;
        }

        public void Set(double percent)
        {
            PercentValue = percent;
        }

        public override string ToString()
        {
            string tempString = PercentValue.ToString();
            tempString += " %";
            return tempString;
        }
    }
}
