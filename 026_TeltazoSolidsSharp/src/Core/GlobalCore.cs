using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;

namespace Teltazo.SolidsSharp.Core;

/// <summary>
/// The Global structure with global externally accessible functions and variables
/// /// </summary>
[CLSCompliant(false)]
public static partial class GlobalCore
{

	public static bool InsideDBOperation { get; set; }
	 public static bool RepaintAllViewsDisabled { get; set; }

    /// <summary>
    /// Get's the Model units from the Current Open Model
    /// </summary>
    public static IwUnits ModelUnits
    {
        get
        {
			// With no model open, millimetres are assumed so callers never see a null context.
			return OpenContext == null ? IwUnits.Millimeters : OpenContext.ModelUnits;
        }
    }
    /// <summary>
    /// Get's the truncation value from the Current Open Model
    /// </summary>
    public static double TruncationValue
    {
        get
        {
            // The fallback of 0.001 applies only while no model is open; otherwise the open
            // model's snap truncation is used.
            return OpenContext == null ? 0.001 : OpenContext.SnapTruncation;
        }
    }
    static string savedLocalAppDataPath;
    private static IwCoreContext m_openContext;

    public static IwCoreContext OpenContext
    {
        get
        {
            return m_openContext;
        }
        set
        {
            m_openContext = value;
        }
    }

    /// <summary>
    /// Gets Unique name manager for the Current Open Contex
    /// </summary>
    public static IwUniqueNameManager UnqiueNameManager
	{
		get
		{
			// This is null when no model is open or the context holds no name manager;
			// GetUniqueName then hands back the base name unchanged.
			return OpenContext == null ? null : OpenContext.GetSingleChild<IwUniqueNameManager>();
            
		}
	}

