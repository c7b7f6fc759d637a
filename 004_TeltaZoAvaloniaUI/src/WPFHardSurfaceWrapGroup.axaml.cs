using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using System.Diagnostics.CodeAnalysis;

namespace Teltazo.AvaloniaUI
{
    /// <summary>
    /// Data-bound panel; the DataContext must expose AcceptCmd, CancelCmd and the three bound
    /// settings.
    /// </summary>
    public class WpfHardSurfaceWrapGroup : WpfGroup
    {
      
        public WpfHardSurfaceWrapGroup()
        {
            this.InitializeComponent();

        }

        /// <summary>
        /// Runs the XAML load before the name lookup, so label1 resolves; with loadXaml false,
        /// label1 stays null unless the tree was already loaded.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
        [ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
                
            }
            {
                var nameScope = this.FindNameScope();
                Label? label = (nameScope?.Find<Label>("label1"));
                label1 = label;
                return;
            }

        }

        [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
        internal Label? label1;
    }
}
