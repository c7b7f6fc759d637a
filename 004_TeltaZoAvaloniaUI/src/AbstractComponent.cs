/*
 * Keeps a process-wide registry of components, each added as it is constructed, and routes lookups
 * across it. The static helpers walk the registry in registration order and return the first
 * non-null answer: a sub-object command mode found by its runtime type, right-click commands from
 * a component's UI parts, or a newly created top-level command mode. Components fill their own
 * command-mode dictionary through RegisterCommandMode, and edit requests go to every registered
 * component.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI
{
    public class AbstractComponent: IDisposable
    {
        /// <summary>
        /// Shared by all instances and created lazily by the RegisteredComponents getter, which
        /// every constructor calls, so it exists once any component has been built.
        /// </summary>
        static IwTArray<AbstractComponent> m_registeredComponents;
        bool m_disposed;

        public AbstractComponent()
        {
            // This runs before a subclass constructor body, so the component is reachable by
            // lookups before it registers its own command modes.
            RegisteredComponents.Add(this);
        }


        public static IwTArray<AbstractComponent> RegisteredComponents
        {
            get
            {
                m_registeredComponents ??= new IwTArray<AbstractComponent>();
                return m_registeredComponents;
            }
        }

        public static AbstractSubObjectCommandMode FindCommandMode(Type commandModeType)
        {
            // The first match wins, so if two components register the same mode type, the
            // earlier-registered one answers.
            foreach (AbstractComponent  comp in m_registeredComponents)
            {
                AbstractSubObjectCommandMode commandMode = comp.GetCommandMode(commandModeType);
                if (commandMode != null)
                    return commandMode;
            }
            IwAssert.Throw(IwThrowExceptions.UnhandledCase);
            return null;
        }

        public static IwTArray<IwTArray<string>> GetObjectLevelCommands(GraphNode graphicObj)
        {
            foreach (AbstractComponent comp in RegisteredComponents)
            {
                // Each component's UI components are asked in list order; null means that one
                // offers no commands for this node.
                foreach (AbstractUIComponent uiComp in comp.UIComponents)
                {
                    IwTArray<IwTArray<string>> commands = uiComp.GetObjectLevelRightClickCommands(graphicObj);
                    if (commands != null)
                        return commands;
                }
            }
            return null;
        }


        public AbstractSubObjectCommandMode GetCommandMode(Type commandModeType)
        {
            // Keys are exact runtime types from RegisterCommandMode, so asking for a base class
            // type finds nothing.
            if (m_commandModeDict.ContainsKey(commandModeType))
                return m_commandModeDict[commandModeType];
            return null;
        }

        public virtual void EditSubObject(object objectToEdit)
        {

        }

        public static void EditObjectOrSubObject(object objectToEdit)
        {
            foreach (AbstractComponent comp in m_registeredComponents)
            {
                // Nothing stops this loop early; each override decides whether the object concerns
                // it, and the base version does nothing.
                comp.EditSubObject(objectToEdit);
            }
        }
        protected void RegisterCommandMode(AbstractSubObjectCommandMode commandMode)
        {
            // Dictionary.Add throws ArgumentException if one component registers two modes of the
            // same concrete type.
            m_commandModeDict.Add(commandMode.GetType(), commandMode);
        }

        public static AbstractTopAndBottomLevelCommandMode CreateTopLevelCommandMode(GraphNode cmd)
        {
            foreach (AbstractComponent comp in m_registeredComponents)
            {
                AbstractTopAndBottomLevelCommandMode topCmd = comp.CreateTLCommandMode(cmd);
                if (topCmd != null)
                    return topCmd;
            }
            return null;
        }

        /// <summary>
        /// A null result tells CreateTopLevelCommandMode to ask the next registered component.
        /// </summary>
        public virtual AbstractTopAndBottomLevelCommandMode CreateTLCommandMode(GraphNode cmd)
        {
            return null;
        }

        public  void Dispose()
        {
            Dispose(disposing:true);
            GC.SuppressFinalize(obj:this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing.
            if (!m_disposed)
            {
                if (disposing)
                {
                    // The UI components are released only on the explicit Dispose path, and the
                    // component stays in the static registry.
                    UIComponents?.Dispose();
                }

                m_disposed = true;
            }
        }

        protected Dictionary<Type, AbstractSubObjectCommandMode> m_commandModeDict = new Dictionary<Type, AbstractSubObjectCommandMode>();
        public IwTArray<AbstractUIComponent> UIComponents = new IwTArray<AbstractUIComponent>();
    }
}
