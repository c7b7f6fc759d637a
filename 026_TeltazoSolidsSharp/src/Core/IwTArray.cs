using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// A growable array. Size elements are in use out of a backing array of DataSize slots.
    /// The indexer returns the slot by reference, so a[i].x = ... writes into the array, and it
    /// is bounded only by the backing array, not by Size.
    /// </summary>
    [Serializable]
    public class IwTArray<T> : IwAObject, IEnumerable<T>
    {
        #region Fields and constructors
        /// <summary>
        /// The capacity of an array made without one.
        /// </summary>
        public const int DEFAULT_SIZE = 8;

        /// <summary>
        /// The backing array; slots past m_lSize are spare capacity.
        /// </summary>
        public T[] m_pData;

        /// <summary>
        /// The number of elements in use.
        /// </summary>
        protected int m_lSize;

        public IwTArray() : this(DEFAULT_SIZE)
        {
        }

        /// <summary>
        /// An empty array with room for dataSize elements.
        /// </summary>
        public IwTArray(int dataSize)
        {
            m_pData = new T[Math.Max(dataSize, 0)];
        }

        /// <summary>
        /// An array with room for dataSize elements of which the first numElements (default
        /// values) are in use.
        /// </summary>
        public IwTArray(int dataSize, int numElements) : this(Math.Max(dataSize, numElements))
        {
            m_lSize = numElements;
        }

        /// <summary>
        /// An array holding the elements of source in their order.
        /// </summary>
        public IwTArray(IEnumerable<T> source) : this(source is ICollection<T> c ? c.Count : source is IwTArray<T> a ? a.Size : DEFAULT_SIZE)
        {
            foreach (T element in source)
            {
                Add(element);
            }
        }
        #endregion

        #region Size and data
        /// <summary>
        /// The number of elements in use.
        /// </summary>
        public int Size
        {
            get { return m_lSize; }
        }

        /// <summary>
        /// The number of elements in use (as Size).
        /// </summary>
        public int Count
        {
            get { return m_lSize; }
        }

        /// <summary>
        /// The number of slots in the backing array.
        /// </summary>
        public int DataSize
        {
            get { return m_pData.Length; }
        }

        /// <summary>
        /// The backing array itself (its length is DataSize, not Size).
        /// </summary>
        public T[] DataArray
        {
            get { return m_pData; }
        }

        public ref T this[int index]
        {
            get { return ref m_pData[index]; }
        }

        public ref T this[uint index]
        {
            get { return ref m_pData[index]; }
        }

        public ref T FirstElement
        {
            get { return ref m_pData[0]; }
        }

        public ref T LastElement
        {
            get { return ref m_pData[m_lSize - 1]; }
        }

        public ref T NextToLastElement
        {
            get { return ref m_pData[m_lSize - 2]; }
        }

        public bool IsEmpty()
        {
            return m_lSize == 0;
        }

        /// <summary>
        /// Sets the number of elements in use, growing the backing array when needed. Elements
        /// that come into use keep what the backing array holds, so callers such as
        /// IwList.GetListObjects can write into DataArray first and then set the size; shrinking
        /// clears the slots it gives up (so they read as default when they come back) and keeps the
        /// capacity.
        /// </summary>
        public void SetSize(int size)
        {
            if (size > m_pData.Length)
            {
                Grow(size);
            }
            if (size < m_lSize)
            {
                Array.Clear(m_pData, size, m_lSize - size);
            }
            m_lSize = size;
        }

        /// <summary>
        /// Sets the number of elements in use and makes the backing array exactly that long.
        /// </summary>
        public void SetSizeExact(int size)
        {
            SetDataSize(size);
            SetSize(size);
        }

        /// <summary>
        /// Sets the length of the backing array; elements past it are dropped.
        /// </summary>
        public void SetDataSize(int dataSize)
        {
            if (dataSize != m_pData.Length)
            {
                Array.Resize(ref m_pData, dataSize);
            }
            m_lSize = Math.Min(m_lSize, dataSize);
        }

        /// <summary>
        /// Empties the array and keeps its capacity.
        /// </summary>
        public void ReSet()
        {
            Array.Clear(m_pData, 0, m_lSize);
            m_lSize = 0;
        }

        /// <summary>
        /// Empties the array (as ReSet).
        /// </summary>
        public void Clear()
        {
            ReSet();
        }

        private void Grow(int minimumSize)
        {
            Array.Resize(ref m_pData, Math.Max(minimumSize, Math.Max(2 * m_pData.Length, DEFAULT_SIZE)));
        }
        #endregion

        #region Adding
        public virtual void Add(T newElement)
        {
            if (m_lSize == m_pData.Length)
            {
                Grow(m_lSize + 1);
            }
            m_pData[m_lSize++] = newElement;
        }

        /// <summary>
        /// Adds the element unless it is already in the array; true when it was added.
        /// </summary>
        public bool AddUnique(T newElement)
        {
            if (DoesContainElement(newElement))
            {
                return false;
            }
            Add(newElement);
            return true;
        }

        public void AddToStart(T newElement)
        {
            InsertAt(0, newElement, 1);
        }

        public void Push(T newElement)
        {
            Add(newElement);
        }

        /// <summary>
        /// Adds the elements of source to the end; returns the index of the first one added.
        /// </summary>
        public int Append(IwTArray<T> source)
        {
            int start = m_lSize, count = source.m_lSize;
            if (start + count > m_pData.Length)
            {
                Grow(start + count);
            }
            Array.Copy(source.m_pData, 0, m_pData, start, count);
            m_lSize = start + count;
            return start;
        }

        /// <summary>
        /// Adds the elements of an array of another element type, each cast to the element type of
        /// this array (so each must be one); returns the index of the first one added.
        /// </summary>
        public int Append<V>(IwTArray<V> source)
        {
            return Append<T, V>(source);
        }

        /// <summary>
        /// Adds the elements of source cast to the element type U of this array (V may be a base
        /// type of U, and every element must then be a U); returns the index of the first one added.
        /// </summary>
        public int Append<U, V>(IwTArray<V> source) where U : T
        {
            int start = m_lSize;
            for (int i = 0; i < source.m_lSize; i++)
            {
                Add((T)(object)source.m_pData[i]);
            }
            return start;
        }

        /// <summary>
        /// Appends source and leaves the backing array exactly as long as the result.
        /// </summary>
        public int AppendExactSize(IwTArray<T> source)
        {
            SetDataSize(m_lSize + source.m_lSize);
            return Append(source);
        }

        /// <summary>
        /// Inserts count copies of newElement at index, moving the later elements up.
        /// </summary>
        public void InsertAt(int index, T newElement, int count = 1)
        {
            if (m_lSize + count > m_pData.Length)
            {
                Grow(m_lSize + count);
            }
            Array.Copy(m_pData, index, m_pData, index + count, m_lSize - index);
            Array.Fill(m_pData, newElement, index, count);
            m_lSize += count;
        }

        public T GetAt(int index)
        {
            return m_pData[index];
        }

        public void SetAt(int index, T newElement)
        {
            m_pData[index] = newElement;
        }

        /// <summary>
        /// The element at index taken modulo Size, so -1 is the last and Size the first.
        /// </summary>
        public T GetWithWrapAround(int index)
        {
            int i = index % m_lSize;
            return m_pData[i < 0 ? i + m_lSize : i];
        }

        /// <summary>
        /// Makes this array a copy of source.
        /// </summary>
        public void CopyFromFast(IwTArray<T> source)
        {
            if (source.m_lSize > m_pData.Length)
            {
                m_pData = new T[source.m_lSize];
            }
            else
            {
                Array.Clear(m_pData, 0, m_lSize);
            }
            Array.Copy(source.m_pData, m_pData, source.m_lSize);
            m_lSize = source.m_lSize;
        }

        /// <summary>
        /// Makes this array a copy of source (as CopyFromFast).
        /// </summary>
        public void Copy(IwTArray<T> source)
        {
            CopyFromFast(source);
        }

        /// <summary>
        /// Makes this array a copy of source's elements from start up to, not including, end.
        /// </summary>
        public void Copy(IwTArray<T> source, int start, int end)
        {
            int count = end - start;
            if (count > m_pData.Length)
            {
                m_pData = new T[count];
            }
            else
            {
                Array.Clear(m_pData, 0, m_lSize);
            }
            Array.Copy(source.m_pData, start, m_pData, 0, count);
            m_lSize = count;
        }
        #endregion

        #region Removing
        /// <summary>
        /// Removes count elements starting at index, moving the later elements down.
        /// </summary>
        public IwStatus RemoveAt(int index, int count = 1)
        {
            Array.Copy(m_pData, index + count, m_pData, index, m_lSize - index - count);
            Array.Clear(m_pData, m_lSize - count, count);
            m_lSize -= count;
            return IwStatus.Success;
        }

        /// <summary>
        /// Removes the first element; Error when the array is empty.
        /// </summary>
        public IwStatus RemoveFirst()
        {
            return m_lSize == 0 ? IwStatus.Error : RemoveAt(0, 1);
        }

        /// <summary>
        /// Removes the last element; Error when the array is empty.
        /// </summary>
        public IwStatus RemoveLast()
        {
            return m_lSize == 0 ? IwStatus.Error : RemoveAt(m_lSize - 1, 1);
        }

        /// <summary>
        /// Removes and returns the last element.
        /// </summary>
        public T PopLastElement()
        {
            T last = m_pData[m_lSize - 1];
            RemoveAt(m_lSize - 1, 1);
            return last;
        }

        /// <summary>
        /// Takes the last element off; false (and the default value) when the array is empty.
        /// </summary>
        public bool Pop(out T element)
        {
            if (m_lSize == 0)
            {
                element = default(T);
                return false;
            }
            element = PopLastElement();
            return true;
        }

        /// <summary>
        /// Removes the first occurrence of the element; true when one was found.
        /// </summary>
        public bool RemoveElement(T elementToRemove)
        {
            if (!FindElement(elementToRemove, out int index))
            {
                return false;
            }
            RemoveAt(index, 1);
            return true;
        }

        /// <summary>
        /// Disposes every element that is IDisposable, then empties the array.
        /// </summary>
        public void DisposeContents()
        {
            for (int i = 0; i < m_lSize; i++)
            {
                (m_pData[i] as IDisposable)?.Dispose();
            }
            ReSet();
        }

        /// <summary>
        /// Disposes every element that is IDisposable, then empties the array (as DisposeContents();
        /// U names the disposable type callers expect).
        /// </summary>
        public void DisposeContents<U>() where U : IDisposable
        {
            DisposeContents();
        }

        /// <summary>
        /// Drops the contents; the array stays usable and empty.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!IsDisposed && disposing)
            {
                m_pData = Array.Empty<T>();
                m_lSize = 0;
            }
            base.Dispose(disposing);
        }
        #endregion

        #region Searching
        /// <summary>
        /// Finds the first element equal to elementToFind; foundIndex is -1 when there is none.
        /// </summary>
        public bool FindElement(T elementToFind, out int foundIndex)
        {
            foundIndex = Array.IndexOf(m_pData, elementToFind, 0, m_lSize);
            return foundIndex >= 0;
        }

        public bool DoesContainElement(T testElement)
        {
            return Array.IndexOf(m_pData, testElement, 0, m_lSize) >= 0;
        }

        /// <summary>
        /// Looks the element up in usedElements (element to index), which is rebuilt from the
        /// array only when its Count differs from Size; rebuilding skips null elements and keeps the
        /// first index of a repeated element.
        /// </summary>
        public bool DoesContainElement(T testElement, Dictionary<T, int> usedElements)
        {
            if (usedElements.Count != m_lSize)
            {
                usedElements.Clear();
                for (int i = 0; i < m_lSize; i++)
                {
                    if (m_pData[i] != null && !usedElements.ContainsKey(m_pData[i])) usedElements.Add(m_pData[i], i);
                }
            }
            return usedElements.ContainsKey(testElement);
        }

        public bool Contains(T testElement)
        {
            return DoesContainElement(testElement);
        }

        /// <summary>
        /// Refills commonElements with the elements of this array (in order, repeats kept) that
        /// other also holds.
        /// </summary>
        public void FindCommonElements(IwTArray<T> other, IwTArray<T> commonElements)
        {
            commonElements.ReSet();
            for (int i = 0; i < m_lSize; i++)
            {
                if (other.DoesContainElement(m_pData[i]))
                {
                    commonElements.Add(m_pData[i]);
                }
            }
        }

        /// <summary>
        /// A new array of the elements of this array that other also holds.
        /// </summary>
        public IwTArray<T> SetIntersection(IwTArray<T> other)
        {
            IwTArray<T> common = new IwTArray<T>();
            FindCommonElements(other, common);
            return common;
        }

        /// <summary>
        /// Each element once for every time it occurs after its first occurrence.
        /// </summary>
        public IwTArray<T> FindDuplicates()
        {
            IwTArray<T> duplicates = new IwTArray<T>();
            HashSet<T> seen = new HashSet<T>();
            for (int i = 0; i < m_lSize; i++)
            {
                if (!seen.Add(m_pData[i]))
                {
                    duplicates.Add(m_pData[i]);
                }
            }
            return duplicates;
        }
        #endregion

        #region Reordering
        public void ReverseArray()
        {
            Array.Reverse(m_pData, 0, m_lSize);
        }

        /// <summary>
        /// Reverses the elements from start up to (not including) end.
        /// </summary>
        public void ReverseArray(int start, int end)
        {
            Array.Reverse(m_pData, start, end - start);
        }

        /// <summary>
        /// Rotates the elements so that the one at index comes first.
        /// </summary>
        public void RotateArray(int index)
        {
            if (m_lSize == 0)
            {
                return;
            }
            index = ((index % m_lSize) + m_lSize) % m_lSize;
            Array.Reverse(m_pData, 0, index);
            Array.Reverse(m_pData, index, m_lSize - index);
            Array.Reverse(m_pData, 0, m_lSize);
        }

        /// <summary>
        /// Reads the array as rows of rowLength elements and transposes that grid in place.
        /// </summary>
        public void Transpose(int rowLength)
        {
            int rows = m_lSize / rowLength;
            T[] copy = CreateArrayCopy();
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < rowLength; j++)
                {
                    m_pData[j * rows + i] = copy[i * rowLength + j];
                }
            }
        }

        /// <summary>
        /// Sorts this array by the values in keys (one per element), sorting keys with it.
        /// Equal keys keep their order.
        /// </summary>
        public void BubbleSortAscending(IwTArray<double> keys)
        {
            for (int pass = m_lSize - 1; pass > 0; pass--)
            {
                for (int i = 0; i < pass; i++)
                {
                    if (keys.m_pData[i] > keys.m_pData[i + 1])
                    {
                        (keys.m_pData[i], keys.m_pData[i + 1]) = (keys.m_pData[i + 1], keys.m_pData[i]);
                        (m_pData[i], m_pData[i + 1]) = (m_pData[i + 1], m_pData[i]);
                    }
                }
            }
        }
        #endregion

        #region Conversion and enumeration
        /// <summary>
        /// A new plain array of the Size elements.
        /// </summary>
        public T[] CreateArrayCopy()
        {
            T[] copy = new T[m_lSize];
            Array.Copy(m_pData, copy, m_lSize);
            return copy;
        }

        public HashSet<T> CreateHashSet()
        {
            HashSet<T> set = new HashSet<T>(m_lSize);
            for (int i = 0; i < m_lSize; i++)
            {
                set.Add(m_pData[i]);
            }
            return set;
        }

        /// <summary>
        /// Walks the elements by index, reading Size at each step, so elements may be added or
        /// removed while walking.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < m_lSize; i++)
            {
                yield return m_pData[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("IwTArray Size={0}, DataSize={1} \n", Size, DataSize);
            for (int i = 0, arraysize = Math.Min(Size, 7); i < arraysize; ++i)
            {
                sb.AppendFormat("[{0}] = {1}, \n", i, m_pData[i]);
            }
            return sb.ToString();
        }
        #endregion
    }
}
