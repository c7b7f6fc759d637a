namespace Teltazo.Cyborg3D;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Teltazo.AvaloniaUI;

/// <summary>
/// An expander control that can be placed anywhere on an Avalonia section, not like VPGADialogExpander.
/// </summary>
public partial class VPGAExpander : ContentControl
{
   /// <summary>
   /// Bound to the header button's content in the template, so setting it changes the button text.
   /// </summary>
   public static readonly AvaloniaProperty HeaderProperty =
                              UiProperty.Register( "Header", typeof( string ), typeof( VPGAExpander ) );

   /// <summary>
   /// Bound to the presenter's IsVisible in the template; false hides the content but keeps it in
   /// the tree.
   /// </summary>
   public static readonly AvaloniaProperty ContentVisibilityProperty =
                              UiProperty.Register( "ContentVisibility", typeof( bool ), typeof( VPGAExpander ) );

   #region Properties

   /// <summary>
   /// Header text of the control.
   /// </summary>
   public string Header
   {
      get => (string)GetValue( HeaderProperty );
      set => SetValue( HeaderProperty, value );
   }

   /// <summary>
   /// Content visibility.
   /// </summary>
   public bool ContentVisibility
   {
      get => (bool)GetValue( ContentVisibilityProperty );
      set => SetValue( ContentVisibilityProperty, value );
   }

   /// <summary>
   /// Property to see if the Expander is Expanded or Collapsed.
   /// </summary>
   /// <returns>true if it is Expanded otherwise false.</returns>
   public bool IsExpanded
   {
      // Alias of ContentVisibility, so expanding and showing the content are always the same
      // state.
      get => ContentVisibility;
      set => ContentVisibility = value;
   }

   #endregion

   /// <summary>
   /// /// Constructor
   /// </summary>
   public VPGAExpander() => InitializeComponent();


   /// <summary>
   /// Expands and collapses the expander on this interaction.
   /// This will be used for any natural way to the user to interact
   /// for the expanding or collapsing for the control, like a button
   /// click, double-tap etc. You may also add variations of this as
   /// well in the sub-classes.
   /// </summary>
   public void HeaderClick( object sender, RoutedEventArgs e )
   {
      // Marks the click as handled so it does not bubble to an enclosing control such as another
      // expander.
      e.Handled = true;

      // Toggles rather than sets, so every header click flips the state.
      IsExpanded = !IsExpanded;
   }
}
