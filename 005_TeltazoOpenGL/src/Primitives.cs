/*
 * Defines per-frame lists of immediate points and lines. A generic vertex container adds a draw
 * hook, and LinePrimitives turns its polyline into an edge mesh submitted to the Vulkan pipelines.
 * PrimitiveLists groups dynamic and static point and line lists together with scale, model-view
 * and depth-buffer settings. Its Draw submits the lists and then clears only the dynamic ones, so
 * static lists persist across frames until ClearStatic. DrawablePrimitives exposes one lazily
 * created shared PrimitiveLists.
 */
using Microsoft.Win32;
using Silk.NET.Core.Native;
using Silk.NET.Vulkan;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Windows;
using static System.Collections.Specialized.BitVector32;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.OpenGL
{
	public abstract class Primitives<T>
	{
		public IwTArray<T> Vertices { get; } = new IwTArray<T>();
		public float LineWidth { get; set; } = 4.0f;

		protected static uint _vao;
		protected static uint _vbo;
		protected static uint _ebo;
		protected static uint _shaderProgram;
		protected static uint[] _indices;

		public abstract void Draw(ShaderIBMesh inst);

		/// <summary>
		/// Skips Draw on an empty list, which LinePrimitives.Draw needs because it reads
		/// Vertices[0].
		/// </summary>
		public virtual void OnRender(ShaderIBMesh inst)
		{
			if (Vertices.Size > 0)
				Draw(inst);
		}

		public virtual void Reset()
		{
			Vertices.Clear();
		}
	}

	public sealed class PointPrimitives : Primitives<VertexPC>
	{
		public override void Draw(ShaderIBMesh inst)
		{
			if (Vertices.Size <= 0)
				return;
		}
	}

	public sealed class LinePrimitives : Primitives<VertexPC>
	{
		/// <summary>
		/// The edge mesh built by the previous Draw; it is disposed and replaced on each call.
		/// </summary>
		private ShaderIBMesh edgeIB = null;

		public override void Draw(ShaderIBMesh inst)
		{
			if (edgeIB != null)
				edgeIB.Dispose();

			var vbMesh = new ShaderVBMesh(MeshPrimitiveType.MeshEdge);
			edgeIB = vbMesh.AddDrawableInstance(this, MeshPrimitiveType.MeshEdge, null);
			vbMesh.VerticesHaveChanged = true;
			edgeIB.IndicesModified = true;
			edgeIB.LineWidth = LineWidth;

			// Each consecutive vertex pair becomes one segment, so vertices A, B, C yield
			// positions A, B, B, C: two segments, with the shared point duplicated.
			for (int i = 1; i < Vertices.Size; i++)
			{
				var vpc = Vertices[i];
				vbMesh.Vertices.Add(Vertices[i - 1].position);
				vbMesh.Vertices.Add(vpc.position);
			}

			edgeIB.MakeEdgeIndices(BuiltInVulkanEffects.RoundedLine);
			// The whole polyline takes the first vertex's color with alpha 1; later vertex colors
			// are ignored.
			IwVector3f c = Vertices[0].color;
			edgeIB.Subsets[0].Color = new ColorVector4f(c.x, c.y, c.z, 1.0f);

			VulkanPipelineMaster.AddDrawableToPipelines(edgeIB);
		}
	}

	public sealed class Triangles : Primitives<VertexPCN>
	{
		public override void Draw(ShaderIBMesh inst)
		{
		}
	}

	public sealed class TriangleFans : Primitives<VertexPCN>
	{
		public IwTArray<int> StartingIndices { get; } = new IwTArray<int>();
		public IwTArray<int> VerticesPerFan { get; } = new IwTArray<int>();

		public override void Reset()
		{
			base.Reset();
			StartingIndices.Clear();
			VerticesPerFan.Clear();
		}

		public override void Draw(ShaderIBMesh inst)
		{
		}
	}

	// Stores primitives and metadata for a single frame
	public sealed class PrimitiveLists
	{
		public PointPrimitives Points { get; } = new PointPrimitives();
		public PointPrimitives PointsStatic {  get; } = new PointPrimitives();
		public LinePrimitives Lines { get; } = new LinePrimitives();
		public LinePrimitives LinesStatic {  get; } = new LinePrimitives();

		public IwVector3f Scale			{ get; private set; }
		public float[] ModelView		{ get; private set; }
		public bool UsingModelView		{ get; private set; }

		public bool ZBufferEnabled		{ get; set; }

		public PrimitiveLists()
		{
			// Starts with unit scale and UsingModelView false; the matrix stays all zeros until
			// SetModelView.
			ModelView = new float[16];
			Scale = new IwVector3f(1.0f, 1.0f, 1.0f);
			UsingModelView = false;
			ZBufferEnabled = false;
		}

		/// <summary>
		/// Clears only the dynamic lists; any resetFlag other than the three listed does nothing.
		/// </summary>
		public void Reset(MeshPrimitiveType resetFlag)
		{
			switch (resetFlag)
			{
				case MeshPrimitiveType.MeshAll:
					Points.Reset();
					Lines.Reset();
					break;
				case MeshPrimitiveType.MeshVertex:
					Points.Reset();
					break;
				case MeshPrimitiveType.MeshEdge:
					Lines.Reset();
					break;
			}
		}
		/// <summary>
		/// Static counterpart of Reset, with the same flag handling.
		/// </summary>
		public void ClearStatic(MeshPrimitiveType resetFlag)
		{
			switch (resetFlag)
			{
				case MeshPrimitiveType.MeshAll:
					PointsStatic.Reset();
					LinesStatic.Reset();
					break;
				case MeshPrimitiveType.MeshVertex:
					PointsStatic.Reset();
					break;
				case MeshPrimitiveType.MeshEdge:
					LinesStatic.Reset();
					break;
			}
		}

		public void ResetAll()
		{
			ClearStatic(MeshPrimitiveType.MeshAll);
			Reset(MeshPrimitiveType.MeshAll);
		}
		public void SetScale(IwVector3f scale)
		{
			Scale = scale;
		}

		public void SetModelView(float[] modelViewMatrix)
		{
			// Anything but exactly 16 floats is rejected; the values are copied, so later changes
			// to the caller's array do not affect the stored matrix.
			if (modelViewMatrix == null || modelViewMatrix.Length != 16)
				throw new ArgumentException("ModelView matrix must be a 4x4 (16) float array.", nameof(modelViewMatrix));

			if (ModelView.Length != 16)
				ModelView = new float[16];

			Array.Copy(modelViewMatrix, ModelView, 16);
			UsingModelView = true;
		}

		public void Draw()
		{
			// PointsStatic.Draw is called directly rather than through OnRender, so it runs even
			// when empty. Afterwards only the dynamic lists are cleared, and the static lists
			// remain for the next frame.
			PointsStatic.Draw(null);
			Points.OnRender(null);
			LinesStatic.OnRender(null);
			Lines.OnRender(null);
			Reset(MeshPrimitiveType.MeshAll);
		}
	}

	public sealed class DrawablePrimitives
	{
		private static PrimitiveLists _graphicPrimitiveList;
		public static PrimitiveLists GraphicPrimitiveList
		{
			get
			{
				// Created on first access and shared by all callers.
				if (_graphicPrimitiveList == null)
				{
					_graphicPrimitiveList = new PrimitiveLists();
				}
				return _graphicPrimitiveList;
			}
		}

		public List<PrimitiveLists> Meshes { get; } = new List<PrimitiveLists>();
		public IwTArray<int> Visibility { get; } = new IwTArray<int>();

		public void Draw()
		{
		}
	}
}
