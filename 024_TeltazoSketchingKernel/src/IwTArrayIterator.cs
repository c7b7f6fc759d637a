using Teltazo.SolidsSharp.Core;

namespace Teltazo.SketchingKernel
{
    /// <summary>
    /// Walks an IwTArray from its first element: MoveNext steps on and says whether Current is valid.
    /// </summary>
    public class IwTArrayIterator<T>
    {
        private readonly IwTArray<T> m_array;
        private int m_index = -1;

        public IwTArrayIterator(IwTArray<T> array)
        {
            m_array = array;
        }

        public T Current => m_array[m_index];

        public bool MoveNext()
        {
            if (m_array == null || m_index + 1 >= m_array.Count)
                return false;
            m_index++;
            return true;
        }
    }
}
