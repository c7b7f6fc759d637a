using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Runtime.CompilerServices;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using System.Runtime.InteropServices;

namespace Teltazo.SolidsSharp.Core

{
    /// <summary>
    /// A parameter that stores a value of a type specified in the class parameter TYPE.
    /// Types are TYPE.Angle and TYPE.Distance, or  types supported by System.ComponentModel.TypeConverter.
    /// The value is stored internally as it was created or set.
    /// Converion occurs only when the .Value member is accessed.
    /// </summary>
	[Serializable]
	public class ParameterTyped<TYPE> : Parameter
    {
        /// <summary>
        /// The registered .NET type used by this parameter.
		/// For enum parameters, resolve by name (iw asm & type) using the possession of a enum member
		/// E.g. typeof(ParameterTemplates.AddMode).AssemblyQualifiedName;
		/// IMPORTANT: Be aware that different projects may actually have different asm names such as 
		/// "SolidsSharp.Core" or "SolidsSharp.Core.Externals".
		/// 
		/// For distance or angle, there may be multiple cases, so make sure to write 
		/// some code to handle this corerctly. (search for ParameterTemplates.Profile.OffsetProc)
        /// </summary>
        static public Type UnderlyingType { get; private set; }

        static ParameterTyped()
        {
            UnderlyingType = typeof(TYPE);
        }

        public ParameterTyped()
        { }

        /// <summary>
        /// The parameter's underlying value.
        /// </summary>
        public TYPE Value
        {
			get
			{
				return (TYPE)base.Value;
			}
			set
			{
				base.Value = value;
			}
        }

        /// <summary>
        /// Return a debug string for the parameter.
        /// </summary>
        /// <returns>
        /// Debug string.
        /// </returns>
        public override string ToString() { return "Value = " + Value.ToString() + " UnderlyingType = " + UnderlyingType.ToString(); }

        /// <summary>
        /// Write a parameter to the Iwns file. Overrides the base class.
        /// </summary>
        /// <param name="db">
        /// Output serializer.
        /// </param>
        public override void WriteParameterToDB(IwDatabaseIO db)
        {
            if (db.SchemaRegistry != null && UnderlyingType.IsEnum)
            {
                PersistedValueCodec.ValidateEnum(UnderlyingType, Value);
                db.WriteInt((int)ParameterTypeType.Enum);
                db.ABWriteStringNatural(db.SchemaRegistry.GetEnumId(UnderlyingType));
                using var writer = new BinaryWriter(db.BinaryStream, System.Text.Encoding.UTF8, true);
                PersistedValueCodec.WriteEnum(writer, UnderlyingType, Value);
                return;
            }
            if (UnderlyingType == typeof(double))
            {
                db.WriteInt((int)ParameterTypeType.Double);
                db.WriteDouble((double)base.Value);
            }
            else if (UnderlyingType == typeof(bool))
            {
                db.WriteInt((int)ParameterTypeType.Bool);
                db.WriteBoolean((bool)base.Value);
            }
            else if (UnderlyingType == typeof(int))
            {
                db.WriteInt((int)ParameterTypeType.Int);
                db.WriteInt((int)base.Value);
            }
            else if (UnderlyingType == typeof(string))
            {
                db.WriteInt((int)ParameterTypeType.String);
                db.ABWriteStringNatural((string)base.Value);
            }
            else if (UnderlyingType == typeof(Distance))
            {
                Distance d = (Distance)base.Value;
                db.WriteInt((int)ParameterTypeType.Distance);
                db.WriteInt((int)d.Unit);
                db.WriteDouble((double)d.DistanceInUnits);
            }
            else if (UnderlyingType == typeof(Angle))
            {
                Angle a = (Angle)base.Value;
                db.WriteInt((int)ParameterTypeType.Angle);
                db.WriteInt((int)a.Unit);
                db.WriteDouble((double)a.AngleInUnits);
            }
            else if (UnderlyingType == typeof(Percent))
            {
                Percent p = (Percent)base.Value;
                db.WriteInt((int)ParameterTypeType.Percent);
                db.WriteDouble((double)p.PercentValue);
            }
            else if (UnderlyingType == typeof(Time))
            {
                db.WriteInt((int)ParameterTypeType.Time);
                db.WriteDouble(((Time)base.Value).Seconds);
            }
            else if (UnderlyingType.IsEnum)
            {
                db.WriteInt((int)ParameterTypeType.Enum);
                db.ABWriteStringNatural(UnderlyingType.AssemblyQualifiedName);
                db.WriteInt((int)base.Value);
            }
            else
            {
                throw new NotSupportedException($"No schema parameter codec for {UnderlyingType}.");
            }
	        }

