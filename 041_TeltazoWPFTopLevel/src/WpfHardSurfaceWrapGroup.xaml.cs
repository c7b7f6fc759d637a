/*
 * Code-behind for a WPF group control deriving from WpfGroup; all behaviour comes from the base
 * class and the paired XAML markup, which the constructor loads.
 */
using System.Windows;

using Teltazo.WPFCommon;
using GraphManager;
using GraphManager.Selections;
using Isomorphic.Base;
using Isomorphic.Geometry;
using Isomorphic.Numerics;
using Isomorphic.GraphManger;
using Isomorphic.Controls;
using Isomorphic.Lists;
using TopLevelObjects;
using TopLevelObjects.Types;
using TopLevelObjects.Interfaces;
using Supports;
using FormsAndObjects;
using Teltazo.WPFBrep;
using SOlidPrimitives;
using CreateMeshCmds;
using SubDEditor.ModifyCmds;
using SubDEditor.FacetteCmds;
using WPFSubD;
using Isomorphic.Grips;
using TopLevelObjects.Selections;

namespace Teltazo.WPFTopLevel
{
	public partial class WpfHardSurfaceWrapGroup : WpfGroup
	{
		public WpfHardSurfaceWrapGroup()
		{
			// Without this call the group would stay empty, because none of the XAML-declared
			// elements would be created or attached.
			InitializeComponent();
		}
	}
}
