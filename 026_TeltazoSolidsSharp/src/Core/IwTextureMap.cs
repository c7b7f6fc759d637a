/*
 * Describes one texture map of a material: the image file's bytes held in memory, the image size,
 * how the map is used, and optional MTL-style settings such as bump multiplier, clamp, origin,
 * scale and turbulence. The string constructor loads the whole file into MemStreamOfFile and then
 * scans the same string, split on spaces, for option flags. It records success both in the
 * instance's IsValid and in the static ValidConstruction, which all instances share. ToString
 * writes the file name followed by a fixed description for each option that has a value.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Teltazo.SolidsSharp.Core
    {
    [Serializable]
    [PersistedContract("psiw.solidsharp.core.iwtexturemap", 1)]
    public class IwTextureMap : IwAObject
        {
        /// <summary>
        /// This field is excluded from serialization; the default constructor and the
        /// successful-load path of the string constructor set it to -1, and a missing file leaves
        /// it at 0.
        /// </summary>
        [System.NonSerialized]
        private int m_textureID;
        public int textureID { get { return m_textureID; } set { m_textureID = value; } }

        /// <summary>
        /// Holds the whole file read by the string constructor, rewound to position 0; it stays
        /// null when the file does not exist.
        /// </summary>
        [field: PersistedField(1)]
        public MemoryStream MemStreamOfFile { get; set; }
        [PersistedField(2)]
        public int width;
        [PersistedField(3)]
        public int height;

        [PersistedField(4)]
        public String Name;
        [PersistedField(5)]
        public IwTextureAlphaSource alphaSource;
        [PersistedField(6)]
        public IwTextureMapType textureMapType;
        [PersistedField(7)]
        public IwTextureUse textureUse;

        [PersistedField(8)]
        public String FileName;

        [PersistedField(9)]
        public double? bm;  // Bump map multipier
        [PersistedField(10)]
        public double? boost;  // Mip-map boost level
        [PersistedField(11)]
        public bool? cc;  // Color Correction on or off
        [PersistedField(12)]
        public bool? clamp;  // Texure clamp on or off
        [PersistedField(13)]
        public bool? blendu;
        [PersistedField(14)]
        public bool? blendv;
        [PersistedField(15)]
        public char? imfchan;  //Channel for imf bump map specification r, g, b, l, z, or m
        [PersistedField(16)]
        public IwVector2d? mm;  // Color curve adjustment
        [PersistedField(17)]
        public IwVector3d? origin;  // pattern location
        [PersistedField(18)]
        public IwVector3d? scale;  // pattern size
        [PersistedField(19)]
        public IwVector3d? turbulence;  // Perterbation of texture
        [PersistedField(20)]
        public double? textres; //Requested texturei size x pixels by x pixels
        [PersistedField(21)]
        public IwVector3d? rotation;
        [PersistedField(22)]
        public bool? swapuv;

        /// <summary>
        /// Static and shared by every instance: each string construction sets it to false first and
        /// to true only after the whole parse succeeds. It therefore reflects only the most recent
        /// construction, and concurrent constructions overwrite each other's result.
        /// </summary>
        public static bool ValidConstruction = true;
        /// <summary>
        /// True when this map was read from its file and its options parsed (what
        /// ValidConstruction tells of the latest construction only).
        /// </summary>
        [field: PersistedField(23)]
        public bool IsValid { get; private set; }
        /// <summary>
        /// An empty map with the defaults the file constructor starts from, for callers that fill
        /// the fields themselves (material files read back from JSON).
        /// </summary>
        public IwTextureMap()
            {
            // textureMapType and alphaSource are left at their enum defaults here.
            textureUse = IwTextureUse.Standard;
            textureID = -1;
            rotation = new IwVector3d(0, 0, 0);
            swapuv = false;
            }

        /// <summary>
        /// Loads the file named by mtlFileString and then parses options from that same string. If
        /// the file is missing, it returns at once with every field at its type default (textureID
        /// 0, rotation null) and IsValid false. Any exception while reading or parsing, including a
        /// flag at the end with too few values after it, lands in the catch; IsValid then stays
        /// false and the fields already set keep their values.
        /// </summary>
        public IwTextureMap(string mtlFileString)
            {
            ValidConstruction = false;
            if (File.Exists(mtlFileString) == false)
                {
                return;
                }
            try
                {
                MemStreamOfFile = null;
                // The file is copied whole into memory and closed, and the copy is rewound to
                // position 0 so that readers of MemStreamOfFile start at the first byte.
                System.IO.FileStream file = new System.IO.FileStream(mtlFileString, FileMode.Open, FileAccess.Read);
                MemoryStream tempStream = new MemoryStream();
                file.CopyTo(tempStream);
                tempStream.Flush();
                tempStream.Position = 0;
                file.Dispose();
                MemStreamOfFile = tempStream;

                // Every option is reset before parsing, so a flag absent from the string leaves
                // its field null.
                textureUse = IwTextureUse.Standard;
                textureMapType = IwTextureMapType.None;
                alphaSource = IwTextureAlphaSource.None;
                textureID = -1;
                Name = null;
                FileName = null;
                bm = null;
                boost = null;
                cc = null;
                clamp = null;
                blendu = null;
                blendv = null;
                imfchan = null;
                mm = null;
                origin = null;
                scale = null;
                turbulence = null;
                textres = null;
                rotation = new IwVector3d(0, 0, 0);
                swapuv = false;
                Char[] delims = new Char[] { ' ' };
                // The split is on single spaces, so two spaces in a row produce an empty token,
                // which matches no flag.
                string[] valueStringArray = mtlFileString.Split(delims);
                IwVector3d tempVector3d = new IwVector3d();
                IwVector2d tempVector2d = new IwVector2d();
                double tempDouble = 0.0;
                bool tempBool = true;
                // Each recognised flag consumes its values by moving i past them; e.g. the tokens
                // "-s 2 3 4" set scale to (2, 3, 4) and move i forward by 3.
                for (int i = 0; i < valueStringArray.Length; ++i)
                    {
                    if (valueStringArray[i] == "-bm")
                        {
                        // When a value does not parse, IwAssert.Fails is called and the field is
                        // still set, to the 0 that TryParse leaves in its out argument.
                        if (!double.TryParse(valueStringArray[i + 1], out tempDouble))
                            {
                            IwAssert.Fails();
                            }
                        ++i;
                        bm = tempDouble;
                        continue;
                        }
                    if (valueStringArray[i] == "-boost")
                        {
                        if (!double.TryParse(valueStringArray[i + 1], out tempDouble))
                            {
                            IwAssert.Fails();
                            }
                        ++i;
                        boost = tempDouble;
                        continue;
                        }
                    if (valueStringArray[i] == "-texres")
                        {
                        if (!double.TryParse(valueStringArray[i + 1], out tempDouble))
                            {
                            IwAssert.Fails();
                            }
                        ++i;
                        textres = tempDouble;
                        continue;
                        }
                    if (valueStringArray[i] == "-cc")
                        {
                        // bool.TryParse accepts only the words true or false in any letter case,
                        // so a value such as 1 fails to parse and stores false.
                        if (!bool.TryParse(valueStringArray[i + 1], out tempBool))
                            {
                            IwAssert.Fails();
                            }
                        ++i;
                        cc = tempBool;
                        continue;
                        }
                    if (valueStringArray[i] == "-clamp")
                        {
                        if (!bool.TryParse(valueStringArray[i + 1], out tempBool))
                            {
                            IwAssert.Fails();
                            }
                        ++i;
                        clamp = tempBool;
                        continue;
                        }
                    if (valueStringArray[i] == "-clamp")
                        {
                        if (!bool.TryParse(valueStringArray[i + 1], out tempBool))
                            {
                            IwAssert.Fails();
                            }
                        ++i;
                        clamp = tempBool;
                        continue;
                        }
                    if (valueStringArray[i] == "-blendu")
                        {
                        if (!bool.TryParse(valueStringArray[i + 1], out tempBool))
                            {
                            IwAssert.Fails();
                            }
                        ++i;
                        blendu = tempBool;
                        continue;
                        }
                    if (valueStringArray[i] == "-blendv")
                        {
                        if (!bool.TryParse(valueStringArray[i + 1], out tempBool))
                            {
                            IwAssert.Fails();
                            }
                        ++i;
                        blendv = tempBool;
                        continue;
                        }
                    if (valueStringArray[i] == "-imfchan")
                        {
                        char tempChar;
                        // char.TryParse succeeds only on a token of exactly one character, such as
                        // r or z.
                        if (!char.TryParse(valueStringArray[i + 1], out tempChar))
                            {
                            IwAssert.Fails();
                            }
                        ++i;
                        imfchan = tempChar;
                        continue;
                        }
                    if (valueStringArray[i] == "-mm")
                        {
                        if (!double.TryParse(valueStringArray[i + 1], out tempVector2d.x))
                            {
                            IwAssert.Fails();
                            }
                        if (!double.TryParse(valueStringArray[i + 2], out tempVector2d.y))
                            {
                            IwAssert.Fails();
                            }
                        i += 2;
                        mm = tempVector2d;
                        continue;
                        }
                    if (valueStringArray[i] == "-o")
                        {
                        // tempVector3d is a struct (it is used as IwVector3d?), so assigning it to
                        // origin, scale or turbulence stores a copy; reusing it for the next flag
                        // leaves the earlier field unchanged.
                        if (!double.TryParse(valueStringArray[i + 1], out tempVector3d.x))
                            {
                            IwAssert.Fails();
                            }
                        if (!double.TryParse(valueStringArray[i + 2], out tempVector3d.y))
                            {
                            IwAssert.Fails();
                            }
                        if (!double.TryParse(valueStringArray[i + 3], out tempVector3d.z))
                            {
                            IwAssert.Fails();
                            }
                        i += 3;
                        origin = tempVector3d;
                        continue;
                        }
                    if (valueStringArray[i] == "-s")
                        {
                        if (!double.TryParse(valueStringArray[i + 1], out tempVector3d.x))
                            {
                            IwAssert.Fails();
                            }
                        if (!double.TryParse(valueStringArray[i + 2], out tempVector3d.y))
                            {
                            IwAssert.Fails();
                            }
                        if (!double.TryParse(valueStringArray[i + 3], out tempVector3d.z))
                            {
                            IwAssert.Fails();
                            }
                        i += 3;
                        scale = tempVector3d;
                        continue;
                        }
                    if (valueStringArray[i] == "-t")
                        {
                        if (!double.TryParse(valueStringArray[i + 1], out tempVector3d.x))
                            {
                            IwAssert.Fails();
                            }
                        if (!double.TryParse(valueStringArray[i + 2], out tempVector3d.y))
                            {
                            IwAssert.Fails();
                            }
                        if (!double.TryParse(valueStringArray[i + 3], out tempVector3d.z))
                            {
                            IwAssert.Fails();
                            }
                        i += 3;
                        turbulence = tempVector3d;
                        continue;
                        }
                    // Reached for every token that is not a recognised flag, and it stores the
                    // full input string, not the token.
                    FileName = mtlFileString;
                    }
                // Both flags are set only when every token was processed without an exception.
                ValidConstruction = true;
                IsValid = true;
                }
            catch
                {
                // The exception is discarded; IsValid stays false, and MemStreamOfFile may already
                // hold the file.
                ValidConstruction = false;
                }
            }

        /// <summary>
        /// Strips only leading space characters, not tabs; e.g. "  map a.png" becomes "map a.png",
        /// an all-space string becomes empty, and a null argument throws when Length is read.
        /// </summary>
        static public string RemoveLeadingSpaces(string origString)
            {
            string tempString = origString;
            while (tempString.Length > 0 && tempString[0] == ' ')
                {
                tempString = tempString.Remove(0, 1);
                }
            return tempString;
            }

        /// <summary>
        /// Writes a "map" line with FileName, then one fixed explanatory text for each option that
        /// has a value. The format strings contain no placeholder, so the option's own value is not
        /// printed. The bm, boost and cc texts end without a line break, so they run on into the
        /// next entry. rotation and swapuv are not written.
        /// </summary>
        public override string ToString()
            {
            StringBuilder tempString = new StringBuilder();
            tempString.AppendFormat("map {0} \r\n", FileName);
            if (bm.HasValue)
                tempString.AppendFormat("\t Multiplies the base value of height channel when bump mapping. Note: This property is a now replaced by trimmed.bump.bm. New users should use the map_ bump multiplier instead.  DEFAULT VALUE map_bump 1 0 0", bm.Value);
            if (boost.HasValue)
                tempString.AppendFormat("\t Increases initial map sampling rate allowing Depth channel to display more detail.DEFAULT VALUE: map_bump 1 0 0 -boost 0.0.  ", boost.Value);
            if (cc.HasValue)
                tempString.AppendFormat("\t Enable or disable the color correction. For now this will only affect color textures. 1=on or 0=off. DEFAULT VALUE map_bump 1 0 0 -cc 0.  ", cc.Value);
            if (clamp.HasValue)
                tempString.AppendFormat("\t Enables or disables the texture clamp function. Textures wrap when Texture clamp is off. 1=on or 0=off DEFAULT VALUE map_bump 1 0 0 -clamp 0\r\n", clamp.Value);
            if (blendu.HasValue)
                tempString.AppendFormat("\t Enable/Disable horizontal (u direction) texture blending at the boarder of a texture. 1=on or 0=off DEFAULT VALUE map_bump 1 0 0 -blendu 0.\r\n", blendu.Value);
            if (blendv.HasValue)
                tempString.AppendFormat("\t Enable/Disable vertical (v direction) texture blending at the boarder of a texture. 1=on or 0=off DEFAULT VALUE map_bump 1 0 0 -blendv 0\r\n", blendv.Value);
            if (imfchan.HasValue)
                tempString.AppendFormat("\t Create channel to imfchan where imfchan must be r, g, b, l, z, or m. Not supported in map_Ka. DEFAULT VALUE map_bump 1 0 0 -imfchan l\r\n", imfchan.Value);
            if (mm.HasValue)
                tempString.AppendFormat("\t Modifies color curve by mapping input range to output range.  For example base value 0 with gain value 1.0 maps a input range 0 to 1 to some output range. DEFAULT VALUE map_bump 1 0 0 -mm 0 0\r\n", mm.Value);
            if (origin.HasValue)
                tempString.AppendFormat("\t Creates 3 dimensional origin offset where the origin is (0,0,0). DEFAULT VALUE map_bump 0.0 0 0.0 0 0 0 0  \r\n", origin.Value);
            if (scale.HasValue)
                tempString.AppendFormat("\t Scale the height channel when bump mapping.  The texture is scaled about the origin. DEFAULT VALUE map_bump 1 0 0 -s 1 1 1\r\n", scale.Value);
            if (turbulence.HasValue)
                tempString.AppendFormat("\t Texture value variance. Turbulence modifies the texture sampling resulting in the variation in the resulting bump values. DEFAULT VALUE map_bump 1 0 0 -t 0 0 0 \r\n", turbulence.Value);
            if (textres.HasValue)
                tempString.AppendFormat("\t Emits a texture resolution of x_size by x_size.  x_size must be 64, 128, 256, 512, 1024, or 2048. This map statement must come before the map that is being specified.  DEFAULT VALUE map_bump 1 0 0 -texres 64\r\n", textres.Value);
            return tempString.ToString();
            }
        }
    }
