/*
 * Drives an interactive cut of B-rep stock by cutter bodies. The constructor either creates a new
 * BrepCutterCmd for the active part and the given stock objects, or reopens an existing one for
 * editing. It then copies that command's three keep/drop flags into this mode and fills the cutter
 * and stock name lists. Each mouse click under the cursor hides the closest hit, appends its id to
 * the command's cutters and inputs, and rebuilds the lists; the selected indices only decide which
 * entry is prefixed with an arrow. The property grid shows this mode from BeginMode until EndMode,
 * which either rolls the command back or sends and accepts it inside a journal edit scope.
 */
using System;
using System.Collections.ObjectModel;
using System.Text;
using System.Windows.Input;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;

namespace Teltazo.CommandModes
{
  public class CutterCmdMode : ObjectSelectionCommandMode
  {
    /// <summary>
    /// -1 means nothing is selected; CurrentCutter also maps any index outside CutterList to -1.
    /// </summary>
    private int m_selectedCutter = -1;
    private int m_selectedStock = -1;
    /// <summary>
    /// While true, writes to SelectedCutter are dropped. The setter sets it around its own
    /// notification and repaint so a write triggered from there cannot re-enter, and
    /// UpdateCutterDialogListBoxes sets it while the lists are rebuilt.
    /// </summary>
    public bool SelectedCutterUpdatingDisabled;
    public bool SelectedStockUpdatingDisabled;
    private bool m_stockInsideCutter;
    private bool m_stockOutsideCutter;
    private bool m_cutterOutsideStock;

    public ObservableCollection<string> CutterList { get; set; }
    public int SelectedCutter
    {
      get => m_selectedCutter;
      set
      {
        if (!SelectedCutterUpdatingDisabled)
        {
          try
          {
            SelectedCutterUpdatingDisabled = true;
            m_selectedCutter = value;
            NotifyPropertyChanged("SelectedCutter");
            Global.RepaintAllViews();
          }
          finally
          {
            SelectedCutterUpdatingDisabled = false;
          }
        }
      }
    }

    /// <summary>
    /// Range check against the displayed names; with 3 names, a stored index of 3 or -1 gives -1.
    /// </summary>
    public int CurrentCutter => m_selectedCutter >= 0 && m_selectedCutter < CutterList.Count ? m_selectedCutter : -1;
    public ObservableCollection<string> StockList { get; set; }
    public int SelectedStock
    {
      get => m_selectedStock;
      set
      {
        if (!SelectedStockUpdatingDisabled)
        {
          try
          {
            SelectedStockUpdatingDisabled = true;
            m_selectedStock = value;
            NotifyPropertyChanged("SelectedStock");
            Global.RepaintAllViews();
          }
          finally
          {
            SelectedStockUpdatingDisabled = false;
          }
        }
      }
    }
    public int CurrentStock => m_selectedStock >= 0 && m_selectedStock < StockList.Count ? m_selectedStock : -1;
    public bool StockInsideCutter
    {
      get => m_stockInsideCutter;
      set
      {
        m_stockInsideCutter = value;
        // Each flag setter writes straight into the command, so BrepCutter must already be
        // assigned; the constructor assigns it before touching any flag.
        BrepCutter.StockInsideCutter = m_stockInsideCutter;
        NotifyPropertyChanged("StockInsideCutter");
        Global.RepaintAllViews();
      }
    }

    public bool StockOutsideCutter
    {
      get => m_stockOutsideCutter;
      set
      {
        m_stockOutsideCutter = value;
        BrepCutter.StockOutsideCutter = m_stockOutsideCutter;
        NotifyPropertyChanged("StockOutsideCutter");
        Global.RepaintAllViews();
      }
    }
    public bool CutterOutsideStock
    {
      get => m_cutterOutsideStock;
      set
      {
        m_cutterOutsideStock = value;
        BrepCutter.CutterOutsideStock = m_cutterOutsideStock;
        NotifyPropertyChanged("CutterOutsideStock");
        Global.RepaintAllViews();
      }
    }
    public BrepCutterCmd BrepCutter
    {
      // Yields null when the current command is not a BrepCutterCmd.
      get => CurrentCommand as BrepCutterCmd;
      set => CurrentCommand = value;
    }
    /// <summary>
    /// The command can run only once it holds at least one cutter id and one stock id.
    /// </summary>
    public override bool CanExecuteCommand() => BrepCutter.CuttersIds.Size > 0 && BrepCutter.StocksIds.Size > 0;

