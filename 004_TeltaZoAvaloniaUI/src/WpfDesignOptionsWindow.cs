/*
 * Manages named design options for a sketch, each option holding a serialized copy of the sketch
 * in a MemoryStream. The copies sit in DesignOptionsSketches, a list kept index-aligned with
 * DesignOptionNames. Assigning SelectedOptionIndex switches options: it writes the live sketch
 * into the current option's slot, then loads the target option's stream. The constructor makes
 * sure at least one option exists and snapshots the live sketch before building the display list.
 * The buttons add, rename, delete or promote options, then rebuild the display names, adjusting
 * the primary and current indexes so they stay aligned with the lists.
 */
using System.IO;
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Teltazo.Imaging;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.VPGATopLevelObjects;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;


namespace Teltazo.AvaloniaUI
{
    public partial class WpfDesignOptionsWindow : ApplicationWindow
    {
        /// <summary>
        /// Index of the highlighted list box row, where -1 means no row is selected.
        /// </summary>
        private int m_selectedListBoxIndex;
        private VPGASketchObject SketchObj { get; set; }
        private string OriginalName;

        public int SelectedListBoxIndex
        {
            get => m_selectedListBoxIndex;
            // Any index above -1 enables the Delete, Make Primary and Rename buttons, and -1
            // disables all three.
            set
            {
                m_selectedListBoxIndex = value;
                if (value > -1)
                {
                    DeleteButton.IsEnabled = true;
                    MakePrimaryButton.IsEnabled = true;
                    RenameButton.IsEnabled = true;
                }
                else
                {
                    MakePrimaryButton.IsEnabled = false;
                    RenameButton.IsEnabled = false;
                    DeleteButton.IsEnabled = false;
                }

            }
        }

        public bool ListBoxItemSelected { get; set; }

        public int SelectedOptionIndex
        {
            get => SketchObj.SketchExec.CurrentDesignOptionIndex;
            set
            {
                // The setter ignores negative values and the index that is already current.
                if (value != SketchObj.SketchExec.CurrentDesignOptionIndex && value >= 0)
                {
                    //Capture the current sketch in the option...
                    if (SketchObj.SketchExec.CurrentDesignOptionIndex >= 0)
                    {
                        // Before leaving the current option, the live sketch is serialized and
                        // rewound to position 0, and the option's previous stream is disposed and
                        // replaced.
                        MemoryStream memSt = new MemoryStream();
                        IwSketch.WriteSketchToMemoryStream(SketchObj.Sketch, memSt);
                        memSt.Flush();
                        memSt.Position = 0;
                        
                        SketchObj.SketchExec.DesignOptionsSketches[SketchObj.SketchExec.CurrentDesignOptionIndex]?.Dispose();
                        SketchObj.SketchExec.DesignOptionsSketches[SketchObj.SketchExec.CurrentDesignOptionIndex] = memSt;
                    }

                    // The current index is updated first, so the reads that follow fetch the
                    // target option's name and stream.
                    SketchObj.SketchExec.CurrentDesignOptionIndex = value;
                    var value1 = SketchObj.SketchExec.DesignOptionNames[SketchObj.SketchExec.CurrentDesignOptionIndex];
                    var memSt1 = SketchObj.SketchExec.DesignOptionsSketches[SketchObj.SketchExec.CurrentDesignOptionIndex];
                    // If the target slot is null, the live sketch stays as it is and the command
                    // stack is not cleared.
                    if (memSt1 != null)
                    {
                        // Clears the command stack, then rewinds the stream so it can be read
                        // again after earlier writes or reads.
                        SketchObj.SketchExec.CommandStack.Clear(true);
                        memSt1.Position = 0;
                        IwSketch.ReadIntoSketchFromMemoryStream(SketchObj.Sketch, memSt1);
                        SketchObj.Invalidate(ValidationTypes.All);
                        Global.RepaintAllViews();
                    }
                }
            }
        }

        public ObservableCollection<string> OptionNames { get; set; }

        public void UpdateNewOptionName()
        {
            // Proposes the first unused name from "Option 1" to "Option 999". For example, with
            // names Original, Option 1 and Option 3 it proposes "Option 2". If all 999 are taken,
            // the text box is left unchanged.
            for (int ii = 1; ii < 1000; ii++)
            {
                string str = "Option " + ii;
                if (!SketchObj.SketchExec.DesignOptionNames.DoesContainElement(str))
                {
                    NewOptionName.Text = str;
                    break;
                }
            }
        }

        //Method to build the list box...
        public void UpdateObservableCollection()
        {
            var temp = SelectedOptionIndex;
            // The collection is created once and afterwards cleared in place rather than replaced.
            if (OptionNames == null)
            {
                OptionNames = new ObservableCollection<string>();
            }
            else
            {
                OptionNames.Clear();
            }
            for (int ii = 0; ii < SketchObj.SketchExec.DesignOptionNames.Size; ii++)
            {
                string str = SketchObj.SketchExec.DesignOptionNames[ii];
                // The primary option's display text gets a suffix, for example "Option 2
                // (Primary)". The stored name is not changed.
                if (ii == SketchObj.SketchExec.PrimaryDesignOptionIndex)
                {
                    str += " (Primary)";
                }
                OptionNames.Add(str);
            }
            SelectedOptionIndex = temp;
        }

