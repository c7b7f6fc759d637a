
/*
 * Small value types and drawing helpers: IwInt3d holds three integers reached by index,
 * IwContinuityPair holds a lower and an upper continuity type reached by index 0 and 1, and
 * GfxShortcuts forwards static calls to Gfx.
 */
namespace Teltazo.SolidsSharp.Core
{
    //! An integral vector of three elements. Replacement for IwVector3i.
    public struct IwInt3d
    {
        //! Set all values in the constructor
        public IwInt3d(int first, int second, int third)
        {
            m_i0 = first;
            m_i1 = second;
            m_i2 = third;
        }

        /// <summary>
        /// Index 0, 1 and 2 map to m_i0, m_i1 and m_i2. Any other index asserts; the getter then
        /// falls back to m_i0 and the setter changes nothing.
        /// </summary>
        public int this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0:
                        return m_i0;
                    case 1:
                        return m_i1;
                    case 2:
                        return m_i2;
                    default:
                        IwAssert.Fails();
                        return m_i0;
                }
            }
            set
            {
                switch (index)
                {
                    case 0:
                        m_i0 = value;
                        break;
                    case 1:
                        m_i1 = value;
                        break;
                    case 2:
                        m_i2 = value;
                        break;
                    default:
                        IwAssert.Fails();
                        break;
                }
            }
        }

        #region Members

        public int m_i0;
        public int m_i1;
        public int m_i2;

        #endregion
    };

    //! A pair of continuity types
    public struct IwContinuityPair
    {
        /// <summary>
        /// Index 0 is the lower type and 1 the upper; any other index asserts, after which a read
        /// returns m_lower and a write is ignored.
        /// </summary>
        public IwContinuityType this[int index]
        {
            get
            {
                if (index == 0)
                    return m_lower;
                else if (index == 1)
                    return m_upper;
                else
                {
                    IwAssert.Fails();
                    return m_lower;
                }
            }
            set
            {
                if (index == 0)
                    m_lower = value;
                else if (index == 1)
                    m_upper = value;
                else
                {
                    IwAssert.Fails();
                }
            }
        }
        #region Members

        ///! Lower continuity type.
        private IwContinuityType m_lower;

        ///! Upper continuity type.
        private IwContinuityType m_upper;

        #endregion
    };

    public class GfxShortcuts
    {
        /// <summary>
        /// Show and Draw pass false to Gfx, while the colour and view helpers forward with no
        /// arguments.
        /// </summary>
        public static void Show()
        {
            Gfx.Show(false);
        }

        //erase the draw on the screen/graphics window
        public static void Erase()
        {
            Gfx.Erase();
        }

        public static void Draw()
        {
            Gfx.Draw(false);
        }

        //set the draw colour
        public static void Red()
        {
            Gfx.Red();
        }

        public static void Cyan()
        {
            Gfx.Cyan();
        }

        public static void Yellow()
        {
            Gfx.Yellow();
        }

        public static void Black()
        {
            Gfx.Black();
        }

        public static void Green()
        {
            Gfx.Green();
        }

        public static void Blue()
        {
            Gfx.Blue();
        }

        public static void Purple()
        {
            Gfx.Purple();
        }

        public static void ZoomAll()
        {
            Gfx.ZoomAll();
        }
    }
}