    public CutterCmdMode(IwTArray<VPGABrepObject> stockObjects,
      BrepCutterCmd optExistingCutterCommand)
    : base(false)
    {
      // Assigned first because the flag setters below dereference BrepCutter.
      BrepCutter = optExistingCutterCommand;
      CutterList = new ObservableCollection<string>();
      StockList = new ObservableCollection<string>();
      if (BrepCutter is null)
        BrepCutter = new BrepCutterCmd(Global.OpenContext.ActivePart, stockObjects);
      else
        BrepCutter.StartEditing();
      // The flags are set through their properties so a new command receives the defaults (keep
      // stock both inside and outside, drop cutter outside stock) and an edited one keeps its own.
      StockOutsideCutter = optExistingCutterCommand == null || optExistingCutterCommand.StockOutsideCutter;
      StockInsideCutter = optExistingCutterCommand == null || optExistingCutterCommand.StockInsideCutter;
      CutterOutsideStock = optExistingCutterCommand != null && optExistingCutterCommand.CutterOutsideStock;
      SetInputObjectsSelection(false);
      SetOutputObjectsSelection(false);
      UpdateCutterDialogListBoxes();
    }

    public void UpdateCutterDialogListBoxes()
    {
      SelectedCutterUpdatingDisabled = true;
      SelectedStockUpdatingDisabled = true;
      try
      {

        // Captured before Clear, because CurrentCutter and CurrentStock compare against the list
        // counts, which drop to 0 once the lists are cleared.
        int currentCutter = CurrentCutter;
        int currentStock = CurrentStock;
        CutterList.Clear();
        StockList.Clear();
        StringBuilder toolTipStr = new StringBuilder();
        for (int ind = 0; ind < BrepCutter.CuttersIds.Size; ind++)
        {
          var id = BrepCutter.CuttersIds[ind];
          var cut = Global.OpenContext.GraphicObjContainer.GetNodeFromId(id);
          // Ids whose node is not found are skipped, yet the arrow still compares the id index.
          // For ids [a, b, c] with b missing and currentCutter 2, the list becomes ["a", "->c"].
          if (cut != null)
          {
            if (ind == currentCutter)
            {
              // One builder is reused for both loops, so it is cleared before each marked name.
              toolTipStr.Clear();
              toolTipStr.Append("->");
              toolTipStr.Append(cut.Name);
              CutterList.Add(toolTipStr.ToString());
            }
            else
              CutterList.Add(cut.Name);
          }
        }
        for (int ind = 0; ind < BrepCutter.StocksIds.Size; ind++)
        {
          var id = BrepCutter.StocksIds[ind];
          var stock = Global.OpenContext.GraphicObjContainer.GetNodeFromId(id);
          if (stock != null)
          {
            if (ind == currentStock)
            {
              toolTipStr.Clear();
              toolTipStr.Append("->");
              toolTipStr.Append(stock.Name);
              StockList.Add(toolTipStr.ToString());
            }
            else
              StockList.Add(stock.Name);
          }
        }
      }
      finally
      {
        SelectedCutterUpdatingDisabled = false;
        SelectedStockUpdatingDisabled = false;
      }
    }
    public override void PauseMode()
    {
      IwAssert.Message("Pause Mode");
    }
    public override void BeginMode()
    {
      // Preview starts on, so EndModeCore skips its own Send unless preview was switched off
      // meanwhile.
      PreviewCommand = true;
      if (BrepCutter == null)
      {
        IwAssert.Fails();
      }
      UpdateCutterDialogListBoxes();

      // The mode stays in the property grid until EndModeCore passes null.
      GlobalCore.UICallback.SetPropertyGridObject(this);
      Global.RepaintAllViews();
    }
    public void PreviewBrepBooleanOn()
    {
      BrepCutter.Send();
      Global.RepaintAllViews();
    }
    public void PreviewBrepBooleanOff()
    {
      BrepCutter.SetPreview(false);
    }
    public override void EndMode(bool cancelCommand = false)
    {
      // The journal scope is disposed when the method exits. Complete is reached only if
      // EndModeCore returns normally, and the null-conditional allows BeginEndEditing to yield no
      // scope.
      using var cutterEdit = DiagnosticTopLevelJournal.BeginEndEditing(
        BrepCutter,
        cancelCommand);
      EndModeCore(cancelCommand);
      cutterEdit?.Complete();
    }

