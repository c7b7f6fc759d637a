/*
 * Declares a Quad Mesh command that supplies its name, tooltip and icon. ExecuteInternal returns
 * null without touching the mesh, and UndoInternal only reports a geometry change.
 */
using System;
using Teltazo.SolidsSharp;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;

namespace Teltazo.SubCommands
{
    [PersistedContract("psiw.subcommands.quadmeshcmd", 1), Serializable]
    /// <summary>
    /// Command for converting selected geomtry into quadmesh format
    /// </summary>
    public class QuadMeshCmd : AbstractSubObjectCommand
    {
        /// <summary>
        /// These static members let the name, tooltip and icon be read without an instance;
        /// GetTypeName and GetURI forward to them.
        /// </summary>
        public static string GetCommandName()
        {
            return "Quad Mesh";
        }

        public static string GetToolTip()
        {
            return "Converts geometry to quad mesh format.";
        }

        /// <summary>
        /// Both resource accessors return the same image URI.
        /// </summary>
        public static Uri GetURI24Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/quadMesh_32.png");
        }

        public static Uri GetURI32Resource()
        {
            return new Uri("avares://PowerSurfacingStudio/Resources/quadMesh_32.png");
        }

        public QuadMeshCmd(AbstractExecutive executive) : base(executive) { }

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
        public override string GetName() => "Quad Mesh";
    }
}
