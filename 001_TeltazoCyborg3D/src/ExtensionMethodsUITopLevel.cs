using Teltazo.SolidsSharp.Core;
using System;
using System.Windows;
using System.Windows.Threading;

namespace Teltazo.Cyborg3D
{
    public static class ExtensionMethodsUITopLevel
    {
      /// <summary>
      /// Blocks until the dispatcher has run all queued work at Render priority or higher, so
      /// pending layout and drawing happen. Null is ignored.
      /// </summary>
      public static void Refresh(this UIElement uiElement)
      {
        if (uiElement != null)
        {
          // This is the key part, it uses Dispatcher priority to get the UI to refresh during long operations
          uiElement.Dispatcher.Invoke(DispatcherPriority.Render, EmptyDelegate);
        }
      }

      private static Action EmptyDelegate = delegate { };
    }
}
