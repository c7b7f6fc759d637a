/*
 * Writes C#-style source text into a file or stream while tracking an indent level so nested
 * blocks line up. Callers raise and lower the level with AddIndent and RemoveIndent around block
 * contents. Every AppendLine or AppendFormat puts the current indent in front of the text before
 * passing it to the shared IwDatabaseIO writer. Helpers emit geometry constructors and array
 * literals the same way, and CloseFile releases the writer, so it must be the last call.
 */
using System.Globalization;
using System.IO;
using System.Text;
using Teltazo.SolidsSharp.Core;


namespace Teltazo.VPGASubObjectCommands
{
    /// <summary>
    /// A class that assists with block code generation, 
    /// by handling auto indenting factors inside blocks.
    /// </summary>
    public class ScriptBuilder
    {
        /// <summary>
        /// Spaces per indent level. With the default of 3 and a current level of 2, AddIndentSpaces
        /// writes 6 spaces.
        /// </summary>
        public int m_indentSpaces = 3;
        public int m_currentIndent = 0;

        /// <summary>
        /// The output writer used by every append method. It is null once CloseFile has run.
        /// </summary>
        private IwDatabaseIO db;

        /// <summary>
        /// Construct a Script builder from a file.
        /// </summary>
        public ScriptBuilder(string scriptFileName)
        {
            this.db = new IwDatabaseIO(scriptFileName, IwFileType.None, IwIOType.Write, true);
        }

        /// <summary>
        /// Construct a script from a stream.
        /// </summary>
        public ScriptBuilder(StreamWriter stream)
        {
            this.db = new IwDatabaseIO(stream);
        }

        #region Indentation Methods

        /// <summary>
        /// Add 1 unit of indentation
        /// </summary>
        public int AddIndent()
        {
            this.m_currentIndent++;
            return this.m_currentIndent;
        }

        /// <summary>
        /// Remove 1 unit of indentation
        /// </summary>
        public int RemoveIndent()
        {
            this.m_currentIndent--;
            // Going below zero only raises an assertion: the negative level is kept and returned,
            // and AddIndentSpaces then writes no spaces because its loop does not run.
            if (this.m_currentIndent < 0)
            {
                IwAssert.Fails();
            }
            return this.m_currentIndent;
        }

        public void AddIndentSpaces(StringBuilder sb)
        {
            for (int i = 0; i < this.m_currentIndent; i++)
            {
                for (int j = 0; j < this.m_indentSpaces; j++)
                {
                    sb.Append(' ');
                }
            }
        }
        #endregion

        public void AppendLine(string scriptLine)
        {
            StringBuilder sbIndent = new StringBuilder();
            this.AddIndentSpaces(sbIndent);
            sbIndent.Append(scriptLine);
            // The indent and the text are written as one string, so an indent never goes out
            // without its line.
            this.db.ABWriteStringNatural(sbIndent.ToString());
        }

        public void AppendFormat(string formatString, params object[] list)
        {
            StringBuilder sb = new StringBuilder();
            this.AddIndentSpaces(sb);
            sb.AppendFormat(formatString, list);
            this.db.ABWriteStringNatural(sb.ToString());
        }

        public void CloseFile()
        {
            // Closes and disposes the writer, then drops the reference. Any later append would use
            // a null writer.
            this.db.CloseFile();
            this.db.Dispose();
            this.db = null;
        }

        public void AppendAxis2Placement(IwAxis2Placement placement)
        {
            // The four constructor lines go one level deeper than the caller's indent, and the
            // level is restored afterwards. The text ends with a semicolon, so it reads as the
            // right-hand side of a statement.
            this.AddIndent();
            AppendFormat("new IwAxis2Placement(new IwVector3d({0}, {1}, {2}),", placement.Origin.x, placement.Origin.y, placement.Origin.z);
            AppendFormat("new IwVector3d({0}, {1}, {2}),", placement.XAxis.x, placement.XAxis.y, placement.XAxis.z);
            AppendFormat("new IwVector3d({0}, {1}, {2}),", placement.YAxis.x, placement.YAxis.y, placement.YAxis.z);
            AppendFormat("new IwVector3d({0}, {1}, {2}));", placement.Scale.x, placement.Scale.y, placement.Scale.z);
            this.RemoveIndent();
        }

        /// <summary>
        /// Returns a string to build an equivalent IwVector3d
        /// </summary>
        /// <param name="vector"></param>
        /// <returns></returns>
        public string GetScriptString(IwVector3d vector)
        {
            StringBuilder sb = new StringBuilder();
            // No semicolon is added, so the result can be placed inside a larger expression.
            sb.AppendFormat("new IwVector3d({0}, {1}, {2})", vector.x, vector.y, vector.z);

            return sb.ToString();
        }

