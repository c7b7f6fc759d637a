/*
 * Declares an abstract graph node for a rendering effect. It holds an Effect object, a Device and
 * a surface color, and leaves device setup and matrix upload to subclasses through Init and
 * SetMatrices. The pass methods here have empty bodies. A static helper accepts only texture paths
 * that contain a colon.
 */
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;

using Teltazo.VPGASubObjectCommands.GlobalLibrary;

using Teltazo.VPGAGraphics;
using Teltazo.VPGAGraphManager;



namespace Teltazo.VPGATopLevelObjects
{
  public class Effect
  {
    public Effect()
    { }
  }
  public abstract class GraphicEffect : Node
  {
    #region Static Properties
    public delegate void UpdateGraphicsCallback();
    /// <summary>
    /// Static, so one callback is shared by every effect.
    /// </summary>
    public static UpdateGraphicsCallback UpdateGraphicsEvent;
    #endregion
    #region Fields
    public Effect m_dxEffect;
    public Device device;
    #endregion

    #region Public Properties
    [NonSerialized]
    [Param(Title = "Surface Color")]
    [System.ComponentModel.Description("Surface Color")]
    public IwColor m_surfaceColor;
    public IwColor SurfaceColor { get { return m_surfaceColor; } set { m_surfaceColor = value; } }

    #endregion
    #region Protected Methods
    protected GraphicEffect(EffectContainer parent) : base(parent) { }
    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
    }

    public Effect DXEffect { get { return m_dxEffect; } }
    
    public void CommitChanges()
    { }

    public void BeginPass(int iPass)
    { }

    public void EndPass()
    { }

    public void End()
    { }
    public abstract void Init(Device device);

    public abstract void SetMatrices(Matrix world, Matrix view, Matrix projection);

    public static string FindMaterialWithPath(string fileName)
    {
        string pathToMaterials = null;

        // Only a name containing a colon, such as a drive-qualified path, is returned. Any other
        // name reports an error and yields null, and a null name throws on Contains.
        if (fileName.Contains(":"))
            pathToMaterials = fileName;

        if (pathToMaterials == null)
            GlobalCallback.DisplayError("Error - Invalid Path to Texture File");

        return pathToMaterials;
    }

    #endregion
  }
}