        public enum ParameterTypeType { Double, Int, Bool, String, Distance, Angle, Percent, Enum, Time }

		public static Parameter ReadParameterFromDB(IwDatabaseIO db)
		{
			int i;

			db.ReadInt(out i);

			ParameterTypeType pt = (ParameterTypeType)i;
			switch (pt)
			{
				case ParameterTypeType.Double:
					double v;
					db.ReadDouble(out v);
					return new ParameterTyped<double>() { Value = v };
				case ParameterTypeType.Int:
					int x;
					db.ReadInt(out x);
					return new ParameterTyped<int>() { Value = x };
				case ParameterTypeType.Bool:
					bool f;
					db.ReadBoolean(out f);
					return new ParameterTyped<bool>() { Value = f };
				case ParameterTypeType.String:
					int ret;
					string str;
					db.ABReadString(out ret, out str);
					return new ParameterTyped<string>() { Value = str };
				case ParameterTypeType.Angle:
					int angle_unit;
					double angle_dist;
					db.ReadInt(out angle_unit);
					db.ReadDouble(out angle_dist);
					return new ParameterTyped<Angle>() { Value = new Angle((AngleUnits)angle_unit, angle_dist) };
				case ParameterTypeType.Distance:
					{
						int dist_unit;
						double dist_dist;
						db.ReadInt(out dist_unit);
						db.ReadDouble(out dist_dist);
						return new ParameterTyped<Distance>() { Value = new Distance((DistanceUnits)dist_unit, dist_dist) };
					}

				case ParameterTypeType.Percent:
					{
						double perc;
						db.ReadDouble(out perc);
						return new ParameterTyped<Percent>() { Value = new Percent(perc) };
					}
				case ParameterTypeType.Time:
					{
						double seconds;
						db.ReadDouble(out seconds);
						return new ParameterTyped<Time>() { Value = new Time(seconds) };
					}
				case ParameterTypeType.Enum:
					int enumCode;
					db.ABReadString(out ret, out str);
					if (db.SchemaRegistry != null)
					{
						Type enumType = db.SchemaRegistry.ResolveEnum(str);
						using (var reader = new BinaryReader(db.BinaryStream, System.Text.Encoding.UTF8, true))
						{
							object schemaEnumValue = PersistedValueCodec.ReadEnum(reader, enumType);
							PersistedValueCodec.ValidateEnum(enumType, schemaEnumValue);
							Parameter schemaParameter = (Parameter)Activator.CreateInstance(typeof(ParameterTyped<>).MakeGenericType(enumType));
							schemaParameter.Value = schemaEnumValue;
							return schemaParameter;
						}
					}
					db.ReadInt(out enumCode);
					Type my_enum_type = ResolveLegacyEnumType(str);
					Parameter parameter = Activator.CreateInstance(typeof(ParameterTyped<>).MakeGenericType(my_enum_type)) as Parameter;
					parameter.Value = enumCode;
					return parameter;
				default:
					if (db.SchemaRegistry != null)
						throw new InvalidDataException($"Unknown required parameter kind {i}.");
					IwAssert.Fails();
					return null;
			}
		}

		// Resolve an enum type name stored in a file against the assemblies already loaded by the application.
		private static Type ResolveLegacyEnumType(string typeName)
		{
			Type type = typeName == null ? null : Type.GetType(typeName,
				assemblyName => AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(
					a => string.Equals(a.GetName().Name, assemblyName.Name, StringComparison.OrdinalIgnoreCase)),
				null, false);
			if (type == null || !type.IsEnum)
				throw new InvalidDataException($"Unknown enum parameter type {typeName}.");
			return type;
		}
	}

    //---------------------------------------------------------------

