/*
 * Ribbon application button that opens its flyout, anchored to itself, when clicked.
 */
using System;
using ActiproSoftware.UI.Avalonia.Controls.Bars;
using Avalonia.Controls;

namespace Teltazo.Cyborg3D;

public  sealed class FileMenuButton : RibbonApplicationButton
{
    /// <summary>
    /// Lets this subclass pick up the themes keyed to RibbonApplicationButton instead of looking
    /// for its own.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(RibbonApplicationButton);

    

    protected override void OnClick()
    {
        // Does nothing when no flyout is set.
        Flyout?.ShowAt(this);
        
    }
    

}
