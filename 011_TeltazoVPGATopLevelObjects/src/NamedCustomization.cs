/*
 * Keeps a named set of per-context customizations. The copy constructor rebuilds each entry
 * through the CustomizationOfContext copy constructor instead of sharing the original's entries.
 * GetRightClickByContext looks up an entry by its context.
 */
using System;
using Teltazo.SolidsSharp.Core;
using System.Xml.Serialization;
using Avalonia.Input;

namespace Teltazo.VPGATopLevelObjects {
  [Serializable]
  public class NamedCustomization {
    public string Name { get; set; }
    public IwTArray<CustomizationOfContext> CustomizedContexts { get; set; }
    /// <summary>
    /// The parameterless constructor delegates with a fixed default name, so the collection is
    /// never left null.
    /// </summary>
    public NamedCustomization() : this("Cyborg3D Default") { }
    public NamedCustomization(string name) {
      Name = name;
      CustomizedContexts = new IwTArray<CustomizationOfContext>();
    }
    public NamedCustomization(string name, NamedCustomization original) {
      Name = name;
      CustomizedContexts = new IwTArray<CustomizationOfContext>();
      foreach (CustomizationOfContext content in original.CustomizedContexts) {
        CustomizationOfContext newContext = new CustomizationOfContext(content);
        CustomizedContexts.Add(newContext);
      }
    }
    /// <summary>
    /// Scans in list order and returns the first entry whose Context matches, or null when no entry
    /// matches.
    /// </summary>
    public CustomizationOfContext GetRightClickByContext(CustomizationUIContextType context) {
      foreach (CustomizationOfContext customContext in CustomizedContexts) {
        if (context == customContext.Context)
          return customContext;
      }
      return null;
    }

  }
}
