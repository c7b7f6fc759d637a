using System;

using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// Creates a summary of IwCurveInterval.
    /// </summary>
    public class IwCurveInterval : IwAObject
    {
        /// <summary>
        /// An interval on a curve with a classification at its start, middle and end. It can be
        /// linked to a mate interval on another curve and to its owning curve class.
        /// </summary>
        private IwCurveInterval m_pMateInterval;    ///> The interval I share boundary with, but belongs to another curve

        private IwCurveClass m_pOwningCurveClass;   ///> Backpointer to the owning IwCurveClass

        public IwExtent1d Interval;

        public IwPointClass StartPointClass;            ///> The point class at the start
        public IwPointClass MidPointClass;              ///> The point class at the middle
        public IwPointClass EndPointClass;              ///> The point class at the end

        #region Constructors

        /// <summary>
        /// Null constructor
        /// </summary>
        public IwCurveInterval()
        {
        }

        /// <summary>
        /// Construct with interval
        /// </summary>
        /// <param name="crInterval"></param>
        public IwCurveInterval(IwExtent1d crInterval)
        {
            Interval = crInterval;
        }


        // Copy Constructor
        public IwCurveInterval(IwCurveInterval source)
        {
            // Copies the interval and the three point classes. The mate interval and owning curve
            // class are not copied.
            Interval = source.Interval;
            StartPointClass = source.StartPointClass;
            MidPointClass = source.MidPointClass;
            EndPointClass = source.EndPointClass;
        }

        #endregion Constructors

        #region Properties

        public IwCurveInterval MateInterval
        {
            set { m_pMateInterval = value; }
            get { return m_pMateInterval; }
        }

        public IwCurveClass OwningCurveClass
        {
            set { m_pOwningCurveClass = value; }
            get { return m_pOwningCurveClass; }
        }

        #endregion Properties

        #region Public Methods

        /// <summary>
        /// Returns a string representation of this object.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // All three point classes must be set, or dereferencing their PointClass fails.
            return String.Format(Messages.CurveIntervalToString,
                NodeNumber,
                Interval.Min, Interval.Max,
                StartPointClass.PointClass,
                MidPointClass.PointClass,
                EndPointClass.PointClass);
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Calculates the bounding box for this interval.
        /// </summary>
        private void CalculateIntervalBBox()
        {
        }

        #endregion Private Methods
    }
}
