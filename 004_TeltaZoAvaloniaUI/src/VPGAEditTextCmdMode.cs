/*
 * Reuses the text creation mode to edit an existing sketch text primitive in place.
 * StartCommandModeWithSubObject loads the primitive's font, string, height, scale, dependent-curve
 * setting and packed style flag into the dialog properties with notifications off. It then creates
 * an EditSketchTextCmd on the real executor and pushes this mode type. After that, each property
 * change calls the overridden SendTemporaryCommand, which writes the dialog values straight onto
 * that command without needing picked points.
 */
using Avalonia.Media;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using System.ComponentModel;


namespace Teltazo.AvaloniaUI
{
    public class VPGAEditTextCmdMode : VPGACreateTextCmdMode
    {
        public VPGAEditTextCmdMode()
            : base()
        {
            // Added alongside the inherited handler; this one tests CurrentCommand itself rather
            // than requiring a CreateSketchTextCmd.
            PropertyChanged += OnPropertyChanged2;

            numPointsNeeded = 2;
        }

        public override string ToString()
        {
            return string.Format("Edit Sketch Text:\n Right Click to exit.");
        }

        protected void OnPropertyChanged2(object sender, PropertyChangedEventArgs e)
        {
            if (!PropertyChangeNotificationTurnedOff && CurrentCommand != null)
            {
                SendTemporaryCommand();
                SketchObject.Invalidate(ValidationTypes.All);
                SketchExec.OnMeshModified(GeomOperationTypes.Geometry);
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Selection and hover state are cleared first. A node that is not a text string primitive
        /// trips an assertion and leaves the mode unchanged.
        /// </summary>
        public override void StartCommandModeWithSubObject(IwListNode sketchTextDim)
        {
            SketchExec.ClearSelection();
            SketchObject.ClearSubObjectsUnderCursor(false, true);

            IwTextStringPrimitive? textDim = sketchTextDim as IwTextStringPrimitive;

            //is text string
            if (textDim == null || textDim.PrimitiveType != IwSketchPrimitiveType.TextStringPrimitive)
            {
                IwAssert.Fails();
                return;
            }

            //find font
            CreateTextFontList();

            // Notifications stay off while the properties are filled, so each assignment does not
            // trigger a preview. The font match is exact and case-sensitive; if the primitive's
            // font is not in the list, SelectedTextFont keeps its earlier value.
            PropertyChangeNotificationTurnedOff = true;
            for (int i = 0; i < TextFontList.Count; i++)
                if (textDim.TextFont == TextFontList[i])
                {
                    SelectedTextFont = i;
                    break;
                }

            TextString = textDim.TextString;
            TextHeight = new Distance(textDim.TextHeight);
            ScaleFactor = textDim.TextScale;

            CreateDependentCurves = textDim.CreateDependentCurves;

            // Decodes the packed flag: the remainder by 4 gives the style and the quotient gives
            // the feature. Example: 9 (bold plus strikeout) gives style value 1 and feature value
            // 2.
            int textStyleFlag = textDim.TextStyleFlag % 4;
            SelectedTextStyle = (IwTextStyleType)(textStyleFlag);
            textStyleFlag = textDim.TextStyleFlag / 4;
            SelectedTextFeature = (IwTextFeatureType)(textStyleFlag);

            // Notifications are turned back on only after CurrentCommand exists, so the handler's
            // null check passes from here on.
            CurrentCommand = new EditSketchTextCmd(SketchExec, textDim);
            PropertyChangeNotificationTurnedOff = false;

            SketchObject.CommandModeManager.PushCommandModeType(typeof(VPGAEditTextCmdMode), CurrentCommand);
        }

        /// <summary>
        /// Unlike the inherited version, this needs no picked points and does not call the base
        /// send. It copies the dialog values onto the edit command and lets the command update
        /// itself, using the same style encoding as the create mode.
        /// </summary>
        public override void SendTemporaryCommand()
        {
            if (CurrentCommand == null)
            {
                return;
            }

            CurrentCommand.TextFont = TextFontList[SelectedTextFont];
            CurrentCommand.TextString = TextString;
            CurrentCommand.TextHeight = TextHeight;
            CurrentCommand.ScaleFactor = ScaleFactor;
            CurrentCommand.CreateDependentCurves = CreateDependentCurves;

            int textStyleFlag = 0;
            switch (SelectedTextStyle)
            {
                case IwTextStyleType.BoldText:
                    textStyleFlag = 1;
                    break;
                case IwTextStyleType.ItalicText:
                    textStyleFlag = 2;
                    break;
                case IwTextStyleType.BoldAndItalicText:
                    textStyleFlag = 3;
                    break;
                default:
                    textStyleFlag = 0;
                    break;

            }

            switch (SelectedTextFeature)
            {
                case IwTextFeatureType.Underline:
                    textStyleFlag += 4;
                    break;
                case IwTextFeatureType.StrikeOut:
                    textStyleFlag += 8;
                    break;
            }
            CurrentCommand.TextStyleFlag = textStyleFlag;

            CurrentCommand.UpdateCommandIfInvalid();
        }

        /// <summary>
        /// Empty override, so the base MouseMove is not run and moving the mouse has no effect
        /// while editing.
        /// </summary>
        public override void MouseMove(object sender, IwMouseData mData)
        {
            //nop
        }

        /// <summary>
        /// The inherited BeginMode builds the font list and sets up the base mode. The text height
        /// is then reread from the primitive that the edit command points at, with notifications
        /// off so this assignment does not refresh the command.
        /// </summary>
        public override void BeginMode(CommandWithParameters? workingCommand)
        {
            base.BeginMode(null);

            PropertyChangeNotificationTurnedOff = true;

            IwTextStringPrimitive? textDim = SketchExec.Sketch.GetPrimitiveFromID(CurrentCommand.PrimitiveID) as IwTextStringPrimitive;
            TextHeight = textDim.TextHeight.Universal();

            PropertyChangeNotificationTurnedOff = false;
            GlobalCore.UICallback.SetPropertyGridObject(this);
        }


        /// <summary>
        /// The SendPermanentCommand used here is the inherited one, which acts only when more than
        /// one point is selected.
        /// </summary>
        public override void EndMode(bool cancelCommand = false)
        {
            if (!cancelCommand)
            {
                SendPermanentCommand(false);
            }

            base.EndMode(cancelCommand);
        }
    }

}
