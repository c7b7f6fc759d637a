/*
 * Declares an empty serializable class with no members.
 */
using System;

using Wpf = System.Windows;

using Teltazo.SolidsSharp.Core;

namespace Teltazo.SubCommands
{
    [Serializable]
    public class SelectionTag
    {
    }
}
