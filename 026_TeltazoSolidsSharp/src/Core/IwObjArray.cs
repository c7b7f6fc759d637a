using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;

namespace Teltazo.SolidsSharp.Core
{
    [Serializable]
    [Teltazo.SolidsSharp.Core.Persistence.PersistedContract(
        "psiw.solidsharp.core.iwobjarray", 1)]
    public class IwObjArray : IwTArray<IwAObject>, System.Collections.Generic.IEnumerable<IwAObject>
    {
        #region Constructors
        public IwObjArray()
        {
        }

        /// <summary>
        /// Initialize a dynamic array with size.
        /// </summary>
        public IwObjArray(int dataSize) :
            base(dataSize)
        {
        }

        public IwObjArray(int dataSize, int numElements) :
            base(dataSize, numElements)
        {
        }

        /// <summary>
        ///	Copy Constructor     
        /// </summary>
        /// <param name="source"></param>
        public IwObjArray(IwObjArray source)
        {
            Append(source);
        }

        // Implementation of IEnumerable<T>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
        /// <summary>
        /// Every element is cast to T, and an element of another type throws InvalidCastException
        /// partway through the copy.
        /// </summary>
        public IwTArray<T> CreateTypedArray<T>() where T : IwAObject
        {
            IwTArray<T> theArray = new IwTArray<T>();
            foreach (IwAObject element in this)
            {
                T properElement = (T)element;
                theArray.Add(properElement);
            }
            return theArray;
        }
        /// <summary>
        /// Set all entries to an object. 
        /// </summary>
        public void SetAll(IwAObject newElement)
        {
            // Every slot gets the same reference, so DisposeContents would call Dispose on that
            // object once per slot.
            for (int i = 0; i < Size; ++i)
                DataArray[i] = newElement;
        }

        /// <summary>
        /// Get a single entry in the array.
        /// </summary>
        public IwAObject GetAt(int index)
        {
            // The index is bounded only by the backing array's length, not by Size.
            return (DataArray[index]);
        }

        /// <summary>
        /// Set a single entry in the array to an object. 
        /// </summary>
        public void SetAt(int index, IwAObject newElement)
        {
            // Only index ≥ Size is reported here. A negative index reaches DataArray and throws
            // from the array itself.
            if (index >= Size)
                IwAssert.Fails();          // Should just terminate - something wrong

            DataArray[index] = newElement;
        }

        public void Add(IwAObject newElement)
        {
            base.Add(newElement);
        }

        /// <summary>
        /// sets array to string at debug level.
        /// </summary> 
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("IwTArray Size={0}, DataSize={1} \n", Size, DataSize);
            // Lists at most the first 7 entries. Each entry's ToString is called, so a null entry
            // throws NullReferenceException.
            for (int i = 0, arraysize = Math.Min(Size, 7); i < arraysize; ++i)
            {
                sb.AppendFormat("[{0}] = {1}, \n", i, DataArray[i].ToString());
            }
            return sb.ToString();
        }
        /// <summary>
        /// sets array to string at debug level.
        /// </summary> 
        public override string ToStringDetailed(int mode)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("IwObjArray Size={0}, DataSize={1} \n", Size, DataSize);
            for (int i = 0; i < Size; ++i)
            {
                sb.AppendFormat(" {0}, ", DataArray[i].ToString());
                sb.AppendLine();
            }
            return sb.ToString();
        }


        /// <summary>
        /// Append another array to this one
        /// </summary>        
        public int Append(IwTArray<IwAObject> source)
        {
            return base.Append(source);
        }
        /// <summary>
        /// delete all the data
        /// </summary>
        public void DisposeContents()
        {
            // Null entries are skipped, and every non-null entry is disposed before ReSet runs.
            foreach (IwAObject obj in this)
            {
                if (obj != null) obj.Dispose();
            }
            ReSet();
        }

        /// <summary>
        /// Find out if this array already has the given element.
        /// </summary>
        public bool DoesContainElement(IwAObject testElement)
        {
            int foundIndex;
            if (FindElement(testElement, out foundIndex) == true)
                return true;
            else
                return false;
        }
        /// <summary>
        /// The dictionary is rebuilt only when its Count differs from Size. One with the same count
        /// but other contents is used as is. Rebuilding skips null entries and keeps the first
        /// index of a duplicate entry.
        /// </summary>
        public bool DoesContainElement(IwAObject testElement, Dictionary<IwAObject, int> usedElements)
        {
            // if our hashTable is a diferent size correct it  - moved to account for changes in size of underlying array
            if (usedElements.Count != Size)
            {
                usedElements.Clear();
                for (int i = 0; i < Size; ++i)
                {
                    if (this[i] != null && !usedElements.ContainsKey(this[i])) usedElements.Add(this[i], i);
                }
            }


            if (usedElements.ContainsKey(testElement)) return (true);
            else return (false);



        }


        /// <summary>
        /// Copy the contents of an array to this array.
        /// number of elements will be the same as source
        /// </summary>
        public void Copy(IwTArray<IwAObject> source)
        {
            // The element references are copied with Array.Copy, so both arrays share the same
            // objects.
            SetSize(source.Size);
            Array.Copy(source.DataArray, DataArray, source.Size);
        }

        /// <summary>
        /// Copy from given index of another array into this array beginning at 0;
        /// </summary>
        public void Copy(IwTArray<IwAObject> source, int startIndex, int numElements)
        {
            // Source elements startIndex through startIndex+numElements−1 land at positions 0
            // through numElements−1. A range past the end of source's backing array throws.
            SetSize(numElements);
            for (int i = 0; i < numElements; ++i)
                DataArray[i] = source.DataArray[startIndex + i];
        }

        /// <summary>
        /// Insert an element into the array - move others up.
        /// </summary>
        public void InsertAt(int index, IwAObject newElement, int count)
        {
            base.InsertAt(index, newElement, count);
        }

        public void InsertAt(int index, IwAObject newElement)
        {
            InsertAt(index, newElement, 1);
        }

        /// <summary>
        /// Find is looking for a pointer to the same location
        /// as the pointer given.
        /// </summary>
        public bool FindElement(IwAObject elementToFind, out int foundIndex)
        {
            return base.FindElement(elementToFind, out foundIndex);
        }

        public bool RemoveElement(IwAObject elementToRemove)
        {
            return base.RemoveElement(elementToRemove);
        }

        public bool AddUnique(IwAObject newElement)
        {
            return base.AddUnique(newElement);
        }

    }
}
