/*
 * Draws one or more strings as a single textured quad. Each constructor renders the strings into a
 * bitmap through Graphics.CreateTextBitmap, keeps its pixel size, attaches the bitmap as the mesh
 * texture, and then builds four vertices and six indices. Vertex positions are computed directly
 * in normalized device coordinates from the viewport size: a world label is centred on its
 * projected point, and a screen label is placed from a pixel position. EditTextPosition,
 * UpdateVertexPositions and GenerateMesh all rebuild from the stored position and bitmap size.
 * Showing and hiding the label acts only on subset 0.
 */
namespace Teltazo.VPGATopLevelObjects;

using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Teltazo.OpenGL;

[PersistedValueContract("psiw.vpgatoplevelobjects.screenspacetextgcm", 1)]
public class ScreenSpaceTextGCM : AbsScreenSpaceMesh
{
    /// <summary>
    /// Nothing in this class renders the bitmap again when these strings change, so assigning new
    /// strings later leaves the drawn texture as it was.
    /// </summary>
    public string[] TextStrings { get; set; }
    /// <summary>
    /// For a screen label this holds the flipped y from the constructor; for a world label it holds
    /// the point that ComputeTextBitmapVertices projects.
    /// </summary>
    public IwVector3d TextPosition { get; set; }
    public int TextFontSize { get; set; }
    public bool TextIsWorldSpace { get; set; }
    /// <summary>
    /// Pixel size returned by CreateTextBitmap. Every vertex rebuild converts it into NDC extents.
    /// </summary>
    public int TextBitmapWidth { get; set; }
    public int TextBitmapHeight { get; set; }

    public ScreenSpaceTextGCM(string text, IwColor color, IwVector3d textPosition, int fontSize, string fontFamily, ViewportFontStyle fontStyle,
        bool isWorldSpace, GraphicsCacheObjType cacheType = GraphicsCacheObjType.TextString) : base(color, cacheType, true)
    {
        TextStrings = [text];
        TextFontSize = fontSize;
        // The bitmap size comes back through the out parameters. It must be known before
        // TextPosition is set, because the flipped y subtracts the bitmap height.
        var textBitmap = Graphics.CreateTextBitmap(TextStrings, TextFontSize, 
            fontStyle, fontFamily, out int bitmapWidth, out int bitmapHeight, 0, 0, 0);
        TextBitmapWidth = bitmapWidth;
        TextBitmapHeight = bitmapHeight;
        // For a screen label the stored y is the viewport height minus the given y minus the
        // bitmap height. For example, 600 - 50 - 20 = 530. A world label keeps its point.
        var yOrigin = Global.ActiveViewport.Height - textPosition.y - TextBitmapHeight;
        TextPosition = isWorldSpace ? textPosition : new IwVector3d(textPosition.x, yOrigin, 0.0);
        TextIsWorldSpace = isWorldSpace;
        // The mesh must exist before its texture, colour and geometry are assigned. CreateMesh is
        // given this object.
        Mesh = MeshFactory.Instance.CreateMesh(this, MeshPrimitiveType.MeshTriangle, null, false);
        Mesh.IsSelectable = IsSelectable;
        Mesh.Subsets[0].Color = new ColorVector4f(color.RF, color.GF, color.BF, color.AF);
        Transparency = 0.0;
        Mesh.TextTextureBitmap = textBitmap;
        Mesh.TextTextureModified = true;
        // Geometry is built last because it reads the bitmap size, TextPosition and
        // TextIsWorldSpace, all of which are set above.
        ComputeTextBitmapVertices();
        ComputeTextBitmapIndices();
    }

    /// <summary>
    /// The position is stored as given, with no height adjustment like the constructors apply to a
    /// screen label. Only vertices are rebuilt, because indices do not depend on position.
    /// </summary>
    public void EditTextPosition(IwVector3d position)
    {
        TextPosition = position;
        ComputeTextBitmapVertices();
    }

