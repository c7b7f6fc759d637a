/*
 * Models a ribbon as a tree: tabs hold groups, groups hold rows, rows hold items, and Popup items
 * hold further rows. Each copy constructor copies the level below it, skips null entries and
 * shares no lists with the source. RibbonLayoutDefinition.EnsureValid normalizes the tree
 * top-down. It replaces nulls, resets undefined enum values and drops entries with blank or
 * repeated Ids at each level. It also stops a popup from nesting an item that repeats an enclosing
 * popup's Id. A final layout-wide pass then keeps one item per Id. RemoveCommands deletes command
 * items by name at any nesting depth.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Teltazo.VPGATopLevelObjects {
  [Serializable]
  public class RibbonItemDefinition {
    /// <summary>
    /// EnsureValid restores these empty-string defaults when deserialization leaves a property
    /// null.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public RibbonItemKind Kind { get; set; }
    public string CommandName { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public RibbonItemDisplayMode DisplayMode { get; set; } = RibbonItemDisplayMode.MediumWithText;
    public bool IsToggle { get; set; }
    public List<RibbonControlRowDefinition> PopupRows { get; set; } =
      new List<RibbonControlRowDefinition>() ;

    public RibbonItemDefinition() { }
    public RibbonItemDefinition(RibbonItemDefinition original) {
      Id = original.Id;
      Kind = original.Kind;
      CommandName = original.CommandName;
      Label = original.Label;
      DisplayMode = original.DisplayMode;
      IsToggle = original.IsToggle;
      // CloneRows copies nested popup rows recursively through the row and item copy constructors.
      PopupRows = RibbonControlRowDefinition.CloneRows(original.PopupRows);
    }

    /// <summary>
    /// ancestorIds holds this item's Id plus the Ids of the enclosing popups in the same group.
    /// Only Popup items keep PopupRows; other kinds have them cleared.
    /// </summary>
    internal void EnsureValid(HashSet<string> ancestorIds) {
      if (Id == null) Id = string.Empty;
      if (CommandName == null) CommandName = string.Empty;
      if (Label == null) Label = string.Empty;
      if (PopupRows == null) PopupRows = new List<RibbonControlRowDefinition>();
      // IsDefined catches integer values with no named member, so a value such as
      // (RibbonItemKind)99 becomes Command.
      if (!Enum.IsDefined(typeof(RibbonItemKind), Kind)) Kind = RibbonItemKind.Command;
      if (!Enum.IsDefined(typeof(RibbonItemDisplayMode), DisplayMode)) DisplayMode = RibbonItemDisplayMode.MediumWithText;
      if (Kind == RibbonItemKind.Popup) RibbonControlRowDefinition.EnsureRowsAreValid(PopupRows, ancestorIds);
      else PopupRows.Clear();
    }
  }

  [Serializable]
  public class RibbonControlRowDefinition {
    public List<RibbonItemDefinition> Items { get; set; } =
      new List<RibbonItemDefinition>() ;

    public RibbonControlRowDefinition() { }
    public RibbonControlRowDefinition(RibbonControlRowDefinition original) {
      Items = new List<RibbonItemDefinition>();
      // Null items are skipped, so a copy can be shorter than its source.
      if (original.Items != null) foreach (RibbonItemDefinition item in original.Items) if (item != null) Items.Add(new RibbonItemDefinition(item));
    }
    internal static List<RibbonControlRowDefinition> CloneRows(List<RibbonControlRowDefinition> rows) {
      List<RibbonControlRowDefinition> result = new List<RibbonControlRowDefinition>();
      if (rows != null) foreach (RibbonControlRowDefinition row in rows) if (row != null) result.Add(new RibbonControlRowDefinition(row));
      return result;
    }

    /// <summary>
    /// Rows and items are walked backwards so that RemoveAt never shifts an index that is still to
    /// be visited.
    /// </summary>
    internal static void EnsureRowsAreValid(List<RibbonControlRowDefinition> rows, HashSet<string> ancestorIds) {
      if (rows == null) return;
      for (int rowIndex = rows.Count - 1; rowIndex >= 0; --rowIndex) {
        RibbonControlRowDefinition row = rows[rowIndex];
        if (row == null) { rows.RemoveAt(rowIndex); continue; }
        if (row.Items == null) row.Items = new List<RibbonItemDefinition>();
        HashSet<string> seenItems = new HashSet<string>(StringComparer.Ordinal);
        for (int itemIndex = row.Items.Count - 1; itemIndex >= 0; --itemIndex) {
          RibbonItemDefinition item = row.Items[itemIndex];
          // An item is dropped if it is null, has a blank Id, repeats an Id already seen in this
          // row, or repeats an enclosing popup's Id. Because the walk runs backwards, the last
          // duplicate in a row survives: [A, B, A] becomes [B, A].
          if (item == null || string.IsNullOrWhiteSpace(item.Id) || !seenItems.Add(item.Id) || ancestorIds.Contains(item.Id)) {
            row.Items.RemoveAt(itemIndex);
            continue;
          }
          // Each item gets its own copy of the chain, so sibling Ids never leak into each other. A
          // popup P gets {P}, and a popup Q inside it gets {P, Q}. A Q nested in Q is therefore
          // removed, which cuts self-nesting.
          HashSet<string> chainIds = new HashSet<string>(ancestorIds, StringComparer.Ordinal) { item.Id };
          item.EnsureValid(chainIds);
        }
      }
    }
  }

  [Serializable]
  public class RibbonGroupDefinition {
    public string Id { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public List<RibbonControlRowDefinition> Rows { get; set; } =
      new List<RibbonControlRowDefinition>() ;

    public RibbonGroupDefinition() { }
    public RibbonGroupDefinition(RibbonGroupDefinition original) {
      Id = original.Id;
      Label = original.Label;
      Rows = RibbonControlRowDefinition.CloneRows(original.Rows);
    }
    internal void EnsureValid() {
      if (Id == null) Id = string.Empty;
      if (Label == null) Label = string.Empty;
      if (Rows == null) Rows = new List<RibbonControlRowDefinition>();
      // Every group starts a fresh, empty ancestor chain. Duplicates that span groups or tabs are
      // removed later by the layout-wide pass.
      RibbonControlRowDefinition.EnsureRowsAreValid(Rows, new HashSet<string>(StringComparer.Ordinal));
    }
  }

  [Serializable]
  public class RibbonTabDefinition {
    public string Id { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public List<RibbonGroupDefinition> Groups { get; set; } = new List<RibbonGroupDefinition>() ;

    public RibbonTabDefinition() { }
    public RibbonTabDefinition(RibbonTabDefinition original) {
      Id = original.Id;
      Label = original.Label;
      Groups = new List<RibbonGroupDefinition>();
      if (original.Groups != null) foreach (RibbonGroupDefinition group in original.Groups) if (group != null) Groups.Add(new RibbonGroupDefinition(group));
    }
    internal void EnsureValid() {
      if (Id == null) Id = string.Empty;
      if (Label == null) Label = string.Empty;
      if (Groups == null) Groups = new List<RibbonGroupDefinition>();
      HashSet<string> groupIds = new HashSet<string>(StringComparer.Ordinal);
      // When group Ids repeat, the walk runs backwards, so the last group with that Id is kept.
      for (int groupIndex = Groups.Count - 1; groupIndex >= 0; --groupIndex) {
        RibbonGroupDefinition group = Groups[groupIndex];
        if (group == null || string.IsNullOrWhiteSpace(group.Id) || !groupIds.Add(group.Id)) { Groups.RemoveAt(groupIndex); continue; }
        group.EnsureValid();
      }
    }
  }

  [Serializable]
  public class RibbonLayoutDefinition {
    /// <summary>
    /// A derived value, so it is kept out of the XML form.
    /// </summary>
    [XmlIgnore]
    public bool HasItems {
      get {
        // Only items directly in group rows count, and a popup counts as an item even when empty.
        // The null-coalescing lets this run on a tree that EnsureValid has not yet cleaned.
        foreach (RibbonTabDefinition tab in Tabs ?? new List<RibbonTabDefinition>()) foreach (RibbonGroupDefinition group in tab?.Groups ?? new List<RibbonGroupDefinition>()) foreach (RibbonControlRowDefinition row in group?.Rows ?? new List<RibbonControlRowDefinition>()) if (row?.Items?.Count > 0) return true;
        return false;
      }
    }

    public List<RibbonTabDefinition> Tabs { get; set; } = new List<RibbonTabDefinition>() ;

    public RibbonLayoutDefinition() { }
    public RibbonLayoutDefinition(RibbonLayoutDefinition original) {
      Tabs = new List<RibbonTabDefinition>();
      if (original.Tabs != null) foreach (RibbonTabDefinition tab in original.Tabs) if (tab != null) Tabs.Add(new RibbonTabDefinition(tab));
    }
    public void EnsureValid() {
      if (Tabs == null) Tabs = new List<RibbonTabDefinition>();
      HashSet<string> tabIds = new HashSet<string>(StringComparer.Ordinal);
      for (int tabIndex = Tabs.Count - 1; tabIndex >= 0; --tabIndex) {
        RibbonTabDefinition tab = Tabs[tabIndex];
        // Tabs follow the same rule as groups and items: a null or blank-Id tab is dropped, and
        // among duplicate tab Ids the last one is kept.
        if (tab == null || string.IsNullOrWhiteSpace(tab.Id) || !tabIds.Add(tab.Id)) { Tabs.RemoveAt(tabIndex); continue; }
        tab.EnsureValid();
      }
      HashSet<string> itemIds = new HashSet<string>(StringComparer.Ordinal);
      // This set spans all tabs and walks forward, so the first occurrence of an item Id in
      // document order wins. A popup's nested items are visited right after the popup itself.
      foreach (RibbonTabDefinition tab in Tabs) foreach (RibbonGroupDefinition group in tab.Groups) RemoveDuplicateItems(group.Rows, itemIds);
    }

    /// <summary>
    /// Only Command items whose CommandName matches exactly by ordinal comparison are removed.
    /// Popups left empty by this remain in place.
    /// </summary>
    internal void RemoveCommands(string commandName) {
      foreach (RibbonTabDefinition tab in Tabs ?? new List<RibbonTabDefinition>())
        foreach (RibbonGroupDefinition group in tab?.Groups ?? new List<RibbonGroupDefinition>())
          RemoveCommands(group?.Rows, commandName);
    }

    private static void RemoveCommands(List<RibbonControlRowDefinition> rows, string commandName) {
      foreach (RibbonControlRowDefinition row in rows ?? new List<RibbonControlRowDefinition>()) {
        if (row?.Items == null) continue;
        for (int index = row.Items.Count - 1; index >= 0; --index) {
          RibbonItemDefinition item = row.Items[index];
          // Removal and recursion are exclusive branches, so a removed item is never examined
          // further.
          if (item != null && item.Kind == RibbonItemKind.Command && string.Equals(item.CommandName, commandName, StringComparison.Ordinal))
            row.Items.RemoveAt(index);
          else if (item?.Kind == RibbonItemKind.Popup)
            RemoveCommands(item.PopupRows, commandName);
        }
      }
    }

    private static void RemoveDuplicateItems(List<RibbonControlRowDefinition> rows, HashSet<string> itemIds) {
      foreach (RibbonControlRowDefinition row in rows ?? new List<RibbonControlRowDefinition>()) {
        if (row?.Items == null) continue;
        // The index advances only when an item is kept, because RemoveAt moves the next item into
        // the current slot.
        for (int index = 0; index < row.Items.Count; ) {
          RibbonItemDefinition item = row.Items[index];
          if (item == null || !itemIds.Add(item.Id)) {
            row.Items.RemoveAt(index);
            continue;
          }
          // Recursing inside the same loop shares itemIds with the popup's contents. An item
          // inside a popup therefore also blocks any later item with the same Id elsewhere in the
          // layout.
          if (item.Kind == RibbonItemKind.Popup) RemoveDuplicateItems(item.PopupRows, itemIds);
          ++index;
        }
      }
    }
  }
}
