// Stand-in for Actipro's Avalonia controls (Bars, Docking, Themes), which NuGet doesn't serve here:
// maps the XML namespace that the app's markup uses to the stand-in's namespaces.
using Avalonia.Metadata;

[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/avaloniaui", "ActiproSoftware.UI.Avalonia.Controls")]
[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/avaloniaui", "ActiproSoftware.UI.Avalonia.Controls.Bars")]
[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/avaloniaui", "ActiproSoftware.UI.Avalonia.Controls.Bars.Primitives")]
[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/avaloniaui", "ActiproSoftware.UI.Avalonia.Controls.Docking")]
[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/avaloniaui", "ActiproSoftware.UI.Avalonia.Controls.Docking.Primitives")]
[assembly: XmlnsDefinition("http://schemas.actiprosoftware.com/avaloniaui", "ActiproSoftware.UI.Avalonia.Themes")]
[assembly: XmlnsPrefix("http://schemas.actiprosoftware.com/avaloniaui", "actipro")]