    public ScreenSpaceTextGCM(string[] strings, IwColor color, IwVector3d textPosition, int fontSize, string fontFamily, ViewportFontStyle fontStyle,
        bool isWorldSpace, GraphicsCacheObjType cacheType = GraphicsCacheObjType.TextString) : base(color, cacheType, true)
    {
        // Copies each element, so later changes to the caller's array do not alter TextStrings.
        TextStrings = new string[strings.Length];
        for (int i = 0; i < strings.Length; i++)
        {
            TextStrings[i] = strings[i];
        }

        TextFontSize = fontSize;
        var textBitmap = Graphics.CreateTextBitmap(TextStrings, TextFontSize, 
            fontStyle, fontFamily, out int bitmapWidth, out int bitmapHeight, 0, 0, 3);
        TextBitmapWidth = bitmapWidth;
        TextBitmapHeight = bitmapHeight;
        var yOrigin = Global.ActiveViewport.Height - textPosition.y - TextBitmapHeight;
        TextPosition = isWorldSpace ? textPosition : new IwVector3d(textPosition.x, yOrigin, 0.0);
        TextIsWorldSpace = isWorldSpace;
        Mesh = MeshFactory.Instance.CreateMesh(this, MeshPrimitiveType.MeshTriangle, null, false);
        Mesh.IsSelectable = IsSelectable;
        Mesh.Subsets[0].Color = new ColorVector4f(color.RF, color.GF, color.BF, color.AF);
        Transparency = 0.0;
        Mesh.TextTextureBitmap = textBitmap;
        Mesh.TextTextureModified = true;
        // Only this constructor turns off depth testing. The single-string constructor leaves
        // DisableZBuffer at its base value.
        DisableZBuffer = true;
        ComputeTextBitmapVertices();
        ComputeTextBitmapIndices();
    }

