/*
 * Describes one drawable run of vertices: its primitive topology, start vertex, primitive count,
 * color, line width and temporary and screen-space flags.
 */
namespace Teltazo.VPGATopLevelObjects;

using SolidsSharp.Core;
using System;

[Serializable]
[PersistedEnum("psiw.vpgatoplevelobjects.primitivetype")]
public enum PrimitiveType {
   PointList,
   LineList,
   LineStrip,
   TriangleList,
   TriangleStrip,
   TriangleFan,
}

[Serializable]
public struct GraphicPrimitive {
   public PrimitiveType primitiveType;
   public int startVertex;
   public int primitiveCount;
   public IwColor color;
   public double lineWidth;
   public bool isTemporary;
   public bool isScreenSpace;
}
