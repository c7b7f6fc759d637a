/*
 * A XAML markup extension that resolves nested type names written as Outer+Inner, which the base
 * TypeExtension lookup is not relied on to handle.
 */
using System;
using System.Windows;
using System.Windows.Markup;

namespace Teltazo.VPGATopLevelObjects
{
    public class Type2Extension : TypeExtension
    {
        public Type2Extension()
        {
        }

        public Type2Extension(string typeName)
        {
            TypeName = typeName;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var typeResolver = (IXamlTypeResolver)serviceProvider.GetService(typeof(IXamlTypeResolver));
            // With no plus sign the name goes straight to the XAML resolver; otherwise only the
            // outer part is resolved there.
            int plusIndex = TypeName.IndexOf('+');
            if (plusIndex < 0)
            {
                return typeResolver.Resolve(TypeName);
            }
            Type outerType = typeResolver.Resolve(TypeName.Substring(0, plusIndex));
            // The nested type is looked up in the outer type's assembly by full name. Example:
            // local:Outer+Inner resolves local:Outer, then looks up Namespace.Outer+Inner.
            return outerType.Assembly.GetType(outerType.FullName + "+" + TypeName.Substring(plusIndex + 1));
        }
    }
}
