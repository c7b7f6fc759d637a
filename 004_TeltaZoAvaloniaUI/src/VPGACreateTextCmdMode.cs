/*
 * Drives interactive creation of a sketch text primitive from two picked points and a set of
 * dialog-bound properties. BeginMode builds the font list and a placeholder CreateSketchTextCmd on
 * the temporary executor, then loads saved defaults. Property changes then re-run
 * SendTemporaryCommand, which copies the two points and the dialog values into that command and
 * refreshes the preview. On a normal EndMode, SendPermanentCommand replays the preview's settings
 * as a new command on the real executor and undoes the preview. Text style and feature are packed
 * into one integer flag that the edit mode decodes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Sketch;
using Teltazo.SubCommands;
using Teltazo.VPGATopLevelObjects;
using System.Collections.ObjectModel;
using Avalonia.Media;

namespace Teltazo.AvaloniaUI
{
    public class VPGACreateTextCmdMode : AbstractPrimitiveCmdMode<EditSketchTextCmd>
    {
        // public properties for dialog parameters

        public bool SelectedBooleanGroupUpdatingDisabled;

        /// <summary>
        /// Handler for every dialog property change. It is skipped while
        /// PropertyChangeNotificationTurnedOff is set, which batch loads use, or when the current
        /// command is not a CreateSketchTextCmd. The preview is rebuilt first so the invalidation,
        /// mesh notification and repaint that follow draw the updated text.
        /// </summary>
        protected void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if(!PropertyChangeNotificationTurnedOff && CreateSketchTextCommand != null)
            {
                SendTemporaryCommand();
                SketchObject.Invalidate(ValidationTypes.All);
                SketchExec.OnMeshModified(GeomOperationTypes.Geometry);
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// Stays null until CreateTextFontList runs. SelectedTextFont is an index into this list,
        /// so the list must exist before any command reads TextFontList[SelectedTextFont].
        /// </summary>
        public ObservableCollection<string> TextFontList { get; set; } 

        [Param(Title = "SelectedTextStyle", Default = IwTextStyleType.StandardText)]
        [DialogDefaultable]
        public IwTextStyleType SelectedTextStyle
        {
            get { return GetValue<IwTextStyleType>(nameof(SelectedTextStyle)); }
            set { SetValue(nameof(SelectedTextStyle), value); }
        }

        [Param(Title = "SelectedTextFeature", Default = IwTextFeatureType.None)]
        [DialogDefaultable]
        public IwTextFeatureType SelectedTextFeature
        {
            get { return GetValue<IwTextFeatureType>(nameof(SelectedTextFeature)); }
            set { SetValue(nameof(SelectedTextFeature), value); }
        }

        /// <summary>
        /// Stored as an index into TextFontList rather than as a name, so a value loaded from
        /// defaults can fall outside the list; BeginMode checks for that.
        /// </summary>
        [Param(Title = "SelectedTextFont", Default = 0)]
        [DialogDefaultable]
        public int SelectedTextFont
        {
            get { return GetValue<int>(nameof(SelectedTextFont)); }
            set { SetValue(nameof(SelectedTextFont), value); }
        }

        [Param(Title = "TextString", Default = "")]
        [DialogDefaultable]
        public string TextString
        {
            get { return GetValue<string>(nameof(TextString)); }
            set { SetValue(nameof(TextString), value); }
        }

        [Param(Title = "Scale Factor", Default = 1.0d, Min = 0.001, Inc = 0.1)]
        [DialogDefaultable]
        public double ScaleFactor
        {
            get { return GetValue<double>(nameof(ScaleFactor)); }
            set { SetValue(nameof(ScaleFactor), value); }
        }

        [DistanceParam(DistanceUnits.Relative, Title = "TextHeight", Default = 10.0, Inc = 1.0)]
        [DialogDefaultable]
        public virtual Distance TextHeight
        {
            get { return GetValue<Distance>(nameof(TextHeight)); }
            set { SetValue(nameof(TextHeight), value); }
        }

        [Param(Title = "Create Dependent Curves", Default = false)]
        [DialogDefaultable]
        public bool CreateDependentCurves
        {
            get { return GetValue<bool>(nameof(CreateDependentCurves)); }
            set { SetValue(nameof(CreateDependentCurves), value); }
        }

        [Param(Title = "Explode To Curves", Default = false)]
        [DialogDefaultable]
        public bool ExplodeToCurves
        {
            get { return GetValue<bool>(nameof(ExplodeToCurves)); }
            set { SetValue(nameof(ExplodeToCurves), value); }
        }

        /// <summary>
        /// Null whenever CurrentCommand is not a CreateSketchTextCmd, which makes the guards that
        /// test it skip all work.
        /// </summary>
        protected CreateSketchTextCmd CreateSketchTextCommand { get { return CurrentCommand as CreateSketchTextCmd; } }




        public VPGACreateTextCmdMode()
            : base()
        {
            PropertyChanged += OnPropertyChanged;

            // Two points, because SendTemporaryCommand reads exactly the first two vertex infos.
            numPointsNeeded = 2;
        }


        public override string ToString()
        {
            return string.Format("Create Sketch Text:\n Right Click to exit.");
        }


        /// <summary>
        /// Rebuilds the preview from the first two picked points and the dialog values. It returns
        /// without change if there is no create command, if fewer than two points are picked, or if
        /// FirstTwoPointsAreTooClose reports the pair.
        /// </summary>
        public override void SendTemporaryCommand()
        {
            if (CreateSketchTextCommand == null)
            {
                return;
            }
            if (m_selectedPoints.Size < 2)
            {
                return;
            }
            if (FirstTwoPointsAreTooClose())
            {
                return;
            }

            IwTArray<IwSketchVertexCreationInfo> infos = CreateInfoPointsFromSelectedPoints(true);
            CreateSketchTextCommand.VertexInfos = infos;
            // Pushes the dialog values into the command before the two points are read back from
            // it.
            UpdateCommandIfInvalid();

            IwSketchVertexCreationInfo vertex1 = CreateSketchTextCommand.VertexInfos[0];
            IwVector3d point1 = vertex1.Point;
            IwVector3d point2 = CreateSketchTextCommand.VertexInfos[1].Point;

            if (point1.DistanceBetween(point2) > 1.0e-12)   //don't send default text cmd
            {
                base.SendTemporaryCommand();
            }
        }

        /// <summary>
        /// Copies every dialog value onto the create command and packs style and feature into
        /// TextStyleFlag: bold 1, italic 2, both 3, plus 4 for underline or 8 for strikeout.
        /// Example: bold and italic with underline gives 3 + 4 = 7. SelectedTextFont must be a
        /// valid index into TextFontList, or the collection indexer throws.
        /// </summary>
        public override void UpdateCommandIfInvalid()
        {
            CreateSketchTextCommand.TextFont = TextFontList[SelectedTextFont];
            CreateSketchTextCommand.TextString = TextString;
            CreateSketchTextCommand.TextHeight = TextHeight;
            CreateSketchTextCommand.ScaleFactor = ScaleFactor;
            CreateSketchTextCommand.CreateDependentCurves = CreateDependentCurves;
            CreateSketchTextCommand.ExplodeToCurves = ExplodeToCurves;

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

            // Any other feature value adds nothing, leaving only the style bits.
            switch (SelectedTextFeature)
            {
                case IwTextFeatureType.Underline:
                    textStyleFlag += 4;
                    break;
                case IwTextFeatureType.StrikeOut:
                    textStyleFlag += 8;
                    break;
            }
            CreateSketchTextCommand.TextStyleFlag = textStyleFlag;

            CreateSketchTextCommand.UpdateCommandIfInvalid();
        }

        /// <summary>
        /// Needs at least two picked points. The new command targets SketchExec rather than
        /// TempSketchExec and takes its vertices and settings from the preview command, so it
        /// records whatever the last update applied to the preview.
        /// </summary>
        public override void SendPermanentCommand(bool closingCurve)
        {
            if (m_selectedPoints.Size > 1)
            {
                CreateSketchTextCmd cmd = new CreateSketchTextCmd(SketchExec, CreateSketchTextCommand.VertexInfos);
                cmd.TextFont = CreateSketchTextCommand.TextFont;
                cmd.TextString = CreateSketchTextCommand.TextString;
                cmd.TextStyleFlag = CreateSketchTextCommand.TextStyleFlag;
                cmd.TextHeight = CreateSketchTextCommand.TextHeight;
                cmd.ScaleFactor = CreateSketchTextCommand.ScaleFactor;
                cmd.CreateDependentCurves = CreateSketchTextCommand.CreateDependentCurves;
                cmd.ExplodeToCurves = CreateSketchTextCommand.ExplodeToCurves;
                cmd.Send();
                // The preview was built on TempSketchExec, so undoing there drops it once the
                // permanent text has been sent.
                TempSketchExec.Undo();

                SketchExec.Invalidate(ValidationTypes.All);
                SketchObject.Invalidate(ValidationTypes.All);
            }
        }

        /// <summary>
        /// Sends nothing. It appends a copy of the last picked point, so two points become three,
        /// then repaints and clears the mouse-down state. With no points, only the repaint and the
        /// mouse reset happen.
        /// </summary>
        public override void SendPermanentCommandIfNecessary()
        {
            int count = m_selectedPoints.Size;
            if (count > 0)
            {
                m_selectedPoints.Add(new IwSelectedPoint(m_selectedPoints[count - 1]));
            }

            Global.RepaintAllViews();
            MouseIsDown = false;
        }


        /// <summary>
        /// Builds the list once per mode instance; later calls return at once and keep the current
        /// selection.
        /// </summary>
        public void CreateTextFontList()
        {
            if (TextFontList != null) return;

            FontManager fontManager = FontManager.Current;
            // A sorted, case-insensitive set, so names differing only in case collapse to one
            // entry and the list comes out alphabetical.
            SortedSet<string> names = new(StringComparer.CurrentCultureIgnoreCase);

            foreach (FontFamily family in fontManager.SystemFonts)
                if (!string.IsNullOrWhiteSpace(family.Name)) names.Add(family.Name);

            // The default family is added even if SystemFonts lacks it, so the loop below can find
            // its position.
            string defaultFont = fontManager.DefaultFontFamily.Name;
            names.Add(defaultFont);

            TextFontList = new ObservableCollection<string>(names);

            // Arial is preferred if present; otherwise the default family's position is used.
            // Example: the list [Arial, Calibri, Segoe UI] with default Segoe UI selects 0.
            int arialIndex = -1;
            int defaultIndex = 0;

            for (int i = 0; i < TextFontList.Count; i++)
            {
                if (string.Equals(TextFontList[i], "Arial", StringComparison.OrdinalIgnoreCase))
                    arialIndex = i;

                if (string.Equals(TextFontList[i], defaultFont, StringComparison.OrdinalIgnoreCase))
                    defaultIndex = i;
            }

            SelectedTextFont = arialIndex >= 0 ? arialIndex : defaultIndex;
        }

        /// <summary>
        /// The font list has to exist before the placeholder command reads
        /// TextFontList[SelectedTextFont].
        /// </summary>
        public override void BeginMode(CommandWithParameters workingCommand)
        {
            //create default temp text
            CreateTextFontList();

            base.BeginMode(null);
            // With no command yet, a placeholder with a single vertex at the origin is built on
            // the temporary executor. Its style flag takes the integer value of SelectedTextStyle
            // alone.
            if (CurrentCommand == null)
            {
                IwSketchVertexCreationInfo info = new IwSketchVertexCreationInfo(IwVector3d.Zero, Guid.Empty);
                IwTArray<IwSketchVertexCreationInfo> infos = new IwTArray<IwSketchVertexCreationInfo>();
                infos.Add(info);

                CreateSketchTextCmd create = new CreateSketchTextCmd(TempSketchExec, infos);
                create.TextFont = TextFontList[SelectedTextFont];
                create.TextString = TextString;
                create.TextHeight = TextHeight;
                create.TextStyleFlag = (int)SelectedTextStyle;
                create.ScaleFactor = ScaleFactor;
                create.CreateDependentCurves = CreateDependentCurves;
                
                CurrentCommand = create;
                // Loading saved defaults can set a font index that does not fit this list; in that
                // case the index chosen by CreateTextFontList is restored.
                int fallbackTextFont = SelectedTextFont;
                GlobalCore.LoadAllParametersFromDefaultTable(this);
                if (SelectedTextFont < 0 || SelectedTextFont >= TextFontList.Count)
                    SelectedTextFont = fallbackTextFont;
            }
            GlobalCore.UICallback.SetPropertyGridObject(this);
        }

        /// <summary>
        /// A non-cancelled end commits the text before handing over to the base EndMode; a
        /// cancelled end skips the commit.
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
