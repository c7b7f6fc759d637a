/*
 * Converts enum values to and from display text, which is a field's DescriptionAttribute text if
 * it has one and otherwise its enum name. The constructor stores a deferred query pairing each
 * defined value with that text. ConvertFrom searches that query case-insensitively and passes
 * anything unmatched to the base EnumConverter.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Teltazo.SolidsSharp.Brep
{
    public class EnumTypeConverter : EnumConverter
    {
        //**Default constructor used in FunctionExMembers
        public EnumTypeConverter(Type enumType)
            : base(enumType)
        {
            // The query is deferred, so GetDisplayName runs again for the values scanned each time
            // ConvertFrom enumerates it.
            bos = from object enumObject in Enum.GetValues(enumType)
                           select Enumerator(enumObject);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            // Only non-null enum values bound for string get display text; every other case goes
            // to the base converter.
            if ((destinationType == typeof(string) && (value != null)) && value.GetType().IsEnum)
            {
                return GetDisplayName(value);
            }
            else
            {
                return base.ConvertTo(context, culture, value, destinationType);
            }
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string)
            {
                //linq query for enum mapper
                EnumMapper em = bos.FirstOrDefault(mapper => string.Compare(GetDisplayName(mapper.Enum), (string)value, true, culture) == 0);
                // A string matching no display text falls through to the base converter, which
                // tries it as an enum name.
                if (em != null)
                    return em.Enum;
            }

            return base.ConvertFrom(context, culture, value);
        }

        public string GetDisplayName(object enumValue)
        {
            DescriptionAttribute den = EnumType.GetField(enumValue.ToString()).GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault() as DescriptionAttribute;
            if (den != null)
            {
                return den.Description;
            }
            else
            {
                return Enum.GetName(EnumType, enumValue);
            }
        }

        public String[] GetDisplayNamesArray()
        {
            // Results keep Enum.GetValues order, so index i matches value i there.
            Array display = Enum.GetValues(this.EnumType);

            String[] s = new String[display.Length];
            for (int i = 0; i < display.Length; i++)
            {
                s[i] = GetDisplayName(display.GetValue(i));
            }

            return s;
        }

        //linq select
        private EnumMapper Enumerator(object e)  { return new EnumMapper(e, GetDisplayName(e)); }

        IEnumerable<EnumMapper>  bos;
    }
}
