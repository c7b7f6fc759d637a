/*
 * Each constructed component adds itself to a lazily created static registry, then calls the
 * overridable CreateCommandModes, where subclasses register command modes keyed by their concrete
 * type. Static lookups walk the registry in registration order. FindCommandMode returns the first
 * mode found for a type and calls IwAssert.Throw if no component has one.
 * CreateTopLevelCommandMode returns the first non-null result of each component's
 * CreateTLCommandMode, or null.
 */
using System;
using System.Collections.Generic;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.WPFCommon
{
	public class AbstractComponent
	{
		private static IwTArray<AbstractComponent> m_registeredComponents = null;
		protected Dictionary<Type, AbstractCommandMode> m_commandModeDict = new Dictionary<Type, AbstractCommandMode>();

		public IwTArray<AbstractUIComponent> UIComponents = new IwTArray<AbstractUIComponent>();

		public AbstractComponent()
		{
			RegisteredComponents.Add(this);
			// This virtual call runs from the base constructor, so an override executes before the
			// derived constructor body and can't rely on state set there.
			CreateCommandModes();
		}

		public static IwTArray<AbstractComponent> RegisteredComponents
		{
			get
			{ 
				if(m_registeredComponents == null)
				{
					m_registeredComponents = new IwTArray<AbstractComponent>();
				}
				return m_registeredComponents;
			}
		}

		public static AbstractCommandMode FindCommandMode(Type commandModeType)
		{
			foreach (AbstractComponent ac in RegisteredComponents)
			{
				AbstractCommandMode cmdMode = ac.GetCommandMode(commandModeType);
				if(cmdMode != null)
				{
					return cmdMode;
				}
			}
			// Reached only when no registered component holds a mode of that exact type.
			IwAssert.Throw(IwThrowExceptions.ArgumentException);
			return null;
		}

		public AbstractCommandMode GetCommandMode(Type commandModeType)
		{
			if (m_commandModeDict.ContainsKey(commandModeType))
			{
				return m_commandModeDict[commandModeType];
			}
			else
			{
				return null;
			}
		}

		protected void RegisterCommandMode(AbstractCommandMode commandMode)
		{
			// Dictionary.Add throws if a mode of the same concrete type is registered twice on one
			// component.
			m_commandModeDict.Add(commandMode.GetType(), commandMode);
		}

		public virtual void CreateCommandModes()
		{
		}

		public static AbstractTopLevelCommandMode CreateTopLevelCommandMode(AbstractTopLevelCommand cmd)
		{
			foreach (AbstractComponent ac in RegisteredComponents)
			{
				AbstractTopLevelCommandMode cmdMode = ac.CreateTLCommandMode(cmd);
				if (cmdMode != null)
				{
					return cmdMode;
				}
			}
			return null;
		}

		public virtual AbstractTopLevelCommandMode CreateTLCommandMode(AbstractTopLevelCommand cmd)
		{
			return null;
		}
	}
}
