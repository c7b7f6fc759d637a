/*
 * Shows a dialog before a STEP import where the user picks one of two unit modes and decides
 * whether to keep the assembly hierarchy. One mode converts imported geometry to the document's
 * units, and the other adopts one of the file's declared units. The constructor builds every
 * control in code and hooks their events to a local Refresh routine. Refresh keeps the unit combo
 * box, the Continue button and the explanation text in step with the chosen radio button. Continue
 * fills SelectedUnits and SelectedOptions before setting DialogResult to true, while Cancel only
 * sets DialogResult to false.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Teltazo.AvaloniaUI;

/// <summary>
/// The Continue handler builds this with two arguments, so UseFileUnits keeps its default of false.
/// </summary>
internal sealed record StepImportOptions(
   Teltazo.SolidsSharp.Core.IwUnits Units,
   bool KeepAssemblyHierarchy,
   bool UseFileUnits = false);

internal sealed class StepImportUnitsWindow : ApplicationWindow
{
   /// <summary>
   /// Starts as the document's units, so it is still meaningful after Cancel, whereas
   /// SelectedOptions is only assigned by Continue.
   /// </summary>
   internal Teltazo.SolidsSharp.Core.IwUnits SelectedUnits { get; private set; }
   internal StepImportOptions SelectedOptions { get; private set; }
   internal StepImportUnitsWindow(string fileName,
       IReadOnlyList<Teltazo.SolidsSharp.Core.IwUnits> fileUnits,
       Teltazo.SolidsSharp.Core.IwUnits modelUnits)
   {
      Title = "STEP import options — " + Path.GetFileName(fileName);
      Width = 580; CanResize = false;
      SizeToContent = SizeToContent.Height;
      WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterOwner;
      SelectedUnits = modelUnits;
      // Drops unspecified entries and duplicates, e.g. [mm, unspecified, mm, inch] becomes [mm,
      // inch], which makes the combo box visible with two choices.
      var distinct = fileUnits.Where(unit => unit != Teltazo.SolidsSharp.Core.IwUnits.NoUnitsSpecified).Distinct().ToArray();
      var panel = new StackPanel { Margin = new Avalonia.Thickness(20), Spacing = 14 };
      // Lists the raw file units, including duplicates and unspecified ones, and reports an empty
      // list as not specified.
      panel.Children.Add(Wrapped("File units: " + (fileUnits.Count == 0 ? "Not specified" : string.Join(", ", fileUnits.Select(UnitLabel)))));
      panel.Children.Add(Wrapped("Current document units: " + UnitLabel(modelUnits)));
      var convert = new RadioButton { Name = "ConvertStepUnits", GroupName = "StepUnitMode", IsChecked = true,
                                      Content = Wrapped("Convert imported geometry to document units (" + UnitLabel(modelUnits) + ")") };
      // Adopting is possible only if the file declares at least one real unit and the document
      // itself has units. With exactly one candidate, the label names it.
      var adopt = new RadioButton { Name = "AdoptStepUnits", GroupName = "StepUnitMode", IsEnabled = distinct.Length != 0 && modelUnits != Teltazo.SolidsSharp.Core.IwUnits.NoUnitsSpecified,
                                    Content = Wrapped(distinct.Length == 1 ? "Use file units (" + UnitLabel(distinct[0]) + ") for the document" : "Use a file unit for the document") };
      ToolTip.SetTip(convert, "Keep the document's units and convert the imported sizes and assembly positions.");
      ToolTip.SetTip(adopt, "Change this document's units. Existing objects, including hidden objects and instances, are converted to preserve their physical size. Application defaults are not changed.");
      panel.Children.Add(convert); panel.Children.Add(adopt);
      // Hidden unless there are two or more candidates. With exactly one, it is preselected, so
      // the adopt path still has a SelectedItem while the box is invisible.
      var units = new ComboBox { Name = "StepFileUnits", ItemsSource = distinct, SelectedIndex = distinct.Length == 1 ? 0 : -1,
                                 PlaceholderText = "Choose the file unit to use",
                                 IsVisible = distinct.Length > 1, HorizontalAlignment = HorizontalAlignment.Stretch,
                                 IsEnabled = false, Margin = new Avalonia.Thickness(24, 0, 0, 0) };
      panel.Children.Add(units);
      var explanation = Wrapped("");
      panel.Children.Add(explanation);
      // Also triggers for an empty unit list, since distinct is then empty.
      if (distinct.Length == 0 || fileUnits.Contains(Teltazo.SolidsSharp.Core.IwUnits.NoUnitsSpecified) ||
          modelUnits == Teltazo.SolidsSharp.Core.IwUnits.NoUnitsSpecified)
         panel.Children.Add(Wrapped("Some units are unspecified. Coordinates without known units will be kept unchanged; no conversion can be inferred for them."));
      panel.Children.Add(new Separator());
      var keepHierarchy = new CheckBox { Name = "KeepStepAssemblyHierarchy", IsChecked = true,
                                         Content = "Keep assembly hierarchy" };
      ToolTip.SetTip(keepHierarchy, "Retain nested assemblies and their component instances in the Object Viewer.");
      panel.Children.Add(keepHierarchy);
      panel.Children.Add(Wrapped("Clear this option to import flat parts. Component positions and shared geometry are preserved."));
      var buttons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal,
                                     HorizontalAlignment = HorizontalAlignment.Right, Spacing = 12 };
      var cancel = new Button { Name = "CancelStepUnits", Content = "Cancel", IsCancel = true };
      var proceed = new Button { Name = "ConfirmStepUnits", Content = "Continue import", IsDefault = true};
      cancel.Click += (_, _) => DialogResult = false;
      proceed.Click += (_, _) =>
      {
         // Repeats Refresh's rule so the cast below never runs without a selected unit.
         if (!proceed.IsEnabled) return;
         // The null-forgiving cast relies on Refresh disabling Continue whenever adopt is checked
         // and nothing is selected.
         SelectedUnits = adopt.IsChecked == true ? (Teltazo.SolidsSharp.Core.IwUnits)units.SelectedItem! : modelUnits;
         SelectedOptions = new StepImportOptions(SelectedUnits, keepHierarchy.IsChecked == true);
         DialogResult = true;
      };
      buttons.Children.Add(cancel); buttons.Children.Add(proceed);
      panel.Children.Add(buttons);
      Content = panel;
      // With adopt checked and several candidates but no pick (index -1), Continue stays disabled
      // until the user chooses a unit.
      void Refresh()
      {
         bool adoptUnits = adopt.IsChecked == true;
         units.IsEnabled = adoptUnits;
         proceed.IsEnabled = !adoptUnits || units.SelectedItem is Teltazo.SolidsSharp.Core.IwUnits;
         explanation.Text = adoptUnits
             ? "Existing objects will retain their physical size. Imported geometry will use the selected file unit."
             : "The document's units and existing objects will remain unchanged.";
      }
      adopt.IsCheckedChanged += (_, _) => Refresh();
      convert.IsCheckedChanged += (_, _) => Refresh();
      units.SelectionChanged += (_, _) => Refresh();
      // Runs once up front because convert starts checked, which disables the combo box and sets
      // the initial explanation.
      Refresh();
   }
   /// <summary>
   /// Specified units are shown by their enum name.
   /// </summary>
   private static string UnitLabel(Teltazo.SolidsSharp.Core.IwUnits units)
      => units == Teltazo.SolidsSharp.Core.IwUnits.NoUnitsSpecified ? "Not specified" : units.ToString();
   private static TextBlock Wrapped(string text)
       => new() { Text = text, TextWrapping = TextWrapping.Wrap };
}