    /// <summary>
    /// Holds a runtime identifier and a serialization key, along with class
    /// and parameter information. Instance of these are created by CommandWithParameters
    ///  
    /// Within a binary file, ParamTemplates are serialized by an integer key (though this
    /// df may be removed.)  The fundemental references are by name (for a specific command class.)  
    /// Thus if a ParamTemplate is defined for a WireFrame command.
    /// The serialized version of ParamTemplate will reference it by an integer, as well as its 
    /// parameter name and the name of the class that is the owner.
    /// 
    /// For Intranode use, the class CommandWithParameters will rely on ParamIDs.
    /// </summary>
    [Serializable]
    public abstract class ParameterTemplate
    {
        /// <summary>
        /// Default parameter value.
        /// </summary>
        public object Default { get; protected set; }
        /// <summary>
        /// Maximum parameter value.
        /// </summary>
        public object Maximum { get; protected set; }
        /// <summary>
        /// Minimum parameter value.
        /// </summary>
        public object Minimum { get; protected set; }
        /// <summary>
        /// Parameter increment.
        /// </summary>
        public object Increment { get; protected set; }
        /// <summary>
        /// Optional template metadata for registered parameters.
        /// </summary>
        public ParameterControlTypes ControlTypes { get; protected set; }
        /// <summary>
        /// Optional template metadata for registered parameters.
        /// </summary>
        public int TabOrder { get; protected set; }

        // ---------- Identity / metadata ----------

        /// <summary>
        /// Parameter name within UserCommand or Attribute.
        /// </summary>
        public string ParameterName { get; set; }

        /// <summary>
        /// Text description (human-readable).
        /// </summary>
        public string ParameterDescription { get; set; }

        /// <summary>
        /// Tooltip text (UI).
        /// </summary>
        public string ParameterToolTip { get; set; }

        /// <summary>
        /// Command type that "owns" this parameter (e.g., CommandInterval, WireframeRollTurnProfile) (if applicable) (not for properties)
        /// </summary>
        public System.Type OwnerType { get; set; }

        /// <summary>
        /// System.Type the parameter derived from (e.g., Enum, string, Distance, Percent, Angle, Time....)
        /// (System.Type of ParameterTyped<>)
        /// </summary>
        public System.Type ParameterType { get; set; }

        /// <summary>
        /// Index was assigned at creation; reference by index.
        /// </summary>
        public int Index { get; set; }

        // Registry of all ParameterTemplates created.
        private static List<ParameterTemplate> Registry { get; set; }

        /// <summary>
        /// Protected constructor. Populate default,min,max 
        /// </summary>
        protected ParameterTemplate(string parameterName, System.Type parameterType, System.Type ownerType,
                                    object defaultValue, object min, object max, object inc)
        {
            if (Registry == null)
                Registry = new List<ParameterTemplate>();
            Index = Registry.Count;  // Append Index
            Default = defaultValue;
            Minimum = min;
            Maximum = max;
            Increment = inc;
            ParameterType = parameterType;
            ParameterName = parameterName;
            OwnerType = ownerType;
            Registry.Add(this);
        }

        /// <summary>
        /// Return a debug string for the parameter.
        /// </summary>
        /// <returns>
        /// Debug string.
        /// </returns>
        public override string ToString()
        {
            return "Index= " + Index.ToString() + " " + ParameterName + " " + ParameterType.ToString() + " " + OwnerType?.ToString();
        }

        /// <summary>
        /// Create a ParameterTemplate, record its Index, serialization Key, type and owner, etc. Register it and save its Index/Type.
        /// </summary>
        public static ParameterTemplate<T> Register<T>(string parameterName, System.Type ownerType,
                                                       T defaultValue, T min = default, T max = default, T inc = default,
                                                       string uiDescrip = null, string toolTip = null,
                                                       ParameterControlTypes controlTypes = ParameterControlTypes.None,
                                                       int tabOrder = 0)
                                                       where T : System.IComparable
        {
            return ParameterTemplate<T>.Register(parameterName: parameterName, ownerType: ownerType, defaultValue: defaultValue, min: min, max: max, inc: inc, descrip: uiDescrip, toolTip: toolTip, controlTypes: controlTypes, tabOrder: tabOrder);
        }

        //See if we have generated any automatic templates on a run-time basis for the given type and it's bases
        private static Dictionary<Type, bool> m_templatesGenerated = new Dictionary<Type, bool>();

        /// <summary>
        /// Populate given IwTArray of ParamTemplates created for the command given the its type. 
        /// Does not require an instance of the command.
        /// </summary>
        /// <param name="ownerType">
        /// Type of owner command.
        /// </param>
        /// <param name="templates">
        /// IwTArray to be populated.
        /// </param> 
        public static void FindAllTemplatesOwnedBy(Type ownerType, IwTArray<ParameterTemplate> templates)
        {
            templates.ReSet();
            if (Registry == null)
                return;

            //check if we have any automatic templates generated for this type and its base types
            ParameterTemplate.ValidateAutomaticTemplates(ownerType);

            IwTArray<Type> full_tree = new IwTArray<Type>();
            for (Type tp = ownerType; tp != (typeof(CommandWithParameters)); tp = tp.BaseType)
                full_tree.Add(tp);

            foreach (ParameterTemplate tmpl in Registry)
                if (full_tree.DoesContainElement(tmpl.OwnerType))
                    templates.Add(tmpl);
        }

