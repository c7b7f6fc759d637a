/*
 * Wraps the highlighted textured effect as a Shader. It is registered under the BuiltinEffect name
 * and loads from a relative HLSL path. The constructor passes the path and name up to Shader, then
 * calls Init with the device, which stores the device and builds the default settings. SetMatrices
 * calls InitializeHandles and then defers to the Shader version.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.GDI;
using Teltazo.SolidsSharp.GDM;
using Teltazo.SolidsSharp.Debug;
using Teltazo.VPGASubObjectCommands;
using SharpDX;
using Teltazo.VPGAGraphics;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using Matrix = Teltazo.SolidsSharp.Core.Matrix;

namespace Teltazo.VPGATopLevelObjects
{
	public class HighlightedTexturedFx : Shader
	{
        public static readonly string s_Myname = BuiltinEffect.HighlightedTextured.ToString();
        public string optTextureFileName;
        private static readonly string s_MyFxFileName = @"HLSL\new_material.fx";

        public override void Init(Device deviceIn)
		{
			base.Init(deviceIn);
		}

		/// <summary>
		/// Init runs inside the constructor, so the device is stored and DefaultSettings is built
		/// before the object is returned.
		/// </summary>
		public HighlightedTexturedFx(Device deviceIn, EffectContainer parent) : base(parent, s_MyFxFileName, s_Myname)
        {
            Init(deviceIn);
        }

        public void InitializeHandles()
        {
        }

		public override void SetMatrices(Matrix world, Matrix view, Matrix projection)
		{
			this.InitializeHandles();

			base.SetMatrices(world, view, projection);
		}
		
		public void SetSwitchReverseFacing(bool reverseReverseFacing)
		{
			this.InitializeHandles();
		}
		
		public void SetTransparency(float transparency)
		{
		}

		public void SetColorPicker(Int32 colorIndex)
		{
			this.InitializeHandles();
		}
	}
}
