/*
 * Keeps shaders in two parallel arrays, names and shaders at matching indices, and looks them up
 * by name with a linear search. Construction calls Init, which names the container, registers the
 * built-in highlighted textured effect and makes it the active child. Init then initializes every
 * child GraphicEffect with the device and registers a type description provider for each child's
 * type.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using System.ComponentModel;

namespace Teltazo.VPGATopLevelObjects
{
    [Serializable]
    public class EffectContainer : NodeContainer
    {
        public void InitializeComponent(Device device)
        {
            base.InitializeComponent();
            Init(device);
        }

        public void Init(Device device)
        {
            this.Name = "Effects Container";

            this.AddBuiltinEffect<HighlightedTexturedFx>(BuiltinEffect.HighlightedTextured, new HighlightedTexturedFx(device, this));
            this.ActiveChild = this[BuiltinEffect.HighlightedTextured];

            foreach (GraphicEffect fx in Children)
            {
                fx.Init(device);
                TypeDescriptor.AddProvider(new UITypeDescriptionProvider(fx.GetType()), fx.GetType());
            }
        }

        /// <summary>
        /// Field initializers run before the constructor body, so these arrays exist when the
        /// constructor calls Init.
        /// </summary>
        private IwTArray<string> m_effectName = new IwTArray<string>();
        private IwTArray<Shader> m_effect = new IwTArray<Shader>();

        public EffectContainer(Device device)
            : base(null)
        {
            Init(device);
        }

        /// <summary>
        /// Each shader is disposed before the array that holds them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_effectName != null)
                    m_effectName.Dispose();
                m_effectName = null;

                if (m_effect != null)
                {
                    foreach (Shader shader in m_effect)
                        shader.Dispose();
                    m_effect.Dispose();
                }

                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Looks up by the enum member's ToString name, and the first match wins, so a later
        /// duplicate name is never returned. A miss triggers IwAssert.Fails and then yields null.
        /// </summary>
        public Shader this[BuiltinEffect effectId]
        {
            get
            {
                string findName = effectId.ToString();
                for (int i = 0; i < m_effectName.Size; i++)
                {
                    if (findName == m_effectName[i])
                        return m_effect[i];
                }

                IwAssert.Fails();
                return null;
            }
        }

        public Shader this[string effectName]
        {
            get
            {
                for (int i = 0; i < m_effectName.Size; i++)
                {
                    if (effectName == m_effectName[i])
                        return m_effect[i];
                }

                IwAssert.Fails();
                return null;
            }
        }

        /// <summary>
        /// Stores the effect under the enum member's name. Any exception while adding is rethrown
        /// as an ArgumentException naming the effect.
        /// </summary>
        private void AddBuiltinEffect<TEffect>(BuiltinEffect effectId, TEffect effect)
            where TEffect : Shader
        {
            try
            {
                string name = effectId.ToString();
                m_effectName.Add(name);
                m_effect.Add(effect);
            }
            catch
            {
                throw new ArgumentException(String.Format("An effect of name {0} has already been addedto the effect container. To retrieve the effect, use EffectContainer[effectName]", effect.Name));
            }
        }

        /// <summary>
        /// No duplicate check is made, so a repeated name is shadowed by the earlier entry in the
        /// indexers.
        /// </summary>
        public void AddEffect(string name, string path)
        {
            m_effectName.Add(name);
            m_effect.Add(new Shader(this, path, name));
        }

        public GraphicEffect ActiveEffect
        {
            get { return (GraphicEffect)ActiveChild; }
        }

        /// <summary>
        /// Copies the current children into a new array. Each child must be a GraphicEffect or the
        /// cast throws InvalidCastException.
        /// </summary>
        public GraphicEffect[] Effects
        {
            get
            {
                System.Collections.ArrayList children = this.Children;
                int count = children.Count;
                GraphicEffect[] effects = new GraphicEffect[count];
                for (int i=0; i<count; i++)
                    effects[i] = (GraphicEffect)children[i];
                return effects;
            }
        }
    }
}
