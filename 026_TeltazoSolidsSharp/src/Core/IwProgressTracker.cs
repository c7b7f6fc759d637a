using System;

using System.ComponentModel;
using System.Threading;

using Range = Teltazo.SolidsSharp.Core.IwExtent1d;

namespace Teltazo.SolidsSharp.Core
{
    /// <summary>
    /// Maps progress within a task to overall progress in two steps. The task ratio is placed in
    /// the task's percent range, and that result is placed in the outer task's range.
    /// </summary>
    public abstract class IwProgressTracker
    {
        // Flag to indicate that the callback isnt thread safe so must iterate whatever progress there is after finishing.
        private bool fNonThreadSafeCallback;

        // Stores the name of the outer task currently taking place.
        private string outerTaskName;

        // Stores the percentage range this outer task is to take as a portion of the overall percentage done.
        private Range rangeCurrentOuterTask;

        // Stores the name of the task currently taking place.
        private string taskName;

        // Stores the percentage range this task is to take as a portion of the overall percentage done.
        public Range m_rangeOfCurrentTask;

        // Stores the percentage done of the current task, between 0 and 100.
        private double taskPercentDone;

        // Stores the percentage done of the overall operation. If no outer task, then same as task percent done.
        private double overallPercentDone;

        // If null, then no background process, else this is the worker that receives progress reports.
        public BackgroundWorker worker;

        public IwProgressTracker()
        {
            RangeOfCurrentOuterTask = new Range(0, 100);
            RangeOfCurrentTask = new Range(0, 100);
            TaskPercentDone = 0;
            OverallPercentDone = 0;
            worker = null;
        }

        public IwProgressTracker(BackgroundWorker worker)
        {
            RangeOfCurrentOuterTask = new Range(0, 100);
            RangeOfCurrentTask = new Range(0, 100);
            TaskPercentDone = 0;
            OverallPercentDone = 0;
            this.worker = worker;
        }

        /// <summary>
        /// Implementations receive task progress from 0 to 100 and overall progress already mapped
        /// through both ranges.
        /// </summary>
        public abstract void ProgressNotify(
            string outerTaskName,       // Name of the outer task currently taking place. E.g. Loading geometry.
            string taskName,            // Name of the task currently taking place. E.g. Fixups
            double taskPercentDone,     // Percentage within the given task that is completed.
            double overallPercentDone   // Percentage of the overall progress that is done.
        );

        public bool NotThreadSafeCallback
        {
            get
            {
                return fNonThreadSafeCallback;
            }
            set
            {
                fNonThreadSafeCallback = value;
            }
        }

        public string CurrentOuterTaskName
        {
            get
            {
                return outerTaskName;
            }
            set
            {
                outerTaskName = value;
            }
        }

        public Range RangeOfCurrentOuterTask
        {
            get
            {
                return rangeCurrentOuterTask;
            }
            set
            {
                rangeCurrentOuterTask = value;
            }
        }

        public string CurrentTaskName
        {
            get
            {
                return taskName;
            }
            set
            {
                taskName = value;
            }
        }

        public Range RangeOfCurrentTask
        {
            get
            {
                return m_rangeOfCurrentTask;
            }
            set
            {
                m_rangeOfCurrentTask = value;
            }
        }

        public double TaskPercentDone
        {
            get
            {
                return taskPercentDone;
            }
            set
            {
                taskPercentDone = value;
            }
        }

        public double OverallPercentDone
        {
            get
            {
                return overallPercentDone;
            }
            set
            {
                overallPercentDone = value;
            }
        }

        public void SetCurrentOuterTask(
            string outerTaskName,
            double minPercent, double maxPercent
        )
        {
            CurrentOuterTaskName = outerTaskName;
            RangeOfCurrentOuterTask = new Range(minPercent, maxPercent);
        }


        public void SetCurrentTask(
            string taskName,
            double minPercent, double maxPercent
        )
        {
            CurrentTaskName = taskName;
            RangeOfCurrentTask = new Range(minPercent, maxPercent);
            TaskPercentDone = 0;
            // Overall progress starts at the task's minimum without the outer-range mapping, so it
            // is only exact when the outer range is 0 to 100.
            OverallPercentDone = minPercent;
        }

