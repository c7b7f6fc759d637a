/*
 * Holds a named, ordered set of effect parameter values that can be read and written by name at
 * run time and kept through serialization, while the effect object itself is not serialized.
 * Parameters sit in a list parallel to a list of names. A dictionary from name to position is
 * rebuilt from the names list, either lazily on first lookup or through UpdateNameIndex. After
 * deserialization the effect references are null, so InitializeNonSerializedComponents must run
 * before editing, and Load hands the settings' effect to each parameter before calling its Load.
 */
namespace Teltazo.VPGATopLevelObjects {
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.Serialization;
    using System.Windows;
    using Teltazo.SolidsSharp.Core;
    using VPGAGraphManager;
    using VPGAGraphManager.Support;
    using VPGAGraphManager.Toolkits;

    /// <summary>
    /// Container class for graphic effect settings which can be manipulated during run time.
    /// </summary>
    [Serializable]
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly", Justification = "Dispose on Parameters probably doesn't apply.")]
    public class GraphicEffectSettings : IDisposable {
        /// <summary>
        /// Manages a single graphic effect parameter
        /// </summary>
        [Serializable]
        abstract class GraphicEffectParameter {
            /// <summary>
            /// Creates a copy of this parameter.
            /// </summary>
            abstract public GraphicEffectParameter Copy();
            [NonSerialized]
            Effect m_effect;
            /// <summary>
            /// Name of the variable
            /// </summary>
            public string VariableName { get; set; }
            /// <summary>
            /// Graphic effect to which this parameter belongs
            /// </summary>
            public Effect Effect {
                get { return m_effect; }
                set { m_effect = value; }
            }
            public abstract void Load();
            /// <summary>
            /// The base stores any object unchecked; subclasses override this to validate or filter
            /// assignments before passing them down.
            /// </summary>
            public virtual object Value { get; set; }
            protected GraphicEffectParameter() {}
            /// <summary>
            /// The checks run in order, so a null effect is reported before a bad name: a null name
            /// gives ArgumentNullException and an empty name gives ArgumentException.
            /// </summary>
            protected GraphicEffectParameter(Effect effect, string variableName) {
                if (null == effect) {
                    throw new ArgumentNullException("effect");
                } else if (null == variableName) {
                    throw new ArgumentNullException("variableName");
                } else if (0 == variableName.Length) {
                    throw new ArgumentException("variableName");
                }
                this.Effect = effect;
                this.VariableName = variableName;
            }
            /// <summary>
            /// This function must be called before editing of the effect.
            /// </summary>
            public void InitializeNonSerializedComponents(Effect effect, string variableName) {
                // Restores only the effect reference, which serialization drops.
                m_effect = effect;
            }

            public static GraphicEffectParameter Create(Effect effect, string variableName) {
                return null;
            }
        }


        /// <summary>
        /// Parameter holding a boxed value type T. The setter accepts only values whose runtime
        /// type is assignable to T. For example, giving a float parameter a boxed int throws
        /// InvalidCastException, because typeof(float).IsAssignableFrom(typeof(int)) is false. A
        /// null value is not accepted either, since GetType is called on it.
        /// </summary>
        [Serializable]
        class GraphicEffectParameter<T> : GraphicEffectParameter where T : struct {
            public override object Value {
                get {
                    return base.Value; 
                }
                set {
                    Type valuetype = value.GetType();

                    Type expectedtype = typeof(T);
                    if (!expectedtype.IsAssignableFrom(valuetype)) {
                        throw new InvalidCastException("New value must be of type " + expectedtype);
                    }

                    base.Value = value;
                }
            }
            public GraphicEffectParameter(Effect effect, string variableName) : base(effect, variableName) { }
            public GraphicEffectParameter(GraphicEffectParameter<T> other) : base(other.Effect, other.VariableName) {
                // Writes the base value directly and skips the type check, because the source
                // parameter's value already passed that check.
                base.Value = other.Value;
            }

            public override void Load() { 
            }


            /// <summary>
            /// Used by the settings copy constructor so that each copy gets its own parameter
            /// objects.
            /// </summary>
            public override GraphicEffectParameter Copy() {
                return new GraphicEffectParameter<T>(this);
            }
        }

        /// <summary>
        /// Texture parameter with custom ISerializable support. Assigning null is ignored and keeps
        /// the previous value, and any non-null type is accepted.
        /// </summary>
        [Serializable]
        class GraphicEffectTextureParameter : GraphicEffectParameter, ISerializable {
            public override object Value {
                get {
                    return base.Value;
                }
                set {
                    if(null == value)
                        return;

                    Type valuetype = value.GetType();

                    base.Value = value;
                }
            }
            public override GraphicEffectParameter Copy() {
                return new GraphicEffectTextureParameter(this);
            }
            public GraphicEffectTextureParameter(GraphicEffectTextureParameter other) : base(other.Effect, other.VariableName) {
                // Goes through the overridden setter, so a null value in the source leaves this
                // copy's Value at its default null.
                this.Value = other.Value;
            }
            public GraphicEffectTextureParameter(Effect effect, string variableName) : base(effect, variableName) { }

            public override void Load() {
            }