        /// <summary>
        /// Returns a string to build an equivalent IwAxis2Placement
        /// </summary>
        /// <param name="placement"></param>
        /// <returns></returns>
        public string GetScriptString(IwAxis2Placement placement)
        {
            StringBuilder sb = new StringBuilder();
            // Unlike the vector form, this string ends with a semicolon. It is the single-line
            // counterpart of AppendAxis2Placement.
            sb.AppendFormat("new IwAxis2Placement(new IwVector3d({0}, {1}, {2}), ", placement.Origin.x, placement.Origin.y, placement.Origin.z);
            sb.AppendFormat("new IwVector3d({0}, {1}, {2}), ", placement.XAxis.x, placement.XAxis.y, placement.XAxis.z);
            sb.AppendFormat("new IwVector3d({0}, {1}, {2}), ", placement.YAxis.x, placement.YAxis.y, placement.YAxis.z);
            sb.AppendFormat("new IwVector3d({0}, {1}, {2}));", placement.Scale.x, placement.Scale.y, placement.Scale.z);
            return sb.ToString();
        }

        public void AppendIntArray(string name, IwTArray<int> intArray)
        {
            AppendFormat("int[] {0} = {1} ", name, "{");
            // Up to 20 values per line, and every line except the last ends with a trailing comma.
            // For 25 values this gives two lines: 20 values ending in a comma, then 5 values with
            // none after the last.
            int perLine = 20;
            this.AddIndent();
            for (int i = 0; i < intArray.Size; i += perLine)
            {
                StringBuilder sb = new StringBuilder();
                for (int j = 0; j < perLine; j++)
                {
                    // Stopping at the final element keeps i + j inside the array when the size is
                    // not a multiple of the line width. An empty array writes only the opening and
                    // closing lines.
                    if (i + j == intArray.Size - 1)
                    {
                        sb.AppendFormat("{0}", intArray[i + j]);
                        break;
                    }
                    else
                    {
                        sb.AppendFormat("{0}, ", intArray[i + j]);
                    }
                }
                this.AppendLine(sb.ToString());
            }
            this.RemoveIndent();
            this.AppendLine("};");
        }

        public void AppendDoubleArray(string name, IwTArray<double> dblArray)
        {
            AppendFormat("double[] {0} = {1} ", name, "{");
            this.AddIndent();
            int perLine = 10;
            for (int i = 0; i < dblArray.Size; i += perLine)
            {
                StringBuilder sb = new StringBuilder();
                for (int j = 0; j < perLine; j++)
                {
                    if (i + j == dblArray.Size - 1)
                    {
                        // Values use the invariant culture, so the decimal separator is a period
                        // on any locale.
                        sb.AppendFormat(CultureInfo.InvariantCulture, "{0}", dblArray[i + j]);
                        break;
                    }
                    else
                    {
                        sb.AppendFormat(CultureInfo.InvariantCulture, "{0}, ", dblArray[i + j]);
                    }
                }
                this.AppendLine(sb.ToString());
            }
            this.RemoveIndent();
            this.AppendLine("};");
        }

        public void AppendPointArray(string name, IwTArray<IwVector3d> points)
        {
            this.AppendFormat("IwVector3d[] {0} = {1} ", name, "{");
            // Two points per line. A 3-point array writes two constructors and a trailing comma,
            // then one line with the last point.
            int perLine = 2;
            this.AddIndent();
            for (int i = 0; i < points.Size; i += perLine)
            {
                StringBuilder sb = new StringBuilder();
                for (int j = 0; j < perLine; j++)
                {
                    IwVector3d p = points[i + j];
                    if (i + j == points.Size - 1)
                    {
                        sb.AppendFormat("new IwVector3d({0}, {1}, {2}) ", p.x, p.y, p.z);
                        break;
                    }
                    else
                    {
                        sb.AppendFormat(" new IwVector3d({0}, {1}, {2}), ", p.x, p.y, p.z);
                    }
                }
                this.AppendLine(sb.ToString());
            }
            this.RemoveIndent();
            this.AppendLine("};");
        }

        public void AppendVector3d(string name, IwVector3d vector)
        {
            // Writes an assignment rather than a declaration, so the generated script must already
            // declare name.
            this.AppendFormat("{0} = new IwVector3d({1}, {2}, {3});", name, vector.x, vector.y, vector.z);
        }
    }

}