	/// <summary>
	///   Get UniqueName from Current Open Contex
	///</summary>
	/// <param name="baseName">Base name used to create unique name</param>
	public static string GetUniqueName(string baseName)
	{
		if (UnqiueNameManager == null)
		{
			return baseName;
		}
		return UnqiueNameManager.GetUniqueName(baseName);
	}
	// Returns the local user application folder for the current application/user and sets m_savedLocalAppDataSolidsSharp member var
	private static string m_savedLocalAppDataSolidsSharp;
	public static string GetLocalUserAppDataPathSolidsSharp()
    {
        // The folder is computed and created once, then cached for the life of the process; if it
        // is removed later it is not recreated.
        if (m_savedLocalAppDataSolidsSharp == null)
        {
            m_savedLocalAppDataSolidsSharp = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TeltaZo",
                "SolidsSharp") + Path.DirectorySeparatorChar;
            if (!Directory.Exists(m_savedLocalAppDataSolidsSharp))
            {
                Directory.CreateDirectory(m_savedLocalAppDataSolidsSharp);
            }
        }
        return m_savedLocalAppDataSolidsSharp;
    }
	// Function to check if a file is locked
	public static bool IsFileLocked(string filePath)
	{
		try
		{
			// Opening with FileShare.None fails whenever any other handle is open on the file, so
			// success means nobody else holds it right now.
			using (FileStream stream = File.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
			{
				long length = stream.Length;
				stream.Close();
				return false;
			}
		}
		catch (IOException)
		{
			// Every IOException counts as locked, including a file that does not exist; other
			// exceptions, such as denied access, reach the caller.
			return true;
		}
	}

	/// <summary>
	/// Property that returns Bit fields indicating consumer purchases
	/// </summary>
	public static int ProductBitFields
	{
		get
		{
			return BitFieldHolder.ProductBitFields;
		}
	}

	public static UICallbackClass m_UICallback;

	public static UICallbackClass UICallback
	{
		get
		{
			return m_UICallback;
		}

		set
		{
			m_UICallback = value;
		}
	}

	static Dictionary<string, object> m_commandDialogDefaults;

	public static void SaveAllParametersInDefaultTable(CommandWithParameters obj)
	{
		obj.SaveAllParametersToDictionary(GlobalCore.CommandDialogDefaults);
		GlobalCore.SaveCommandDialogDefaults();
	}

	static public void ResetParameters(CommandWithParameters obj)
	{
		// Repainting is held off while many properties are set one after another, and the finally
		// block restores the caller's previous flag even after an exception.
		bool oldRepaintFlaf = GlobalCore.RepaintAllViewsDisabled;
		GlobalCore.RepaintAllViewsDisabled = true;
		try
		{
			Type objType = obj.GetType();
			string cmdNameStr = objType.ToString();
			PropertyInfo[] properties = objType.GetProperties();
			foreach (PropertyInfo p in properties)
			{
				foreach (object att in p.GetCustomAttributes(true))
				{
					if (att is DialogDefaultable)
					{
						string propertyNameStr = p.Name;
						// The ".orig." key holds the value the property had before any saved
						// default was applied, so resetting brings back the command's own starting
						// value.
						object dialogDefaultValue = GlobalCore.GetCommandDialogDefaultValue(cmdNameStr + ".orig." + propertyNameStr);
						if (dialogDefaultValue != null)
						{
							object o = p.GetValue(obj); // current value
							if (o is Distance)
							{
								// Distance, Percent, Angle and Time are stored as bare doubles, so
								// each is wrapped again here; angles are always read back as
								// degrees.
								p.SetValue(obj, new Distance((double)dialogDefaultValue));
							}
							else if (o is Percent)
							{
								p.SetValue(obj, new Percent((double)dialogDefaultValue));
							}
							else if (o is Angle)
							{
								p.SetValue(obj, new Angle(AngleUnits.Degrees, (double)dialogDefaultValue));
							}
							else if (o is Time)
							{
								p.SetValue(obj, new Time((double)dialogDefaultValue));
							}
							else
							{
								p.SetValue(obj, dialogDefaultValue);
							}
						}
						// The edited default is removed even when no original value was found, so
						// the next load leaves the property's own value in place; nothing here
						// writes the change to disk.
						GlobalCore.RemoveCommandDialogDefault(cmdNameStr + "." + propertyNameStr);			// Remove edited value
					}

				}
			}
		}
		finally
		{
			GlobalCore.RepaintAllViewsDisabled = oldRepaintFlaf;
		}
	}

	/// <summary>
	/// Returns the local user application folder for the current application/user
	/// </summary>
	/// <returns>The Path</returns>
	public static string GetLocalUserAppDataPath()
	{
		// This folder is separate from the SolidsSharp folder and is the one that holds the dialog
		// defaults file.
		if (savedLocalAppDataPath == null)
		{
			savedLocalAppDataPath = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
				"lordeDex",
                "Power Surfacing",
                "1.0.0.0") + Path.DirectorySeparatorChar;
			if (!Directory.Exists(savedLocalAppDataPath))
			{
				Directory.CreateDirectory(savedLocalAppDataPath);
			}
		}
		return savedLocalAppDataPath;
	}

	/// <summary>
	/// Returns the table of commandDialog defaults.  If it does not yet exist
	/// it tries to load the saved table.  If the saved table does not yet exist
	/// it creates an empty table.
	/// </summary>
	public static Dictionary<string, object> CommandDialogDefaults
	{
		get
		{
			// The table is loaded lazily, and saving sets it back to null, so the next read
			// reloads it from disk.
			if (m_commandDialogDefaults == null)
			{
				// Despite the .bin name, the file contains XML written as a list of Entry records,
				// because the dictionary is not serialized directly.
				string savedFilePath = Path.Combine(GetLocalUserAppDataPath(), "PowerSurfacing_DialogDefults.bin");
				if (File.Exists(savedFilePath))
				{
					FileStream fileStream = File.OpenRead(savedFilePath);
					try
					{
						XmlSerializer serializer = new XmlSerializer(typeof(List<Entry>));
						List<Entry> deserializedList = (List<Entry>)serializer.Deserialize(fileStream);
						m_commandDialogDefaults = new Dictionary<string, object>();
						foreach (Entry e in deserializedList)
						{
							// A duplicate key throws inside the try, so the catch below replaces
							// the whole table with an empty one and every entry is lost, not only
							// the duplicate.
							m_commandDialogDefaults.Add(e.Key, e.Value);
						}

					}
					catch
					{
						// An unreadable or corrupt file gives an empty table; it is neither
						// deleted nor reported.
						m_commandDialogDefaults = new Dictionary<string, object>();
					}
					finally
					{
						fileStream.Close();
					}
				}
				else
				{
					m_commandDialogDefaults = new Dictionary<string, object>();
				}
			}
			return m_commandDialogDefaults;
		}
	}

	/// <summary>
	/// Saves the CommandDialog Defaults table to a persistent location
	/// </summary>
	public static void SaveCommandDialogDefaults()
	{
		string saveFilePath = Path.Combine(GetLocalUserAppDataPath(), "PowerSurfacing_DialogDefults.bin");
		try
		{
			// Once the list is built, writing it drops the cached table so the next read reloads
			// from the file; if anything fails, the error is swallowed and the table stays in
			// memory.
			List<Entry> entryList = new List<Entry>(CommandDialogDefaults.Count);
			foreach (KeyValuePair<string, object> e in CommandDialogDefaults)
			{
				entryList.Add(new Entry(e.Key, e.Value));
			}
			XmlSettingsFile.Write<List<Entry>>(saveFilePath, entryList, true);
			// Get rid of local table reference to force reload
			m_commandDialogDefaults = null;
		}
		catch
		{
			// Do Nothing
		}
	}

	/// <summary>
	/// Removes a stored CommandDialogDefault
	/// </summary>
	/// <param name="cmdNamePlusParameter"></param>
	public static void RemoveCommandDialogDefault(string cmdNamePlusParameter)
	{
		CommandWithParameters.RemoveParameterValueFromDictionary(CommandDialogDefaults, cmdNamePlusParameter);
	}

	/// <summary>
	/// Removes all CommandDialogDefaults and also saves the empty list
	/// </summary>
	public static void RemoveAllCommandDialogDefaults()
	{
		string saveFilePath = Path.Combine(GetLocalUserAppDataPath(), "PowerSurfacing_DialogDefults.bin");
		if (File.Exists(saveFilePath))
		{
			// Only the file and the cache are cleared, so the next read starts from a new empty
			// table.
			File.Delete(saveFilePath);
		}
		m_commandDialogDefaults = null;
	}

	/// <summary>
	/// Adds a command dialog default.  Replaces value if it is already there.
	/// </summary>
	/// <param name="cmdNamePlusParameter">A unique string for caller called CommandNam + "." + parameterName</param>
	/// <param name="defaultValue">The value to store</param>
	public static void AddCommandDialogDefault(string cmdNamePlusParameter, object defaultValue)
	{
		CommandWithParameters.AddParameterToDictionary(CommandDialogDefaults, cmdNamePlusParameter, defaultValue);
	}

	/// <summary>
	/// Gets the command dialog's default value for a passed in parameter
	/// </summary>
	/// <param name="cmdNamePlusParameter">A unique string for caller called CommandNam + "." + parameterName</param>
	/// <returns></returns>
	public static object GetCommandDialogDefaultValue(string cmdNamePlusParameter)
	{
		return CommandWithParameters.GetParameterValueFromDictionary(CommandDialogDefaults, cmdNamePlusParameter);
	}

	public static void LoadAllParametersFromDefaultTable(CommandWithParameters obj)
	{
		if (obj == null)
		{
			return;
		}
		// Repainting is disabled for the same reason as in ResetParameters, and the previous flag
		// is put back in the finally block.
		bool oldRepaintFlag = GlobalCore.RepaintAllViewsDisabled;
		GlobalCore.RepaintAllViewsDisabled = true;
		try
		{
			// First go through the parameter properties of the CommandWithParameter Object and save them in the dictionary
			Type objType = obj.GetType();
			String cmdNameStr = objType.ToString();
			PropertyInfo[] properties = objType.GetProperties();
			foreach (PropertyInfo p in properties)
			{
				foreach (object att in p.GetCustomAttributes(true))
				{
					if (att is DialogDefaultable)
					{
						string propertyNameStr = p.Name;
						// The current value is always written as the ".orig." default before any
						// saved default is applied, which is what ResetParameters reads back
						// later.
						String origCmdDialogDefaultPath = cmdNameStr + ".orig." + propertyNameStr;
						object objValue = null;
						try
						{
							// A getter that throws is treated the same as one that returns null.
							objValue = p.GetValue(obj);
						}
						catch
						{
							objValue = null;
						}
						if (objValue == null)
						{
							// An uninitialized property is asserted on and skipped, so no default
							// is saved for it and none is applied.
							IwAssert.Fails("Uninitialized parameter");
						}
						else
						{
							// Save original property value
							if (objValue is Distance)
							{
								// Wrapper types are stored as plain doubles so the XML file holds
								// only simple values; Time is stored in seconds.
								double dValue = ((Distance)objValue).DistanceInUnits;
								GlobalCore.AddCommandDialogDefault(origCmdDialogDefaultPath, dValue);
							}
							else if (objValue is Percent)
							{
								double dValue = ((Percent)objValue).PercentValue;
								GlobalCore.AddCommandDialogDefault(origCmdDialogDefaultPath, dValue);
							}
							else if (objValue is Angle)
							{
								double dValue = ((Angle)objValue).AngleInUnits;
								GlobalCore.AddCommandDialogDefault(origCmdDialogDefaultPath, dValue);
							}
							else if (objValue is Time)
							{
								Time t = (Time)objValue;
								GlobalCore.AddCommandDialogDefault(origCmdDialogDefaultPath, t.Seconds);
							}
							else
							{
								GlobalCore.AddCommandDialogDefault(origCmdDialogDefaultPath, objValue);
							}
							// Now get and set default value
							object dialogDefaultValue = GlobalCore.GetCommandDialogDefaultValue(cmdNameStr + "." + propertyNameStr);
							if (dialogDefaultValue != null)
							{
								if (objValue is Distance)
								{
									p.SetValue(obj, new Distance((double)dialogDefaultValue));
								}
								else if (objValue is Percent)
								{
									p.SetValue(obj, new Percent((double)dialogDefaultValue));
								}
								else if (objValue is Angle)
								{
									p.SetValue(obj, new Angle(AngleUnits.Degrees, (double)dialogDefaultValue));
								}
								else if (objValue is Time)
								{
									p.SetValue(obj, new Time((double)dialogDefaultValue));
								}
								else
								{
									// Any exception from a failed cast or setter is swallowed
									// below, which stops processing of the remaining properties.
									p.SetValue(obj, dialogDefaultValue);
								}
							}
						}
					}
				}
			}
		}
		catch
		{
		}
		finally
		{
			GlobalCore.RepaintAllViewsDisabled = oldRepaintFlag;
		}
	}
}
