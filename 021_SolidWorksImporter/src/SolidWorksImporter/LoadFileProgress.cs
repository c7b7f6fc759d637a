/*
 * Runs a file load on the progress dialog's worker thread. It switches the dialog to the marquee
 * bar and shows a load message. When usingSWLoader is set, it trims a trailing " r" from the file
 * name. It then passes the name and the two attach/edit flags to LoadCallback and keeps the result
 * in loadSuccess.
 */
using System;
using System.ComponentModel;
using System.Threading;
namespace SolidWorksImporter
{
	public class LoadFileProgress : ProgressBar
	{
        public bool usingSWLoader = true;
        public LoadFromFile LoadCallback;
        public bool attachToCurrentSubd;
        public bool setEditObject;
        public bool loadSuccess;

		public LoadFileProgress(SwAddin addin, string fileName) : base(addin)
        {
            this.fileName = fileName;
        }

        public override void WorkerWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // Sets the worker thread's UI culture so the resource string below uses the chosen
                // language; any failure keeps the default culture.
                Thread.CurrentThread.CurrentUICulture = SolidWorksImporter.GlobalOptionsWindow.CurrentUICulture;
            }
            catch (Exception) { }

            this.SetMarquee(true);
            this.Canceled = false;
            this.Completed = false;
            
            this.UpdateProgressText(Teltazo.VPGASubObjectCommands.Resources.Strings.CommandStrings.File_Load);

            if (fileName != null && fileName.Length > 0 && this.usingSWLoader)
            {
                // The name is trimmed only when its last two characters are " r": "part r" becomes
                // "part", and "part" is left as it is.
                if (fileName.Contains(" r") && fileName[fileName.Length - 1] == 'r' && fileName[fileName.Length - 2] == ' ')
                    fileName = fileName.Substring(0, fileName.Length - 2);
            }

            if (LoadCallback != null)
            {
                // loadSuccess stays false when no callback is set.
                this.loadSuccess = LoadCallback(fileName, attachToCurrentSubd, setEditObject);
            }
        }

        public delegate bool LoadFromFile(string fileName, bool attachToCurrentSubd, bool setEditObject);
	}
}
