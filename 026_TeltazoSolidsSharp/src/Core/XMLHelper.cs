/*
 * Builds an XML fragment for a file-translation task: a task element whose description names the
 * file, followed by an options element with one attribute per translation setting. Each
 * GenerateAttribute overload returns key="value" with a trailing space, so the results can be
 * concatenated directly.
 */
using System;
using System.Globalization;
using Teltazo.SolidsSharp.BrepOperations;

namespace Teltazo.SolidsSharp.Core
{
	public class XmlHelper
	{
		public static string GenerateTaskXML(FileTransInfo fti)
		{
			Console.WriteLine("GenerateTaskXML");
			string result;

			string optionsXML="";

			// Only the file name, not the full path, goes into the description, escaped for use
			// inside an XML attribute.
			result = " <task description=\"Translate " + System.Security.SecurityElement.Escape(System.IO.Path.GetFileName(fti.LongName)) + "\" Type=\"Translate\" > "+ Environment.NewLine;
			result += "<options " + Environment.NewLine;

			Console.WriteLine("GenerateTaskXML 2");
            optionsXML += GenerateAttribute("SewTrimSurface", fti.sewTrimSurface);
            optionsXML += GenerateAttribute("SingleBrep", fti.singleBrep);
            // double.ToString uses the invariant culture, so the decimal separator in the XML is
            // always a period.
            optionsXML += GenerateAttribute("ToleranceScale", fti.toleranceScale);
            optionsXML += GenerateAttribute("Units", fti.units);
            optionsXML += GenerateAttribute("OrientSurfaces", fti.orientSurfaces);
            optionsXML += GenerateAttribute("CreateWireframe", fti.createWireframe);
            optionsXML += GenerateAttribute("IsExport", fti.m_isExport);
            // The output type is written as its integer value.
            optionsXML += GenerateAttribute("ExportType", (int)fti.OutputType);

            Console.WriteLine("GenerateTaskXML 3");
            result += optionsXML;

            result += "/>" + Environment.NewLine;

			Console.WriteLine("GenerateTaskXML - result {0}",result);
			return result;
		}

		public static string GenerateAttribute(string k, bool b)
		{
			if(b)
			{
				// Booleans are written as 1 or 0 rather than true or false.
				return k + "=\"" + "1" + "\" ";
			}
			else
			{
				return k + "=\"" + "0" + "\" ";
			}
		}

		public static string GenerateAttribute(string k, int i)
		{
			return k + "=\"" + i.ToString() + "\" ";
		}

		public static string GenerateAttribute(string k, double d)
		{
			return k + "=\"" + d.ToString(CultureInfo.InvariantCulture) + "\" ";
		}
		/// <summary>
		/// Like the double overload, this uses the invariant culture, so the decimal separator is
		/// always a period.
		/// </summary>
		public static string GenerateAttribute(string k, float f)
		{
			return k + "=\"" + f.ToString(CultureInfo.InvariantCulture) + "\" ";
		}
	}
}
