/*
 * Declares an Add Vertices command for quad meshes that supplies its name, tooltip and icon.
 * ExecuteInternal returns null without touching the mesh, and UndoInternal only reports a geometry
 * change.
 */
using System;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
    [PersistedContract("psiw.subcommands.qmaddverticescmd", 1), Serializable]
    /// <summary>
    /// Command for adding a vertex along selected edge (splitting edge)
    /// </summary>
    public class QMAddVerticesCmd : AbstractSubObjectCommand
    {
        /// <summary>
        /// These static members let the name, tooltip and icon be read without an instance;
        /// GetTypeName and GetURI forward to them.
        /// </summary>
        public static string GetCommandName()
        {
            return "Add Vertices";
        }

        public static string GetToolTip()
        {
            return "Adds vertices to quad mesh.";
        }

        /// <summary>
        /// Both resource accessors return the same image URI.
        /// </summary>
        public static Uri GetURI24Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/addVertices_32.png");
        }

        public static Uri GetURI32Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/addVertices_32.png");
        }

        public QMAddVerticesCmd(AbstractExecutive executive) : base(executive) { }

        /// <summary>
        /// Returns null and changes nothing in the mesh.
        /// </summary>
        protected override GeomCommandExecutionResult ExecuteInternal()
        {
            return null;
        }

        protected override GeomOperationTypes UndoInternal(CommandStack.StackChangeType change = CommandStack.StackChangeType.MoveBack)
        {
            return GeomOperationTypes.Geometry;
        }

        public override string GetTypeName()
        {
            return GetCommandName();
        }
        public override Uri GetURI()
        {
            return GetURI32Resource();
        }

        /// <summary>
        /// Always reports the command as geometric only.
        /// </summary>
        public override bool IsGeometricOnly
        {
            get
            {
                return true;
            }
        }

        public override string GetName() => "Add Vertices";
    }
}
