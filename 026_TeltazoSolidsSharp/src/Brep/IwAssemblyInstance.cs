using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Brep
{
  /// <summary>
  /// IwAssemblyInstance represents an IwAssembly object as a component of another assembly.
  /// One assembly can be included in another assembly multiple times,
  /// for example a standard bolt size can be included in another
  /// assembly hundreds of times. Each component of an assembly instance
  /// will be exactly the same as its corresponding component in the
  /// included assembly, but the instance may have a transformation attached
  /// to it for positioning the instance in the including assembly.
  /// </summary>
  public class IwAssemblyInstance : IwTopology
  {
    public IwAssemblyInstance() { }

    /// <summary>
    /// A negative uniform scale is stored as (s, s, -s) with s positive, e.g. -2 becomes (2, 2,
    /// -2), so only z is flipped; m_mirrored stays false.
    /// </summary>
    public IwAssemblyInstance(string pName, IwAssembly pAssemblyToInstance, IwAxis2Placement crPlacement, double dScaling)
    {
      m_placement = crPlacement;
      m_scaling = new IwVector3d(dScaling, dScaling, dScaling);
      m_mirrored = false;
      if (dScaling < 0.0)
      {
        m_scaling = -m_scaling;
        m_scaling.z = -m_scaling.z;
      }
      m_pName = pName;
      // With a null assembly the instance is created unlinked and GetAssembly returns null until
      // SetAssembly is called.
      if (pAssemblyToInstance != null)
      {
        pAssemblyToInstance.AddInstance(this);
        m_assembly = pAssemblyToInstance;
      }
    }

    public IwAssemblyInstance(string pName, IwAssembly pAssemblyToInstance, IwAxis2Placement crPlacement,
      IwVector3d crScaling, bool bMirrored)
    {
      m_placement = crPlacement;
      m_scaling = crScaling;
      m_mirrored = bMirrored;
      m_pName = pName;
      if (pAssemblyToInstance != null)
      {
        pAssemblyToInstance.AddInstance(this);
        m_assembly = pAssemblyToInstance;
      }
    }

    protected override void Dispose(bool disposing)
    {
      if (!IsDisposed)
      {
        if (disposing)
        {
          // Removes this instance from the assembly it points to and from its parent before base
          // disposal clears list ownership.
          var assembly = GetAssembly();
          assembly?.RemoveInstance(this);

          var parentAssembly = GetParentAssembly();
          parentAssembly?.Remove(this);
        }
      }

      base.Dispose(disposing);
    }

    /// <summary>
    /// Gets assembly instance name.
    /// </summary>
    public string GetName()
    {
      return m_pName;
    }

    /// <summary>
    /// Sets assembly instance name.
    /// </summary>
    public void SetName(string pName)
    {
      m_pName = pName;
    }

    /// <summary>
    /// Returns instance placement.
    /// </summary>
    public IwAxis2Placement GetPlacement()
    {
      return m_placement;
    }

    /// <summary>
    /// Sets instance placement.
    /// </summary>
    public void SetPlacement(IwAxis2Placement crPlacement)
    {
      m_placement = crPlacement;
    }

    /// <summary>
    /// Returns the instance scale.
    /// </summary>
    public IwVector3d GetScale()
    {
      return m_scaling;
    }

    /// <summary>
    /// Sets the instance scale.
    /// </summary>
    public void SetScale(IwVector3d crScale)
    {
      m_scaling = crScale;
    }

    /// <summary>
    /// Returns whether or not the instance is mirrored.
    /// </summary>
    public bool GetMirrored()
    {
      return m_mirrored;
    }

    /// <summary>
    /// Sets whether or not the instance is mirrored.
    /// </summary>
    public void SetMirrored(bool bMirrored)
    {
      m_mirrored = bMirrored;
    }

    /// <summary>
    /// Returns the assembly that this assembly instance points to.
    /// </summary>
    public IwAssembly GetAssembly()
    {
      return m_assembly;
    }

    /// <summary>
    /// Sets the assembly that this assembly instance points to.
    /// </summary>
    public void SetAssembly(IwAssembly pAssem)
    {
      // Only sets the pointer; it neither adds this instance to the new assembly's instance list
      // nor removes it from the old one.
      m_assembly = pAssem;
    }

    /// <summary>
    /// Returns the parent assembly that this instance belongs to.
    /// </summary>
    public IwAssembly GetParentAssembly()
    {
      // The list owner is cast to IwAssembly, so an instance must only be placed in an assembly's
      // list.
      return (IwAssembly) ListOwner;
    }

    /// <summary>
    /// Recurses into nested instances first, then merges this assembly's breps into the first one,
    /// but only when every component is a brep with at most one face.
    /// </summary>
    public void CombineTrimmedSurfaces()
    {
      var assembly = GetAssembly();
      var components = new IwTArray<IwTopology>();
      var breps = new IwTArray<IwBrep>();

      // GetFaces fills this array again for each brep, so the size reflects only the current brep.
      var faces = new IwTArray<IwFace>(32);

      assembly.GetComponents(components);
      var onlyOneFace = true;

      for (var i = 0; i < components.Size; i++)
      {
        var anInstance = components[i] as IwAssemblyInstance;
        if (anInstance != null)
        {
          onlyOneFace = false;
          anInstance.CombineTrimmedSurfaces();
        }
        else if (components[i] is IwBrep aBrep)
        {
          aBrep.GetFaces(faces);
          if (faces.Size > 1)
          {
            onlyOneFace = false;
          }
          var success = breps.AddUnique(aBrep);
        }
      }
      if (onlyOneFace)
      {
        if (breps.Size > 1)
        {
          var finalBrep = breps[0];
          for (var k = 1; k < breps.Size; k++)
          {
            // Each brep is removed from the assembly before merging and disposed after, so the
            // assembly keeps only the merged brep.
            assembly.Remove(breps[k]);
            finalBrep.MergeBrep(breps[k], IwMergeOperationType.CombineOnly, 1, false);
            breps[k].Dispose();
          }
        }
      }
    }

    /// <summary>
    /// Checks the assembly tree below this instance and adds a message to rErrors (created when
    /// null) for each instance that points to no assembly and each assembly that contains itself.
    /// </summary>
    public void ValidateAssembly(ref List<string> rErrors)
    {
      rErrors ??= new List<string>();
      ValidateAssembly(rErrors, new HashSet<IwAssembly>());
    }

    private void ValidateAssembly(List<string> rErrors, HashSet<IwAssembly> path)
    {
      var assembly = GetAssembly();
      if (assembly == null)
      {
        rErrors.Add("Instance '" + GetName() + "' points to no assembly.");
        return;
      }
      if (!path.Add(assembly))
      {
        rErrors.Add("Assembly '" + assembly.GetName() + "' contains itself through instance '" + GetName() + "'.");
        return;
      }
      var components = new IwTArray<IwTopology>();
      assembly.GetComponents(components);
      for (var i = 0; i < components.Size; i++)
      {
        (components[i] as IwAssemblyInstance)?.ValidateAssembly(rErrors, path);
      }
      path.Remove(assembly);
    }

    // Assembly to which the instance points.
    private IwAssembly m_assembly;

    // Locates the assembly in the including assembly.
    private IwAxis2Placement m_placement;

    // Scaling factors to be applied to the assembly(transformation + scaling)
    private IwVector3d m_scaling;

    // Indicates whether the instance is to be mirrored.
    private bool m_mirrored;

    // Instance name.
    private string m_pName;
  }
}