        // Steps the task progress to its end when the callback is not thread safe.
        public void ItterateToTaskEnd()
        {
            if (NotThreadSafeCallback == true)
            {
                const int iTimes = 1000;

                for (int i = 0; i < iTimes; ++i)
                {
                    UpdateCurrentTaskPercentage(
                        (i + 1) * 1.0 / iTimes
                        );
                }
            }
        }

        /// <summary>
        /// This does nothing when the callback is flagged not thread safe. It notifies only when
        /// the whole task percent goes up, so repeated or falling ratios are never reported.
        /// </summary>
        public void UpdateCurrentTaskPercentageThreaded(
            double completionRatio
        )
        {
            if (NotThreadSafeCallback == false)
            {
                // Keep a record old task percentage done.
                int nOldTaskPercent = (int)TaskPercentDone;

                TaskPercentDone = completionRatio * 100;

                int numPercent = (int)TaskPercentDone;

                // Update the task progress, percentage done.
                double thisTaskPercent = RangeOfCurrentTask.Evaluate(completionRatio);
                // For example, a task range of 20 to 60 with a ratio of 0.5 gives 40. With an
                // outer range of 0 to 50, that becomes an overall 20.
                OverallPercentDone = RangeOfCurrentOuterTask.Evaluate(thisTaskPercent / 100);

                if (nOldTaskPercent != numPercent && nOldTaskPercent < numPercent)
                {
                    ProgressNotify(CurrentOuterTaskName, CurrentTaskName, TaskPercentDone, OverallPercentDone);
                }
            }
        }

        public void UpdateCurrentTaskPercentage(
            double completionRatio, double? optOverallPercent = null
        )
        {
            if (optOverallPercent == null)
            {
                // Keep a record old task percentage done.
                int nOldTaskPercent = (int)TaskPercentDone;

                TaskPercentDone = completionRatio * 100;

                int numPercent = (int)TaskPercentDone;

                // Update the task progress, percentage done.
                double thisTaskPercent = RangeOfCurrentTask.Evaluate(completionRatio);
                OverallPercentDone = RangeOfCurrentOuterTask.Evaluate(thisTaskPercent / 100);

                // Notifies on any change of the whole percent, including a drop. Repeated calls
                // within the same percent stay silent.
                if(nOldTaskPercent != numPercent)
                    ProgressNotify(CurrentOuterTaskName, CurrentTaskName, TaskPercentDone, OverallPercentDone);
            }
            else
            {
                // An explicit overall percent bypasses the range mapping and is not stored.
                // TaskPercentDone keeps its previous value.
                double overall = (double)optOverallPercent;
                ProgressNotify(CurrentOuterTaskName, CurrentTaskName, TaskPercentDone, overall);
            }
        }

        public virtual void SetMarquee(bool enableMarquee)
        {
        }
    }

    public class IwProgressPrinter : IwProgressTracker
    {
        public IwProgressPrinter(BackgroundWorker worker) :
            base(worker)
        {
        }

        public IwProgressPrinter()
            : base()
        {
        }

        public override void ProgressNotify(
            string outerTaskName,       // Name of the outer task currently taking place. E.g. Loading geometry.
            string taskName,            // Name of the task currently taking place. E.g. Fixups
            double taskPercentDone,     // Percentage within the given task that is completed.
            double overallPercentDone   // Percentage of the overall progress that is done.
            )
        {
            if (worker != null)
            {
                // ReportProgress raises InvalidOperationException unless the worker has
                // WorkerReportsProgress set. The overall percent is truncated to a whole number
                // before it is sent.
                worker.ReportProgress((int)overallPercentDone, ((int)taskPercentDone).ToString() + " percent: " + taskName);
                // The short sleep gives up the thread after each report, so the worker's progress
                // events are not flooded.
                Thread.Sleep(1);
            }
        }
    }
}
