/*
 * Writes indented lines of C#-style script text through an IwDatabaseIO writer, opened on a file
 * name or wrapping an existing stream. Each line is prefixed with m_currentIndent levels of
 * m_indentSpaces spaces. AddIndent and RemoveIndent bracket the multi-line placement and array
 * writers, so their body lines sit one level deeper than the line that opens them. GetScriptString
 * builds the same construction text as a string instead of writing it. CloseFile must come last:
 * it sets the writer to null, so any later append throws a null reference exception.
 */
using System.Globalization;
using System.IO;
using Teltazo.SolidsSharp.Core;
using System.Text;

namespace Teltazo.SubCommands
{
  /// <summary>
  /// Builds a script file from a series of string 
  /// appends.
  /// </summary>
  public class ScriptBuilder
  {
    IwDatabaseIO db = null;
    public int m_currentIndent = 0;
    public int m_indentSpaces = 3;

    public ScriptBuilder(string scriptFileName)
    {
      // Open the file for text writing
      db = new IwDatabaseIO(scriptFileName, IwFileType.ASCIIFileType, IwIOType.WriteToDatabase, true);
    }

    public ScriptBuilder(System.IO.StreamWriter stream)
    {
      db = new IwDatabaseIO(stream);
    }

    public int AddIndent()
    {
      ++m_currentIndent;
      return m_currentIndent;
    }
    public int RemoveIndent()
    {
      --m_currentIndent;
      if (m_currentIndent < 0)
      {
        IwAssert.Fails();
      }
      return m_currentIndent;
    }

    /// <summary>
    /// Appends m_currentIndent times m_indentSpaces spaces; for example, depth 2 with 3 spaces per
    /// level gives 6 spaces.
    /// </summary>
    public void AddIndentSpaces(StringBuilder sb)
    {
      for (int i = 0; i < m_currentIndent; i++)
      {
        for (int j = 0; j < m_indentSpaces; j++)
          sb.Append(' ');
      }
    }

    public void AppendLine(string scriptLine)
    {
      StringBuilder sb = new StringBuilder();
      AddIndentSpaces(sb);
      sb.Append(scriptLine);
      // Each call makes one write holding the indent followed by the text.
      db.ABWriteStringNatural(sb.ToString());
    }

    public void AppendFormat(string formatString, params object[] list)
    {
      StringBuilder sb = new StringBuilder();
      AddIndentSpaces(sb);
      sb.AppendFormat(formatString, list);
      db.ABWriteStringNatural(sb.ToString());
    }


    public void CloseFile()
    {
      db.CloseFile();
      db.Dispose();
      db = null;
    }


    public void AppendAxis2Placement(IwAxis2Placement placement)
    {
      AddIndent();
      // Writes four lines, one per constructor argument, indented one level deeper than the
      // caller; the fourth vector is the placement's Scale.
      AppendFormat("new IwAxis2Placement(new IwVector3d({0}, {1}, {2}),", placement.Origin.x, placement.Origin.y, placement.Origin.z);
      AppendFormat("new IwVector3d({0}, {1}, {2}),", placement.XAxis.x, placement.XAxis.y, placement.XAxis.z);
      AppendFormat("new IwVector3d({0}, {1}, {2}),", placement.YAxis.x, placement.YAxis.y, placement.YAxis.z);
      AppendFormat("new IwVector3d({0}, {1}, {2}));", placement.Scale.x, placement.Scale.y, placement.Scale.z);
      RemoveIndent();
    }


    public string GetScriptString(IwVector3d vector)
    {
      StringBuilder sb = new StringBuilder();
      sb.AppendFormat("new IwVector3d({0}, {1}, {2})", vector.x, vector.y, vector.z);
      return sb.ToString();
    }

