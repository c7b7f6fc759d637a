/*
 * Holds named parameter values for scene-graph objects and the templates that describe them.
 * ParameterTemplate keeps a static registry that EnsureIsRegistered fills by scanning public
 * properties marked with ParamAttribute on each class from a type up to BaseObject. A BaseObject
 * constructor then creates one Parameter per template found for its runtime type and stores it in
 * a dictionary keyed by parameter name. Reads and writes go through GetValue and SetValue, which
 * look values up by name, clamp writes against attribute or template limits, and raise
 * PropertyChanged unless notifications are disabled. A Parameter can be wired to input parameters
 * and an evaluator, after which its Value is recomputed on every read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Brep;
using System.ComponentModel;

namespace Teltazo.VPGAGraphManager
{
    /// <summary>
    /// BaseObject class of the application
    /// </summary>
    [Serializable]
    public abstract class BaseObject : Node, IDisposable, INotifyPropertyChanged
    {
        #region Fields

        /// <summary>
        /// List of base values.
        /// </summary>
        private Dictionary<string, Parameter> Values = new Dictionary<string, Parameter>();

        /// <summary>
        /// Backing field for InfoDisplayNearCursor; being static, one value is shared by every
        /// BaseObject in the process.
        /// </summary>
        private static string m_infoDisplayNearCursor;
        #endregion // Fields

        #region Constructors

        /// <summary>
        /// Builds the parameter set in an order that matters: first templates are registered from
        /// ParamAttribute-marked properties, then the static initializers of every class in the
        /// hierarchy are forced to run, and only then is a default Parameter created for each
        /// template owned by the runtime type or its bases. The owner is handed to Node.
        /// </summary>
        protected BaseObject(Node owner = null, CopyConstructorFlags flags = CopyConstructorFlags.None) : base(owner)
        {
           // make sure our type is registered
           ParameterTemplate.EnsureIsRegistered(this.GetType());

            // Make sure our derived class is initialized
            Type derivedType = this.GetType();
            // Walks from the runtime type up to, but not including, BaseObject; since this is
            // BaseObject's own constructor, the runtime type always derives from it and the walk
            // ends.
            while (derivedType != typeof (BaseObject))
            {
                // Only static fields are requested, so the first one can be read with a null
                // target.
                FieldInfo[] fields = derivedType.GetFields(BindingFlags.NonPublic | BindingFlags.Public |
                                                           BindingFlags.Static);
                if (fields.Length > 0)
                {
                    // Reading a static field through reflection runs the type's static
                    // initializers first, so templates a derived class registers in static field
                    // initializers are in the registry before the lookup below; the value read is
                    // discarded.
                    object raw = fields[0].GetValue(null);
                }

                derivedType = derivedType.BaseType;
            }

           // FindAllTemplatesOwnedBy clears this array and fills it with templates whose OwnerType
           // is the runtime type or one of its bases below BaseObject.
           IwTArray<ParameterTemplate> templates = new IwTArray<ParameterTemplate>();
            ParameterTemplate.FindAllTemplatesOwnedBy(this.GetType(), templates);

            // Template names must be unique across the hierarchy, because
            // InitializeParameterToDefault throws on a repeated name; a base and a derived class
            // that both register "Width" would make construction fail.
            InitializeAllParametersToDefaults(templates);
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the info display near cursor.
        /// This is assigned by the GUI layer. Default is NULL
        /// </summary>
        /// <value>
        /// The info display near cursor.
        /// </value>
        public static string InfoDisplayNearCursor
        {
            get { return m_infoDisplayNearCursor; }
            set { m_infoDisplayNearCursor = value; }
        }

        /// <summary>
        /// When true, both SetValue overloads still store the value but raise no PropertyChanged;
        /// it is per instance and starts false.
        /// </summary>
        public bool DisablePropertyChangeNotification { get; set; }

        #endregion

        #region Copy and Assignment
        

        /// <summary>
        /// This method itself copies nothing from Values; only what Node's version copies reaches
        /// the destination.
        /// </summary>
        public void CopyAttributesTo(BaseObject destination)
        {
            base.CopyAttributesTo(destination);
        }

        #endregion


        #region Parameter Methods

        private void InitializeAllParametersToDefaults(IwTArray<ParameterTemplate> templates)
        {
            foreach (ParameterTemplate template in templates)
            {
                InitializeParameterToDefault(template);
            }
        }

        /// <summary>
        /// Creates a parameter from the template (default value plus a back-reference to the
        /// template) and stores it under the template's name, keeping one Parameter per name. On a
        /// repeated name it throws and the dictionary is left unchanged. For
        /// ParameterTemplate&lt;T&gt;, a null Default makes Instantiate throw, because
        /// Parameter.Value rejects null.
        /// </summary>
        protected Parameter InitializeParameterToDefault(ParameterTemplate template)
        {
            Parameter newParameter = template.Instantiate();

            // Ensure that it doesn't already exist. Should NOT be.
            if (Values.ContainsKey(template.ParameterName))
                throw new ArgumentException("Attempt to initialize the same parameter twice!", "template");

            Values.Add(template.ParameterName, newParameter);
            return newParameter;
        }

        /// <summary>
        /// Lookup uses the dictionary's default string comparer, so names are matched
        /// case-sensitively.
        /// </summary>
        private bool ContainsParameter(string sourceName)
        {
            // Check if parameterName exists in our list already.
            return Values.ContainsKey(sourceName);
        }

        /// <summary>
        /// Returns the stored Parameter object itself, so changes made to its Value affect this
        /// object directly; an unknown name throws ArgumentException instead of returning null.
        /// </summary>
        public Parameter GetParameter(ParameterTemplate template)
        {
            if (template == null)
            {
                throw new ArgumentNullException("template");
            }

            if (!ContainsParameter(template.ParameterName))
            {
                throw new ArgumentException("Parameter not found: " + template.ParameterName);
            }

            return Values[template.ParameterName];
        }

        /// <summary>
        /// Same lookup as the template overload, keyed by the raw name.
        /// </summary>
        public Parameter GetParameter(string parameterName)
        {
            if (parameterName == null)
            {
                throw new ArgumentNullException("template");
            }

            if (!ContainsParameter(parameterName))
            {
                throw new ArgumentException("Parameter not found: " + parameterName);
            }

            return Values[parameterName];
        }

        /// <summary>
        /// Replaces the whole Parameter under an existing name; it cannot add a new name, does no
        /// clamping and raises no PropertyChanged. Parameters linked to the old object through
        /// Inputs or Outputs stay linked to that old object.
        /// </summary>
        public void SetParameter(ParameterTemplate template, Parameter value)
        {
            if (template == null)
            {
                throw new ArgumentNullException("template");
            }

            if (value == null)
            {
                throw new ArgumentNullException("template");
            }

            if (!ContainsParameter(template.ParameterName))
            {
                throw new ArgumentException("Parameter not found: " + template.ParameterName);
            }

            Values[template.ParameterName] = value;
        }

        /// <summary>
        /// Reading Value runs the parameter's evaluator first if one is attached.
        /// </summary>
        public T GetValue<T>(ParameterTemplate<T> template) where T : IComparable
        {
            if (template == null)
            {
                throw new ArgumentNullException("template");
            }

            if (!ContainsParameter(template.ParameterName))
            {
                throw new ArgumentException("Parameter not found: " + template.ParameterName);
            }

            // The cast unboxes directly to T, so the stored type must match exactly; for example,
            // a value stored as a boxed int read with T = double throws InvalidCastException.
            return (T)Values[template.ParameterName].Value;
        }

        /// <summary>
        /// Unlike the template overload, checks assignability before casting and reports both type
        /// names in the InvalidCastException.
        /// </summary>
        public T GetValue<T>(string parameterName) where T : IComparable
        {
            if (parameterName == null)
            {
                throw new ArgumentNullException("parameterName");
            }

            if (!ContainsParameter(parameterName))
            {
                throw new ArgumentException("Parameter not found: " + parameterName);
            }
            // Value is read once into val, so an attached evaluator runs only once for both the
            // check and the cast.
            var val = Values[parameterName].Value;
            if (!typeof(T).IsAssignableFrom(val.GetType()))
            {
                throw new InvalidCastException("Can't cast from type " + val.GetType() + " to requested type " + typeof(T));
            }

            return (T)val;
        }

        /// <summary>
        /// Stores a value under an existing name. Numeric input is clamped to the Min/Max of the
        /// first ParamAttribute or AngleParamAttribute on a public property of the runtime type
        /// that has the same name. The change is then reported with IwPropertyChangedEventArgs
        /// carrying updateCommand. Unlike the template overload, limits come from the property
        /// attributes, not from the template.
        /// </summary>
        public void SetValue(string parameterName, object value, bool updateCommand=true)
        {
            object oldValue = null;

            if (parameterName == null)
            {
                throw new ArgumentNullException("template");
            }

            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            if (!ContainsParameter(parameterName))
            {
                throw new ArgumentException("Parameter not found: " + parameterName);
                
            }

            // A public property of the runtime type with the parameter's name, when there is one,
            // supplies the limits, and its type drives the conversion of a clamped value.
            var property = this.GetType().GetProperty(parameterName);
            var propertyType = property != null ? property.PropertyType : null;
            // typeName is compared with the full name of the Angle type to choose the Angle
            // conversion path; it is null when no property matches.
            var typeName = propertyType != null ? propertyType.ToString() : null;
            double val;
            // val is the numeric form of the incoming value used for the limit checks; an int
            // value 12 gives val 12.0 through its string form.
            var converted = double.TryParse(value.ToString(), out val);
            double? maxAttributeValue = null;
            double? minAttributeValue = null;

            if (property != null)
            {
                // The loop stops at the first ParamAttribute or AngleParamAttribute it meets, so
                // at most one attribute supplies the limits.
                var attributes = property.GetCustomAttributes(false);
                /*
                    Minimum and maximum value in case of ParamAttribute
                    in degrees in case of AngleParamAttribute
                    This value will be compared to value that setValue gets as a parameter
                */
                foreach (var attribute in attributes)
                {
                    var type = attribute.GetType();
                    // Matching is by the attribute type's simple name, so an attribute class with
                    // another name is not treated as a ParamAttribute here, even if it derives
                    // from it.
                    if (type.Name == "ParamAttribute")
                    {
                        var pAttribute = attribute as ParamAttribute;
                        // Each bound is taken only when set, so a ParamAttribute with just a Max
                        // clamps only from above. Bounds go through their string form, so any type
                        // whose ToString parses as a double works.
                        if (pAttribute.Max != null)
                        {
                            double max;
                            var convertedMax = double.TryParse(pAttribute.Max.ToString(), out max);                           
                            maxAttributeValue = max;
                        }

                        if (pAttribute.Min != null)
                        {
                            double min;
                            var convertedMin = double.TryParse(pAttribute.Min.ToString(), out min);
                            minAttributeValue = min;
                        }
                        break;
                    }
                    double minAngle;
                    double maxAngle;

                    // Both bounds are always taken from the angle attribute, unlike
                    // ParamAttribute, where each is optional.
                    if (type.Name == "AngleParamAttribute")
                    {
                        var angleAttribute = attribute as AngleParamAttribute;
                        var maxRadians = angleAttribute.Max;
                        var maxAngleStr = maxRadians.ToString();
                        var minRadians = angleAttribute.Min;
                        var minAngleStr = minRadians.ToString();

                        var convertedMax = double.TryParse(maxAngleStr, out maxAngle);
                        var convertedMin = double.TryParse(minAngleStr, out minAngle);

                        maxAttributeValue = maxAngle;
                        minAttributeValue = minAngle;
                        break;
                    }                                         
                }
                // Captured before the write so the change test below can compare against it;
                // reading Value may run an attached evaluator.
                oldValue = Values[parameterName].Value;

                // Example: a ParamAttribute Max of 10 on an int property and a value of 15 give
                // val 15 > 10, so value becomes Convert.ChangeType(10.0, typeof(int)) = 10, and
                // that is stored.
                if (maxAttributeValue != null && (val > maxAttributeValue))
                {
                    if (typeName == "Teltazo.SolidsSharp.Angle")
                    {
                        //Angle is checked as it is represented as double. Conversion from double to angle is needed
                        var converter = new AngleConverter();
                        value = converter.ConvertFrom(maxAttributeValue.Value);
                    }
                    else
                    {
                        // The double limit is converted to the property's own type, so an int
                        // property gets 10 rather than 10.0; Convert.ChangeType throws
                        // InvalidCastException for types that do not implement IConvertible.
                        value = Convert.ChangeType(maxAttributeValue, propertyType);
                    }
                }

                // The min check runs after the max check and tests the original val, so with Min 5
                // and Max 3 an input of 4 is first set to 3 and then to 5, and 5 is stored.
                if (minAttributeValue != null && (val < minAttributeValue))
                {
                    if (typeName == "Teltazo.SolidsSharp.Angle")
                    {
                        //Angle is checked as it is represented as double. Conversion from double to angle is needed
                        var converter = new AngleConverter();
                        value = converter.ConvertFrom(minAttributeValue.Value);
                    }
                    else
                    {
                    value = Convert.ChangeType(minAttributeValue, propertyType);
                    }
                }
            } 
            // Parameter.Value keeps its existing object when the new value Equals it, and throws
            // on null.
            Values[parameterName].Value = value;
            
            // Because an equal write leaves the same object in place, this reference comparison is
            // false for unchanged values. When no matching property exists, oldValue is still
            // null, so every successful write raises the event.
            if (Values[parameterName].Value != oldValue)
            {
                // Exceptions from subscribers are swallowed, so the stored value stays set even if
                // a handler fails; handlers after a throwing one in the invocation list are not
                // called.
                try
                {
                    // The event args carry updateCommand, so handlers can cast to
                    // IwPropertyChangedEventArgs and read it.
                    if (this.PropertyChanged != null && !this.DisablePropertyChangeNotification)
                        this.PropertyChanged(this, new IwPropertyChangedEventArgs(parameterName, updateCommand));
                }
                catch (Exception)
                {
                }

            }
            
        }

        /// <summary>
        /// Template-based write: it clamps using the template's own Minimum and Maximum instead of
        /// property attributes. It raises a plain PropertyChangedEventArgs through
        /// NotifyPropertyChanged without a try/catch, so a throwing handler reaches the caller
        /// after the value is already stored.
        /// </summary>
        public void SetValue(ParameterTemplate template, Object value)
        {
            if (template == null)
            {
                throw new ArgumentNullException("template");
            }

            if (value == null)
            {
                throw new ArgumentNullException("template");
            }

            if (!ContainsParameter(template.ParameterName))
            {
                throw new ArgumentException("Parameter not found: " + template.ParameterName);
            }

            Object retVal = Values[template.ParameterName].Value;
            // ClampValue picks its behaviour from the template's runtime type; only float, int,
            // double and Distance templates clamp, and all other templates return the value
            // unchanged.
            value = template.ClampValue(value);
            Values[template.ParameterName].Value = value;

            // Notify subscribers if value changed.
            if (retVal != value)
            {
                // NotifyPropertyChanged also respects DisablePropertyChangeNotification.
                NotifyPropertyChanged(template.ParameterName);
            }
        }

        /// <summary>
        /// Removes the parameter entirely instead of resetting it to its default. Later GetValue,
        /// SetValue or GetParameter calls for that name throw ArgumentException until
        /// InitializeParameterToDefault adds it again. Removing a name that is not present does
        /// nothing.
        /// </summary>
        public void ClearValue(ParameterTemplate template)
        {
            if (template == null)
            {
                throw new ArgumentNullException("template");
            }
            Values.Remove(template.ParameterName);
        }


        /// <summary>
        /// Returns the Parameter objects themselves in dictionary enumeration order. When optNames
        /// is given, it is cleared and filled in the same order, so optNames[i] names result[i].
        /// The EnsureIsRegistered call only updates the template registry; it adds nothing to
        /// Values.
        /// </summary>
        public IwTArray<Parameter> GetAllParameters(IwTArray<string> optNames = null)
        {
            if (null != optNames)
            {
                optNames.ReSet();
            }
            ParameterTemplate.EnsureIsRegistered(this.GetType());

            var parms = new IwTArray<Parameter>();
            foreach (var kv in Values)
            {
                parms.Add(kv.Value);
                if (null != optNames)
                {
                    optNames.Add(kv.Key);
                }
            }
            return parms;
        }




        #endregion

        /// <summary>
        /// Marking the event's backing field NonSerialized keeps subscribers out of binary
        /// serialization, so a deserialized object starts with no handlers.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises a plain PropertyChangedEventArgs, not IwPropertyChangedEventArgs, unless
        /// notifications are disabled; exceptions from handlers propagate to the caller.
        /// </summary>
        protected void NotifyPropertyChanged(String propertyName)
        {
            if (this.PropertyChanged != null)
            {
                if (!this.DisablePropertyChangeNotification)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    /// <summary>
    /// A property-changed event arg that explicitly supports updating commands
    /// </summary>
    public class IwPropertyChangedEventArgs : PropertyChangedEventArgs
    {
        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="IwPropertyChangedEventArgs"/> is UPDATECOMMAND.
        /// </summary>
        /// <value>
        /// <c>true</c> if UPDATECOMMAND; otherwise, <c>false</c>.
        /// </value>
        private bool m_UPDATECOMMAND = true;

        /// <summary>
        /// updateCommand defaults to true, the same as the field initializer.
        /// </summary>
        public IwPropertyChangedEventArgs(string propertyName, bool updateCommand=true) : base(propertyName)
        {
            this.m_UPDATECOMMAND = updateCommand;
        }

        /// <summary>
        /// Gets a value indicating whether [update command].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [update command]; otherwise, <c>false</c>.
        /// </value>
        public bool UpdateCommand
        {
            get { return m_UPDATECOMMAND; }
        }
    }
    /// <summary>
    /// Representation of the value of the template in situ
    /// </summary>
    [Serializable]
    public abstract class Parameter : IParameter
    {
        #region Constructors

        /// <summary>
        /// A new parameter starts with empty input and output lists and no evaluator, so Value
        /// returns whatever was last stored.
        /// </summary>
        protected Parameter()
        {
            Inputs = new IwTArray<Parameter>();
            Outputs = new IwTArray<Parameter>();
        }

        /// <summary>
        /// Copies the template reference and fills fresh Inputs and Outputs arrays from the
        /// source's lists; Value, Evaluator and Animation are not copied here. The linked
        /// parameters are shared with the source, and their own Inputs and Outputs lists are not
        /// updated to include the copy.
        /// </summary>
        protected Parameter(Parameter source)
        {
            if (source.Template != null)
            {
                Template = source.Template;
            }
            Inputs = new IwTArray<Parameter>();
            Inputs.Copy(source.Inputs);

            Outputs = new IwTArray<Parameter>();
            Outputs.Copy(source.Outputs);
        }

        /// <summary>
        /// Returns deep copy
        /// </summary>
        public abstract IParameter Clone();

        #endregion Constructors

        #region Properties
        /// <summary>
        /// Gets or sets the template from which this Parameter
        /// was instanced.
        /// </summary>
        /// <value>
        /// The template. If null, this object was
        /// NOT instantied from a template.
        /// </value>
        public ParameterTemplate Template { get; set; }

        /// <summary>
        /// Inputs are the parameters this one is computed from; Outputs are the parameters that
        /// list this one as an input. AddInputs updates both sides together.
        /// </summary>
        public IwTArray<Parameter> Inputs { get; private set; }
        public IwTArray<Parameter> Outputs { get; private set; }

        /// <summary>
        /// Set only by AddInputs; while it is non-null, every read of Value recomputes the value
        /// from Inputs.
        /// </summary>
        public IEvaluator<object> Evaluator { get; private set; }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Attaches to container.
        /// </summary>
        /// <param name='context'>
        /// Context to attach to.
        /// </param>
        public void AttachToContainer(Context context)
        {
        }

        /// <summary>
        /// Wraps the callback in a DelegateEvaluator and forwards to the evaluator overload.
        /// </summary>
        public void AddInputs(Func<IwTArray<Parameter>, object> evaluateCallback, params Parameter[] inputs)
        {
            this.AddInputs(new DelegateEvaluator<object>(evaluateCallback), inputs);
        }


        /// <summary>
        /// Appends the inputs to the existing ones and links back by adding this parameter to each
        /// input's Outputs, then replaces any previous evaluator. A null element throws
        /// NullReferenceException when its Outputs is read, after the earlier elements are already
        /// linked.
        /// </summary>
        public void AddInputs(IEvaluator<object> evaluator, params Parameter[] inputs)
        {
            if (evaluator == null)
            {
                throw new ArgumentNullException("evaluator");
            }

            if (inputs == null)
            {
                throw new ArgumentNullException("inputs");
            }

            for (int i = 0; i < inputs.Length; i++)
            {
                this.Inputs.Add(inputs[i]);
                inputs[i].Outputs.Add(this);
            }

            this.Evaluator = evaluator;
        }

        public void AddInputs(Func<IwTArray<Parameter>, object> evaluateCallback, IwTArray<Parameter> inputs)
        {
            this.AddInputs(new DelegateEvaluator<object>(evaluateCallback), inputs);
        }

        /// <summary>
        /// Same linking as the params overload, walking the IwTArray by index up to Size.
        /// </summary>
        public void AddInputs(IEvaluator<object> evaluator, IwTArray<Parameter> inputs)
        {
            if (evaluator == null)
            {
                throw new ArgumentNullException("evaluator");
            }

            if (inputs == null)
            {
                throw new ArgumentNullException("inputs");
            }
            int i = 0;
            while(i < inputs.Size)
            {
                this.Inputs.Add(inputs[i]);
                inputs[i].Outputs.Add(this);
                i++;
            }

            this.Evaluator = evaluator;
        }

        private ParameterAnimator animation;
        /// <summary>
        /// The copy constructors do not copy this, so a clone starts without an animator.
        /// </summary>
        public ParameterAnimator Animation
        {
            get { return animation; }
            set { animation = value; }
        }

        private Object m_value;
        /// <summary>
        /// With an evaluator, each read recomputes the value and caches it in m_value, so a value
        /// written while an evaluator is attached is replaced at the next read. Writes reject null
        /// and leave m_value untouched when the new value Equals it.
        /// </summary>
        public Object Value
        {
            get
            {
                if (Evaluator != null)
                {
                    m_value = Evaluator.Evaluate(this.Inputs);
                }

                return m_value;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("Value");
                }

                if (m_value != null)
                {
                    if (m_value.Equals(value))
                        return;
                }

                m_value = value;
            }
        }

        /// <summary>
        /// With a template, the text is the name, the current value and the base ToString, for
        /// example "Width:10: TypeId " followed by the type name. Reading Value runs any evaluator,
        /// and a null value throws NullReferenceException here.
        /// </summary>
        public override string ToString()
        {
                if (Template != null)
                {

                    return Template.ParameterName + ":" + Value.ToString() + ": TypeId " + base.ToString();
                }
                return base.ToString();
           

        }

        #endregion
    }

    /// <summary>
    /// Typed view over Parameter's object-valued storage.
    /// </summary>
    [Serializable]
    public class ParameterTyped<TYPE> : Parameter
    {
        /// <summary>
        /// Runs once per closed generic type, so UnderlyingType is typeof(double) for
        /// ParameterTyped&lt;double&gt;. PercentageParameter shares that same static because it
        /// derives from ParameterTyped&lt;double&gt;.
        /// </summary>
        static ParameterTyped()
        {
            UnderlyingType = typeof(TYPE);
        }

        public ParameterTyped()
        {
        }

        /// <summary>
        /// The base copy runs first and then the source's Value is assigned, which shares the
        /// object for reference types; BrepParameter and the array parameters then replace it with
        /// their own copies. Reading source.Value runs the source's evaluator, but the evaluator
        /// itself is not carried over.
        /// </summary>
        protected ParameterTyped(ParameterTyped<TYPE> source) : base(source)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            this.Value = source.Value;
        }

        // ReSharper disable once StaticMemberInGenericType
        public static Type UnderlyingType { get; private set; }

        /// <summary>
        /// Subclasses override Clone so that the clone keeps their runtime type.
        /// </summary>
        public override IParameter Clone()
        {
            return new ParameterTyped<TYPE>(this);
        }

        /// <summary>
        /// Hides Parameter.Value. Reads cast the stored object to TYPE, which throws
        /// InvalidCastException on a mismatch, or NullReferenceException for a value-type TYPE with
        /// nothing stored. Writes box into the base setter. GetValuePropertyInfo finds this
        /// property because it is declared below Parameter.
        /// </summary>
        public new TYPE Value
        {
            get { return (TYPE)base.Value; }
            set { base.Value = value; }
        }
    }


    [Serializable]
    public class PercentageParameter : ParameterTyped<double>
    {
        public PercentageParameter()
        {
        }

        public PercentageParameter(PercentageParameter source)
            : base(source)
        {
        }

        public override IParameter Clone()
        {
            return new PercentageParameter(this);
        }
    }

    [Serializable]
    public class BrepParameter : ParameterTyped<IwBrep>
    {
        public BrepParameter()
        {
        }

        /// <summary>
        /// Replaces the reference shared by the base copy with a new IwBrep constructed from the
        /// source's value.
        /// </summary>
        public BrepParameter(BrepParameter source) : base(source)
        {
            var originalValue = source.Value;
            if (originalValue != null)
            {
                IwAssert.NotNull(originalValue);
                this.Value = new IwBrep(originalValue);
            }
        }

        public override IParameter Clone()
        {
            return new BrepParameter(this);
        }
    }

    [Serializable]
    public class DoubleArrayParameter : ParameterTyped<IwTArray<double>>
    {
        /// <summary>
        /// Starts with an empty array instead of null.
        /// </summary>
        public DoubleArrayParameter()
        {
            Value = new IwTArray<double>();
        }

        /// <summary>
        /// Replaces the array shared by the base copy with a new IwTArray built from the source's
        /// elements.
        /// </summary>
        public DoubleArrayParameter(DoubleArrayParameter source) : base(source)
        {
            var originalValue = source.Value;
            if (originalValue != null)
            {
                IwAssert.NotNull(originalValue);
                this.Value = new IwTArray<double>(originalValue);
            }
        }

        public override IParameter Clone()
        {
            return new DoubleArrayParameter(this);
        }
    }

    [Serializable]
    public class VectorArrayParameter : ParameterTyped<IwTArray<IwVector3d>>
    {
        public VectorArrayParameter()
        {
            Value = new IwTArray<IwVector3d>();
        }

        /// <summary>
        /// Like DoubleArrayParameter, replaces the shared array with a new one built from the
        /// source.
        /// </summary>
        public VectorArrayParameter(VectorArrayParameter source) : base(source)
        {
            var originalValue = source.Value;
            if (originalValue != null)
            {
                IwAssert.NotNull(originalValue);
                this.Value = new IwTArray<IwVector3d>(originalValue);
            }
        }

        public override IParameter Clone()
        {
            return new VectorArrayParameter(this);
        }
    }
    #region ParameterTemplate

    /// <summary>
    /// Describes one named parameter of an owner type: its default, limits, increment and the
    /// Parameter subclass to create. Every template adds itself to the static Registry when it is
    /// constructed.
    /// </summary>
    [Serializable]
    public abstract class ParameterTemplate
    {
        #region Fields

        /// <summary>
        /// List of every template in construction order; it is created by the first constructor
        /// call, so it is null until any template exists.
        /// </summary>
        private static List<ParameterTemplate> Registry;
        /// <summary>
        /// Types already scanned by EnsureIsRegistered, so the same properties are not registered
        /// twice.
        /// </summary>
        private static Dictionary<Type, bool> initializedTypes = new Dictionary<Type, bool>();

        #endregion

        #region Constructors

        /// <summary>
        /// Index is the template's position in Registry; the third template created gets Index 2.
        /// </summary>
        protected ParameterTemplate(string parameterName, Type parameterType, Type ownerType, object defaultValue, object min, object max, object inc)
        {
            // Register us
            if (Registry == null)
            {
                Registry = new List<ParameterTemplate>();
            }
            // Store our index
            this.Index = Registry.Count;
            
            // Initalize some things
            Default = defaultValue;
            Minimum = min;
            Maximum = max;
            Increment = inc;
            ParameterType = parameterType;
            ParameterName = parameterName;
            OwnerType = ownerType;
            
            // Register the template
            Registry.Add(this);
        }

        #endregion
        #region Properties

        /// <summary>
        /// Stored as object; ParameterTemplate&lt;T&gt; exposes them again with type T.
        /// </summary>
        public object Default { get; protected set; }
        public object Maximum { get; protected set; }
        public object Minimum { get; protected set; }
        public object Increment { get; protected set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string ParameterName { get; set; }

        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        /// <value>
        /// The title.
        /// </value>
        public string Title { get; set; }

        /// <summary>
        /// Gets or sets the type of the owner.
        /// </summary>
        /// <value>
        /// The type of the owner.
        /// </value>
        public Type OwnerType { get; set; }

        /// <summary>
        /// The Parameter subclass that Instantiate constructs, for example
        /// ParameterTyped&lt;int&gt; for an int template.
        /// </summary>
        public Type ParameterType { get; set; }

        public int Index { get; set; }


        #endregion


        /// <summary>
        /// Registers the specified parameter name.
        /// </summary>
        /// <param name="parameterName">Name of the parameter.</param>
        /// <param name="ownerType">Type of the owner.</param>
        /// <param name="defaultValue">The default value.</param>
        /// <param name="min">The minimum.</param>
        /// <param name="max">The maximum.</param>
        /// <param name="inc">The inc.</param>
        public static ParameterTemplate<T> Register<T>(string parameterName,
                                                       Type ownerType, T defaultValue, T min = default(T), T max = default(T), T inc = default(T))
            where T : IComparable
        {
            // EnsureIsRegistered finds this method by reflection as the first public static
            // generic method named Register on ParameterTemplate, so it must stay the only such
            // method.
            return ParameterTemplate<T>.Register(parameterName, ownerType, defaultValue, min, max, inc);
        }
        /// <summary>
        /// Get all templates owned by a type. This way we can honor the resister semantics of only registering changes since its base.
        /// </summary>
        /// <param name="ownerType">Type of the owner.</param>
        /// <param name="templates">The templates.</param>
        public static void FindAllTemplatesOwnedBy(Type ownerType, IwTArray<ParameterTemplate> templates)
        {
            // The output array is always cleared first, so callers can reuse it; it comes back
            // empty while no template exists.
            templates.ReSet();
            if (Registry == null) return;

            // Registering first puts the attribute-declared templates of ownerType and its bases
            // into Registry before the scan.
            EnsureIsRegistered(ownerType);

            // Gather all the base types into a list
            var typeList = new IwTArray<Type>();
            var baseType = ownerType;
            // ownerType is expected to be BaseObject or a subclass of it; BaseObject itself gives
            // an empty list and so no templates.
            while (baseType != typeof(BaseObject))
            {
                typeList.Add(baseType);
                baseType = baseType.BaseType;
            }

            // All registries in the list
            foreach (ParameterTemplate template in Registry)
            {
                // Results keep Registry order, so templates come out in creation order, not
                // grouped by class.
                if (typeList.DoesContainElement(template.OwnerType))
                {
                    templates.Add(template);
                }
            }
        }

        /// <summary>
        /// Finds the template for parameter.
        /// </summary>
        /// <param name="ownerType">Type of the owner.</param>
        /// <param name="parameterName">Name of the parameter.</param>
        public static ParameterTemplate FindParameterTemplate(Type ownerType, string parameterName)
        {
            IwTArray<ParameterTemplate> templates = new IwTArray<ParameterTemplate>();
            ParameterTemplate.FindAllTemplatesOwnedBy(ownerType, templates);
            // First() throws InvalidOperationException when no template has that name; with
            // duplicate names, the earliest registered one wins.
            return templates.Where(t => t.ParameterName == parameterName).First();
        }

        /// <summary>
        /// Climbs from t toward BaseObject. For each class not yet seen, it registers a template,
        /// through the generic Register with the property type as T, for every public instance
        /// property the class itself declares that carries a ParamAttribute. It stops at the first
        /// class already recorded, because that class's bases were scanned in the same earlier
        /// walk.
        /// </summary>
        internal static void EnsureIsRegistered(Type t)
        {
            Type baseTree = t;
            // Path up the base tree and make sure everything has been initialized
            while (baseTree != typeof(BaseObject))
            {
                if (initializedTypes.ContainsKey(baseTree))
                {
                    return;
                }

                // DeclaredOnly limits the scan to properties introduced by this class, so an
                // inherited property is registered once, under the class that declares it.
                var tuples = from p in baseTree.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                             let paramAttr = (from a in p.GetCustomAttributes(true)
                                                    where (a as ParamAttribute) != null
                                                    select a).FirstOrDefault()
                             select new { property = p, paramAttr = paramAttr };


                // Project from the tuple into a type description that we will iterate over afterwards.
                var projection = from tuple in tuples
                                 where tuple.paramAttr != null
                                 select new { property = tuple.property, paramAttr = tuple.paramAttr };

                // Iterate over the projection and queue up our work...
                foreach (var parameterDescription in projection)
                {
                    // Extract attribute information
                    var propertyInfo = parameterDescription.property;
                    // The attribute's Default, Min, Max and Inc are passed as the typed arguments
                    // of Register<T>; Invoke throws ArgumentException if one cannot be bound to
                    // the property type.
                    var attributeData = parameterDescription.paramAttr as ParamAttribute;

                    // MakeGenericMethod throws ArgumentException when the property type does not
                    // satisfy Register's IComparable constraint.
                    var func = (from m in typeof(ParameterTemplate).GetMethods(BindingFlags.Public | BindingFlags.Static)
                                    where m.IsGenericMethod
                                        && m.Name == "Register"
                                    select m
                                ).First().MakeGenericMethod(new[] { propertyInfo.PropertyType });

                    // invoke the method
                    func.Invoke(null, new object[] { propertyInfo.Name, baseTree, attributeData.Default, attributeData.Min, attributeData.Max, attributeData.Inc });
                }

                // Recorded only after all of this class's templates are registered, so a class
                // whose scan threw is scanned again on the next call.
                initializedTypes.Add(baseTree, true);

                baseTree = baseTree.BaseType;

            }
        }

        /// <summary>
        /// Instantiates this instance.
        /// </summary>
        public virtual Parameter Instantiate()
        {
            // Get our value property
            var valueProperty = GetValuePropertyInfo(ParameterType);
            // Builds ParameterType through its public parameterless constructor and sets Default
            // through the Value property chosen by GetValuePropertyInfo; ParameterTemplate<T>
            // replaces this path with direct construction.
            Parameter p = (ParameterType.GetConstructor(Type.EmptyTypes).Invoke(null) as Parameter);

            // Create a new parameter of the given type;
            valueProperty.SetValue(p, Default, null);

            // Point the parameter back to our template
            p.Template = this;

            return p;
        }

        /// <summary>
        /// Returns the first public property named Value that is not declared on Parameter itself,
        /// which for ParameterTyped&lt;T&gt; is its typed Value, or null when the type only has
        /// Parameter's.
        /// </summary>
        private static PropertyInfo GetValuePropertyInfo(Type type)
        {
            PropertyInfo valueProperty = null;
            foreach (PropertyInfo p in type.GetProperties())
            {
                if (p.Name.Equals("Value"))
                {
                    // Requirement: has not been overridden
                    // algo is to stop at the base class before property is declared
                    if (p.DeclaringType != typeof(Parameter))
                    {
                        valueProperty = p;
                        break;
                    }
                }
            }
            return valueProperty;
        }
        /// <summary>
        /// Attempt to clamp a value according to the min and max specified in this template
        /// </summary>
        /// <param name="oldValue">Target value to clamp</param>
        public object ClampValue(Object oldValue)
        {
            // Take an OLD value and then attempt to clamp it between our max/min values.

            // test indivdual value types for clamping
            if (this as ParameterTemplate<float> != null)
            {
                // The typed casts are tried in the order float, int, double, Distance, and each
                // calls the typed ClampValue of ParameterTemplate<T>.
                return (this as ParameterTemplate<float>).ClampValue(oldValue);
            }
            if (this as ParameterTemplate<int> != null)
            {
                return (this as ParameterTemplate<int>).ClampValue(oldValue);
            }
            if (this as ParameterTemplate<double> != null)
            {
                return (this as ParameterTemplate<double>).ClampValue(oldValue);
            }
            if (this as ParameterTemplate<Distance> != null)
            {
                return (this as ParameterTemplate<Distance>).ClampValue(oldValue);
            }
            return oldValue;
        }

        /// <summary>
        /// Tries in order: null (succeeds with null), an exact type match, the value's own
        /// TypeConverter converting to the target, then the target's TypeConverter converting from
        /// the value. Returns false with a null result when none applies, and converter exceptions
        /// propagate. For example, the string "5" with target int fails the first converter but
        /// succeeds through Int32Converter.ConvertFrom, giving 5.
        /// </summary>
        protected static bool TryConvert(object value, Type targetType, out object convertedValue)
        {
            if (targetType == null) throw new ArgumentNullException("targetType");

            convertedValue = null;
            if (value == null)
            {
                return true;
            }

            // Check for the simplest query
            if (value.GetType() == targetType)
            {
                convertedValue = value;
                return true;
            }

            // check if the given object can be converted to the target type
            var converter = TypeDescriptor.GetConverter(value);
            if (converter.CanConvertTo(targetType))
            {
                convertedValue = converter.ConvertTo(value, targetType);
                return true;
            }

            // check if the target can be instantiated from the given object
            var targetConverter = TypeDescriptor.GetConverter(targetType);
            if (targetConverter.CanConvertFrom(value.GetType()))
            {
                convertedValue = targetConverter.ConvertFrom(value);
                return true;
            }

            return false;
        }
    }

    [Serializable]
    public class ParameterTemplate<T> : ParameterTemplate where T : IComparable
    {
        #region Constructors

        /// <summary>
        /// Private, so templates are created only through Register, and ParameterType is always
        /// ParameterTyped&lt;T&gt;.
        /// </summary>
        private ParameterTemplate(string parameterName, Type ownerType, T defaultValue, T min, T max, T inc)
            : base(parameterName, typeof(ParameterTyped<T>), ownerType, defaultValue, min, max, inc)
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// The getters unbox the base object, so for a value-type T a null stored value throws
        /// NullReferenceException.
        /// </summary>
        public new T Default
        {
            get { return (T)base.Default; }
            set { base.Default = value; }
        }

        public new T Maximum
        {
            get { return (T)base.Maximum; }
            private set { base.Maximum = value; }
        }
        public new T Minimum
        {
            get { return (T)base.Minimum; }
            private set { base.Minimum = value; }
        }
        public new T Increment
        {
            get { return (T)base.Increment; }
            private set { base.Increment = value; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Attempt to clamp a value according to the min and max specified in this template
        /// </summary>
        /// <param name="oldValue">Target value to clamp</param>
        public new object ClampValue(Object oldValue)
        {
            // Take an OLD value and then attempt to clamp it between our max/min values.
            if (Minimum.CompareTo(Maximum) < 0)
            {
                // Clamping happens only when Minimum is strictly below Maximum. Register's default
                // arguments make both default(T), so an int template registered without limits (0
                // and 0) passes every value through. With Min 0 and Max 100, an input of 150
                // returns 100 and -5 returns 0. The cast needs oldValue to be exactly T, so a
                // boxed int given to a double template throws InvalidCastException.
                var convertedOldValue = ((T)oldValue);
                if (convertedOldValue.CompareTo(Minimum) < 0)
                {
                    return Minimum;
                }

                if (convertedOldValue.CompareTo(Maximum) > 0)
                {
                    return Maximum;
                }
            }

            return oldValue;
        }

        #endregion Methods

        #region Static Methods

        /// <summary>
        /// Creating the template is what registers it, because the constructor appends to Registry.
        /// Calling Register twice with the same name and owner adds two templates, and constructing
        /// a BaseObject of that owner then throws on the repeated name.
        /// </summary>
        public static ParameterTemplate<T> Register(string parameterName,
                                                    Type ownerType, T defaultValue, T min = default(T), T max = default(T), T inc = default(T))
        {
            if (parameterName == null)
            {
                throw new ArgumentNullException("parameterName");
            }

            ParameterTemplate<T> retVal = new ParameterTemplate<T>(parameterName, ownerType, defaultValue, min, max, inc);

            string templateSyntaxName = parameterName + "_Template";
            var fieldInfos = ownerType.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            
            foreach (FieldInfo fieldInfo in fieldInfos)
            {
                if (fieldInfo.Name.Equals(templateSyntaxName))
                {
                    break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Builds ParameterTyped&lt;T&gt; directly, with Default as its value and this template as
        /// its Template; a null Default for a reference-type T throws in the Value setter.
        /// </summary>
        public override Parameter Instantiate()
        {
            return new ParameterTyped<T>
            {
                Value = Default,
                Template = this
            };
        }

        #endregion Static Methods
    }
    #endregion // ParameterTemplate

    public static class ParameterExtensionMethods
    {
        /// <summary>
        /// The cast holds because ParameterTemplate&lt;T&gt;.Instantiate returns
        /// ParameterTyped&lt;T&gt;; the added ICloneable constraint limits this helper to T that
        /// implement both interfaces.
        /// </summary>
        public static ParameterTyped<T> Instantiate<T>(this ParameterTemplate<T> self) where T : ICloneable, IComparable
        {
            return (ParameterTyped<T>)self.Instantiate();
        }
    }

    /// <summary>
    /// Class RelationNode.
    /// </summary>
    /// <seealso cref="Node" />
    [Serializable]
    public class RelationNode : Node
    {
        #region Constructors
        /// <summary>
        /// Passes the container to Node and adds no state of its own.
        /// </summary>
        public RelationNode(NodeContainer container) : base (container)
        {

        }
       #endregion // Constructors
    }

    [Serializable]
    public class State : Node
    {
        #region Constructors

        /// <summary>
        /// Passes the container to Node and adds no state of its own.
        /// </summary>
        public State(NodeContainer container): base (container)
        {

        }
        #endregion
    }

    [Serializable]
    public class TimelineContainer : NodeContainer
    {
        #region Constructors

        /// <summary>
        /// A new container creates a timeline named "Demo_Timeline" and sets it as the active
        /// child.
        /// </summary>
        public TimelineContainer(Context ownerContext) : base(ownerContext)
        {
            this.Name = "TimelineContainer";

             var aTimestamp = new Timeline(this, "Demo_Timeline");
            this.ActiveChild = aTimestamp;
        }
        #endregion
        /// <summary>
        /// Returns null when the active child is not a Timeline, because the as cast yields null.
        /// </summary>
        public Timeline ActiveTimeline
        {
            get { return this.ActiveChild as Timeline; }
            set { this.ActiveChild = value; }
        }
    }
}
