/*
 * Represents an assembly node in the scene graph. It persists its definition, instance and
 * source-transform data under numbered fields, and it reads its transform layout from the root
 * assembly. Its bounding box is built from the visible geometry below it, expressed in the
 * assembly's own frame. It renders children with its world transform, forbids cycles when children
 * are added, and detaches and disposes its children when it is disposed.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.VPGATopLevelObjects;

[Serializable]
[PersistedContract("psiw.vpgatoplevelobjects.vpgaassemblyobject", 1)]
public class VPGAAssemblyObject : AbsGeometricObject
{
	[field: PersistedField(1)]
	public Guid DefinitionId { get; internal set; }

	[field: PersistedField(2)]
	public string DefinitionName { get; internal set; }

	[field: PersistedField(3)]
	public string InstanceName { get; internal set; }

	[field: PersistedField(4)]
	public bool IsDirectDefinition { get; internal set; }

	[field: PersistedField(5)]
	public IwAxis2Placement SourcePlacement { get; internal set; } = new(false);

	[field: PersistedField(6)]
	public IwVector3d SourceScale { get; internal set; } = new(1, 1, 1);

	[field: PersistedField(7)]
	public bool SourceMirrored { get; internal set; }

	[field: PersistedField(8)]
	public IwUnits SourceUnits { get; internal set; } = IwUnits.Inches;

	[field: PersistedField(9)]
	public double RootUnitScale { get; internal set; } = 1;

	[field: PersistedField(10)]
	internal AssemblyTransformLayout StoredTransformLayout { get; set; }

	[PersistedField(11)]
	private IwTArray<double> m_hierarchyRestoreTransform;

	internal double[] HierarchyRestoreTransform
	{
		// A null stored array comes back as null, and setting null clears it.
		get => m_hierarchyRestoreTransform?.ToArray();
		set => m_hierarchyRestoreTransform = value == null ? null : new IwTArray<double>(value);
	}

	/// <summary>
	/// Nested assemblies report the layout stored on their root assembly; only an assembly with no
	/// root uses its own.
	/// </summary>
	public AssemblyTransformLayout TransformLayout =>
		(AssemblyTransforms.RootAssembly(this) ?? this).StoredTransformLayout;

	public void ConvertTransformLayout(AssemblyTransformLayout layout) =>
		AssemblyTransforms.ConvertLayout(this, layout);

	public VPGAAssemblyObject(GraphNode parent) : base(parent)
	{
		// Defaults are set only outside a database operation, so objects built during one keep the
		// values that operation assigns.
		if (!GlobalCore.InsideDBOperation)
		{
			Name = "Assembly";
			IsCollapsedInTree = true;
		}
	}

	public override string GetTypeName() => "Assembly";

	public override bool ShouldShowChildrenInViewer() => true;

	public override void AddChild(GraphNode child)
	{
		// Walks from this node up through its parents and rejects a child that is this node or one
		// of its ancestors, which would form a cycle.
		for (GraphNode current = this; current is not null; current = current.Parent)
		{
			if (ReferenceEquals(current, child))
			{
				throw new InvalidOperationException(
					"An assembly cannot contain itself or an ancestor.");
			}
		}
		base.AddChild(child);
	}

	/// <summary>
	/// Nested assemblies are left out, but the recursive search still yields the geometry inside
	/// them.
	/// </summary>
	public IEnumerable<AbsGeometricObject> GeometryObjects =>
		GetChildrenRecursive<AbsGeometricObject>()
			.Where(node => node is not VPGAAssemblyObject);

	public override IwExtent3d LocalBoundingBox
	{
		get
		{
		// Each visible geometry's box is mapped with its world matrix combined with this
		// assembly's inverse world matrix, which puts it in this assembly's local frame.
		; IwExtent3d extent = new(); extent.Init();
		foreach (AbsGeometricObject geometry in GeometryObjects)
			if (IsBranchVisible(geometry, this))
				extent.Union(AssemblyTransforms.TransformBounds(geometry.LocalBoundingBox,
					AssemblyTransforms.Multiply(geometry.WorldTransformMatrix,
						AssemblyTransforms.Inverse(WorldTransformMatrix))), ref extent);
		return extent;
		}
		// Setting the box is ignored, because it is always derived from the geometry.
		set { }
	}

	internal static bool IsBranchVisible(GraphNode node, GraphNode stopBefore = null)
	{
		// A rolled-back node is hidden whatever its visibility flags say.
		if (HistoryRollback.IsRolledBack(node))
			return false;
		// Visibility and suppression are checked from node upward, stopping before stopBefore;
		// with null, the check runs to the root.
		for (GraphNode current = node; current is not null && !ReferenceEquals(current, stopBefore);
			 current = current.Parent)
			if (!current.IsNodeVisible || current.IsNodeSuppressed)
				return false;
		return true;
	}

	public override void Render(Viewport viewport)
	{
		if (!IsNodeVisible || IsNodeSuppressed || !IsAnimationVisible) return;
		foreach (GraphNode child in GetChildren())
		{
			// Children after a RollbackCommand are not rendered.
			if (child is RollbackCommand)
				return;
			if (!child.IsNodeVisible || child.IsNodeSuppressed) continue;
			// Only geometry and top-level commands are drawn; they receive this assembly's world
			// transform.
			switch (child)
			{
				case AbsGeometricObject geometry:
					geometry.Render(viewport, WorldTransformMatrix);
					break;
				case AbstractTopLevelCommand command:
					command.Render(viewport, WorldTransformMatrix);
					break;
			}
		}
	}

	public override void UpdateNodeGraphicsCache()
	{
		UpdateNode();
		foreach (GraphNode child in GetChildren())
			child.UpdateNodeGraphicsCache();
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && !IsDisposed)
		{
			// Iterates over a snapshot, because RemoveChild changes the children collection.
			foreach (GraphNode child in GetChildren().ToArray())
			{
				RemoveChild(child);
                child.Dispose();
			}
		}
		base.Dispose(disposing);
	}
}