    /// <summary>
    /// The base dispose runs only when disposing is true; with false the call does nothing.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            base.Dispose(disposing);
        }
    }

    public void ComputeTextBitmapIndices()
    {
        // Clearing first means that repeated calls keep exactly six indices instead of appending
        // more.
        Mesh.Indices.ReSet();
        // Triangle 1.
        Mesh.Indices.Add(0);
        Mesh.Indices.Add(1);
        Mesh.Indices.Add(2);
        // Triangle 2.
        Mesh.Indices.Add(2);
        Mesh.Indices.Add(3);
        Mesh.Indices.Add(0);

        Mesh.IndicesModified = true;
        if (Mesh.Subsets.Size > 0)
        {
            Mesh.Subsets[0].StartIndex = 0;
            // The subset spans all six indices, from 0 to 6.
            Mesh.Subsets[0].EndIndex = Mesh.Indices.Size;
            Mesh.Subsets[0].Effect = BuiltInVulkanEffects.Text;
            // Because of this, GenerateMesh, which calls this method, also shows again a label
            // that HideEntities hid.
            Mesh.Subsets[0].Visible = true;
        }
    }

    public void ComputeTextBitmapVertices()
    {
        // Clear.
        Mesh.VBMesh.UVOrColors.ReSet();
        Mesh.VBMesh.Vertices.ReSet();
        Mesh.VBMesh.VerticesHaveChanged = true;
        
         // Ensure we have valid viewport metrics.
        (int viewPortWidth, int viewPortHeight) = MeshFactory.Instance.GetViewportSize();
        // On a zero-size viewport, and likewise when projection fails, the method returns with the
        // buffers cleared. The label then draws nothing until the next rebuild.
        if (viewPortWidth <= 0 || viewPortHeight <= 0)
        {
            return;
        }
        
        
        float x0, y0, x1, y1, x2, y2, x3, y3;
        if (TextIsWorldSpace)
        {
            if (!Graphics.ProjectWorldToNdc(TextPosition, out float cx, out float cy, out float _))
            {
                return;
            }
            // NDC spans 2 units across the viewport, so a width of w pixels covers 2w/W, and half
            // of that is w/W. For example, a 200-pixel bitmap in an 800-pixel viewport gives 0.25,
            // so the quad runs from cx-0.25 to cx+0.25.
            float halfWidthNdc = (TextBitmapWidth / (float)viewPortWidth);
            float halfHeightNdc = (TextBitmapHeight / (float)viewPortHeight);
            // define quad around projected center
            x0 = cx - halfWidthNdc;
            y0 = cy - halfHeightNdc;
            x1 = cx + halfWidthNdc;
            y1 = cy - halfHeightNdc;
            x2 = cx - halfWidthNdc;
            y2 = cy + halfHeightNdc;
            x3 = cx + halfWidthNdc;
            y3 = cy + halfHeightNdc;
        }
        else
        {
            // Convert pixel coordinates to NDC.
            float screenX = (float)TextPosition.x;
            float screenY = (float)TextPosition.y;
            // This flips y again. With the same viewport height as the constructor used, it
            // restores the caller's y: a stored 530 with height 600 and bitmap 20 gives 600-530-20
            // = 50. A position set through EditTextPosition is flipped only here.
            float screenY_Swapped = viewPortHeight - screenY - this.TextBitmapHeight;
            // Pixels map to NDC as p/W*2-1. An x of 100 in an 800-wide viewport gives -0.75, and
            // with a 200-pixel bitmap x1 = 300/800*2-1 = -0.25.
            x0 = (screenX / viewPortWidth) * 2.0f - 1.0f;
            y0 = (screenY_Swapped / viewPortHeight) * 2.0f - 1.0f;
            x1 = ((screenX + TextBitmapWidth) / viewPortWidth) * 2.0f - 1.0f;
            y1 = y0;
            x2 = x0;
            y2 = ((screenY_Swapped + TextBitmapHeight) / viewPortHeight) * 2.0f - 1.0f;
            x3 = x1;
            y3 = y2;
        }

        // Build vertices (positions are NDC and UVs designate the texture region).
        Mesh.VBMesh.Vertices.Add(new IwVector3f(x0, y0, 0.0f));
        Mesh.VBMesh.UVOrColors.Add(new IwVector3f(0.0f, 1.0f, 0.0f)); // Top-left.
        Mesh.VBMesh.Vertices.Add(new IwVector3f(x1, y1, 0.0f));
        Mesh.VBMesh.UVOrColors.Add(new IwVector3f(1.0f, 1.0f, 0.0f)); // Top right.
        Mesh.VBMesh.Vertices.Add(new IwVector3f(x3, y3, 0.0f));
        Mesh.VBMesh.UVOrColors.Add(new IwVector3f(1.0f, 0.0f, 0.0f)); // Bottom-right.
        Mesh.VBMesh.Vertices.Add(new IwVector3f(x2, y2, 0.0f));
        Mesh.VBMesh.UVOrColors.Add(new IwVector3f(0.0f, 0.0f, 0.0f)); // Bottom-left.
    }

    public override void GenerateMesh(BuiltInVulkanEffects effect = BuiltInVulkanEffects.Text)
    {
        // The effect argument is ignored; the index pass always assigns the Text effect.
        ComputeTextBitmapVertices();
        ComputeTextBitmapIndices();
    }

    /// <summary>
    /// A label is one quad, so hiding any entity hides the whole label.
    /// </summary>
    public override void HideEntities(IwTArray<int> entitiesToHide)
    {
        if (entitiesToHide.Size > 0 && Mesh.Subsets.Size > 0)
        {
            Mesh.Subsets[0].Visible = false;
        }
    }

    public override double ComputePickTolerance(IwVector3d pointOnObject)
    {
        // The result does not depend on pointOnObject; every point gets the same pixel tolerance.
        return Global.PlatformSettings.PickingToleranceInPixels;
    }

    /// <summary>
    /// A label has no highlight; only a hidden label is shown again, and only when removeHiddenAlso is true.
    /// </summary>
    public override void RemoveHighlights(bool removeHiddenAlso)
    {
        if (removeHiddenAlso && Mesh.Subsets.Size > 0)
        {
            Mesh.Subsets[0].Visible = true;
        }
    }

    public override IwTArray<IwVector3d> GetPoints()
    {
        // Returns the current NDC vertex positions, not TextPosition. The array is empty if the
        // last vertex rebuild returned early.
        IwTArray<IwVector3d> pointArray = new IwTArray<IwVector3d>(Mesh.VBMesh.GetVertexCount());
        foreach (IwVector3f point in Mesh.VBMesh.Vertices)
        {
            pointArray.Add(new IwVector3d(point));
        }
        return pointArray;
    }

    public override void UpdateVertexPositions()
    {
        // Rebuilds only the vertices. For a world label this runs the projection of TextPosition
        // again.
        ComputeTextBitmapVertices();
    }

    /// <summary>
    /// Each label carries its own text bitmap, so two labels cannot share one mesh.
    /// </summary>
    public override AbsScreenSpaceMesh JoinWith(AbsScreenSpaceMesh other)
    {
        throw new NotSupportedException("Text labels are not joined.");
    }
}
