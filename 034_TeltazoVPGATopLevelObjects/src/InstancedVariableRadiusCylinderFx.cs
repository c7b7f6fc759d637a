/*
 * Wraps the instanced variable-radius cylinder effect as a Shader. The constructor gives Shader
 * the relative .fx path and the name of its BuiltinEffect entry, then calls Init with the device.
 * The Technique enum lists the Flat and Shaded choices that SetTechnique accepts.
 */
using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.GDI;
using SharpDX.Direct3D11;
using SharpDX.Direct3D;
using Buffer = SharpDX.Direct3D11.Buffer;
using Matrix = Teltazo.SolidsSharp.Core.Matrix;
using SharpDX;
using Teltazo.SolidsSharp.Debug;
using Teltazo.VPGAGraphics;

namespace Teltazo.VPGATopLevelObjects
{
	public class InstancedVariableRadiusCylinderFx : Shader
	{
		public enum Technique { Flat, Shaded };
		public static readonly string Name = BuiltinEffect.InstancedVariableRadiusCylinder.ToString();
		private static readonly string s_FxFileName = @"HLSL\instancedVariableRadiusCylinder.fx";

		public override void Init(Device deviceIn)
		{
			base.Init(deviceIn);
		}


		public InstancedVariableRadiusCylinderFx(Device deviceIn, EffectContainer parent): 
			base(parent, s_FxFileName, Name)
		{
			Init(deviceIn);
		}

		public void SetTechnique(Technique technique)
		{
		}

		public void InitializeHandles()
		{
		}

		public override void SetMatrices(Matrix worldMatrix, Matrix viewMatrix, Matrix projMatrix)
		{
		}

		public void SetRadius(double radius)
		{
		}
	}
}
