using System;

namespace Teltazo.SolidsSharp.BrepOperations
{
  /*! @ingroup Brep
   * @brief Objects of this type can be added to a TArray and sorted. 
   * 
   * IwSortObject can be used to initialize an array with sortValue and sortObject.
   * 
   * */
  public class IwSortObject : IComparable<IwSortObject>
  {
    /// <summary>
    /// The only key used by CompareTo; the stored object plays no part in ordering.
    /// </summary>
    double m_sortValue;
    object m_sortObjObject;
    /// <summary>
    /// Creates an IwSortObject with the specified sort value which is contained in the specified 
    /// sort object.
    /// </summary>
    /// <param name="sortObj">The sort object.</param>
    /// <param name="sortValue">The sort value.</param>
    public IwSortObject(Object sortObj, double sortValue)
    {
      m_sortObjObject = sortObj;
      m_sortValue = sortValue;
    }
    /// <summary>
    /// Compares the current object with another object of the same type.
    /// </summary>
    /// <param name="that">An object to compare the current object with.</param>
    /// <returns>
    /// Less than zero, zero or greater than zero as the sort value of this object is less than,
    /// equal to or greater than that of the other object.
    /// </returns>
    public int CompareTo(IwSortObject that)
    {
      // Uses double.CompareTo, so NaN sorts before every other value and equal values compare as
      // zero.
      return this.m_sortValue.CompareTo(that.m_sortValue);
    }
  }

}
