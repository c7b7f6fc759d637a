/*
 * Flattens an assembly tree into three index-linked lists (assemblies, instances, breps) and
 * writes or reads them as one block of a part file. CollectInstance walks an instance tree depth
 * first, and AddBrep must be called in the order the breps themselves are written, so that
 * component indices match on both sides. WriteToDB writes all assemblies and then all instances.
 * ReadFromDB reads them back in that order and links components only at the end, because an
 * assembly can refer to an instance stored after it.
 */
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Brep
{
  /// <summary>
  /// The assembly structure of a part file (IwBrepData.WritePartToDB / ReadPartFromDB): the
  /// assemblies reached from the top-level instances, every instance (the top-level ones first)
  /// and the breps, which are written separately and referenced here by their index. A component
  /// is stored as a kind (0 brep, 1 instance) and an index.
  /// </summary>
  public class IwAssemblyData
  {
    /// <summary>
    /// The number of leading entries of m_instances that GetTopLevelInstances returns, so the
    /// top-level instances must be added before any others.
    /// </summary>
    private int m_lConfigurationNumber;
    private int m_lNumTopLevelInstances;
    private readonly IwTArray<IwAssembly> m_assemblies = new IwTArray<IwAssembly>();
    private readonly IwTArray<IwAssemblyInstance> m_instances = new IwTArray<IwAssemblyInstance>();
    private readonly IwTArray<IwBrep> m_breps = new IwTArray<IwBrep>();

    public void SetConfigurationNumber(int lConfigurationNumber) { m_lConfigurationNumber = lConfigurationNumber; }

    public void SetNumTopLevelInstances(int lNumTopLevelInstances) { m_lNumTopLevelInstances = lNumTopLevelInstances; }

    /// <summary>
    /// AddUnique ignores an instance that is already listed, so repeated calls do not shift the
    /// indices that WriteToDB stores.
    /// </summary>
    public void AddInstance(IwAssemblyInstance pInstance) { m_instances.AddUnique(pInstance); }

    public void AddBrep(IwBrep pBrep) { m_breps.Add(pBrep); }

    /// <summary>
    /// Adds the instance's assembly and, through its components, every assembly and instance
    /// below it.
    /// </summary>
    public void CollectInstance(IwAssemblyInstance pInstance)
    {
      m_instances.AddUnique(pInstance);
      IwAssembly assembly = pInstance.GetAssembly();
      // An assembly that is already collected returns early, so a shared assembly is stored once
      // and the walk stops even when components lead back up the tree.
      if (assembly == null || m_assemblies.FindElement(assembly, out int _))
        return;
      m_assemblies.Add(assembly);
      IwTArray<IwTopology> components = new IwTArray<IwTopology>();
      assembly.GetComponents(components);
      foreach (IwTopology component in components)
      {
        if (component is IwAssemblyInstance child)
          CollectInstance(child);
      }
    }

    /// <summary>
    /// The first instances read or added, those the file lists at its top level.
    /// </summary>
    public void GetTopLevelInstances(IwTArray<IwAssemblyInstance> rInstances)
    {
      // Both bounds are checked, so a count of 3 with only 2 instances returns 2.
      for (int i = 0; i < m_lNumTopLevelInstances && i < m_instances.Size; i++)
        rInstances.Add(m_instances[i]);
    }

    public void WriteToDB(int lDBVersionNumber, IwTArray<IwAttribute> rAllAttributes, Dictionary<IwAObject, int> rAttrMap, IwDatabaseIO rDB)
    {
      rDB.WriteInt(m_lConfigurationNumber);
      rDB.WriteInt(m_assemblies.Size);
      foreach (IwAssembly assembly in m_assemblies)
      {
        rDB.ABWriteStringNatural(assembly.GetName());
        IwTArray<IwTopology> components = new IwTArray<IwTopology>();
        assembly.GetComponents(components);
        rDB.WriteInt(components.Size);
        foreach (IwTopology component in components)
        {
          // The stored index is the position in m_breps or m_instances, which is why every brep
          // has to be added before writing.
          int index = -1;
          if (component is IwBrep brep)
            m_breps.FindElement(brep, out index);
          else if (component is IwAssemblyInstance instance)
            m_instances.FindElement(instance, out index);
          // Kind 0 marks a brep and 1 anything else, and ReadFromDB resolves each kind against the
          // matching list.
          rDB.WriteInt(component is IwBrep ? 0 : 1);
          rDB.WriteInt(index);
        }
        WriteAttributes(assembly, lDBVersionNumber, rAllAttributes, rAttrMap, rDB);
      }
      rDB.WriteInt(m_instances.Size);
      foreach (IwAssemblyInstance instance in m_instances)
      {
        rDB.ABWriteStringNatural(instance.GetName());
        // An instance without an assembly is written with -1, which the reader turns into a null
        // assembly.
        int assemblyIndex = -1;
        if (instance.GetAssembly() != null)
          m_assemblies.FindElement(instance.GetAssembly(), out assemblyIndex);
        rDB.WriteInt(assemblyIndex);
        rDB.ABWriteAxis2PlacementFull(instance.GetPlacement());
        rDB.ABWriteVector3d(instance.GetScale());
        rDB.WriteBoolean(instance.GetMirrored());
        WriteAttributes(instance, lDBVersionNumber, rAllAttributes, rAttrMap, rDB);
      }
    }

    /// <summary>
    /// Reads what <see cref="WriteToDB"/> wrote; the breps must have been added (in the order
    /// they were written) before.
    /// </summary>
    public void ReadFromDB(int lDBVersionNumber, IwTArray<IwAttribute> rAllAttributes, IwDatabaseIO rDB)
    {
      // Every read mirrors a write in WriteToDB, so the two methods must change together.
      rDB.ReadInt(out m_lConfigurationNumber);
      rDB.ReadInt(out int assemblyCount);
      IwTArray<IwTArray<int>> componentRefs = new IwTArray<IwTArray<int>>();
      for (int i = 0; i < assemblyCount; i++)
      {
        rDB.ABReadString(out int _, out string name);
        IwAssembly assembly = new IwAssembly(name);
        rDB.ReadInt(out int componentCount);
        IwTArray<int> refs = new IwTArray<int>();
        // Each component is a (kind, index) pair, so 2 * componentCount ints follow. They are kept
        // raw because an instance index may name an instance that has not been read yet.
        for (int j = 0; j < 2 * componentCount; j++)
        {
          rDB.ReadInt(out int value);
          refs.Add(value);
        }
        componentRefs.Add(refs);
        ReadAttributes(assembly, lDBVersionNumber, rAllAttributes, rDB);
        m_assemblies.Add(assembly);
      }
      rDB.ReadInt(out int instanceCount);
      for (int i = 0; i < instanceCount; i++)
      {
        rDB.ABReadString(out int _, out string name);
        rDB.ReadInt(out int assemblyIndex);
        rDB.ABReadAxis2PlacementFull(out IwAxis2Placement placement);
        rDB.ABReadVector3d(out IwVector3d scale);
        rDB.ReadBoolean(out bool mirrored);
        // An index outside the assemblies read so far, including -1, gives an instance with no
        // assembly.
        IwAssembly assembly = assemblyIndex >= 0 && assemblyIndex < m_assemblies.Size ? m_assemblies[assemblyIndex] : null;
        IwAssemblyInstance instance = new IwAssemblyInstance(name, assembly, placement, scale, mirrored);
        ReadAttributes(instance, lDBVersionNumber, rAllAttributes, rDB);
        m_instances.Add(instance);
      }
      // Components are linked only now, when every brep and instance exists, and pairs with an
      // unknown kind or an out-of-range index are skipped.
      for (int i = 0; i < m_assemblies.Size; i++)
      {
        IwTArray<int> refs = componentRefs[i];
        // The j + 1 bound stops a trailing unpaired value from being read.
        for (int j = 0; j + 1 < refs.Size; j += 2)
        {
          int index = refs[j + 1];
          if (refs[j] == 0 && index >= 0 && index < m_breps.Size)
            m_assemblies[i].PostInsert(m_breps[index]);
          else if (refs[j] == 1 && index >= 0 && index < m_instances.Size)
            m_assemblies[i].PostInsert(m_instances[index]);
        }
      }
    }

    private static void WriteAttributes(IwAObject pObject, int lDBVersionNumber, IwTArray<IwAttribute> rAllAttributes, Dictionary<IwAObject, int> rAttrMap, IwDatabaseIO rDB)
    {
      // Databases of version 30 or lower hold no attributes here, and ReadAttributes skips them
      // under the same test, which keeps the stream aligned.
      if (lDBVersionNumber <= 30)
        return;
      // The object's attributes are stored as indices into rAllAttributes, which rAttrMap
      // resolves.
      IwAttributeData.ComputeAttributeConnectionTable(pObject, out IwTArray<int> indices, rAllAttributes, rAttrMap);
      IwAttribute.WriteIndexedAttributesToDB(indices, rDB);
    }

    private static void ReadAttributes(IwAObject pObject, int lDBVersionNumber, IwTArray<IwAttribute> rAllAttributes, IwDatabaseIO rDB)
    {
      if (lDBVersionNumber <= 30)
        return;
      IwAttribute.ReadIndexedAttributesFromDB(rAllAttributes, out IwTArray<int> indices, rDB);
      IwTopology.CopyAttributesToObject(pObject, indices, rAllAttributes);
    }
  }
}
