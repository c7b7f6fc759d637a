using System;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGAGraphManager;
using System.Reflection;
using System.Windows;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.SolidsSharp.Brep;
using Teltazo.LicenseInterfaceCyborg;
using Teltazo.VPGAGraphManager.Exceptions;

namespace Teltazo.VPGASubObjectCommands
{
	/// <summary>
	/// Holds the product bits from the last successful license check. The value is 0 until a check
	/// succeeds.
	/// </summary>
	class BitFieldHolder
	{
		private static int m_productBitFields = 0;

		internal static int ProductBitFields
		{
			get { return m_productBitFields; }
			set { m_productBitFields = value; }
		}
	}

	/// <summary>
	/// Opts this type out of CLS compliance checking.
	/// </summary>
	[CLSCompliant(false)]
	public static class GlobalFramework
	{
		/// <summary>
		/// A public field, so assigning it directly skips the UICallback setter.
		/// </summary>
		public static UICallbackClass m_UICallback = null;
		private static bool s_FirstCheckLicense = true;

		/// <summary>
		/// Returns false when the license is invalid or the check throws. Only a passing check
		/// updates the stored product bits.
		/// </summary>
		public static bool CheckLicenseCyborg()
		{
			try
			{
				int nbits = 0;
				// Only the first call in the process passes true for bFailOnPossibleTrial; every
				// later call passes false.
				bool bFailOnPossibleTrial = false;
				if (s_FirstCheckLicense)
				{
					bFailOnPossibleTrial = true;
					// The flag is cleared before the check runs, so a first call that fails or
					// throws still makes later calls use false.
					s_FirstCheckLicense = false;
				}

                if (!TopLevelLicenseForm.Instance.DoesHaveValidLicense(ref nbits, bFailOnPossibleTrial))
                    return false;

				// Reached only when the check passes, so a failed check keeps the previous bits.
				BitFieldHolder.ProductBitFields = nbits;
			}
			catch
			{
				// Any exception from the license form counts as no valid license.
				return false;
			}

			return true;
		}

		/// <summary>
		/// Reads the bits from the last successful CheckLicenseCyborg; the value is 0 before one
		/// succeeds.
		/// </summary>
		public static int ProductBitFields
		{
			get { return BitFieldHolder.ProductBitFields; }
		}

		public static UICallbackClass UICallback
		{
			set
			{
				m_UICallback = value;
				UICallbackClass callback = UICallback;
			}
			get
			{
				int foo = BitFieldHolder.ProductBitFields;
				return m_UICallback;
			}
		}

		/// <summary>
		/// This method traverses through all the command parameters of object that are marked as in instances of 
		/// DialogDefaultable and save them in the default table.
		/// </summary>
		/// <param name="obj">
		/// The object that has DialogDefaultable properties.
		/// </param>
		/// <remarks>
		/// Each parameter value is saved with the object name and property name as key and the value object
		/// which needs to be a struct.
		/// </remarks>
		public static void SaveAllParametersInDefaultTable(BaseObject obj)
		{
			// The key prefix is the full type name. For example, property Width on type N.Cmd
			// gives the key "N.Cmd.Width", so only objects of the same full type share defaults.
			Type type = obj.GetType();
			String objName = type.ToString();

			// iterate through each property in the base object
			foreach (PropertyInfo prop in type.GetProperties())
			{
				// iterate through attributes of each property to see if "DialogDefaultable" attribute has been set
				foreach (Object attribute in prop.GetCustomAttributes(true))
				{
					// GetCustomAttributes(true) also returns inherited attributes, so a
					// DialogDefaultable property declared in a base type is saved too.
					if (attribute is DialogDefaultable)
					{
						string propName = prop.Name;
						// Stores whatever the getter returns, including null.
						object value = prop.GetValue(obj);
						String defaultKey = objName + "." + propName;

						// UICallback must be set before this runs; it is used without a null
						// check.
						UICallback.AddCommandDialogDefault(defaultKey, value);
					}
				}
			}

			// Persists once, after every property has been added.
			UICallback.SaveCommandDialogDefaults();
		}

		public static void ResetParameters(BaseObject obj)
		{
			// Repainting stays off while property setters run. The finally block turns it back on
			// even if a setter or lookup throws.
			UICallback.SetRepaintAllViewsDisabled(true);
			try
			{
				Type type = obj.GetType();
				String objName = type.ToString();

				foreach (PropertyInfo prop in type.GetProperties())
				{
					// iterate through attributes of each property to see if "DialogDefaultable" attribute has been set
					foreach (Object attribute in prop.GetCustomAttributes(true))
					{
						if (attribute is DialogDefaultable)
						{
							string propName = prop.Name;

							// This ".orig." key holds the value captured by
							// LoadAllParametersFromDefaultTable before a saved default replaced
							// it.
							string defaultKeyOrig = objName + ".orig." + propName;   // orinally assigned from object's member
							object value = UICallback.GetCommandDialogDefaultValue(defaultKeyOrig);
							// If no original was recorded, the property keeps its current value.
							if (value != null)
								prop.SetValue(obj, value);

							string defaultKey = objName + "." + propName;  // saved by commands
							// Removes the default saved by the command, so the next load leaves
							// the property at its original value.
							UICallback.RemoveCommandDialogDefault(defaultKey);
						}
					}
				}
			}
			finally
			{
				UICallback.SetRepaintAllViewsDisabled(false);
			}
		}

		public static void LoadAllParametersFromDefaultTable(BaseObject obj)
		{
			// Same repaint guard as ResetParameters; SetValue may run for many properties.
			UICallback.SetRepaintAllViewsDisabled(true);
			try
			{
				Type type = obj.GetType();
				String objName = type.ToString();

				foreach (PropertyInfo prop in type.GetProperties())
				{
					// iterate through attributes of each property to see if "DialogDefaultable" attribute has been set
					foreach (Object attribute in prop.GetCustomAttributes(true))
					{
						if (attribute is DialogDefaultable)
						{
							string propName = prop.Name;

							// this property is selected as a command default param - save the original value
							string defaultKeyOrig = objName + ".orig." + propName;
							// The current value is captured before any saved default overwrites
							// it, so ResetParameters can restore it. Swapping these steps would
							// record the saved default as the original.
							object propValue = prop.GetValue(obj);
							// A null value is not recorded as an original, so ResetParameters will
							// leave that property unchanged.
							if (propValue == null)
							{
								// the property being modified in the command is not
								// uninitalized by the command responder - should be detected much earlier !!!
								IwAssert.Fails("Uninitialized parameter");
							}
							else
							{
								UICallback.AddCommandDialogDefault(defaultKeyOrig, propValue);
							}

							// now use previosly save default for this property if any
							string defaultKey = objName + "." + propName;
							// Null means no default has been saved for this key, so the property
							// keeps its value.
							Object value = UICallback.GetCommandDialogDefaultValue(defaultKey);
							if (value != null)
								prop.SetValue(obj, value);
						}
					}
				}
			}
			finally
			{
				UICallback.SetRepaintAllViewsDisabled(false);
			}
		}

		/// <summary>
		/// This method repaints the viewport.
		/// </summary>
		public static void Repaint()
		{
			// Safe to call before the host installs a callback; the parameter methods above
			// require it to be set.
			if (UICallback != null)
				UICallback.RepaintMainWindow();
		}
	}
}
