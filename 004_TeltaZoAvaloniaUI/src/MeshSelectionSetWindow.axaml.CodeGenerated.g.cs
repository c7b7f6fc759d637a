namespace Teltazo.AvaloniaUI {
    
    /// <summary>
    /// MeshSelectionSetWindow
    /// </summary>
    public partial class MeshSelectionSetWindow: ApplicationWindow {
        
        public MeshSelectionSetWindow() {
            this.InitializeComponent(true);
        }
    }
}
