namespace Teltazo.Imaging
{
    /// <summary>
    /// Fields from a Radiance header, filled by the reader; the defaults mean no gamma and no
    /// exposure given.
    /// </summary>
    public class RgbeHeader
    {
        public InfoFlags valid;  /* indicate which fields are valid */
        public char[] programtype = new char[16];  /* listed at beginning of file to identify it 
                               * after "#?".  Mostly obsolete, as most
                               * files have no "#?" */
        public float gamma;     /* image has already been gamma corrected with 
                               * given gamma.  (both RGB and data) */
        public float exposure;  /* a value of 1.0 in an image corcorresponds to
                               * <exposure> watts/steradian/m^2.
                               * (Watts humans can see are quite small so the
                               * exposure value is watts/steradian/m^2. It is
                               * also easier for a human to think of an image as
                               * as being a "picture" of a scene as being
                               * <exposure> times the radiance of the real
                               * scene.)
                               */

        public RgbeHeader()
        {
            // No field is marked valid yet, so gamma and exposure of 1 are neutral defaults.
            valid = 0;
            gamma = exposure = 1.0f;
            programtype[0] = '\0';
        }
    }

}
