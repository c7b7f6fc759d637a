/*
 * Records primitive creation and sketch/Sub-D editing steps into the active diagnostic session,
 * and replays them into a model. The recording methods do nothing when no
 * DiagnosticSessionRecorder is current. They build a DiagnosticPrimitiveData from Describe plus
 * the values Capture reads, then hand it to the recorder; any exception is reported through
 * Unsupported instead of escaping. ReplayCore checks a recorded event, swaps the global context,
 * repaint and dynamic-mode state, and recreates or finds the history container and command. It
 * then applies values with SetParameters, executes, and uses BindResults to give created children
 * their recorded GUIDs, names and transforms; the saved globals are restored in a finally block.
 * The space-separated lists from Names are the key set that Capture writes and SetParameters
 * requires back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Performance;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.VPGATopLevelObjects;
using Teltazo.VPGATopLevelObjects.Diagnostics;
namespace Teltazo.CommandModes {
public static class DiagnosticPrimitiveCommands {
 /// <summary>
 /// Each list is split on single spaces and every name is read as a public property by reflection;
 /// a name repeated within one combined list would make Capture's dictionary Add throw.
 /// </summary>
 const string BrepCommon="OriginX OriginY OriginZ AxisX AxisY AxisZ StartX StartY StartZ FilletRadius FilletProfileType";
 const string RadialCommon="StartAngleDegrees EndAngleDegrees OffsetDistance CapEnds FlipDirection ReverseOrientation RelativePosition";
 const string SubDCommon="XPosition YPosition ZPosition";
 const string ConversionNames="SubdivisionLevels SubdivisionQuality OptimizeForShrinkWrap ConversionType PostCreationOperation";
 /// <summary>
 /// Maps a command's runtime type name to the parameter names recorded for it. An unknown shape
 /// throws NotSupportedException, which the recording methods catch and report as unsupported.
 /// </summary>
 static string Names(string shape){return shape switch{
  "CreateBrepBoxCmd"=>BrepCommon+" XLength YWidth ZHeight FlipDirection RelativeBoxPosition",
  "CreateBrepSphereCmd"=>BrepCommon+" "+RadialCommon+" SphereRadius TopAngle BottomAngle",
  "CreateBrepCylinderCmd"=>BrepCommon+" "+RadialCommon+" Radius Height",
  "CreateBrepConeCmd"=>BrepCommon+" "+RadialCommon+" BottomRadius TopRadius Height",
  "CreateBrepTorusCmd"=>BrepCommon+" "+RadialCommon+" MajorRadius MinorRadius MinorStartAngleDegrees MinorEndAngleDegrees",
  "CreateBoxCmd"=>SubDCommon+" XLength YWidth ZHeight XSegments YSegments ZSegments RelativeBoxPosition",
  "CreateRectangleCmd"=>SubDCommon+" XLength YWidth XSegments YSegments RelativeRectanglePosition",
  "CreateCylinderCmd"=>SubDCommon+" Radius InnerRadius ZHeight NumSides ConcentricSegments ZSegments StartAngle EndAngle RelativePosition",
  "CreateConeCmd"=>SubDCommon+" TopRadius BottomRadius ZHeight NumSides ConcentricSegments ZSegments StartAngle EndAngle RelativePosition",
  "CreateSubDTorusCmd"=>SubDCommon+" MajorRadius MinorRadius LargeRadiusSegments SmallRadiusSegments ConcentricSegments MajorStartAngle MajorEndAngle MinorStartAngle MinorEndAngle RelativePosition",
  _=>throw new NotSupportedException("Primitive recording is not implemented for "+shape)};}
 /// <summary>
 /// Identifies the container and its owning part by path, name and GUID; replay later requires the
 /// event's ObjectPath to equal PartPath plus "/" plus ContainerId in "N" format.
 /// </summary>
 static DiagnosticPrimitiveData Describe(AbstractTopLevelCommand container)=>new(){
  PartPath=AssemblyObjectPath.FromNode(container.OwningPart).ToString(),PartParentPath=AssemblyObjectPath.FromNode(container.OwningPart.Parent).ToString(),
  PartName=container.OwningPart.Name,ContainerId=container.UniqueGUID,ContainerName=container.Name};
 /// <summary>
 /// Starts a Brep primitive record and returns the open mutation, or null when nothing is recorded.
 /// The caller owns the returned mutation.
 /// </summary>
 public static DiagnosticSessionRecorder.Mutation? BeginBrep(AbstractPrimitiveCmd? command){
  var r=DiagnosticSessionRecorder.Current;if(r==null||command==null)return null;
  try{
   // The result is discarded; an exception raised here is caught below, so recording stops before
   // any journal entry is opened.
   command.GetPrimitivePlacement();
   // With a post-creation operation or constraint capture, the generic top-level journal records
   // the command when it supports the type; otherwise the plain primitive record below is still
   // used.
   if(command.PostCreationOperation!=IwPostCreationOperation.NoOperations||command.CaptureConstraints){
    if(DiagnosticTopLevelJournal.Supports(command.GetType()))return DiagnosticTopLevelJournal.Begin(command,"Execute");
   }
   // The runtime type name is stored as Shape and is also the key that replay passes to Names and
   // to its constructor switch.
   var p=Describe(command);p.Shape=command.GetType().Name;p.Parameters=Capture(command,Names(p.Shape));
   return r.BeginCommand(command,"BrepPrimitive",p);
  }catch(Exception e){r.Unsupported(e.Message);return null;}}
 // Sub-D primitives are interactive: the mouse may move after accept. Logging them
 // at the public Execute boundary would duplicate the user's visible click earlier
 // in the journal and risk replaying pre-accept motion. Record only the committed
 // Primitive object transitioned to Dynamic. This also naturally excludes rollback
 // executes performed while OwningPart is temporarily Front.
 public static void RecordSubD(VPGASubDObject? body,CommandWithParameters? command){
  // A command already marked accepted is skipped, so the commit path and RecordPendingSubD cannot
  // record the same primitive twice.
  var r=DiagnosticSessionRecorder.Current;if(r==null||body==null||command==null||r.HasAcceptedPrimitive(command))return;
  try{
   string shape=command.GetType().Name;string names=Names(shape);
   // Continues only if the command has an InteractiveCreation field holding false; a missing
   // field, a non-bool value or true returns without recording.
   var field=command.GetType().GetField("InteractiveCreation");
   if(field?.GetValue(command) is not bool interactive||interactive)return;
   // The Sub-D body must sit directly under a SubDContainerCmd, because that container is the
   // history node named in the record.
   var container=body.Parent as SubDContainerCmd??throw new NotSupportedException("Sub-D primitive has no history container.");
   var p=Describe(container);p.Shape=shape;p.Parameters=Capture(command,names);
   // NewObject is true when the recorder has not seen this body yet; replay creates the container
   // and body only in that case.
   p.NewObject=!r.KnowsObject(body);p.ObjectId=body.UniqueGUID;p.ObjectName=body.Name;
   p.LocalTransform=AssemblyTransforms.Pack(body.LocalTransformMatrix);
   // Placement is read by reflection and stored as a packed matrix with scale; a missing property
   // or null value throws and is reported as unsupported.
   p.Placement=AssemblyTransforms.Pack(((IwAxis2Placement)command.GetType().GetProperty("Placement")!.GetValue(command)!).GetIwMatrixWithScale());
   p.SubdivisionLevel=body.SubdivisionLevel;p.DisplayMode=(int)body.DisplayMode;
   // The body already exists, so the mutation is completed at once. The command is marked accepted
   // only when the recorder actually returned a mutation.
   using var mutation=r.BeginCommand(container,"SubDPrimitive",p);
   mutation?.Complete();
   if(mutation!=null)r.MarkPrimitiveAccepted(command);
  }catch(Exception e){r.Unsupported(e.Message);}}
 /// <summary>
 /// Handles two targets: a sketch, which must already be known to the recorder, and a Sub-D body.
 /// Any other body type, or no active recorder, returns null.
 /// </summary>
 public static DiagnosticSessionRecorder.Mutation? BeginEndEditing(AbsGeometricObject? body,bool cancel){var r=DiagnosticSessionRecorder.Current;
  if(r!=null&&body is VPGASketchObject sketch){try{if(!r.KnowsObject(sketch))throw new NotSupportedException("Record sketch creation before End Editing.");
   var c=(SketchContainerCmd)sketch.Parent!;var p=Describe(c);p.ObjectId=sketch.UniqueGUID;p.CancelEditing=cancel;return r.BeginCommand(c,"SketchEndEditing",p);}catch(Exception e){r.Unsupported(e.Message);return null;}}
  if(r==null||body is not VPGASubDObject sub)return null;
  // A pending Sub-D primitive is flushed first so that KnowsObject can see a body created in this
  // same editing session.
  try{RecordPendingSubD(sub);if(!r.KnowsObject(body))throw new NotSupportedException("Accept the Sub-D primitive before End Editing.");
   var container=(SubDContainerCmd)sub.Parent!;
   // Input links are paired with their names by index, and the three external selections are
   // encoded in a fixed order that replay decodes positionally.
   var p=Describe(container);using(var inputs=container.GetInputsWithNames(out var names))using(names)p.CommandInputs=new(){ParentPath=AssemblyObjectPath.FromNode(container.Parent!).ToString(),Existing=true,
    Links=inputs.Select((n,i)=>new DiagnosticCommandInputLink(AssemblyObjectPath.FromNode(n).ToString(),names[i])).ToArray(),
    Selections=new[]{container.ExternalSelection,container.ExternalSelection2,container.ExternalSelection3}.Select(DiagnosticCommandValueCodec.Encode).ToArray()};
   p.ObjectId=sub.UniqueGUID;p.CancelEditing=cancel;
   // Conversion settings use ConversionNames, the same list replay passes to SetParameters on the
   // container.
   p.Conversion=Capture(container,ConversionNames);
   return r.BeginCommand(container,"EndEditing",p);}
  catch(Exception e){r.Unsupported(e.Message);return null;}}
 /// <summary>
 /// Records a newly created sketch together with its origin and, when the plane was generated for
 /// it, the embedded construction-plane command and its results.
 /// </summary>
 public static void RecordSketchCreated(VPGASketchObject body,VPGAConstructionPlane? plane,bool createdPlane){var r=DiagnosticSessionRecorder.Current;if(r==null)return;
  try{var c=(SketchContainerCmd)body.Parent!;var p=Describe(c);p.ObjectId=body.UniqueGUID;p.ObjectName=body.Name;p.NewObject=true;
   p.Placement=AssemblyTransforms.Pack(body.Sketch.SketchPlane.GetIwMatrixWithScale());
   p.ConstructionPlanePath=plane==null?null:plane.OccurrencePath.ToString();
   // Single() requires the new sketch to hold exactly one vertex and one constraint; replay
   // recreates both with these GUIDs.
   p.SketchOriginId=body.Sketch.GetVertices().Single().UniqueGUID;
   p.SketchOriginConstraintId=body.Sketch.GetConstraints().Single().UniqueGUID;
   if(createdPlane){
    // A generated plane must belong to an EditableConstructionPlaneCmd whose parent is this sketch
    // container; any other arrangement is rejected.
    if(plane?.Parent is not EditableConstructionPlaneCmd command||command.Parent!=c)
     throw new InvalidDataException("A generated sketch plane must be an embedded construction-plane command.");
    p.ConstructionPlaneCommand=DiagnosticTopLevelJournal.Capture(command,"Execute");
    // Existing=false tells replay to create this command rather than look it up; replay rejects a
    // generated command whose record says Existing.
    p.ConstructionPlaneCommand.CommandInputs!.Existing=false;
    p.ConstructionPlaneResults=DiagnosticCreatedObject.Capture(command);
    var domain=plane.UVDomainToDisplay;
    // Stored as minX, minY, maxX, maxY; replay requires both minimums to be strictly below their
    // maximums.
    p.ConstructionPlaneDomain=new[]{domain.Min.x,domain.Min.y,domain.Max.x,domain.Max.y};
   }
   using(var mutation=r.BeginCommand(c,"CreateSketch",p))mutation?.Complete();}catch(Exception e){r.Unsupported(e.Message);}}
 /// <summary>
 /// Records the Sub-D primitive still pending in the body's current command mode, if that command
 /// has an InteractiveCreation field; RecordSubD then decides from the field's value.
 /// </summary>
 public static void RecordPendingSubD(AbsGeometricObject body){var r=DiagnosticSessionRecorder.Current;if(r==null)return;
  if(body is VPGASubDObject sub&&sub.CommandModeManager.CurrentCommandMode is { CurrentCommand:{} pending}&&pending.GetType().GetField("InteractiveCreation")!=null)
   RecordSubD(sub,pending);}
 /// <summary>
 /// Reads each named property and stores it as a double in an ordinal-sorted map, giving a stable
 /// key order. Distances are stored via InUniversal, angles in degrees, bools as 1 or 0, and ints
 /// and enums through an invariant-culture conversion. A missing property throws.
 /// </summary>
 static SortedDictionary<string,double> Capture(CommandWithParameters command,string names){SortedDictionary<string,double> v=new(StringComparer.Ordinal);
  foreach(var n in names.Split(' ')){object? value=command.GetType().GetProperty(n)!.GetValue(command)!;
   v.Add(n,value switch{Distance d=>d.InUniversal(),Angle a=>a.InDegrees(),bool b=>b?1:0,_=>Convert.ToDouble(value,System.Globalization.CultureInfo.InvariantCulture)});}
  return v;}
 /// <summary>
 /// Writes recorded doubles back to the command after checking that the key set matches the name
 /// list exactly, with no missing or extra keys.
 /// </summary>
 static void SetParameters(CommandWithParameters command,SortedDictionary<string,double>? values,string names){
  var expected=names.Split(' ').ToHashSet(StringComparer.Ordinal);
  if(values==null||!expected.SetEquals(values.Keys))throw new InvalidDataException("Missing or unknown primitive parameters.");
  foreach(var kv in values){double value=kv.Value;if(!double.IsFinite(value))throw new InvalidDataException("Non-finite primitive parameter.");
   // Distances are rebuilt in centimeters and angles in degrees. Bools accept only exactly 0 or 1,
   // so 0.5 is rejected.
   Type type=command.GetType().GetProperty(kv.Key)!.PropertyType;object converted=type==typeof(Distance)?new Distance(DistanceUnits.Centimeters,value):
    type==typeof(Angle)?new Angle(AngleUnits.Degrees,value):type==typeof(bool)?value switch{0d=>false,1d=>true,_=>throw new InvalidDataException("Invalid Boolean.")}:
    type==typeof(int)||type.IsEnum?(value!=Math.Truncate(value)||value<int.MinValue||value>int.MaxValue?throw new InvalidDataException("Invalid integer parameter."):
     type.IsEnum&&!Enum.IsDefined(type,(int)value)?throw new InvalidDataException("Unknown enum parameter."):
     type==typeof(int)&&(value<(kv.Key=="SubdivisionLevels"?0:1)||value>(kv.Key=="SubdivisionLevels"?10:1000))?throw new InvalidDataException(
      "Primitive subdivision/segment count outside supported range."):
     type.IsEnum?Enum.ToObject(type,(int)value):(int)value):
    throw new NotSupportedException("Unsupported parameter type.");
   command.SetValue(kv.Key,converted,false);}
 }
 /// <summary>
 /// Replays into a detached document, which must have no parent.
 /// </summary>
 public static void Replay(PlatformContext context,DiagnosticSessionEvent? entry)=>ReplayCore(context,entry,false);
 /// <summary>
 /// Replays into the document that is currently open, which must still be Global.OpenContext.
 /// </summary>
 public static void ReplayInCurrentModel(PlatformContext context,DiagnosticSessionEvent entry)=>ReplayCore(context,entry,true);
 /// <summary>
 /// The replay-execution scope stays open for the whole call, including the restore in the finally
 /// block.
 /// </summary>
 static void ReplayCore(PlatformContext context,DiagnosticSessionEvent? entry,bool currentModel){using var replay=DiagnosticReplayExecution.Enter();var p=entry.Primitive;
  bool adapted=DiagnosticOperationAdapters.Supports(entry.Operation);bool topLevel=entry.Operation=="TopLevelCommand";
  // Adapter operations and sketch/Sub-D lifecycle events carry their own payloads, so the
  // primitive-data and path checks below apply only to the other operations.
  bool editOperation=adapted||(entry.Operation is "SketchCommand" or "SketchBeginEdit" or "SubDCommand" or "SubDBeginEdit");
  if(!editOperation&&p==null)throw new InvalidDataException("Missing primitive data.");
  // A top-level command must sit under CommandInputs.ParentPath and a primitive under PartPath,
  // with the container GUID as the last step in "N" form (32 hex digits, no hyphens).
  if(!editOperation&&(p.ContainerId==Guid.Empty||entry.ObjectPath!=((topLevel?p.CommandInputs?.ParentPath:p.PartPath)+"/"+p.ContainerId.ToString("N"))))
   throw new InvalidDataException("Primitive container path mismatch.");
  var oldContext=GlobalCore.OpenContext;var oldCallback=GlobalLibrary.GlobalCallback;
  if(currentModel?context!=Global.OpenContext:context.Parent!=null)
   throw new InvalidOperationException(currentModel?"The current model changed during script execution.":"Primitive replay requires a detached document.");
  // Replay must use the same command GraphNode context as Dynamic execution. Binding
  // OpenContext by itself allows the public executive to create a command node with no
  // Parent, but several geometry paths require that node's Context. Log replay likewise
  // removes the target from its parent and replaces it as the sole detached document;
  // the recording host remains attached and is not mutated or invalidated.
  var oldOpenContainer=Global.OpenContextContainer;PlatformContextContainer? replayContainer=null;
  // The global state saved here is restored in the finally block, including after an early return
  // or an exception.
  var oldRepaint=GlobalCore.RepaintAllViewsDisabled;var oldDynamic=Global.DynamicModeActive;
  try{
   // In detached mode the document becomes the active child of a temporary container and the open
   // context, with a fresh global callback.
   if(!currentModel){replayContainer=new PlatformContextContainer("Primitive replay");replayContainer.AddChild(context);replayContainer.ActiveChild=context;GlobalCore.OpenContext=context;GlobalLibrary.GlobalCallback=new GlobalCallbackClassImplementation();}
   // Repainting and dynamic mode are turned off while replay runs; a top-level command may switch
   // dynamic mode back to its recorded value.
   GlobalCore.RepaintAllViewsDisabled=true;Global.DynamicModeActive=false;
   // Adapter replay returns here; the finally block still restores the globals.
   if(adapted){DiagnosticOperationAdapters.Replay(context,entry);return;}
   if(topLevel){
    // When the recorded part history container is missing, it is recreated under its recorded
    // parent with the recorded GUID and name, after checking that GUID is unused.
    if(p!.PartPath!=null&&AssemblyObjectPath.Parse(p.PartPath).Resolve(context)==null){
     var pp=AssemblyObjectPath.Parse(p.PartParentPath).Resolve(context)??throw new InvalidDataException("Missing command history parent.");
     EnsureUnused(context,AssemblyObjectPath.Parse(p.PartPath).Steps.Last());
     var missingContainer=new PartHistoryContainer(pp){UniqueGUID=AssemblyObjectPath.Parse(p.PartPath).Steps.Last(),Name=p.PartName};
    }
    var parent=AssemblyObjectPath.Parse(p.CommandInputs!.ParentPath).Resolve(context)??throw new InvalidDataException("Missing command parent.");
    var child=AssemblyObjectPath.Parse(entry.ObjectPath).Resolve(context);
    var restored=DiagnosticTopLevelJournal.Restore(context,parent,child,entry);
    // Nodes present before execution are snapshotted by reference so that Bind can tell which
    // nodes the command created.
    var before=new HashSet<GraphNode>(DiagnosticGraphIdentity.Nodes(context),ReferenceEqualityComparer.Instance);
    // The active part is changed during replay and put back in the inner finally block.
    var active=context.ActivePart;
    try{using(DiagnosticTopLevelJournal.ReplayEditorScope(restored,p.CommandInputs.IsActiveEditor)){
     Global.DynamicModeActive=p.CommandInputs.DynamicMode;
     if(restored.OwningPart!=null)context.ActivePart=restored.OwningPart;
     // ReplayAction may handle the action itself; otherwise the recorded lifecycle action is run
     // directly.
     if(!DiagnosticTopLevelJournal.ReplayAction(restored,entry))switch(p.CommandInputs.Action){
      case "Execute":
      case "Cancel":var execution=restored.PublicExecuteInternal();
       // When a result was recorded, the execution's OperationTypes as an int must match it.
       if(entry.CommandResult.HasValue&&(int)execution.OperationTypes!=entry.CommandResult.Value)throw new InvalidDataException("Command result differs from recording.");
       break;
      case "Accept":
       // Accept re-runs execute the recorded number of times, limited to 0 to 1000, before
       // accepting the edit.
       if(entry.ExecutionCount<0||entry.ExecutionCount>1000)throw new InvalidDataException("Invalid restored execution count.");
       for(int i=0;i<entry.ExecutionCount;i++)restored.PublicExecuteInternal();
       restored.AcceptEditing();break;
      case "Delete":restored.Dispose();break;
      default:throw new NotSupportedException("Unknown restored lifecycle action.");}
     // Identities are bound before result and sketch binding, and recorded moves are checked
     // afterwards, all against the same context.
     DiagnosticGraphIdentity.Bind(context,before,entry.CreatedNodes);
     if(!restored.IsDisposed)BindResults(context,restored,entry.Results);
     if(parent is VPGASketchObject parentSketch&&entry.SketchResults!=null)DiagnosticSketchReplay.BindIdentities(context,parentSketch,entry.SketchResults,p.Shape);
     DiagnosticGraphIdentity.VerifyMoves(context,entry.MovedNodes);
     // A command still alive must end up at the recorded history path.
     if(!restored.IsDisposed&&entry.ResultObjectPath!=null&&entry.ResultObjectPath!=AssemblyObjectPath.FromNode(restored).ToString())throw new InvalidDataException("Command moved to a different history location than recorded.");
     return;}}
    finally{context.ActivePart=active;}
   }
   // Sketch/Sub-D lifecycle records must not enter the primitive PartHistoryContainer branch;
   // that branch validates Shape and would reject the valid generic TopLevelCommand payload.
   if(editOperation)
   {
    if(entry.Operation=="SketchBeginEdit"){
     var bsketch=AssemblyObjectPath.Parse(entry.ObjectPath).Resolve(context) as VPGASketchObject??throw new InvalidDataException("Sketch edit target missing.");
     // Exactly two flags are required, each 0 or 1, passed in order to BeginModelEdit.
     var values=entry.Values;if(values==null||values.Length!=2||values.Any(v=>v!=0&&v!=1))throw new InvalidDataException("Invalid sketch editing flags.");
     bsketch.BeginModelEdit(entry.Values![0]!=0,entry.Values![1]!=0);return;}
    if(entry.Operation=="SubDBeginEdit"){
     var bsub=AssemblyObjectPath.Parse(entry.ObjectPath).Resolve(context) as VPGASubDObject??throw new InvalidDataException("Sub-D edit target missing.");
     var values=entry.Values;
     // Exactly one flag is required, 0 or 1.
     if(values==null||values.Length!=1||(entry.Values![0]!=0&&entry.Values![0]!=1))throw new InvalidDataException("Invalid Sub-D editing flag.");
     bsub.BeginModelEdit(entry.Values![0]!=0);return;}
    if(entry.Operation=="SubDCommand"){
     DiagnosticSubDReplay.Apply(context,entry);return;}
    DiagnosticSketchReplay.Apply(context,entry);return;
   }
   // Creation and end-editing operations require a part path; it names the history container that
   // holds the command.
   var path=AssemblyObjectPath.Parse(p.PartPath!);
   // A Sketch created before any command in the part is the part's first accepted command.
   // The persisted path already reserves that history GUID, so the host created at
   // that point may legitimately be absent; recreate the same PartHistoryContainer
   // instead of corrupting the path or adding the sketch directly to the part.
   var h=path.Resolve(context) as PartHistoryContainer;
   if(h==null){
    var partParent=AssemblyObjectPath.Parse(p.PartParentPath!).Resolve(context)??throw new InvalidDataException("Missing primitive history parent.");
    // The recreated container's path must be its recorded parent path plus its own GUID, so a
    // record that disagrees with itself is rejected before any node is created.
    if(p.PartPath!=p.PartParentPath+"/"+path.Steps.Last().ToString("N"))throw new InvalidDataException("History path mismatch.");
    EnsureUnused(context,path.Steps.Last());
    h=new PartHistoryContainer(partParent){UniqueGUID=path.Steps.Last(),Name=p.PartName};
   }
   var existing=AssemblyObjectPath.Parse(entry.ObjectPath).Resolve(context);
   AbstractTopLevelCommand command;
   if(entry.Operation=="CreateSketch"){
    // A sketch is always created new; an existing node at the path, or a container or sketch GUID
    // already in use, is an error.
    if(existing!=null)throw new InvalidDataException("Sketch container already exists.");
    EnsureUnused(context,p.ContainerId);EnsureUnused(context,p.ObjectId);
    var container=new SketchContainerCmd(h){UniqueGUID=p.ContainerId,Name=p.ContainerName};command=container; VPGAConstructionPlane? plane=null;
    if(p.ConstructionPlaneCommand!=null){
     var generated=p.ConstructionPlaneCommand;
     // The generated plane command must be an EditableConstructionPlaneCmd under this sketch
     // container and must be marked as not already existing.
     if(generated.Shape!="EditableConstructionPlaneCmd"||generated.CommandInputs?.ParentPath!=entry.ObjectPath||
      generated.CommandInputs.Existing)throw new InvalidDataException("Invalid generated sketch-plane command.");
     EnsureUnused(context,generated.ContainerId);
     var generatedEntry=new DiagnosticSessionEvent{Primitive=generated,ObjectIdMap=entry.ObjectIdMap};
     var generatedCommand=DiagnosticTopLevelJournal.Restore(context,container,null,generatedEntry);
     // The display domain needs four finite values with min below max on both axes; for example
     // [0,0,10,5] passes and [5,0,5,1] fails.
     var domain=p.ConstructionPlaneDomain;if(domain==null||domain.Length!=4||domain.Any(v=>!double.IsFinite(v))||domain[0]>=domain[2]||domain[1]>=domain[3])throw new InvalidDataException("Invalid generated construction-plane display domain.");
     (((EditableConstructionPlaneCmd)generatedCommand).ConstructionPlane??new VPGAConstructionPlane(generatedCommand,null!,new IwAxis2Placement(false))).UVDomainToDisplay=new(new(domain[0],domain[1]),new(domain[2],domain[3]));
     // The plane command runs only after its display domain is set, then its results take the
     // recorded identities, and it is hidden and locked against move and delete.
     generatedCommand.PublicExecuteInternal();
     BindResults(context,generatedCommand,p.ConstructionPlaneResults);generatedCommand.IsNodeVisible=false;
     var generatedPlane=((EditableConstructionPlaneCmd)generatedCommand).ConstructionPlane??throw new InvalidDataException("The generated construction plane could not be recreated.");
     generatedPlane.IsMoveable=false;generatedPlane.IsDeletable=false;
    }
    // No recorded plane path means no plane; a recorded path that does not resolve to a
    // construction plane throws.
    plane=p.ConstructionPlanePath==null?null:AssemblyObjectPath.Parse(p.ConstructionPlanePath).Resolve(context) as VPGAConstructionPlane??throw new InvalidDataException("Recorded construction plane is missing.");
    var sketch=new IwSketch{SketchPlane=AssemblyTransforms.EditingPlacement(Matrix(p.Placement!))};
    // The origin is rebuilt as a frozen construction point with one constraint, reusing the GUIDs
    // captured by RecordSketchCreated.
    var origin=sketch.AddOrSnapPoint(new(0,0,0));origin.IsFrozen=true;origin.VertexType=IwSketchVertexType.ConstructionPoint;
    origin.UniqueGUID=p.SketchOriginId!;new IwSketchConstraint(sketch,origin,origin.Point){UniqueGUID=p.SketchOriginConstraintId!};
    var sketchObject=new VPGASketchObject(container,sketch,plane) { UniqueGUID=p.ObjectId, Name=p.ObjectName,
     HideEdges=false,HideVertices=false,SnappingParameters=new(IwSnappingConstraintType.NoConstraints)};
    sketchObject.Sketch.SketchPlane=AssemblyTransforms.EditingPlacement(Matrix(p.Placement!));
   }else if(entry.Operation=="SketchEndEditing"){
    var c=existing as SketchContainerCmd??throw new InvalidDataException("Sketch container missing.");
    command=c;
    var body=c.SketchObject;if(body?.UniqueGUID!=p.ObjectId)throw new InvalidDataException("Sketch identity mismatch.");
    // The edit object is cleared and the geometry marked modified before EndEditing; a sketch
    // deleted by EndEditing takes its container with it.
    context.GraphicObjContainer.EditObject=null;body.AbsExecutive.GeometryModifiedDuringEdit=true;
    body.EndEditing(p.CancelEditing,out bool deleted);if(deleted)c.Dispose();
   }else if(entry.Operation=="BrepPrimitive"){
    // An existing Brep primitive is reused; a missing one is created with the recorded GUID and
    // name, and a node of another type at the path is rejected.
    if(existing is not AbstractPrimitiveCmd brep){if(existing!=null)throw new InvalidDataException("Primitive path targets another node type.");
     EnsureUnused(context,p.ContainerId);
     brep=p.Shape switch{"CreateBrepBoxCmd"=>new CreateBrepBoxCmd(h),"CreateBrepSphereCmd"=>new CreateBrepSphereCmd(h),
      "CreateBrepCylinderCmd"=>new CreateBrepCylinderCmd(h),"CreateBrepConeCmd"=>new CreateBrepConeCmd(h),"CreateBrepTorusCmd"=>new CreateBrepTorusCmd(h),
      _=>throw new NotSupportedException("Unknown Brep primitive.")};
     brep.UniqueGUID=p.ContainerId;brep.Name=p.ContainerName;
    }
    command=brep;
    if(brep.GetType().Name!=p.Shape)throw new InvalidDataException("Primitive type mismatch.");
    // Post-creation operations, constraint capture and dynamic placement are switched off, so
    // execution only rebuilds the primitive from the recorded parameters.
    var b= brep; SetParameters(b,p.Parameters,Names(p.Shape));b.PostCreationOperation=IwPostCreationOperation.NoOperations;
    b.CaptureConstraints=false;b.DynamicPlacementMode=false;
    b.Invalidate(ValidationTypes.Geometry);b.PublicExecuteInternal();
   }else if(entry.Operation is "SubDPrimitive" or "EndEditing"){
    // A container and body may be created only for a SubDPrimitive record that is marked
    // NewObject; End Editing always needs an existing container.
    if(existing is not SubDContainerCmd c){if(existing!=null||entry.Operation!="SubDPrimitive"||!p.NewObject)throw new InvalidDataException("Missing Sub-D container.");
     EnsureUnused(context,p.ContainerId);EnsureUnused(context,p.ObjectId);
     var newBody=new VPGASubDObject(null,new IwPolyBrep(1e-6),null,true,true){UniqueGUID=p.ObjectId,Name=p.ObjectName!};
     // Brep conversion is switched off on the new container; End Editing applies the recorded
     // conversion settings.
     c=new SubDContainerCmd(h,newBody){UniqueGUID=p.ContainerId,Name=p.ContainerName!};c.DoSubDToBrepConversion=false;}
    command=c;var body=c.SubDObject;
    if(body?.UniqueGUID!=p.ObjectId)throw new InvalidDataException("Sub-D identity mismatch.");
    if(entry.Operation=="SubDPrimitive"){
    body.LocalTransformMatrix=Matrix(p.LocalTransform!);
    // The subdivision level must be 0 to 10 and the display mode a defined SubDDisplayMode value.
    if(p.SubdivisionLevel is not (>=0 and<=10)||!Enum.IsDefined(typeof(SubDDisplayMode),p.DisplayMode!))throw new InvalidDataException("Invalid Sub-D display settings.");
    body.SubdivisionLevel=p.SubdivisionLevel!;body.DisplayMode=(SubDDisplayMode)p.DisplayMode!;
    // The primitive sub-command is built on the body's Sub-D executive, using the same shape names
    // that Names accepts.
    var prim=p.Shape switch{"CreateBoxCmd"=>(SubCommands.InteractiveSubDCommand)new SubCommands.CreateBoxCmd(body.SubDExec),
     "CreateRectangleCmd"=>new SubCommands.CreateRectangleCmd(body.SubDExec),"CreateCylinderCmd"=>new SubCommands.CreateCylinderCmd(body.SubDExec),
     "CreateConeCmd"=>new SubCommands.CreateConeCmd(body.SubDExec),"CreateSubDTorusCmd"=>new SubCommands.CreateSubDTorusCmd(body.SubDExec),
     _=>throw new NotSupportedException("Unknown Sub-D primitive.")};
    SetParameters(prim,p.Parameters,Names(p.Shape));
    prim.GetType().GetProperty("Placement")!.SetValue(prim,AssemblyTransforms.EditingPlacement(Matrix(p.Placement!)));
    // InteractiveCreation is set to false, the same state recording required before it recorded a
    // primitive.
    prim.GetType().GetField("InteractiveCreation")!.SetValue(prim,false);
    prim.Send();body.Invalidate(ValidationTypes.Geometry|ValidationTypes.Geometry|ValidationTypes.Geometry);
    }else{
     SetParameters(c,p.Conversion,ConversionNames);
     // When inputs were recorded, all current inputs are replaced in recorded order; an empty name
     // adds an unnamed input.
     var inputs=p.CommandInputs;if(inputs!=null){c.RemoveAllInputs();
      foreach(var i in inputs.Links){var n=AssemblyObjectPath.Parse(i.Path).Resolve(context)??throw new InvalidDataException("Missing End Editing input.");
       if(string.IsNullOrEmpty(i.Name))c.AddInput(n);else c.AddNamedInput(n,i.Name);}
      if(inputs.Selections is not { Length: 3 })throw new InvalidDataException("Missing End Editing selections.");
      // Selection ids are remapped through ObjectIdMap when one is present; an id not in the map
      // is used unchanged.
      c.ExternalSelection=(ExternalSelectionsList)(DiagnosticCommandValueCodec.Decode(inputs.Selections[0],typeof(ExternalSelectionsList),id=>entry.ObjectIdMap is {} mapping?mapping.GetValueOrDefault(id,id):id)!);
      c.ExternalSelection2=(ExternalSelectionsList)(DiagnosticCommandValueCodec.Decode(inputs.Selections[1],typeof(ExternalSelectionsList),id=>entry.ObjectIdMap is {} mapping?mapping.GetValueOrDefault(id,id):id)!);
      c.ExternalSelection3=(ExternalSelectionsList)(DiagnosticCommandValueCodec.Decode(inputs.Selections[2],typeof(ExternalSelectionsList),id=>entry.ObjectIdMap is {} mapping?mapping.GetValueOrDefault(id,id):id)!);}
     context.GraphicObjContainer.EditObject=null;body.SubDExec.GeometryModifiedDuringEdit=true;
     // The container is disposed only when EndEditing reports deletion and it is not already
     // disposed.
     body.EndEditing(p.CancelEditing,out bool deleted);if(deleted&&!c.IsDisposed)c.Dispose();}
    }else throw new NotSupportedException("Unknown primitive operation.");
    // A disposed command has no children to bind, so binding is skipped.
    if(!command.IsDisposed)BindResults(context,command,entry.Results);
   }finally{
    // The temporary container is removed and disposed before the saved globals are put back.
    if(replayContainer!=null){replayContainer.RemoveChild(context);replayContainer.Dispose();}
    Global.OpenContextContainer=oldOpenContainer;GlobalCore.OpenContext=oldContext;GlobalLibrary.GlobalCallback=oldCallback;
    Global.DynamicModeActive=oldDynamic;GlobalCore.RepaintAllViewsDisabled=oldRepaint;}
 }
 /// <summary>
 /// Needs exactly 16 finite values; the unpacked matrix must also pass AssemblyTransforms.Validate.
 /// </summary>
 static IwMatrix Matrix(double[] values){if(values==null||values.Length!=16||values.Any(v=>!double.IsFinite(v)))throw new InvalidDataException("Invalid placement matrix.");
  var m=AssemblyTransforms.Unpack(values);AssemblyTransforms.Validate(m);return m;}
 /// <summary>
 /// Rejects an empty GUID, the context's own GUID, or any descendant already using it; except lets
 /// a node keep a GUID it already holds.
 /// </summary>
 static void EnsureUnused(PlatformContext context,Guid id,GraphNode? except=null){if(id==Guid.Empty||context.UniqueGUID==id||context.GetChildrenRecursive<GraphNode>().Any(n=>n.UniqueGUID==id&&n!=except))throw new InvalidDataException("Duplicate/invalid recorded object identity.");}
 static void BindResults(PlatformContext context,GraphNode root,DiagnosticCreatedObject[]? results){
  // A disposed root is accepted only with an empty results array; a null or non-empty array
  // throws.
  if(root.IsDisposed){if(results is not {Length:0})throw new InvalidDataException("Unexpected deleted command result.");return;}
  // Geometric children other than temporary Brep objects are matched by index to the recorded
  // results, so their count and order must agree.
  var created=root.GetChildren().OfType<AbsGeometricObject>().Where(n=>n is not VPGATemporaryBrepObject).ToArray();
  if(results==null||created.Length!=results.Length)throw new InvalidDataException("Primitive result count differs.");
  for(int i=0;i<created.Length;i++){var n=created[i];var expected=results[i];if(n.GetType().FullName!=expected.Type)throw new InvalidDataException("Primitive result type differs.");
   EnsureUnused(context,expected.Id!,n);n.UniqueGUID=expected.Id!;n.Name=expected.Name;n.LocalTransformMatrix=Matrix(expected.LocalTransform!);
   DiagnosticVisibility.Restore(n,expected.DisplayVisibility);
   // Tessellation must be nine finite values in the order assigned below; items 3 and 4 are cast
   // to enums, and items 5 and 7 are flags where nonzero means true.
   if(n is VPGABrepObject body){var q=expected.Tessellation;if(q==null||q.Length!=9||q.Any(v=>!double.IsFinite(v)))throw new InvalidDataException("Invalid output tessellation settings.");
    body.AngleToleranceDeg=q[0];body.ChordHeightPercent=q[1];body.MaxEdgeLengthAbsolute=q[2];body.PolygonCreationType=(IwPolygonCreationType)(int)q[3];
    body.TessellationPerformance=(IwTessPerformanceType)(int)q[4];body.UsingViewBasedTessellation=q[5]!=0;body.ViewBasedTessellationChordHeightToleranceScale=q[6];
    body.CreateMicroFillets=q[7]!=0;body.MicroFilletSize=q[8];}
  }
 }
}
}