        public WpfDesignOptionsWindow(VPGASketchObject sketchObj)
        {
            SketchObj = sketchObj;
            // Missing lists are created empty.
            if (SketchObj.SketchExec.DesignOptionNames == null)
            {
                //Initialize;
                SketchObj.SketchExec.DesignOptionNames = [];
                SketchObj.SketchExec.DesignOptionsSketches = [];
            }
            // An empty list gets a single "Original" entry with a null slot, which the snapshot
            // below fills.
            if (SketchObj.SketchExec.DesignOptionNames.Size == 0)
            {
                //Add Original...
                SketchObj.SketchExec.DesignOptionNames.Add("Original");
                SketchObj.SketchExec.CurrentDesignOptionIndex = 0;
                SketchObj.SketchExec.DesignOptionsSketches.Add(null);
            }
            SelectedOptionIndex = SketchObj.SketchExec.CurrentDesignOptionIndex;
            OriginalName = SketchObj.SketchExec.DesignOptionNames[SketchObj.SketchExec.CurrentDesignOptionIndex];
            // Stores the live sketch in the current option's slot, so that option matches what is
            // on screen when the window opens.
            MemoryStream memSt = new MemoryStream();
            IwSketch.WriteSketchToMemoryStream(SketchObj.Sketch, memSt);
            memSt.Flush();
            memSt.Position = 0;
            
            SketchObj.SketchExec.DesignOptionsSketches[SketchObj.SketchExec.CurrentDesignOptionIndex]?.Dispose();
            SketchObj.SketchExec.DesignOptionsSketches[SketchObj.SketchExec.CurrentDesignOptionIndex] = memSt;
            // Controls must exist before UpdateNewOptionName writes NewOptionName.Text and the
            // button states are set.
            InitializeComponent(true);
            Left = GlobalCore.UICallback.NewWindowLeft();
            Top = GlobalCore.UICallback.NewWindowTop();
            UpdateObservableCollection();
            UpdateNewOptionName();
            // The window opens with no row selected, so the per-option buttons start disabled.
            SelectedListBoxIndex = -1;
            DataContext = this;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        { Close();}

        private void ButtonNew_OnClick(object sender, RoutedEventArgs e)
        {
            // A duplicate name is rejected. Otherwise the new option gets a snapshot of the live
            // sketch and is appended to both lists, and the current option does not change.
            var newName = NewOptionName.Text;
            if (SketchObj.SketchExec.DesignOptionNames.DoesContainElement(newName))
            {
                GlobalCore.UICallback.DisplayError(
                    "Name Already Exists as Design Option.  Please enter new name.");
                return;
            }
            SketchObj.SketchExec.DesignOptionNames.Add(newName);
            OptionNames.Add(newName);
            MemoryStream memSt = new MemoryStream();
            IwSketch.WriteSketchToMemoryStream(SketchObj.Sketch, memSt);
            memSt.Flush();
            memSt.Position = 0;

            SketchObj.SketchExec.DesignOptionsSketches.Add(memSt);
            UpdateNewOptionName();
        }

        private void ButtonRename_OnClick(object sender, RoutedEventArgs e)
        {
            // The duplicate check also matches the option's own name, so renaming to the same text
            // reports an error.
            var temp = SelectedListBoxIndex;
            if (temp > -1)
            {
                var newName = NewOptionName.Text;
                if (SketchObj.SketchExec.DesignOptionNames.DoesContainElement(newName))
                {
                    GlobalCore.UICallback.DisplayError(
                        "Name Already Exists as Design Option.  Please enter new name.");
                    return;
                }

                SketchObj.SketchExec.DesignOptionNames[temp] = newName;
                UpdateObservableCollection();
            }
        }

        private void ButtonDelete_OnClick(object sender, RoutedEventArgs e)
        {
            // Deleting the primary option is refused.
            if (SketchObj.SketchExec.PrimaryDesignOptionIndex == SelectedListBoxIndex)
            {
                GlobalCore.UICallback.DisplayError(
                    "Unable to delete the Primary design option.  Please change Primary or delete different option.");
                return;
            }

            // The name and stream are removed at the same index so the two lists stay aligned.
            SketchObj.SketchExec.DesignOptionNames.RemoveAt(SelectedListBoxIndex);
            SketchObj.SketchExec.DesignOptionsSketches[SelectedListBoxIndex]?.Dispose();
            SketchObj.SketchExec.DesignOptionsSketches.RemoveAt(SelectedListBoxIndex);

            // Indexes past the removed row shift down by one. For example, with primary 3 and row
            // 1 deleted, primary becomes 2.
            if (SketchObj.SketchExec.PrimaryDesignOptionIndex > SelectedListBoxIndex)
            {
                SketchObj.SketchExec.PrimaryDesignOptionIndex--;
            }
            if (SketchObj.SketchExec.CurrentDesignOptionIndex > SelectedListBoxIndex)
            {
                SketchObj.SketchExec.CurrentDesignOptionIndex--;
            }
            else if (SketchObj.SketchExec.CurrentDesignOptionIndex == SelectedListBoxIndex)
            {
                SketchObj.SketchExec.CurrentDesignOptionIndex = -1;
            }
            
            SelectedOptionIndex = SketchObj.SketchExec.PrimaryDesignOptionIndex;
            UpdateObservableCollection();
        }

        private void ButtonMakePrimary_OnClick(object sender, RoutedEventArgs e)
        {
            var temp = SelectedListBoxIndex;
            // Sets the primary to the selected row, then rebuilds the list so the "(Primary)"
            // suffix moves to that row.
            SketchObj.SketchExec.PrimaryDesignOptionIndex = temp;
            UpdateObservableCollection();
        }
    }
}