    public string GetScriptString(IwAxis2Placement placement)
    {
      StringBuilder sb = new StringBuilder();

      // Same text as AppendAxis2Placement, but on one line with a space after each comma and no
      // indentation.
      sb.AppendFormat("new IwAxis2Placement(new IwVector3d({0}, {1}, {2}), ", placement.Origin.x, placement.Origin.y, placement.Origin.z);
      sb.AppendFormat("new IwVector3d({0}, {1}, {2}), ", placement.XAxis.x, placement.XAxis.y, placement.XAxis.z);
      sb.AppendFormat("new IwVector3d({0}, {1}, {2}), ", placement.YAxis.x, placement.YAxis.y, placement.YAxis.z);
      sb.AppendFormat("new IwVector3d({0}, {1}, {2}));", placement.Scale.x, placement.Scale.y, placement.Scale.z);
      return sb.ToString();
    }

    public void AppendIntArray(string name, IwTArray<int> intArray)
    {
      // The brace is passed as an argument because a literal brace in the format string would have
      // to be escaped as {{.
      AppendFormat("int[] {0} = {1} ", name, "{");

      const int itemsPerLine = 20;
      AddIndent();
      for (int i = 0; i < intArray.Size; i += itemsPerLine)
      {
        StringBuilder sb = new StringBuilder();
        for (int j = 0; j < itemsPerLine; j++)
        {
          // The last element gets no trailing comma and ends the inner loop, so the final row may
          // be short; for example, 45 ints give rows of 20, 20 and 5. An empty array writes only
          // the opening and closing lines.
          if ((i + j) == intArray.Size - 1)
          {
            sb.AppendFormat("{0}", intArray[i + j]);
            break;
          }
          else
          {
            sb.AppendFormat("{0}, ", intArray[i + j]);
          }
        }

        AppendLine(sb.ToString());
      }
      RemoveIndent();
      AppendLine("};");
    }

    public void AppendDoubleArray(string name, IwTArray<double> dblArray)
    {
      AppendFormat("double[] {0} = {1} ", name, "{");

      const int itemsPerLine = 10;
      AddIndent();
      for (int i = 0; i < dblArray.Size; i += itemsPerLine)
      {
        StringBuilder sb = new StringBuilder();
        for (int j = 0; j < itemsPerLine; j++)
        {
          if ((i + j) == dblArray.Size - 1)
          {
            // Invariant culture writes numbers such as 1.5 with a period, whatever the current
            // culture is.
            sb.AppendFormat(CultureInfo.InvariantCulture, "{0}", dblArray[i + j]);
            break;
          }
          else
          {
            sb.AppendFormat(CultureInfo.InvariantCulture, "{0}, ", dblArray[i + j]);
          }
        }

        AppendLine(sb.ToString());
      }
      RemoveIndent();
      AppendLine("};");
    }


    public void AppendPointArray(string name, IwTArray<IwVector3d> points)
    {
      AppendFormat("IwVector3d[] {0} = {1} ", name, "{");

      // Two points per line; an odd count leaves one point on the last row.
      const int itemsPerLine = 2;
      AddIndent();
      for (int i = 0; i < points.Size; i += itemsPerLine)
      {
        StringBuilder sb = new StringBuilder();
        for (int j = 0; j < itemsPerLine; j++)
        {
          IwVector3d pnt = points[i + j];
          if ((i + j) == points.Size - 1)
          {
            sb.AppendFormat("new IwVector3d({0}, {1}, {2}) ", pnt.x, pnt.y, pnt.z);
            break;
          }
          else
          {
            sb.AppendFormat(" new IwVector3d({0}, {1}, {2}), ", pnt.x, pnt.y, pnt.z);
          }
        }

        AppendLine(sb.ToString());
      }
      RemoveIndent();
      AppendLine("};");
    }


    public void AppendVector3d(string name, IwVector3d vector)
    {
      // Writes an assignment to an existing variable, not a declaration.
      AppendFormat("{0} = new IwVector3d({1}, {2}, {3});", name, vector.x, vector.y, vector.z);
    }
  }
}
