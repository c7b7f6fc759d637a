/*
 * Defines a three-member mode enumeration with implicit values zero, one and two.
 */
namespace Teltazo.CoreBrep
{
    public enum BooleanModeType
    {
        /// <summary>
        /// Being first, this member is the enum's default value.
        /// </summary>
        Standard,
        CookieCutter,
        Imprinting
    }
}
