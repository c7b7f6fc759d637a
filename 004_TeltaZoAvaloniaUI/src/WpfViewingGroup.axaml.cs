/*
 * Viewing toolbar group whose public setters show or hide its reverse-engineering, subdivision and
 * transparency controls, and whose two toggle handlers show a numeric box while their button is
 * checked. The transparency toggle only changes visibility, while the push-back toggle also
 * repaints all views and the main window.
 */
namespace Teltazo.AvaloniaUI
{
   using Avalonia.Interactivity;
   using Avalonia.Markup.Xaml;
   using Teltazo.SolidsSharp.Core;
   using Teltazo.VPGATopLevelObjects;
   public partial class WpfViewingGroup : WpfGroup
   {
      public WpfViewingGroup()
      {
         // Runs before any setter so the named controls used below are loaded from the markup.
         InitializeComponent();
      }
      public void SetREButtonsVisibility(bool vis)
      {
         RevEngButtons.IsVisible = vis;
      }
      public void SetSubDButtonsVisibility(bool vis)
      {
         SubDButtons.IsVisible = vis;
      }
      public void SetTransparencyVisibility(bool vis)
      {
         Transparency.IsVisible = vis;
      }
      private void Trans_Checked(object? sender, RoutedEventArgs e)
      {
         TransparencyNumberBox.IsVisible = true;
      }
      private void Trans_Unchecked(object? sender, RoutedEventArgs e)
      {
         TransparencyNumberBox.IsVisible = false;
      }
      private void PushBack_Checked(object? sender, RoutedEventArgs e)
      {
         PushBackNumberBox.IsVisible = true;
         // Both push-back handlers repaint the views first, then the main window.
         Global.RepaintAllViews();
         GlobalCore.UICallback.RepaintMainWindow();
      }
      private void PushBack_Unchecked(object? sender, RoutedEventArgs e)
      {
         PushBackNumberBox.IsVisible = false;
         Global.RepaintAllViews();
         GlobalCore.UICallback.RepaintMainWindow();
      }
      private void AvaloniaEvent1(object? sender, RoutedEventArgs e)
      {
         // A sender that is not a toggle gives null, and an indeterminate toggle has IsChecked
         // null, so neither branch runs and visibility stays as it was.
         if ((sender as Avalonia.Controls.Primitives.ToggleButton)?.IsChecked == true)
         {
            Trans_Checked(sender, e);
         }
         if ((sender as Avalonia.Controls.Primitives.ToggleButton)?.IsChecked == false)
         {
            Trans_Unchecked(sender, e);
         }
      }
      private void AvaloniaEvent2(object? sender, RoutedEventArgs e)
      {
         if ((sender as Avalonia.Controls.Primitives.ToggleButton)?.IsChecked == true)
         {
            PushBack_Checked(sender, e);
         }
         if ((sender as Avalonia.Controls.Primitives.ToggleButton)?.IsChecked == false)
         {
            PushBack_Unchecked(sender, e);
         }
      }
   }
}
