/*
 * Declares UIProp, an attribute that takes a display name for classes and properties, together
 * with the Property and Recorder classes.
 */
using Teltazo.SolidsSharp.Core;
using System;

namespace Teltazo.VPGATopLevelObjects
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public class UIProp : Attribute
    {
        /// <summary>
        /// The display name is kept only in this private field.
        /// </summary>
        readonly string displayName;
        public UIProp(string displayName) => this.displayName = displayName;

    }

    public class Property
    {
        static public void ExtractUIProperties(object anObj)
        {
        }
    }

    public class Recorder
    {
    }
}
