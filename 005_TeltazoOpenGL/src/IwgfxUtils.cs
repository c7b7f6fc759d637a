/*
 * Appends colored vertices to point and line primitive lists. Each overload that takes a color
 * stores it in the shared CurrentColor, so the overloads without a color reuse whichever color was
 * last passed, which is white until then.
 */
using Teltazo.SolidsSharp.Core;
using static Teltazo.OpenGL.DrawablePrimitives;
namespace Teltazo.OpenGL
{
	public static class IwgfxUtils
	{
		public static IwVector3f CurrentColor = new IwVector3f(1, 1, 1);

		#region AddPointInternal

		public static void AddPointInternal(IwVector3f point, float pointSize, IwVector3f color, PointPrimitives points)
		{
            CurrentColor = new IwVector3f(color.x, color.y, color.z);
            VertexPC vertex;
            vertex.position = new IwVector3f(point.x, point.y, point.z);
            vertex.color = CurrentColor;
            points.Vertices.Add(vertex);
            // The size is stored on the whole list, not per vertex, so each call replaces the
            // value set by earlier calls for all points in that list.
            points.LineWidth = pointSize;
        }

        public static void AddPointInternal(IwVector3f point, float pointSize, PointPrimitives points)
        {
            var color = new IwVector3f(CurrentColor.x, CurrentColor.y, CurrentColor.z);
            AddPointInternal(point, pointSize, color, points);
        }
        #endregion

        #region AddLineInternal
        public static void AddLineInternal(IwVector3f point1, IwVector3f point2, float lineWidth, IwVector3f color, LinePrimitives lines)
		{
            CurrentColor = new IwVector3f(color.x, color.y, color.z);
            VertexPC vertex1;
			vertex1.position = new IwVector3f(point1.x, point1.y, point1.z);
			vertex1.color = CurrentColor;
            VertexPC vertex2;
			vertex2.position = new IwVector3f(point2.x, point2.y, point2.z);
			vertex2.color = CurrentColor;
            // Each segment adds two consecutive vertices, so lists filled only through these
            // helpers hold an even count in start-end pairs.
            lines.Vertices.Add(vertex1);
			lines.Vertices.Add(vertex2);
			lines.LineWidth = lineWidth;
		}

		public static void AddLineInternal(IwVector3f point1, IwVector3f point2, float lineWidth, LinePrimitives lines)
		{
            var color = new IwVector3f(CurrentColor.x, CurrentColor.y, CurrentColor.z);
            AddLineInternal(point1, point2, lineWidth, color, lines);
        }
		#endregion
	}
}
