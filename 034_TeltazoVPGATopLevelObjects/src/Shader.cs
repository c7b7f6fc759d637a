/*
 * Base class for effect wrappers. The constructor records the relative .fx path and the name. Init
 * stores the device and builds DefaultSettings from m_dxEffect. Derived effects pass their own
 * path and name up, then call Init.
 */
using System;
using Teltazo.SolidsSharp.Core;
using SharpDX.Direct3D11;
using Buffer = SharpDX.Direct3D11.Buffer;
using Matrix = Teltazo.SolidsSharp.Core.Matrix;
using Teltazo.SolidsSharp.GDI;
using Teltazo.SolidsSharp.Debug;
using SharpDX;
using Teltazo.VPGAGraphics;

namespace Teltazo.VPGATopLevelObjects
{
	public class Shader : GraphicEffect
	{
		public string FxFileName { get; private set; }
		public string FxFilePath { get; private set; }
		public GraphicEffectSettings DefaultSettings { get; private set; }

		public Shader(EffectContainer parent, string relativePath, string name): base(parent)
		{
			this.FxFileName = relativePath;
			Name = name;
		}
		
		public override void Init(Device deviceIn)
		{
			device = deviceIn;
			// The settings wrap whatever m_dxEffect holds at the moment Init runs.
			DefaultSettings = new GraphicEffectSettings(m_dxEffect);
		}

		public override void SetMatrices(Matrix world, Matrix view, Matrix projection)
		{
		}
		
		public void SetTechnique(string techniqueName)
		{
		}
	}

}
