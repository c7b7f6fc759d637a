using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Brep
{
  /// <summary>
  /// An IwAssembly consists of components - elements of type IwTopology.
  /// IwAssembly object is the only object that is allowed to reference its components - topology objects
  /// that it contains. An IwAssembly provides a way to link topology objects together so that they can be
  /// managed in a structured way without topology objects having to keep track who references them.
  /// IwAssembly provides means to query and analyze its components. An assembly can reference
  /// other assemblies and provides list of assemblies that it references. It also provides
  /// means to delete its components and any components referenced by the references in its
  /// components etc.
  /// </summary>
  public class IwAssembly : IwTopology
  {
    public IwAssembly() { }

    public IwAssembly(string pName) { m_pName = pName; }

    protected override void Dispose(bool disposing)
    {
      if (!IsDisposed)
      {
        if (disposing)
        {
          // Collects components into a separate array before removing them, since Remove alters
          // the list being read.
          var components = new IwTArray<IwTopology>();
          GetComponents(components);
          for (var i = 0; i < components.Size; i++)
          {
            var component = components[i];
            Remove(component);
          }
        }
      }

      // Runs the base cleanup even when already disposed or finalizing, leaving repeat handling to
      // the base class.
      base.Dispose(disposing);
    }

    /// <summary>
    /// Returns all components that make up the assembly. Components include breps,
    /// assemblies and assembly instances.
    /// </summary>
    public void GetComponents(IwTArray<IwTopology> rComponents)
    {
      GetListObjects(rComponents);
    }

    /// <summary>
    /// Returns the assembly instances that reference this assembly.
    /// </summary>
    public void GetAssemblyInstances(IwTArray<IwAssemblyInstance> rInstances)
    {
      // Replaces the caller's contents; the result is a copy of the list, not the list itself.
      rInstances.ReSet();

      var destroyed = rInstances.Append(m_instances);
    }

    /// <summary>
    /// Adds an instance to the assembly's list of instance references.
    /// The assembly will maintain a database of instances.
    /// </summary>
    public void AddInstance(IwAssemblyInstance pInstance)
    {
      // AddUnique keeps each instance listed once, so adding the same instance twice leaves one
      // entry.
      var added = m_instances.AddUnique(pInstance);
    }

    /// <summary>
    /// Remove assembly instance for assembly's list of instance references.
    /// </summary>
    public void RemoveInstance(IwAssemblyInstance pInstance)
    {
      var found = m_instances.FindElement(pInstance, out var index);
      if (found)
      {
        // Removes only the one matching entry; AddUnique ensures there is no second copy.
        m_instances.RemoveAt(index, 1);
      }
      else
      {
        IwAssert.Message("Attempting to remove assembly instance that is not in the database.");
      }
    }

    /// <summary>
    /// Returns all breps reachable from this assembly, including those of referenced assemblies.
    /// </summary>
    public void GetBreps(IwTArray<IwBrep> rBreps)
    {
      // The visited set lets shared or cyclic references be walked once, so a brep reached through
      // several instances appears once in the result.
      var visitedSet = new HashSet<IwTopology>();

      rBreps.ReSet();
      var tempComponents = new IwTArray<IwTopology>();
      var pendingQueue = new IwTArray<IwTopology>();
      pendingQueue.Add(this);
      while (pendingQueue.Size > 0)
      {
        // Taking from the front makes this a breadth-first walk, so breps come out in
        // breadth-first order.
        var c = pendingQueue[0];
        pendingQueue.RemoveAt(0, 1);

        if (visitedSet.Contains(c))
        {
          continue;
        }
        var added = visitedSet.Add(c);

        var pB = c as IwBrep;
        if (pB != null)
        {
          rBreps.Add(pB);
        }
        else
        {
          var pInstance = c as IwAssemblyInstance;
          if (pInstance != null)
          {
            var instanceAssembly = pInstance.GetAssembly();
            if (instanceAssembly != null)
            {
              // An instance adds its target assembly, not its own components; placement and scale
              // are not applied here.
              pendingQueue.Add(instanceAssembly);
            }
            else
            {
              IwAssert.Fails();
            }
          }
          else
          {
            var pA = c as IwAssembly;
            if (pA != null)
            {
              // GetComponents refills tempComponents each time, and Append copies them, so one
              // buffer serves the whole walk.
              pA.GetComponents(tempComponents);
              var destroyed = pendingQueue.Append(tempComponents);
            }
            else
            {
              // Anything that is not a brep, instance or assembly is not expected among
              // components.
              IwAssert.Fails();
            }
          }
        }
      }
    }

    /// <summary>
    /// Sets the assembly user pointer.
    /// </summary>
    public void SetUserPointer(object pUserPointer) { m_pUserPointer = pUserPointer; }

    /// <summary>
    /// Returns the assembly user pointer. Initially set to null.
    /// </summary>
    public object GetUserPointer()
    {
      return m_pUserPointer;
    }

    /// <summary>
    /// Gets assembly name.
    /// </summary>
    public string GetName()
    {
      return m_pName;
    }

    /// <summary>
    /// Sets assembly name.
    /// </summary>
    public void SetName(string pName)
    {
      m_pName = pName;
    }

    /// <summary>
    /// Length units of the assembly's geometry.
    /// </summary>
    public IwUnits Units { get; set; }

    // assembly name.
    private string m_pName;

    // User pointer.
    private object m_pUserPointer;

    // Assembly instances that reference this assembly.
    private IwTArray<IwAssemblyInstance> m_instances = new IwTArray<IwAssemblyInstance>();
  }
}