        /// <summary>
        /// Search all templates for a specific owner and return the first template with the given name.
        /// </summary>
        /// <param name="ownerType"></param>
        /// <param name="parameterName"></param>
        /// <returns></returns>
        public static ParameterTemplate FindParameterTemplate(Type ownerType, string parameterName)
        {
            IwTArray<ParameterTemplate> templates = new IwTArray<ParameterTemplate>();
            ParameterTemplate.FindAllTemplatesOwnedBy(ownerType, templates);

            var query = templates.Where(template => template.ParameterName.Equals(parameterName));
            return query.First();
         }

        // Create automatic template for the given type.  Can be used to create templates for both Commands and Properties
        internal static void ValidateAutomaticTemplates(Type typeToValidate)
        {
            //walk the entire inheritance tree for this type
            for (Type type = typeToValidate; type != typeof(CommandWithParameters); type = type.BaseType)
            {
                if (m_templatesGenerated.ContainsKey(type))
                    return;

                //get all non-inherited properties with the ParmAttribute
                PropertyInfo[] attributes = type.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Instance);
                IwTArray<System.Tuple<PropertyInfo, ParamAttribute>> attribs = new IwTArray<Tuple<PropertyInfo, ParamAttribute>>();
                foreach (PropertyInfo info in attributes)
                {
                    //only consider attributes that are of the correct type
                    foreach (object attrib in info.GetCustomAttributes(true))
                    {
                        if (attrib is ParamAttribute)
                            attribs.Add(new Tuple<PropertyInfo, ParamAttribute>(info, (ParamAttribute)attrib));
                    }
                }

                //process all static methods that match the name into a attributes setup route
                foreach (Tuple<PropertyInfo, ParamAttribute> tuple in attribs)
                {
                    PropertyInfo info = tuple.Item1;
                    ParamAttribute paramAttrib = tuple.Item2;

                    //check all methods to find a matching register method.  we cannot access RegisterAttribute
                    //because we have no instance here
                    MethodInfo[] methods = (typeof(ParameterTemplate).GetMethods(BindingFlags.Public | BindingFlags.Static));
                    foreach (MethodInfo m in methods)
                    {
                        if (m.IsGenericMethod && m.Name == "Register")
                        {
                            MethodInfo m_inst = m.MakeGenericMethod(info.PropertyType);

                            m_inst.Invoke(null, [info.Name, type, paramAttrib.Default, paramAttrib.Min, paramAttrib.Max, paramAttrib.Inc, paramAttrib.Title, paramAttrib.ToolTip, paramAttrib.ControlFlags, paramAttrib.TabOrder]);
                        }
                    }
                }

                //add this type to prevent unnecessary re-checking
                m_templatesGenerated.Add(type, true);
            }
        }

        /// <summary>
        /// Instantiate a parameter based on the template. Overidden by derived classes form Parameter.
        /// </summary>
        public virtual Parameter Instantiate()
        {
            Parameter param = this.ParameterType.GetConstructor(Type.EmptyTypes).Invoke(null) as Parameter;
            PropertyInfo info = ParameterTemplate.GetValueProperty(this.ParameterType);
            info.SetValue(param, this.Default, null);
            return param;
        }
        //Find the "Value" member (not "Base.Value" ).... messy but works
        private static PropertyInfo GetValueProperty(Type paramType)
        {
            PropertyInfo vInfo = null;
            //get the info of the +Value+ property
            PropertyInfo[] infs = paramType.GetProperties();
            foreach (PropertyInfo inf in infs)
                if (inf.Name.Equals("Value") && inf.DeclaringType != typeof(Parameter))
                {
                    vInfo = inf;
                    break;
                }

            return vInfo;
        }

