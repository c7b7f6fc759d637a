/*
 * Code-behind for a sketch control group. Its handlers open a design options window, show a
 * button's context menu below it, save the bound sketch to a binary database file, load such a
 * file and insert it into the sketch through a memory stream, and reset parameters and command
 * dialog defaults. Most handlers read DataContext as a VPGASketchObject and return early when it
 * is another type. The AvaloniaEvent wrappers forward to these handlers, and a flag keeps the
 * event setup to a single run per instance.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using System;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.AvaloniaUI;
    
public partial class WpfSketchControlGroup : WpfGroup
{
    public WpfSketchControlGroup()
    {
        // The named element fields used by AttachAvaloniaEvents are assigned when the markup loads
        // here, so this call must come first.
        InitializeComponent(true);
        AttachAvaloniaEvents();
    }


    private void Design_Options_Click(object sender, RoutedEventArgs e)
    {
        // If DataContext is not a VPGASketchObject, the window receives null; Show opens it
        // without blocking.
        WpfDesignOptionsWindow WpfDesignOptions = new WpfDesignOptionsWindow(DataContext as VPGASketchObject);
        WpfDesignOptions.Show();

    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        // Returns quietly when the sender is not a Button or has no context menu.
        if (sender is not Button button) return;
        if (button.ContextMenu == null) return;
        button.ContextMenu.IsEnabled = true;
        foreach (MenuItem menuItem in button.ContextMenu.Items.OfType<MenuItem>())
        {
            // Clicking a menu item leaves the menu open, so several items can be used in one
            // visit.
            menuItem.StaysOpenOnClick = true;
        }
        button.ContextMenu.PlacementTarget = button;
        button.ContextMenu.Placement = PlacementMode.Bottom;
        // The menu opens under the button because of the placement settings above.
        button.ContextMenu.Open(button);

    }



    private void Export_Sketch_Button(object sender, RoutedEventArgs e)
    {
        if (DataContext is not VPGASketchObject sketchAdapter) return;

        // Stays empty unless the dialog returns true; a cancelled or closed dialog ends the
        // handler.
        string strFileSelected = "";
        bool? DBased = false;
        SaveFileDialog saveFileDialog = new SaveFileDialog();
        try
        {

            saveFileDialog.AddExtension = true;
            saveFileDialog.ValidateNames = true;
            saveFileDialog.OverwritePrompt = true;
            saveFileDialog.DefaultExt = "*.PwrSrfSketch";
            saveFileDialog.Filter = "Power Surface Sketch |*.PwrSrfSketch";
            DBased = saveFileDialog.ShowDialog(null);
            if (DBased == true)
                strFileSelected = saveFileDialog.FileName;
            else
                return;
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
        }
        // An existing file at the chosen path is deleted before the database is opened for
        // writing.
        if (System.IO.File.Exists(strFileSelected))
        {
            System.IO.File.Delete(strFileSelected);

        }
        IwDatabaseIO? DBIO = null;
        try
        {
            DBIO = new IwDatabaseIO(strFileSelected, IwFileType.BinaryFileType, IwIOType.WriteToDatabase, true);
        }
        catch
        {
            // On failure DBIO stays null, so the write below is skipped after the message is
            // reported.
            IwAssert.Message("Error opening file.");
            IwAssert.Fails();
        }

        // Writes only when the file was opened.
        if (DBIO != null)
            sketchAdapter.Sketch.WriteSketchToDB(DBIO);

        // The null-conditional call disposes the database only when it was opened.
        DBIO?.Dispose();
    }

    private void Import_Sketch_Button(object sender, RoutedEventArgs e)
    {
        if (DataContext is not VPGASketchObject sketchAdapter) return;
        string? strFileSelected = null;
        OpenFileDialog openFileDialog = new OpenFileDialog();
        try
        {
            openFileDialog.Multiselect = false;
            openFileDialog.ReadOnlyChecked = false;
            openFileDialog.Filter = "All Sketch Import Formats | *.PwrSrfSketch; *.PwrSrfSkDesigns" +
                "|Power Surfacing Sketch |*.PwrSrfSketch" +
                "|Power Surfacing Sketch Designs |*.PwrSrfSkDesigns";


            bool? DBased = false;
            DBased = openFileDialog.ShowDialog(null);
            if (DBased == true)
                strFileSelected = openFileDialog.FileName;
            else
                return;
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.Message);
        }
        // Contains is case-sensitive, and a name ending in .PwrSrfSkDesigns does not contain
        // .PwrSrfSketch, so such files pass through with nothing done.
        if (strFileSelected.Contains(".PwrSrfSketch"))
        {
            try
            {
                IwDatabaseIO DBIO = new IwDatabaseIO(strFileSelected, IwFileType.BinaryFileType, IwIOType.ReadFromDatabase,false);

                IwSketch sketch = new IwSketch();
                sketch.ReadSketchFromDB(DBIO);
                // The sketch is read fully into memory before the file is released, then
                // serialized again into a stream.
                DBIO.Dispose();
                System.IO.MemoryStream sketchStream = new System.IO.MemoryStream();
                IwSketch.WriteSketchToMemoryStream(sketch, sketchStream);
                sketchStream.Flush();

                // Rewinds the stream, which sits at its end after writing, so the insert reads
                // from the start.
                sketchStream.Position = 0;


                // The sketch is inserted through the sketch object's executor instead of being
                // assigned directly.
                InsertSketchFromStream insertSketchFromStream = new InsertSketchFromStream(sketchAdapter.SketchExec, sketchStream);
                insertSketchFromStream.Send();

                // Marks the sketch's geometry for revalidation before every view is repainted.
                sketchAdapter.Invalidate(
                    ValidationTypes.Geometry |
                    ValidationTypes.None |
                    ValidationTypes.None);

                Global.RepaintAllViews();
            }
            catch
            {
                // Any failure while reading, serializing or inserting is reported by this message.
                IwAssert.Message("Error imoorting Sketch file.");
                IwAssert.Fails();
            }
        }






    }

    private void Export_All_Designs_Button(object sender, RoutedEventArgs e)
    {
        // Resets the parameters of the bound sketch object, which is null if DataContext has
        // another type, and clears all command dialog defaults.
        GlobalCore.ResetParameters(DataContext as VPGASketchObject);
        GlobalCore.RemoveAllCommandDialogDefaults();
        Global.RepaintAllViews();
    }

    private void AvaloniaEvent3(object sender, RoutedEventArgs e) => Export_Sketch_Button(sender, e);
    private void AvaloniaEvent4(object sender, RoutedEventArgs e) => Import_Sketch_Button(sender, e);
    private void AvaloniaEvent5(object sender, RoutedEventArgs e) => Export_All_Designs_Button(sender, e);
    private void AvaloniaEvent1(object sender, RoutedEventArgs e) => Button_Click(sender, e);
    private void AvaloniaEvent6(object sender, RoutedEventArgs e) => Design_Options_Click(sender, e);
    /// <summary>
    /// Set on the first call so the handlers below are attached at most once.
    /// </summary>
    private bool avaloniaEventsAttached;

    private void AttachAvaloniaEvents()
    {
        if (avaloniaEventsAttached) return;
        avaloniaEventsAttached = true;
        // Marking the request handled stops these elements from opening a context menu through the
        // usual context request.
        AvaloniaElement2.ContextRequested += (s, e) => e.Handled = true;
        AvaloniaElement7.ContextRequested += (s, e) => e.Handled = true;
    }
}
