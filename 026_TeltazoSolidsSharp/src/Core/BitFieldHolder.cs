/*
 * Holds one static integer, starting at zero, that all code shares through the internal
 * ProductBitFields property; instances carry no state of their own.
 */
namespace Teltazo.SolidsSharp.Core
{
    class BitFieldHolder
    {
        public BitFieldHolder()
        {
        }

        static int m_productBitFields = 0;


        internal static int ProductBitFields
        {
            get
            {
                return m_productBitFields;
            }
            set
            {
                m_productBitFields = value; ;
            }
        }
    }
}
