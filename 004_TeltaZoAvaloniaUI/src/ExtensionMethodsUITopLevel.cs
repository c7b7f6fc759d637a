using System;
using Avalonia.Threading;
using Avalonia.Controls;

namespace Teltazo.AvaloniaUI
{
    public static class ExtensionMethodsUITopLevel
    {
        #region Refresh
        /// <summary>
        /// Refreshes this element by running an empty delegate on its dispatcher at render priority.
        /// </summary>
        /// <param name="uiElement">The UI element to refresh.</param>
        public static void Refresh(this Control uiElement)
        {
            if (uiElement != null)
            {
                // The synchronous invoke returns only after queued work at Render priority or
                // higher has run, letting pending layout and drawing complete before continuing.
                uiElement.Dispatcher.Invoke(EmptyDelegate, DispatcherPriority.Render);
            }
        }

        /// <summary>
        /// A single shared no-op reused by every Refresh call.
        /// </summary>
        private static System.Action EmptyDelegate = delegate ()
        {

        };
        #endregion
    }
}