    private void EndModeCore(bool cancelCommand)
    {
      GlobalCore.UICallback.SetPropertyGridObject(null);

      if (cancelCommand)
      {
        // An edited command has its edits cancelled and is rolled forward. A new command is
        // disposed after its original B-rep object, if any, is selected again.
        if (BrepCutter.AreEditingExistingCommand)
        {
          BrepCutter.CancelEditing();
          BrepCutter.RollForward();
        }
        else
        {
          if (BrepCutter.OriginalBrepObject != null)
          {
            Global.OpenContext.ObjectExec.Select(BrepCutter.OriginalBrepObject,
              SelectAction.ClearSelectionListFirst);
          }
          BrepCutter.Dispose();
        }
      }
      else
      {
        // When preview is off, Send runs here, before the forward invalidation and acceptance.
        if (PreviewCommand == false)
          BrepCutter.Send();
        BrepCutter.NotifyForward(Notification.InvalidateAll);
        BrepCutter.AcceptEditing();
        Global.RepaintAllViews();
      }
    }
    public override void MouseDownInternal(int x, int y, bool rightClick)
    {
      if (Global.OpenContext == null)
        return;

      // Earlier hits are cleared so GetClosestSelectionHit sees only hits from this click.
      Global.ClearSelectionHits();

      IwTArray<GraphNode> allobjs = Global.OpenContext.GraphicObjContainer.GetAllObjects();
      bool bhit = false;
      foreach (var obj in allobjs)
      {
        // The loop does not stop at the first hit, so every selectable B-rep under the cursor gets
        // picked. Only the closest hit is then used.
        if (obj is not VPGABrepObject obj_1 || !obj_1.IsNodeSelectable || !obj_1.Pick(x, y, obj_1))
          continue;
        bhit = true;
      }

      if (bhit)
      {
        AbsGeometricObject agobj = Global.GetClosestSelectionHit().hitNode;
        // The new cutter is hidden once it is added, so later clicks reach the objects behind it.
        agobj.IsNodeVisible = false;
        BrepCutter.CuttersIds.Add(agobj.UniqueGUID);
        BrepCutter.AddInput(agobj);
        UpdateCutterDialogListBoxes();
        // Preview is switched off and on again so it is rebuilt with the added cutter.
        if (PreviewCommand)
        {
          PreviewCommandOff();
          PreviewCommandOn();
        }
      }
      Global.RepaintAllViews();
      GlobalCore.UICallback.RepaintMainWindow();
    }
    public override string ToString()
    {
      return "Cutter Command Mode";
    }


    /// <summary>
    /// Created lazily on first access and reused afterwards.
    /// </summary>
    private RemoveBooleanObjectCommand m_removeObject = null;
    public RemoveBooleanObjectCommand RemoveObject
    {
      get
      {
        if (m_removeObject == null)
        {
          m_removeObject = new RemoveBooleanObjectCommand(this);
        }
        return (m_removeObject);
      }
    }
    public class RemoveBooleanObjectCommand : ICommand
    {
      private CutterCmdMode m_filCmdMode;

      public RemoveBooleanObjectCommand(CutterCmdMode command)
      {
        m_filCmdMode = command;
      }

      public bool CanExecute(object parameter)
      {
        return (false);
      }

      public void Execute(object parameter)
      {
        Global.RepaintAllViews();
      }

      public event EventHandler CanExecuteChanged
      {
        // Re-query notifications are forwarded to CommandManager.RequerySuggested instead of being
        // raised by this class.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
      }
    }
  }
}
