/*
 * Dialog that gathers import options into public fields: checkbox handlers copy their state on
 * each click, and OK or Cancel set Cancel and close, so the caller reads the fields after closing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Teltazo.VPGATopLevelObjects;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.AvaloniaUI
{

public partial class WpfImportFBXWindow : ApplicationWindow
{
   public WpfImportFBXWindow()
      {
      InitializeComponent();

      this.Owner     = GlobalCore.UICallback.GetMainWindow() as Window;
      this.Left      = GlobalCore.UICallback.NewWindowLeft();
      this.Top       = GlobalCore.UICallback.NewWindowTop();
      ImportAsMesh = false;
      Cancel         = true;

      // Preselects the up axis from the global setting; UpDirection reads back whatever is
      // selected when queried.
      UpDirectionCombo.SelectedValue = Global.EffectiveUpDirection;
      }
   public bool  ImportAsMesh;  
   public bool  Cancel;
   public bool  YAxisUP;
   public bool  MoveToFloor;
   public bool  IgnoreTextures;
   /// <summary>
   /// Cast from the combo's current selection on every read rather than stored in a field.
   /// </summary>
   public WorldUpAxis UpDirection => (WorldUpAxis)UpDirectionCombo.SelectedValue;

   public void Floor_Click(object sender, RoutedEventArgs e)
      {
      CheckBox cb = sender as CheckBox;

      // IsChecked is a nullable bool; the cast takes its value for a two-state checkbox.
      MoveToFloor = (bool)cb.IsChecked;
      }
   public void IgnoreTextures_Click(object sender, RoutedEventArgs e)
      {
      CheckBox cb = sender as CheckBox;

      IgnoreTextures = (bool)cb.IsChecked;
      }

   public void OK_Click(object sender, RoutedEventArgs e)
      {
      // Cancel stays true unless the user presses OK; closing the window by its title bar
      // leaves it true.
      Cancel = false;
      Close();
      }

   public void Cancel_Click(object sender, RoutedEventArgs e)
      {
      Cancel = true;
      Close();
      }
   }
}
