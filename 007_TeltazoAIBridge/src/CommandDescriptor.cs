using System.Collections.Generic;

namespace Teltazo.AIBridge
{
    /// <summary>
    /// What the catalog tells a caller about one executable command: its id, the CLR class behind
    /// it and the parameters it accepts.
    /// </summary>
    public sealed class CommandDescriptor
    {
        public string Id { get; set; }

        public string ClrTypeName { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public string Category { get; set; }

        public List<ParameterDescriptor> Parameters { get; set; } = new List<ParameterDescriptor>();
    }

    /// <summary>
    /// One parameter of a command, as read from the command property's ParamAttribute.
    /// </summary>
    public sealed class ParameterDescriptor
    {
        public string Name { get; set; }

        public string Title { get; set; }

        public string ToolTip { get; set; }

        /// <summary>
        /// distance, angle, percent, bool, string, number, enum or object.
        /// </summary>
        public string Kind { get; set; }

        public string ClrType { get; set; }

        /// <summary>
        /// Unit name for distance and angle kinds (a DistanceUnits / AngleUnits name), else null.
        /// </summary>
        public string Units { get; set; }

        public object Default { get; set; }

        public object Min { get; set; }

        public object Max { get; set; }

        public object Inc { get; set; }

        public int TabOrder { get; set; }

        public bool ReadOnly { get; set; }

        public bool UiOnly { get; set; }

        /// <summary>
        /// Stays null unless the parameter is an enum.
        /// </summary>
        public string[] EnumValues { get; set; }
    }
}
