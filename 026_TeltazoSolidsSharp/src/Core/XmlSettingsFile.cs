/*
 * Serializes a value to XML in a temporary file beside the destination, then moves it over the
 * destination. A failed serialization therefore never leaves a partly written target file.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Teltazo.SolidsSharp.Core;

public static class XmlSettingsFile
{
    public static void Write<T>(string path, T value, bool omitXmlDeclaration = false)
    {
        string destination = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var settings = new XmlWriterSettings
            {
                Encoding = new UTF8Encoding(false),
                Indent = true,
                NewLineChars = "\r\n",
                OmitXmlDeclaration = omitXmlDeclaration
            };
            using (var writer = XmlWriter.Create(temporary, settings))
                new XmlSerializer(typeof(T)).Serialize(writer, value);
            // After a successful move the temporary file no longer exists, so the finally block
            // deletes it only when writing or moving failed.
            File.Move(temporary, destination, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
