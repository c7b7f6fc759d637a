/*
 * Code-behind for a WPF group control deriving from WpfGroup; it adds no logic of its own beyond
 * loading its paired XAML markup in the constructor.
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

namespace Teltazo.WPFTopLevel
{
	public partial class WpfFitObjectsGroup : WpfGroup
	{
		public WpfFitObjectsGroup() 
		{
			// Builds the elements declared in the XAML markup, so the group's content exists
			// before any other code touches it.
			InitializeComponent();
		}
	}
}
