/*
 * Wraps one reflected member of a command mode together with its UICommandAttribute: either a
 * method, run without arguments, or a property, set to a value. Each Execute overload acts only on
 * its own kind of member and does nothing when that member is null.
 */
using Avalonia.Animation.Easings;
using Avalonia.Input;
using Teltazo.SolidsSharp.Core;
using System.Reflection;

namespace Teltazo.VPGATopLevelObjects
{
    public class SubCommand
    {
        PropertyInfo property;
        public PropertyInfo Property
        {
            get => property;
            set => property = value;
        }

        MethodInfo method;
        public MethodInfo Method
        {
            get => method;
            set => method = value;
        }

        UICommandAttribute command;

        public UICommandAttribute Command
        {
            get => command;
        }

        public SubCommand(MethodInfo method, UICommandAttribute command)
        {
            this.method = method;
            this.command = command;
        }

        public void Execute(AbstractTopLevelCommandMode commandMode)
        {
            if(method != null)
            {
                // Invokes the method on the given commandMode instance with no arguments.
                method.Invoke(commandMode, null);
            }
        }

        public void Execute(AbstractTopLevelCommandMode commandMode, object value)
        {
            if (property != null)
            {
                property.SetValue(commandMode, value);
            }
        }

        public SubCommand(PropertyInfo property, UICommandAttribute command)
        {
            this.property = property;
            this.command = command;
        }
    }
}