        /// <summary>
        /// Return the closet value to the oldValue that satisifies min max and inc.
        /// </summary>
        public object ClampValue(object oldValue)
        {
            if (this is ParameterTemplate<float>)
                return (this as ParameterTemplate<float>).ClampValue(oldValue);
            else if (this is ParameterTemplate<int>)
                return (this as ParameterTemplate<int>).ClampValue(oldValue);
            else if (this is ParameterTemplate<double>)
                return (this as ParameterTemplate<double>).ClampValue(oldValue);
            else if (this is ParameterTemplate<Distance>)
                return (this as ParameterTemplate<Distance>).ClampValue(oldValue);
            else if (this is ParameterTemplate<Angle>)
                return (this as ParameterTemplate<Angle>).ClampValue(oldValue);
            else if (this is ParameterTemplate<Percent>)
                return (this as ParameterTemplate<Percent>).ClampValue(oldValue);
            else if (this is ParameterTemplate<Time>)
                return (this as ParameterTemplate<Time>).ClampValue(oldValue);

            return oldValue;
        }

        protected static bool TryConvert(object value, Type targetType, out object convertedValue)
        {
            if ((object)targetType == null)
            {
                throw new ArgumentNullException("targetType");
            }
            convertedValue = null;
            if (value == null)
            {
                return true;
            }
            if (value.GetType() == targetType)
            {
                convertedValue = value;
                return true;
            }
            TypeConverter converter = TypeDescriptor.GetConverter(value);
            if (converter.CanConvertTo(targetType))
            {
                convertedValue = converter.ConvertTo(value, targetType);
                return true;
            }
            TypeConverter converter2 = TypeDescriptor.GetConverter(targetType);
            if (converter2.CanConvertFrom(value.GetType()))
            {
                convertedValue = converter2.ConvertFrom(value);
                return true;
            }
            return false;
        }

    } //ParameterTemplate


    //---------------------------------------------------------------

    /// <summary>
    /// Typed template for a given command parameter. Holds default value, serialization key,
    /// type information, and owner command type. Generated by CommandWithParameters.
    /// </summary>  
    [Serializable]
    public class ParameterTemplate<T> : ParameterTemplate where T : System.IComparable
    {
        /// <summary>
        /// Default parameter value.
        /// </summary>
        new public T Default
        {
            get { return (T)base.Default; }
            set { base.Default = value; }
        }

        /// <summary>
        /// Maximum parameter value.
        /// </summary>
        new public T Maximum
        {
            get { return (T)base.Maximum; }
            private set { base.Maximum = value; }
        }

        /// <summary>
        /// Minimum parameter value.
        /// </summary>
        new public T Minimum
        {
            get { return (T)base.Minimum; }
            private set { base.Minimum = value; }
        }

        /// <summary>
        /// Parameter increment.
        /// </summary>
        new public T Increment
        {
            get { return (T)base.Increment; }
            private set { base.Increment = value; }
        }

        /// <summary>
        /// Private constructor.
        /// </summary>
        /// <param name="parameterName">
        /// Name of parameter.
        /// </param>
        private ParameterTemplate(string parameterName, System.Type ownerType,
                                    T defaultValue, T min, T max, T inc)
            : base(parameterName: parameterName, parameterType: typeof(ParameterTyped<T>), ownerType: ownerType, defaultValue: defaultValue, min: min, max: max, inc: inc) // arguments
        {
        }


        /// <summary>
        /// Create a ParameterTemplate, record its Index, serialization Key, type and owner, etc. Register it and save its Index/Type.
        /// </summary>
        public static ParameterTemplate<T> Register(string parameterName, System.Type ownerType, 
                                                       T defaultValue, T min = default, T max = default, T inc = default,
                                                       string descrip = null, string toolTip = null,
                                                       ParameterControlTypes controlTypes = ParameterControlTypes.None, int tabOrder = 0)
        {

            if (parameterName == null)
                throw new System.ArgumentNullException(nameof(parameterName));

            ParameterTemplate<T> template = new ParameterTemplate<T>(parameterName, ownerType, defaultValue, min, max, inc);
            template.ParameterToolTip = toolTip;
            template.ParameterDescription = descrip;
            template.ControlTypes = controlTypes;
            template.TabOrder = tabOrder;
            //look for a field named after the parameter
            FieldInfo[] fields = ownerType.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            foreach (FieldInfo field in fields)
            {
                if (field.Name.Equals($"{parameterName}Template"))
                {
                    break;
                }
            }
            return template;
        }

        public override Parameter Instantiate()
        {
            return new ParameterTyped<T>() { Value = this.Default };
        }

    } //ParameterTemplate<>
}//namespace