            /// <summary>
            /// Deserialization constructor. It unpacks the byte blob stored by GetObjectData under
            /// the same key and reads the length-prefixed variable name from it. The effect is not
            /// restored here.
            /// </summary>
            public GraphicEffectTextureParameter(SerializationInfo info, StreamingContext context) {
                var in_version = info.GetInt32("version");

                byte[] bytes = (byte[])info.GetValue("GraphicEffectTextureParameter", typeof(byte[]));
                MemoryStream memstream = new MemoryStream(bytes);
                IwDatabaseIO db = new IwDatabaseIO(IwIOType.READ, memstream);

                int nameLength;
                string name;
                db.ABReadString(out nameLength, out name);

                // The overridden setter returns early on null, so Value stays at its default null
                // after deserialization.
                this.Value = null;
                this.VariableName = name;

                db.Dispose();
            }
            /// <summary>
            /// Only the variable name is persisted, written through IwDatabaseIO into a memory
            /// stream whose bytes are stored together with version 1. The effect and the value are
            /// not saved.
            /// </summary>
            void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context) {
                int version = 1;

                MemoryStream memstream = new MemoryStream();
                IwDatabaseIO db = new IwDatabaseIO(IwIOType.WRITE, memstream);
                db.ABWriteString(this.VariableName.Length, this.VariableName);

                byte[] bytes = memstream.ToArray();

                info.AddValue("GraphicEffectTextureParameter", bytes);
                info.AddValue("version", version);

                db.Dispose();
            }
        }


        /// <summary>
        /// The settings-level effect reference, not serialized. Load pushes it down to every
        /// parameter.
        /// </summary>
        public Effect Effect { get { return m_effect; } set { m_effect = value; } }

        [NonSerialized]
        Effect m_effect;
        public string Technique { get; set; }
        /// <summary>
        /// The backing dictionary is NonSerialized and so is null after deserialization. The first
        /// access rebuilds it from m_parameterNames.
        /// </summary>
        public Dictionary<string, int> ParameterIndexByName { 
            get { 
                if(null == m_parameterIndexByName) {
                    UpdateNameIndex();
                }
                return m_parameterIndexByName;
            }
        }
        [NonSerialized]
        Dictionary<string, int> m_parameterIndexByName;

        /// <summary>
        /// The two arrays are parallel: the position of a name in m_parameterNames is the index the
        /// indexer uses into m_parameters.
        /// </summary>
        IwTArray<string> m_parameterNames;
        IwTArray<GraphicEffectParameter> m_parameters;

        public GraphicEffectSettings(Effect effect) {
            this.Effect = effect;
            m_parameterNames = new IwTArray<string>();
            m_parameters = new IwTArray<GraphicEffectSettings.GraphicEffectParameter>();
            UpdateNameIndex();
        }

        /// <summary>
        /// The names are copied into a new array and each parameter is deep-copied through Copy, so
        /// value edits on the copy do not reach the original's parameters. The effect reference is
        /// shared.
        /// </summary>
        public GraphicEffectSettings(GraphicEffectSettings otherSettings) {
            this.Effect = otherSettings.Effect;
            m_parameterNames = new IwTArray<string>(otherSettings.m_parameterNames);
            m_parameters = new IwTArray<GraphicEffectSettings.GraphicEffectParameter>(otherSettings.m_parameters.Size);
            foreach(var otherParameter in otherSettings.m_parameters) {
                m_parameters.Add(otherParameter.Copy());
            }
            UpdateNameIndex();
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Setting the fields to null makes a second Dispose skip both array disposals. With
        /// disposing false nothing is done.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                m_parameterIndexByName = null;
                if(null != m_parameterNames) {
                    m_parameterNames.Dispose();
                }
                if (null != m_parameters) {
                    m_parameters.Dispose();
                }
                
                m_parameterNames = null;
                m_parameters = null;
            }
            
        }
		/// <summary>
		/// This function must be called before editing of the effect.
		/// </summary>
        public void InitializeNonSerializedComponents(GraphicEffect effect) {
            // Takes the underlying DXEffect from the wrapper and rebuilds the name index, which
            // deserialization leaves null.
            m_effect = effect.DXEffect;
            UpdateNameIndex();

            for(int i=0;i<m_parameters.Size; ++i) {
                var param = m_parameters[i];
            }
        }
        /// <summary>
        /// An unknown name throws KeyNotFoundException from the dictionary lookup. Assignments pass
        /// through the parameter's own Value setter, so typed parameters enforce their type.
        /// </summary>
        public object this[string parameterName] {
            get {
                var iParameter = this.ParameterIndexByName[parameterName];
                var parameter = m_parameters[iParameter];
                return parameter.Value;
            }
            set {
                var iParameter = this.ParameterIndexByName[parameterName];
                var parameter = m_parameters[iParameter];
                parameter.Value = value;
            }
        }

        /// <summary>
        /// Reuses the existing dictionary if there is one. For names ["a","b"] it yields {a:0,
        /// b:1}. A duplicate name makes Add throw ArgumentException.
        /// </summary>
        public void UpdateNameIndex() {
            if(null == m_parameterIndexByName)
                m_parameterIndexByName = new Dictionary<string,int>();
            m_parameterIndexByName.Clear();
            for (int i = 0; i < m_parameterNames.Size; ++i) {
                m_parameterIndexByName.Add(m_parameterNames[i], i);
            }
        }

		/// <summary>
		/// Gives each parameter the settings' current effect, which restores references lost in
		/// serialization, then calls its Load. Only the first Size entries of the backing DataArray
		/// are visited.
		/// </summary>
		internal void Load() {
            string techName = Technique;
			var parameters = m_parameters.DataArray;
			for(int i = 0, length = m_parameters.Size; i < length; ++i) {
				var param = parameters[i];
                param.Effect = m_effect;
                param.Load();
			}
		}

    }
}
