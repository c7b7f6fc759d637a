/*
 * Adds a Refresh extension that makes pending rendering work on an element's dispatcher run before
 * the call returns.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace Teltazo.WPFCommon
{
    public static class ExtensionMethodsUITopLevel
    {
        private static Action EmptyDelegate = delegate() { };

        public static void Refresh(this UIElement uiElement)
        {
            if (uiElement != null)
            {
                // Invoke is synchronous, so it blocks until queued work at Render priority or
                // higher has run ahead of the empty delegate.
                uiElement.Dispatcher.Invoke(DispatcherPriority.Render, EmptyDelegate);
            }
        }
    }
}
