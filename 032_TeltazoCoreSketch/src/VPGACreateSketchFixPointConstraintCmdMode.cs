/*
 * Runs the interactive step that fixes one sketch vertex in place. MouseMove keeps the last entry
 * of SelectedPoints replaced by whatever vertex lies under the cursor. A MouseUp over a vertex
 * stores its id in the command, sends it and accepts the mode. BeginMode must run before any mouse
 * input, because it creates the command that VertID and SendCommand read through. EndMode disposes
 * that command and clears the selection.
 */
using System.ComponentModel;
using Teltazo.VPGAGraphManager;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.VPGASubObjectCommands;
using Teltazo.VPGATopLevelObjects;
using Topology = Teltazo.SolidsSharp.Topology;

namespace Teltazo.CoreSketch {
  public class VPGACreateSketchFixPointConstraintCmdMode : VPGACreateSketchConstraintCmdMode {
    private CreateSketchFixPointConstraintCmd createSketchFixPointConstraintCmd;

    /// <summary>
    /// Hides the base member with a typed view: a value of any other command type leaves the field
    /// null, and each non-null assignment adds another PropertyChanged subscription.
    /// </summary>
    public new AbstractSketchingCmd CurrentCommand {
      get { return createSketchFixPointConstraintCmd; }
      set {
        createSketchFixPointConstraintCmd = (value as CreateSketchFixPointConstraintCmd);
        if (null != createSketchFixPointConstraintCmd) {           
          createSketchFixPointConstraintCmd.PropertyChanged +=
            new PropertyChangedEventHandler(OnCommandPropChange);
        }
      }
    }
    public int VertID {
      get { return createSketchFixPointConstraintCmd.VertID; }
      set { createSketchFixPointConstraintCmd.VertID = value; }
    }
    public VPGACreateSketchFixPointConstraintCmdMode() {
      oneSelectedPointsPrompt = "FixPoint Constraint:\nClick a point.";
      RequirePickVertices = true;
      FirstPoint = true;
    }
    public void OnCommandPropChange(object sender, PropertyChangedEventArgs propChangeArg) {
    }
    public override string ToString() {
      return string.Format(
@"FixPoint Constraint:
   Set a chosen point to fix in space.
Right Click to end"
      );
    }
    public override void Render(Viewport viewport) {
      base.Render(viewport);
    }
    public override void MouseUp(object sender, IwMouseData mData) {
      MouseIsDown = false;
      // While hovering, the list holds one entry until a click succeeds. On a vertex hit the entry
      // is added again so the size becomes two, which keeps this branch from running on later
      // clicks until the list is reset. On a miss the list is emptied so MouseMove starts a fresh
      // entry.
      if (1 == SelectedPoints.Size) {
        IwSelectedPoint lastSp = SelectedPoints.LastElement;
        if (null != lastSp.objectHit) {
          IwSketchVertex lastVert = lastSp.subObjectHit as IwSketchVertex;
          if (null != lastVert) {
            VertID = lastVert.UniqueId;
            SelectedPoints.Add(lastSp);
            SendCommand();
            this.Accept();
          }
        }else {
          SelectedPoints.ReSet();
        }
      }
    }
    public override void MouseMove(object sender, IwMouseData mData) {
      IwSelectedPoint us;
      IwSelectionType selType = IwSelectionType.B_WorldSpace_Wireframe;
      Global.ClearSelectionHits();      
      us = Selection.PickPoint(mData.X, mData.Y, IwSubObjectFilterType.Vertex,
        selType, Global.ActiveViewport);
      if (0 == SelectedPoints.Size) {
        SelectedPoints.Add(us);
      } else {
        SelectedPoints.LastElement = us;
      }
    }
    public override void SendCommand() {
      CurrentCommand.Send();
      // -1 marks no vertex, so the kept command starts clean if the mode is used again.
      VertID = -1;
      SketchExec.Invalidate(ValidationTypes.FullTopology);
      SketchObject.Invalidate(ValidationTypes.FullTopology);
      Global.RepaintAllViews();      
      MouseIsDown = false;
    }
    public override void BeginMode(AbstractSubObjectCommand workingCommand) {
      if (null == CurrentCommand) {
        CurrentCommand = new CreateSketchFixPointConstraintCmd(SketchExec, -1);
      }
      dOnePixelDistance = Global.ActiveViewport.GetOnePixelSizeInWorldSpace(IwVector3d.Zero);
      GlobalFramework.UICallback.SetPropertyGridObject(CurrentCommand);
    }
    public override void EndMode(bool cancelCommand = false) {
      base.EndMode(cancelCommand);
      GlobalFramework.UICallback.SetPropertyGridObject(GlobalFramework.
        UICallback.GetEditingObject() as VPGASketchObject);

      if (null != CurrentCommand) {
        CurrentCommand.Dispose();
        CurrentCommand = null;
      }
      SelectedPoints.ReSet();
    }
  }
}
