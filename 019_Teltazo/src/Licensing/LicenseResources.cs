using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;
using System.Runtime.CompilerServices;

namespace Licensing;

/// <summary>
///   A strongly-typed resource class, for looking up localized strings, etc.
/// </summary>
// StronglyTypedResourceBuilder class via a tool like ResGen or Visual Studio.
// To add or remove a member, edit your .ResX file then rerun ResGen
// with the /str option, or rebuild your VS project.
[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
[DebuggerNonUserCode]
internal sealed class LicenseResources
{
    private static ResourceManager ResMgr;
    private static CultureInfo resourceCulture;

    internal LicenseResources()
    {
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static ResourceManager ResourceManager
    {
        get
        {
            if (ResMgr == null)
            {
                ResourceManager resourceManager = new(StringResources.gp(1), typeof(LicenseResources).Assembly);
                ResMgr = resourceManager;
            }
            return ResMgr;
        }
    }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static CultureInfo Culture
    {
        get { return resourceCulture; }
        set { resourceCulture = value; }
    }
}
