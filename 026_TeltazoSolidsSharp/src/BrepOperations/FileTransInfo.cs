using System.Collections.Generic;
using System.ComponentModel;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.BrepOperations
{
    /// <summary>
    /// One file translation job, an import or an export: the file names, the translation options
    /// (written to the translator's task XML by <see cref="XmlHelper.GenerateTaskXML"/>), the
    /// job's status, progress and log as the trackers show them, and what it produced.
    /// </summary>
    public class FileTransInfo
    {
        #region Files
        public string LongName { get; set; }
        public string ShortName { get; set; }
        /// <summary>
        /// The files to read; the first one unless the job reads several.
        /// </summary>
        public IwTArray<string> inputFiles = new IwTArray<string>();
        public string outputFile;
        #endregion Files

        #region Options
        public bool m_isExport;
        public ExportType OutputType;
        /// <summary>
        /// The units as an IwUnits value.
        /// </summary>
        public int units;
        public bool sewTrimSurface;
        public bool singleBrep;
        public double toleranceScale = 1.0;
        public bool orientSurfaces;
        public bool createWireframe;
        public bool m_showWireframeOnly;
        public bool m_brepsNeedCleanup;
        /// <summary>
        /// The application command that asked for the import (held untyped: it lives above the
        /// kernel).
        /// </summary>
        public object m_importCmd;
        public BackgroundWorker m_worker;
        /// <summary>
        /// False when the job runs without a progress window.
        /// </summary>
        public bool WithProgress { get; }
        #endregion Options

        #region Status
        public int Id { get; set; }
        public bool IsExport => m_isExport;
        public string JobLabel => ShortName;
        public TranslationJobStatus MyStatus { get; set; }
        public TranslationJobStatus TranslationJobStatus => MyStatus;
        public int Percentage { get; set; }
        public List<string> TransLog { get; set; } = new List<string>();
        public IwTArray<FileTranslationResult> TranslationResults { get; set; } = new IwTArray<FileTranslationResult>();
        #endregion Status

        /// <summary>
        /// A job on one file.
        /// </summary>
        /// <param name="longName">The full path.</param>
        /// <param name="shortName">The name shown for the job.</param>
        /// <param name="isExport">True for an export.</param>
        public FileTransInfo(string longName, string shortName, bool isExport = false)
        {
            LongName = longName;
            ShortName = shortName;
            m_isExport = isExport;
            WithProgress = true;
            inputFiles.Add(longName);
        }

        /// <summary>
        /// An import of the given files (copied: the caller keeps its array).
        /// </summary>
        /// <param name="files">The files to read.</param>
        /// <param name="withProgress">False to run without a progress window.</param>
        public FileTransInfo(IwTArray<string> files, bool withProgress = true)
        {
            foreach (string file in files)
            {
                inputFiles.Add(file);
            }
            LongName = files.Size > 0 ? files[0] : "";
            ShortName = System.IO.Path.GetFileName(LongName);
            WithProgress = withProgress;
        }
    }
}
