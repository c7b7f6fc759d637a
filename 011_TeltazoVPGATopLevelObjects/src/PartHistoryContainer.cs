/*
 * Keeps a part's modeling history as an ordered list of child commands, split by a rollback
 * marker: commands before the marker are active, and Render draws nothing after it. The
 * RollbackNode and TempRollbackNode properties find the markers by name and cache them. The Set
 * and Move rollback methods reposition a marker, replaying with PublicExecuteInternal the commands
 * it passes over on the way down. Query methods flatten the children so that each command's
 * embedded commands come just before it, then walk that order backwards to find boolean chains and
 * inputs. Temporary rollback methods save visibility, and sometimes transparency, into the
 * persisted undo arrays, and the matching Remove methods restore them by position, so each To call
 * must be paired with its Remove on an unchanged history. When the enclosing document uses a
 * single rollback, marker creation and end moves are handed to it, and the two DB methods
 * serialize the whole node graph with its relations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Core.Persistence;
using Avalonia.Controls;
using ACadSharp.IO;
using SkiaSharp;

namespace Teltazo.VPGATopLevelObjects
{
   /// <summary>
   /// Registered for persistence under a contract id with version 1; the numbered PersistedField
   /// attributes below map the undo arrays to slots 1 to 4.
   /// </summary>
   [Serializable]
   [PersistedContract( "psiw.vpgatoplevelobjects.parthistorycontainer", 1 )]
   public class PartHistoryContainer : AbstractTopLevelCommand
   {
      /// <summary>
      /// Cached reference to the main marker; it is not serialized, so after loading the
      /// RollbackNode getter rebuilds it with its name search.
      /// </summary>
      [NonSerialized]
      private RollbackCommand m_rollbackNode;

      /// <summary>
      /// Name by which RollbackNode finds the marker among the ordered commands; any command given
      /// this name becomes a candidate for that search.
      /// </summary>
      public const string RollbackNodeName = "------ Rollback ------";

      /// <summary>
      /// Cached temporary marker. Render and MoveLocalRollbackToEnd read it through the field, so
      /// reading it never creates a marker the way the TempRollbackNode getter can.
      /// </summary>
      [NonSerialized]
      private RollbackCommand m_tempRollbackNode;
      public const string TempRollbackNodeName = "------ Temp Rollback ------";

      #region persisted fields

      /// <summary>
      /// Visibility of each command, captured by TemporaryRollBackTo or
      /// TemporaryTransparencyRollBackTo and indexed by position in the trimmed ordered command
      /// list; null when no temporary rollback is pending.
      /// </summary>
      [field: PersistedField( 1 )]
      private IwTArray<bool> TemporaryVisibilityUndo { get; set; }
      /// <summary>
      /// Filled only by TemporaryTransparencyRollBackTo, together with TemporaryTransparencyUndo
      /// below; when that array is non-null, TemporaryRollBackRemove takes the transparency restore
      /// path.
      /// </summary>
      [field: PersistedField( 2 )]
      private IwTArray<bool> TemporaryUseTransparency { get; set; }
      [field: PersistedField( 3 )]
      private IwTArray<double> TemporaryTransparencyUndo { get; set; }
      
      public override string GetTypeName() { return "Part History"; }
      /// <summary>
      /// Read by RollBackRemove, which restores it by position over GetOrderedCommands and then
      /// clears it; null means there is nothing to restore.
      /// </summary>
      [field: PersistedField( 4 )]
      private IwTArray<bool> RollbackVisibilityUndo { get; set; }

      #endregion persisted fields

      /// <summary>
      /// Returns the main marker. A cached marker that was disposed or moved out of this part is
      /// dropped, and the first entry in GetOrderedCommands named RollbackNodeName is taken
      /// instead. Null is returned when the part has no marker, as in documents that use a single
      /// rollback.
      /// </summary>
      public RollbackCommand RollbackNode
      {
         get
         {
            if( m_rollbackNode != null )
            {
               if( m_rollbackNode.IsDisposed || m_rollbackNode.Parent != this )
               {
                  m_rollbackNode = null;
               }
            }

            if( m_rollbackNode == null )
            {
               foreach( AbstractTopLevelCommand command in GetOrderedCommands() )
               {
                  if( command.Name == RollbackNodeName )
                  {
                     m_rollbackNode = command as RollbackCommand;
                     break;
                  }
               }
            }
            return m_rollbackNode;
         }
      }

      /// <summary>
      /// Unlike RollbackNode, this never returns null. When no command carries
      /// TempRollbackNodeName, a new marker with no parent is created and cached, and it stays
      /// outside the history until a caller inserts it, as SetTemporaryRollbackAboveCommand and
      /// SetTemporaryRollbackBelowCommand do.
      /// </summary>
      public RollbackCommand TempRollbackNode
      {
         get
         {
            // A cached marker that was disposed (TurnOnBelowMeInCommandStack disposes it) is
            // dropped and looked up again by name.
            if( m_tempRollbackNode == null || m_tempRollbackNode.IsDisposed )
            {
               m_tempRollbackNode = null;
               foreach( AbstractTopLevelCommand command in GetOrderedCommands() )
               {
                  if( command.Name == TempRollbackNodeName )
                  {
                     m_tempRollbackNode = command as RollbackCommand;
                     break;
                  }
               }
            }

            if( m_tempRollbackNode == null )
            {
               m_tempRollbackNode = new RollbackCommand( null );
               m_tempRollbackNode.Name = TempRollbackNodeName;
            }
            return m_tempRollbackNode;
         }
      }

      /// <summary>
      /// Gives the new part its own marker, created with this part as parent. When the enclosing
      /// document uses a single shared rollback, the part starts with no marker, and
      /// EnsureRollbackForEditing later obtains one from the document.
      /// </summary>
      public PartHistoryContainer( GraphNode parent ) : base( parent )
      {
         if( HistoryDocument?.UsesSingleRollback == true )
         {
            return;
         }

         new RollbackCommand( this ).Name = RollbackNodeName;
      }

      /// <summary>
      /// Nearest GraphicObjContainer among the ancestors, found by walking Parent links upward. It
      /// is null for a part not placed under one, and every caller treats null as the
      /// local-rollback case.
      /// </summary>
      private GraphicObjContainer HistoryDocument
      {
         get
         {
            for( GraphNode current = Parent; current != null; current = current.Parent )
            {
               if( current is GraphicObjContainer document ) return document;
            }
            return null;
         }
      }

      /// <summary>
      /// Appends through base.AddChild, bypassing this class's AddChild override, which would place
      /// the new marker before an existing one instead of at the end.
      /// </summary>
      internal void AppendRollbackMarker( RollbackCommand marker )
      {
         base.AddChild( marker );
      }

      /// <summary>
      /// The world-space bounding box of the part's visible geometric objects, as RecomputeExtent
      /// last found it (empty before).
      /// </summary>
      [field: NonSerialized]
      public IwExtent3d Extent { get; private set; }

      /// <summary>
      /// Recomputes Extent from the part's visible geometric objects where they are now.
      /// </summary>
      public void RecomputeExtent()
      {
         // After Init, a part with no visible geometry keeps the initialized extent unchanged.
         // GetChildrenRecursive reaches objects at any depth, and only each object's own
         // IsNodeVisible is tested.
         IwExtent3d extent = new IwExtent3d();
         extent.Init();
         foreach ( AbsGeometricObject obj in GetChildrenRecursive<AbsGeometricObject>() )
         {
            if ( obj.IsNodeVisible )
               extent.Union( obj.WorldSpaceBoundingBox, ref extent );
         }
         Extent = extent;
      }

      /// <summary>
      /// Returns a marker the editing methods can move, in this order of preference: the part's
      /// existing RollbackNode, one handed over by the document in single-rollback mode, or a new
      /// marker appended after every child, which leaves all current commands active.
      /// </summary>
      public RollbackCommand EnsureRollbackForEditing()
      {
         RollbackCommand existing = RollbackNode;
         if( existing != null )
         {
            return existing;
         }

         GraphicObjContainer document = HistoryDocument;
         if( document != null && document.UsesSingleRollback )
         {
            return document.TakeRollbackForPart( this );
         }

         var created = new RollbackCommand( null ) { Name = RollbackNodeName };
         AppendRollbackMarker( created );
         return created;
      }
      /// <summary>
      /// The children are copied first because RemoveChild changes the live list. All of them are
      /// detached before any is disposed, so no child is disposed while still linked under this
      /// part.
      /// </summary>
      protected override void Dispose( bool disposing )
      {
         if( disposing )
         {
            var nodes = new IwTArray<GraphNode>( GetChildren() );
            foreach( GraphNode child in nodes ) RemoveChild( child );
            foreach( GraphNode child in nodes ) child.Dispose();
         }
         base.Dispose( disposing );
      }

      /// <summary>
      /// The container does no geometry work itself and only reports geometry and topology as the
      /// kinds of change; Evaluate below is likewise empty.
      /// </summary>
      protected override GeomCommandExecutionResult ExecuteInternal()
      {
         return new GeomCommandExecutionResult(
            GeomOperationTypes.Geometry |
            GeomOperationTypes.Topology |
            GeomOperationTypes.Geometry |
            GeomOperationTypes.Topology );
      }



      /// <summary>
      /// Draws direct children in order with this part's effective parent transform and returns at
      /// the first child that is the main or temporary marker, so no child after a marker,
      /// geometric or not, is drawn. The temporary marker is compared through the field so that
      /// rendering never creates one.
      /// </summary>
      public override void Render( Viewport viewport )
      {
         foreach( GraphNode child in GetChildren() )
         {
            AbsGeometricObject geom = child as AbsGeometricObject;
            if( geom != null ) geom.Render( viewport, EffectiveRenderingParentTransform );
            else
            {
               AbstractTopLevelCommand cmd = child as AbstractTopLevelCommand;
               if( cmd != null && cmd == RollbackNode ) return;
               if( cmd != null && cmd == m_tempRollbackNode ) return;
               if( cmd != null ) cmd.Render( viewport, EffectiveRenderingParentTransform );
            }
         }
      }

      public override void Evaluate()
      {
      }

      /// <summary>
      /// Flattens the direct children up to, but not including, the main marker. Each command's
      /// embedded commands are placed immediately before it, and non-command children are skipped.
      /// Without a marker the whole history is returned, the same as GetOrderedCommands.
      /// </summary>
      public IwTArray<AbstractTopLevelCommand> GetOrderedCommandsAboveRollback()
      {
         IwTArray<AbstractTopLevelCommand> commands = new IwTArray<AbstractTopLevelCommand>();

         foreach( GraphNode child in GetChildren() )
         {
            AbstractTopLevelCommand command = child as AbstractTopLevelCommand;

            if( command != null && command == RollbackNode )
            {
               break;//reached end of part.
            }

            if( command != null )
            {
               IwTArray<AbstractTopLevelCommand> embeddedCommands = command.GetEmbeddedCommands();
               commands.Append( embeddedCommands );

               commands.Add( command );
            }
         }
         return commands;
      }

      /// <summary>
      /// Same flattening over every direct child, markers included: for children [A, R, B] where
      /// only B embeds E, the result is [A, R, E, B]. Most lookups in this class search this list,
      /// so a position here is not a child index.
      /// </summary>
      public IwTArray<AbstractTopLevelCommand> GetOrderedCommands()
      {
         IwTArray<AbstractTopLevelCommand> commands = new IwTArray<AbstractTopLevelCommand>();

         foreach( GraphNode child in GetChildren() )
         {
            AbstractTopLevelCommand command = child as AbstractTopLevelCommand;

            if( command != null )
            {
               IwTArray<AbstractTopLevelCommand> embeddedCommands = command.GetEmbeddedCommands();
               commands.Append( embeddedCommands );

               commands.Add( command );
            }
         }
         return commands;
      }

      /// <summary>
      /// Finds the body a boolean command combines with. A non-brep command, or one with no
      /// post-creation operation, yields null, and a captured target is resolved by
      /// FindPreviousBrepOperandInPart. Otherwise the ordered list is walked backwards from the
      /// command, and the nearest earlier command with real brep geometry that is itself a boolean
      /// brep command is returned; plain bodies and commands without geometry are passed over.
      /// </summary>
      public AbstractTopLevelCommand FindBooleanCommandAboveMe( AbstractTopLevelCommand command )
      {
         AbstractTopLevelBrepCommand booleanCommand = command as AbstractTopLevelBrepCommand;
         if( booleanCommand == null || booleanCommand.PostCreationOperation == IwPostCreationOperation.NoOperations )
         {
            return null;
         }

         if( booleanCommand.PostCreationTargetCaptured )
         {
            return booleanCommand.FindPreviousBrepOperandInPart( this );
         }

         IwTArray<AbstractTopLevelCommand> orderedCommands = GetOrderedCommands();
         // A command outside this part's ordered list, or one with no qualifying command before
         // it, gives null.
         if( orderedCommands.FindElement( command, out int index ) )
         {
            for( int i = index - 1; i >= 0; i-- )
            {
               AbstractTopLevelCommand candidate = orderedCommands[i];
               if( !candidate.HasRealBrepGeometry ) continue;
               AbstractTopLevelBrepCommand candidateBrep = candidate as AbstractTopLevelBrepCommand;
               if( candidateBrep != null && candidateBrep.PostCreationOperation != IwPostCreationOperation.NoOperations )
               {
                  return candidateBrep;
               }
            }
         }

         return null;
      }

      /// <summary>
      /// Collects the earlier bodies consumed by the boolean chain that ends at the given command.
      /// For ordered [Z, A, B, C], where Z and A are plain brep bodies and B and C are booleans,
      /// starting at C adds B, then adds A because B is a boolean, then stops at Z because A's
      /// operation is NoOperations, giving [B, A].
      /// </summary>
      public IwTArray<AbstractTopLevelCommand> FindBooleanedObjectCommandsAboveMe( AbstractTopLevelCommand command )
      {
         IwTArray<AbstractTopLevelCommand> results = new IwTArray<AbstractTopLevelCommand>();
         if( !command.HasRealBrepGeometry ) return results;

         //make an ordered list of model elements up to and including the given element
         IwTArray<AbstractTopLevelCommand> orderedCommands = GetOrderedCommands();

         AbstractTopLevelBrepCommand boundaryElement = command as AbstractTopLevelBrepCommand;
         // A captured target ends the search here: that target is added, followed by the chain
         // that continues from it in its own owning part, which may differ from this one.
         if( boundaryElement?.PostCreationTargetCaptured == true )
         {
            if( boundaryElement.PostCreationOperation == IwPostCreationOperation.NoOperations )
            {
               return results;
            }

            AbstractTopLevelCommand explicitTarget =
               boundaryElement.FindPreviousBrepOperandInPart( this );
            if( explicitTarget != null )
            {
               results.Add( explicitTarget );
               PartHistoryContainer targetPart = explicitTarget.OwningPart;
               if( targetPart != null )
               {
                  results.Append( targetPart.FindBooleanedObjectCommandsAboveMe( explicitTarget ) );
               }
            }

            return results;
         }

         //if the given command is in our list
         if( orderedCommands.FindElement( command, out int index ) )
         {
            //start at the given command and work fowards (up) to the end of our list
            for( int i = index - 1; i >= 0; i-- )
            {
               //objects up the list
               AbstractTopLevelCommand aboveModelElement = orderedCommands[i];

               // Commands without real brep geometry are passed over without ending the chain.
               if( aboveModelElement.HasRealBrepGeometry )
               {
                  //if boundary element is not a boolean element nothing is above it
                  if( boundaryElement == null || boundaryElement.PostCreationOperation == IwPostCreationOperation.NoOperations )
                  {
                     break;
                  }

                  //work our way backwards through the list until we hit a boolean
                  //element; elements above the boundary that are not booleans don't interest us
                  boundaryElement = aboveModelElement as AbstractTopLevelBrepCommand;

                  results.Add( aboveModelElement ); //yes, add

                  // A consumed command that is not a brep command cannot continue the chain, so
                  // the walk stops after adding it.
                  if( boundaryElement == null ) break;
                  
                  //done if boolean is explicitly stating the bottom element.
                  if( boundaryElement.PostCreationTargetCaptured )
                  {
                     // The recursion starts from the captured command, which enters the captured
                     // branch above and appends its explicit target and that target's chain.
                     results.Append( FindBooleanedObjectCommandsAboveMe( boundaryElement ) );
                     break;
                  }
               }
            }
         }

         //no then we are done.
         return results;
      }

      /// <summary>
      /// Lists the commands that feed the given command: its inputs plus its dependent selection
      /// objects. Command inputs are added as they are. A geometric-object input is replaced by its
      /// parent command, whose own inputs are then gathered recursively, leaving out the original
      /// command and entries already listed.
      /// </summary>
      public IwTArray<AbstractTopLevelCommand> FindInputObjectsAboveMe( AbstractTopLevelCommand command, int recursionLevel = 0 )
      {
         if( recursionLevel >= 8 ) IwAssert.Fails();

         IwTArray<AbstractTopLevelCommand> results = new IwTArray<AbstractTopLevelCommand>();
         IwTArray<GraphNode> inputs = command.GetInputs();
         IwTArray<GraphNode> inputObjects = command.GetDependentSelectionObjects();
         inputs.Append( inputObjects );
         foreach( GraphNode input in inputs )
         {
            AbstractTopLevelBrepCommand boolCommand = command as AbstractTopLevelBrepCommand;
            // When a boolean's target is captured, the input named PostCreationBooleanTarget is
            // left out because callers add the target themselves.
            bool boolTargetInput= boolCommand != null && boolCommand.PostCreationTargetCaptured && input == boolCommand.GetNamedInput( "PostCreationBooleanTarget" );
            if( boolTargetInput )
            {
               //this is the named boolean target in the case of named boolean targets, we can skip it here.
               //the caller will add it.
            }
            else if( input is AbstractTopLevelCommand topCommand )
            {
               results.Add( topCommand );
            }
            else if( input is AbsGeometricObject )
            {
               // The owning command is used only when it is not the command being searched and is
               // not already listed, which keeps a command from listing itself.
               AbstractTopLevelCommand topInput = input.Parent as AbstractTopLevelCommand;
               if( topInput != command && topInput != null && !results.DoesContainElement( topInput ) )
               {
                  results.AddUnique( topInput );
                  // The level rises once for every geometric input that triggers a recursion, not
                  // only once per depth. A command with three such inputs at level 0 recurses at
                  // levels 1, 2 and 3, and IwAssert.Fails is called once a level reaches 8.
                  recursionLevel++;
                  IwTArray<AbstractTopLevelCommand> topInputResults = FindInputObjectsAboveMe( topInput, recursionLevel );
                  foreach( AbstractTopLevelCommand topInputResult in topInputResults )
                  {
                     if( topInputResult != command && !results.DoesContainElement( topInputResult ) )
                     {
                        results.AddUnique( topInputResult );//recursive but with some terminating conditions
                     }
                  }
               }
            }
         }

         return results;
      }

      /// <summary>
      /// Returns everything after the given command in the flattened order, markers included; a
      /// command not found yields an empty list. For [A, R, B] and A, the result is [R, B].
      /// </summary>
      public IwTArray<AbstractTopLevelCommand> GetPartHistoryCommandsAfter( AbstractTopLevelCommand command )
      {
         IwTArray<AbstractTopLevelCommand> commands = GetOrderedCommands();
         IwTArray<AbstractTopLevelCommand> commandsAfter = new IwTArray<AbstractTopLevelCommand>();
         bool collect = false;

         foreach( AbstractTopLevelCommand partCommand in commands )
         {
            if( collect ) commandsAfter.Add( partCommand );
            if( partCommand == command ) collect = true;
         }

         return commandsAfter;
      }

      /// <summary>
      /// Returns the entry just before the main marker in the flattened order. Null when there is
      /// no marker or nothing precedes it.
      /// </summary>
      public AbstractTopLevelCommand GetCommandAboveRollback()
      {
         IwTArray<AbstractTopLevelCommand> orderedHistory = GetOrderedCommands();
         int rollbackIndex = -1;
         for( int i = 0; i < orderedHistory.Size; i++ )
         {
            if( orderedHistory[i] == RollbackNode )
            {
               rollbackIndex = i;
               break;
            }
         }

         if( rollbackIndex > 0 )
         {
            return orderedHistory[rollbackIndex - 1];
         }
         else
         {
            return null;
         }
      }

      /// <summary>
      /// Returns all the commands above the roll back node
      /// </summary>
      public IwTArray<AbstractTopLevelCommand> GetCommandsAboveRollback()
      {
         // For [A, B, R, C] the marker sits at position 2, and SetSize(2) leaves [A, B].
         IwTArray<AbstractTopLevelCommand> result = GetOrderedCommands();
         //find the rollback node
         int rollBackIndex = -1;
         for( int i = 0; i < result.Size; i++ )
         {
            if( result[i] == RollbackNode )
            {
               rollBackIndex = i;
               break;
            }
         }


         //if its non existant - all the commands are above it
         if( rollBackIndex == -1 )
         {
            return result;
         }


         //cut off anything after the rollback node
         result.SetSize( rollBackIndex );

         return result;
      }

      /// <summary>
      /// Returns all the commands below the roll back node
      /// </summary>		
      public IwTArray<AbstractTopLevelCommand> GetCommandsBelowRollback()
      {
         // Entries are shifted down in place and the array is then shortened. For [A, B, R, C, D]
         // the marker is at 2, C and D move to slots 0 and 1, and Size becomes 5 - 3 = 2. With no
         // marker the list is emptied, whereas GetCommandsAboveRollback then returns everything.
         IwTArray<AbstractTopLevelCommand> result = GetOrderedCommands();
         //find the rollback node
         int rollBackIndex = -1;
         for( int i = 0; i < result.Size; i++ )
         {
            if( result[ i ] == RollbackNode )
            {
               rollBackIndex = i;
               break;
            }
         }

         //if its non existant - all the commands are above it
         if( rollBackIndex == -1 )
         {
            result.ReSet();
            return result;
         }

         //move all the commands below the roll back node to the top of the array 
         //(can not use array insert because it copies the temp arrays which can cause recursion/infinite loops)
         for( int i = rollBackIndex + 1; i < result.Size; i++ )
         {
            result[i - ( rollBackIndex + 1 )] = result[i];
         }

         //then cut everything above the roll back node
         int newElements = result.Size - ( rollBackIndex + 1 );
         result.SetSize( newElements );

         return result;
      }

      /// <summary>
      /// Returns the position of the command in the push down stack.  -1 for failure
      /// </summary>
      public static int GetCommandIndexInStack( AbstractTopLevelCommand cmdInPart )
      {
         // The index counts all direct children of the owning part, including markers and
         // non-command nodes, so it differs from positions in GetOrderedCommands. A nested command
         // that is not a direct child gives -1.
         PartHistoryContainer ownerPart = cmdInPart.OwningPart;
         if( ownerPart == null ) return -1;

         IwTArray<GraphNode> children = ownerPart.GetChildren();
         if( children.FindElement( cmdInPart, out int index ) )
         {
            return index;
         }

         return -1;
      }


      /// <summary>
      /// Returns all the top level commands below the given command in the part history container
      /// </summary>
      public static IwTArray<AbstractTopLevelCommand> GetCommandsBelowMe( AbstractTopLevelCommand cmdInPart )
      {
         // Only the immediate parent command is taken, and it is placed first in the result, ahead
         // of the commands that follow it.
         AbstractTopLevelCommand originalParent = null;

         //if cmd is not top-level, find its topmost parent for the search below
         //but we will need to find it again at the end to add it back to the res
         if( cmdInPart.Parent != cmdInPart.OwningPart )
         {
            AbstractTopLevelCommand cmdParent = cmdInPart.Parent as AbstractTopLevelCommand;
            if( cmdParent != null )
            {
               // I want to pass commands within commands to the objects,
               // if an element of the list is the given cmd
               cmdInPart = cmdParent;

               // but make sure that the parent it is within gets returned 
               originalParent = cmdInPart;
            }
         }

         IwTArray<AbstractTopLevelCommand> result = new IwTArray<AbstractTopLevelCommand>();
         PartHistoryContainer partcntr = cmdInPart.OwningPart;
         if( partcntr == null ) return result; // cannot find part history container

         IwTArray<GraphNode> children = partcntr.GetChildren();
         // The reversed list is trimmed from its end, which is the start of the history, until the
         // command is last. For children [A, B, C, D] and B, this removes A, then B itself, and
         // reversing back leaves [C, D]. A command that is not among the children empties the
         // list.
         children.ReverseArray();

         //( so we can iterate backwards in the loop below)
         while( children.Size > 0 && children.LastElement != cmdInPart )
         {
            children.RemoveLast();
         }
         if( children.Size > 0 )
         {
            children.RemoveLast(); /* so we do not return the cmd itself */
            children.ReverseArray(); /* right order */
         }

         if( originalParent != null )
            children.InsertAt( 0, originalParent );

         foreach( GraphNode node in children )
         {
            AbstractTopLevelCommand command = node as AbstractTopLevelCommand;

            // Return only commands
            if( command != null ) result.Add( command );
         } /* each node under part history container */

         return result;
      }

      /// <summary>
      /// Starts a transparency preview. All three undo arrays are replaced and one entry per
      /// command of the trimmed ordered list is saved; then every command below the main marker is
      /// made transparent and unselectable. TemporaryTransparencyRollBackRemove trims the list the
      /// same way and reads the arrays at the same positions, so the history must not change
      /// between the two calls.
      /// </summary>
      public void TemporaryTransparencyRollBackTo( AbstractTopLevelCommand cmdToGoBackTo, double transparency )
      {
         TemporaryUseTransparency = new IwTArray<bool>();
         TemporaryTransparencyUndo = new IwTArray<double>();

         TemporaryVisibilityUndo = new IwTArray<bool>();

         //get all the rollback-capable commands
         IwTArray<AbstractTopLevelCommand> rollBackCommands = GetOrderedCommands();

         //figure out at which command we are going back to
         int cmdToGoBackToIndex;
         if( rollBackCommands.FindElement( cmdToGoBackTo, out cmdToGoBackToIndex ) )
         {
            //and cut out all the commands after that. 
            rollBackCommands.RemoveAt( 0, cmdToGoBackToIndex );
         }

         //save off the visibily
         for( int i = 0; i < rollBackCommands.Size; i++ )
         {
            AbstractTopLevelCommand command = rollBackCommands[i];
            TemporaryTransparencyUndo.Add( command.Transparency );
            TemporaryUseTransparency.Add( command.UseTransparency );

            TemporaryVisibilityUndo.Add( command.IsNodeVisible );
         }

         // A self-editing command is kept visible during the preview.
         if( cmdToGoBackTo.IsSelfEditingCommand() )
         {
            cmdToGoBackTo.IsNodeVisible = true;
         }

         //turn everything else off
         foreach( AbstractTopLevelCommand command in GetCommandsBelowRollback() )
         {
            //hide each with a transparency
            command.UseTransparency = true;
            command.IsNodeSelectable = false;
            command.Transparency = transparency;
         }
      }

      /// <summary>
      /// Writes back transparency, transparency use and visibility by position, then disposes and
      /// nulls all three arrays, which switches TemporaryRollBackRemove back to its plain path. It
      /// needs the arrays that TemporaryTransparencyRollBackTo filled, so it follows that call.
      /// </summary>
      public void TemporaryTransparencyRollBackRemove( AbstractTopLevelCommand cmdToGoBackTo )
      {
         IwTArray<AbstractTopLevelCommand> rollBackCommands = GetOrderedCommands();

         int cmdToGoBackToIndex;
         if( rollBackCommands.FindElement( cmdToGoBackTo, out cmdToGoBackToIndex ) )
         {
            rollBackCommands.RemoveAt( 0, cmdToGoBackToIndex );
         }

         for( int i = 0; i < rollBackCommands.Size; i++ )
         {
            AbstractTopLevelCommand command = rollBackCommands[i];
            command.Transparency = TemporaryTransparencyUndo[i];
            command.UseTransparency = TemporaryUseTransparency[i];
            command.IsNodeVisible = TemporaryVisibilityUndo[i];
         }

         if( cmdToGoBackTo.IsSelfEditingCommand() )
         {
            cmdToGoBackTo.IsNodeVisible = true;
         }

         TemporaryTransparencyUndo.Dispose(); TemporaryTransparencyUndo = null;
         TemporaryUseTransparency.Dispose(); TemporaryUseTransparency = null;
         TemporaryVisibilityUndo.Dispose(); TemporaryVisibilityUndo = null;
      }


      /// <summary>
      /// Previews the model as it stood at cmdToGoBackTo. Visibility of the trimmed above-marker
      /// commands is saved, and the target is shown only if it edits itself. Each brep command
      /// above the main marker then has its selection cleared and, unless its object is a graphical
      /// brep, is shown while the bodies its boolean chain consumed are hidden.
      /// </summary>
      public virtual void TemporaryRollBackTo( AbstractTopLevelCommand cmdToGoBackTo )
      {
         TemporaryVisibilityUndo = new IwTArray<bool>();

         //get all the rollback-capable commands
         IwTArray<AbstractTopLevelCommand> rollBackCommands = GetOrderedCommandsAboveRollback();

         //figure out at which command we are going back to
         int cmdToGoBackToIndex;
         if( rollBackCommands.FindElement( cmdToGoBackTo, out cmdToGoBackToIndex ) )
         {
            //and cut out all the commands after that. 
            rollBackCommands.RemoveAt( 0, cmdToGoBackToIndex );
         }

         //save off the visibily
         foreach( AbstractTopLevelCommand command in rollBackCommands )
         {
            TemporaryVisibilityUndo.Add( command.IsNodeVisible );
         }


         if( cmdToGoBackTo.IsSelfEditingCommand() )
         {
            cmdToGoBackTo.IsNodeVisible = true;
         }
         else
         {
            cmdToGoBackTo.IsNodeVisible = false;
         }

         foreach( AbstractTopLevelCommand command in GetCommandsAboveRollback() )
         {
            AbstractTopLevelBrepCommand brepCommand = command as AbstractTopLevelBrepCommand;
            if( brepCommand != null )
            {
               VPGABrepObject brepObject = brepCommand.BrepObject;
               if( brepObject != null ) brepObject.ClearSelection();
               // Graphical brep objects keep their current visibility; only their selection is
               // cleared.
               if( brepObject is VPGAGraphicalBrepObject ) continue;

               command.IsNodeVisible = true;
               // The command is shown first and its consumed bodies hidden after. Because the loop
               // follows history order, a body shown earlier in the loop can be hidden again by a
               // later boolean.
               foreach( AbstractTopLevelCommand booledCommand in brepCommand.OwningPart.FindBooleanedObjectCommandsAboveMe( brepCommand ) )
               {
                  booledCommand.IsNodeVisible = false;
               }
            }
         }

         //show owning parts in design mode
         GlobalCore.UICallback.RefreshObjectViewer();
      }

      /// <summary>
      /// Undoes whichever temporary rollback is pending: the transparency one when its arrays
      /// exist, otherwise the visibility-only one. The saving side used
      /// GetOrderedCommandsAboveRollback, a prefix of GetOrderedCommands, so the saved entries line
      /// up with the first positions here, and the Size check leaves the remaining commands
      /// untouched.
      /// </summary>
      public virtual void TemporaryRollBackRemove( AbstractTopLevelCommand commandRolledBack )
      {
         if( TemporaryTransparencyUndo != null )
         {
            this.TemporaryTransparencyRollBackRemove( commandRolledBack );
            return;
         }

         IwTArray<AbstractTopLevelCommand> rollBackCommands = GetOrderedCommands();

         int cmdToGoBackToIndex;
         if( rollBackCommands.FindElement( commandRolledBack, out cmdToGoBackToIndex ) )
         {
            rollBackCommands.RemoveAt( 0, cmdToGoBackToIndex );
         }

         // With nothing saved, visibility is left as it is.
         if( TemporaryVisibilityUndo == null ) return;

         for( int i = 0; i < rollBackCommands.Size; i++ )
         {
            AbstractTopLevelCommand command = rollBackCommands[i];
            if( i < TemporaryVisibilityUndo.Size ) 
               command.IsNodeVisible = TemporaryVisibilityUndo[i];
         }

         TemporaryVisibilityUndo.Dispose();//saved in one-shot operations
         TemporaryVisibilityUndo = null;
      }

      /// <summary>
      /// Moves the temporary marker, obtained through TempRollbackNode (which may create it), to
      /// sit directly before cmdToGoBackTo. It also shows the boolean command that cmdToGoBackTo
      /// combines with, so that body stays visible in the preview.
      /// </summary>
      public virtual void SetTemporaryRollbackAboveCommand( AbstractTopLevelCommand cmdToGoBackTo )
      {
            //set the command below the cmdToGoBackTo to be shown
            AbstractTopLevelCommand commandBelow = cmdToGoBackTo.OwningPart.FindBooleanCommandAboveMe( cmdToGoBackTo );
            RollbackCommand tempRollback = TempRollbackNode;

            //double check if temp roll back must be moved - will help with UI flow
            RemoveChild( tempRollback );
            InsertChildBefore( tempRollback, cmdToGoBackTo );

            if( commandBelow != null )
            {
               commandBelow.IsNodeVisible = true;
            }
         return;
      }

      /// <summary>
      /// In single-rollback mode the document decides; otherwise the part's own marker is checked.
      /// </summary>
      public virtual bool CanMoveRollbackToEnd()
      {
         GraphicObjContainer document = HistoryDocument;
         if( document != null && document.UsesSingleRollback )
         {
            return document.CanMoveSharedRollbackToEnd();
         }
         return CanMoveLocalRollbackToEnd();
      }

      /// <summary>
      /// True only when some child that is not a marker follows the main marker. [A, R, B] gives
      /// true, while [A, B, R], [A, R, T] with T the temporary marker, and a part with no marker
      /// all give false.
      /// </summary>
      private bool CanMoveLocalRollbackToEnd()
      {
         RollbackCommand rollback = RollbackNode;
         if( rollback == null || Children == null ) return false;

         bool sawRollback = false;
         foreach( GraphNode child in Children )
         {
            if( child == rollback )
            {
               sawRollback = true;
            }
            else if( sawRollback && !( child is RollbackCommand ) )
            {
               return true;
            }
         }

         return false;
      }

      /// <summary>
      /// In single-rollback mode the document consolidates the markers and this method refreshes
      /// the viewer and views; otherwise the local marker is moved, and SetRollbackBelowNode does
      /// the refreshing.
      /// </summary>
      public virtual void MoveRollbackToEnd()
      {
         GraphicObjContainer document = HistoryDocument;
         if( document != null && document.UsesSingleRollback )
         {
            document.ConsolidateRollbacksAtEnd( null );
            GlobalCore.UICallback.RefreshObjectViewer();
            Global.RepaintAllViews();
            return;
         }

         MoveLocalRollbackToEnd();
      }

      /// <summary>
      /// Picks the last child that is neither the main nor the cached temporary marker and moves
      /// the main marker below it through SetRollbackBelowNode, which executes the commands the
      /// marker passes.
      /// </summary>
      internal void MoveLocalRollbackToEnd()
      {
         RollbackCommand rollback = RollbackNode;
         IwTArray<GraphNode> children = GetChildren();
         if( rollback == null || !CanMoveLocalRollbackToEnd() ) return;

         for( int i = children.Size - 1; i >= 0; i-- )
         {
            GraphNode child = children[i];
            if( child == null || child == rollback || child == m_tempRollbackNode ) continue;

            SetRollbackBelowNode( child );
            return;
         }
      }
      
      public virtual void SetRollbackAboveCommand( AbstractTopLevelCommand cmdToGoBackTo )
      {
         SetRollbackAboveNode( cmdToGoBackTo );
      }

      /// <summary>
      /// Places the main marker directly before target. When a non-marker child precedes target,
      /// the marker is set below that child, so the commands in between are executed, and the
      /// command found by FindBooleanCommandAboveMe for target is made visible afterwards. When no
      /// such child exists, the marker is moved before target without executing anything. A target
      /// outside this part, or a marker, throws ArgumentException.
      /// </summary>
      public void SetRollbackAboveNode( GraphNode target )
      {
         if( target?.Parent != this || target is RollbackCommand )
         {
            throw new ArgumentException( "Choose a history item in this part.", nameof( target ) );
         }

         AbstractTopLevelCommand preservedCommand =
            ( target as AbstractTopLevelCommand ) is AbstractTopLevelCommand targetCommand ?
               FindBooleanCommandAboveMe( targetCommand ) : null;

         // Markers are skipped, so SetRollbackBelowNode, which rejects them, never receives one,
         // and the node found is always a child of this part.
         GraphNode previousOperation =
            GetChildren()
               .TakeWhile( node => node != target )
               .LastOrDefault( node => !( node is RollbackCommand ) );

         if( previousOperation != null )
         {
            SetRollbackBelowNode( previousOperation );

            if( preservedCommand != null )
            {
               preservedCommand.IsNodeVisible = true;
               GlobalCore.UICallback.RefreshObjectViewer();
               Global.RepaintAllViews();
            }
            return;
         }

         RollbackCommand markerForMove = EnsureRollbackForEditing();
         RemoveChild( markerForMove );
         InsertChildBefore( markerForMove, target );
         GlobalCore.UICallback.RefreshObjectViewer();
         Global.RepaintAllViews();
      }

      /// <summary>
      /// Moves the temporary marker to directly after cmdToGoBackTo. If the marker is already in
      /// the ordered list and the target lies after it, every entry from just after the marker
      /// through the target is executed in order first, embedded commands included. For [A, T, B,
      /// C] with target C, B and C run. Visibility is then set as in SetRollbackBelowNode.
      /// </summary>
      public virtual void SetTemporaryRollbackBelowCommand( AbstractTopLevelCommand cmdToGoBackTo )
      {
         IwTArray<AbstractTopLevelCommand> commands = GetOrderedCommands();
         RollbackCommand tempRollback = TempRollbackNode;

         int cmdToGoBackToIndex;
         commands.FindElement( cmdToGoBackTo, out cmdToGoBackToIndex );

         int tempRollBackIndex;
         if( commands.FindElement( tempRollback, out tempRollBackIndex ) )
         {
            if( cmdToGoBackToIndex > tempRollBackIndex )
            {
               //run the commands between the current roll-back node and the reqeusted command
               for( int i = tempRollBackIndex + 1; i <= cmdToGoBackToIndex; i++ )
               {
                  commands[i].PublicExecuteInternal();
               }
            }

            //set the temporary rollback below the requested command
            RemoveChild( tempRollback );
            InsertChildAfter( tempRollback, cmdToGoBackTo );
         }
         else
         {
            InsertChildAfter( tempRollback, cmdToGoBackTo );
         }

         foreach( AbstractTopLevelCommand booledCommand in cmdToGoBackTo.OwningPart.FindBooleanedObjectCommandsAboveMe( cmdToGoBackTo ) )
         {
            booledCommand.IsNodeVisible = false;
         }

         if( cmdToGoBackTo.IsSelfEditingCommand() )
         {
            cmdToGoBackTo.IsNodeVisible = true;
         }
         else
         {
            cmdToGoBackTo.IsNodeVisible = false;
         }

         // Commands that own the SubD objects the target reads are shown, so its inputs remain
         // visible.
         foreach( VPGASubDObject vpgaEntity in cmdToGoBackTo.GetInputSubDObjects() )
         {
            ( vpgaEntity.Parent as AbstractTopLevelCommand ).IsNodeVisible = true;
         }

         // Whatever the branch above chose, the target finishes visible.
         cmdToGoBackTo.IsNodeVisible = true;

         //show owning parts in design mode
         GlobalCore.UICallback.RefreshObjectViewer();
         Global.RepaintAllViews();
      }
      
      public virtual void SetRollbackBelowCommand( AbstractTopLevelCommand cmdToGoBackTo )
      {
         SetRollbackBelowNode( cmdToGoBackTo );
      }

      /// <summary>
      /// Moves the main marker to directly after target. First it executes, in order, every command
      /// after the marker up to and including target, skipping nested part containers. Indices here
      /// are child indices: for children [A, R, B, C] and target C, B and C run (i = 2 to 3) before
      /// the marker moves after C. Moving the marker upward runs nothing.
      /// </summary>
      public void SetRollbackBelowNode( GraphNode target )
      {
         if( target?.Parent != this || target is RollbackCommand )
         {
            throw new ArgumentException( "Choose a history item in this part.", nameof( target ) );
         }

         RollbackCommand rollback = EnsureRollbackForEditing();

         IwTArray<GraphNode> commands = GetChildren();
         commands.FindElement( rollback, out int rollBackIndex );
         commands.FindElement( target, out int cmdToGoBackToIndex );
         if( cmdToGoBackToIndex > rollBackIndex )
         {
            for( int i = rollBackIndex + 1; i <= cmdToGoBackToIndex; i++ )
            {
               AbstractTopLevelCommand command = commands[i] as AbstractTopLevelCommand;
               if( command != null && command is not PartHistoryContainer )
                  command.PublicExecuteInternal();
            }
         }

         RemoveChild( rollback );
         InsertChildAfter( rollback, target );
         
         AbstractTopLevelCommand topCmd = target as AbstractTopLevelCommand;
         // Targets that are not commands, nested parts and construction-plane containers get no
         // visibility changes, only the refresh.
         if( ( topCmd == null ) || target is PartHistoryContainer || target is ConstructionPlaneContainerCmd )
         {
            GlobalCore.UICallback.RefreshObjectViewer();
            Global.RepaintAllViews();
            return;
         }

            // Bodies consumed by target's boolean chain are hidden so only the combined result
            // shows; the owners of its SubD inputs and target itself are then shown, and target
            // ends visible whatever the self-editing branch chose.
            foreach( AbstractTopLevelCommand booledCommand in topCmd.OwningPart.FindBooleanedObjectCommandsAboveMe( topCmd ) )
         {
            booledCommand.IsNodeVisible = false;
         }

         if( topCmd.IsSelfEditingCommand() )
         {
            topCmd.IsNodeVisible = true;
         }
         else
         {
            topCmd.IsNodeVisible = false;
         }

         foreach( VPGASubDObject vpgaEntity in topCmd.GetInputSubDObjects() )
         {
            ( vpgaEntity.Parent as AbstractTopLevelCommand ).IsNodeVisible = true;
         }

         topCmd.IsNodeVisible = true;

         //show owning parts in design mode
         GlobalCore.UICallback.RefreshObjectViewer();
         Global.RepaintAllViews();
      }

      /// <summary>
      /// Restores the visibility saved in RollbackVisibilityUndo by position over the full ordered
      /// list, ignoring positions past its size, then disposes and clears it. With nothing saved it
      /// does nothing.
      /// </summary>
      public virtual void RollBackRemove()
      {
         if( RollbackVisibilityUndo == null ) return;

         IwTArray<AbstractTopLevelCommand> commands = this.GetOrderedCommands();

         for( int i = 0; i < commands.Size; i++ )
         {
            AbstractTopLevelCommand command = commands[i];
            if(i < RollbackVisibilityUndo.Size ) 
            command.IsNodeVisible = RollbackVisibilityUndo[i];
         }

         RollbackVisibilityUndo.Dispose();//saved in the one-shot operation
         RollbackVisibilityUndo = null;
      }

      /// <summary>
      /// Outside database operations a new child is inserted just before the main marker, so
      /// additions land in the active history; the marker itself, or any child when there is no
      /// marker, is appended. While reading, children are appended in the order they arrive, so the
      /// stored order, marker position included, is kept.
      /// </summary>
      public override void AddChild( GraphNode child )
      {
         if( GlobalCore.InsideDBOperation )
         {
            //if we are deserializing and we are adding commands - there is no need to worry about roll-back nodes
            base.AddChild( child );
         }
         else
         {
            if( RollbackNode != null && child != RollbackNode )
            {
               base.InsertChildBefore( child, RollbackNode );
            }
            else
            {
               base.AddChild( child );
            }
         }
      }

      /// <summary>
      /// Inserts at the marker's FindCommandIndex, or appends when there is no marker, and makes
      /// the command visible either way. The base append is used so that the AddChild override does
      /// not reposition the command.
      /// </summary>
      public void AddCommandBeforeRollback( AbstractTopLevelCommand command )
      {
         if( RollbackNode != null )
         {
            int rollBackIndex = RollbackNode.FindCommandIndex();
            this.InsertChild( command, rollBackIndex );
            command.IsNodeVisible = true;
         }
         else
         {
            base.AddChild( command );
            command.IsNodeVisible = true;
         }
      }

      public override bool ShouldShowChildrenInViewer()
      {
         return true;
      }

      #region serialization methods
      /// <summary>
      /// Collects every node reachable from this part, numbers the nodes in collection order
      /// through IndexForSerialization, and gathers each node's ordered relations, all before
      /// anything is written. The serialization index and attribute dictionary are then reset so
      /// this write starts from fresh counters, and the part is written before its relations, the
      /// same order ReadPartHistoryFromDB reads them in.
      /// </summary>
      public void WritePartHistoryToDB( IwDatabaseIO db )
      {
         IwTArray<GraphNode> allInvolvedGraphNodes = new IwTArray<GraphNode>();
         // The traversal adds nodes through the hash array into allInvolvedGraphNodes, which both
         // loops below then read.
         IwHashArray<GraphNode> encounteredNodes = new IwHashArray<GraphNode>( allInvolvedGraphNodes, 20 );
         base.TraverseGraphCollectNodes( encounteredNodes );

         for( int i = 0; i < allInvolvedGraphNodes.Size; i++ )
         {
            allInvolvedGraphNodes[i].IndexForSerialization = i;
         }

         IwTArray<IwRelationHalf> relations = new IwTArray<IwRelationHalf>();
         IwTArray<IwRelationHalf> confirmedList = new IwTArray<IwRelationHalf>();

         for( int i = 0; i < allInvolvedGraphNodes.Size; i++ )
         {
            GraphNode node = allInvolvedGraphNodes[i];
            node.GetOrderedRelations( relations );
            confirmedList.Append( relations );
         }

         IwAObject.LastSerializationIndex = -1;
         db.AttributeIndexDictionary = new System.Collections.Generic.Dictionary<IwAttribute, int>();

         IwAObject.WriteObjectToDB( this, db );//PartHistory
         IwRelationContainer.WriteRelationContainerToDB( db, confirmedList );
      }

      /// <summary>
      /// Reads a part written by WritePartHistoryToDB as a copy. Each node gets _C appended to a
      /// non-null name and a new GUID, and the old-to-new pairs are kept so selections that point
      /// at nodes can be rewired. Relations are then rebuilt against the new nodes and merged into
      /// the open context, the graph is initialized, and the part is added to the open document.
      /// InsideDBOperation stays set throughout, so AddChild appends without marker handling, and
      /// the finally block clears it even when reading fails.
      /// </summary>
      public static PartHistoryContainer ReadPartHistoryFromDB( IwDatabaseIO db )
      {
         GlobalCore.InsideDBOperation = true;
         try
         {
            PartHistoryContainer history = IwAObject.ReadObjectFromDB( db ) as PartHistoryContainer;
            IwTArray<GraphNode> allInvolvedGraphNodes = new IwTArray<GraphNode>();
            IwHashArray<GraphNode> encounteredNodes = new IwHashArray<GraphNode>( allInvolvedGraphNodes, 20 );
            history.TraverseGraphCollectNodes( encounteredNodes );

            //save old GUID for later re-establishing those extenal connections (that are tied to dropped objects)
            Dictionary<Guid, Guid> guidMapping = new Dictionary<Guid, Guid>();
            foreach( GraphNode node in allInvolvedGraphNodes )
            {
               if( node.Name != null )
               {
                  // A node named Extrude1 becomes Extrude1_C.
                  node.Name = node.Name + "_C";
               }

               Guid initialGUID = Guid.NewGuid();
               Guid objectDeserializedGUID = node.UniqueGUID;
               guidMapping.Add( objectDeserializedGUID, initialGUID );
               node.UniqueGUID = initialGUID;
            }

            //Second run to also consider comands that have relationhips to commands 
            //in a different part
            //It is important that all objects have been deserialized by now so that other TOPCMD can be reconncted
            foreach( GraphNode node in allInvolvedGraphNodes )
            {
               CommandWithParameters cmdGroup = node;
               cmdGroup.UpdateExternalSelectionTopLevelGuids( guidMapping );
            }

            //reconnect all dependancies to objects outside of this part (objects of other parts - already in memory)
            IwRelationContainer loadedDependancies = IwRelationContainer.CreateRelationContainerFromDB( db, allInvolvedGraphNodes );
            Global.OpenContext.RelationContainer.AddNewRelatioships( loadedDependancies );
            // The container read from the database is disposed once its relations have been added
            // to the context's container.
            loadedDependancies.Dispose();

            history.InitializeGraphRecursive();

            Global.OpenContext.GraphicObjContainer.AddChild( history );

            return history;
         }
         finally
         {
            GlobalCore.InsideDBOperation = false;
         }
      }
      #endregion serialization methods
   }
}
