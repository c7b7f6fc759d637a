/*
 * Exposes two flags that say whether all selected subdivision edges are creases or all are smooth,
 * for a bound view. The flags are recomputed on each SelectionChanged event from the object's
 * executive. Two command methods apply crease or smooth style to the selection, set the flags to
 * match, and trigger a repaint. Edge state is read and set only for subdivision objects; for any
 * other object the flags stay false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Teltazo.SubCommands;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.VPGATopLevelObjects
{
    public class EdgeStyleViewModel : INotifyPropertyChanged
    {
        VPGASubDObject m_subdivObject;
        VPGABrepObject m_brepObject;

        private bool m_selectionIsCrease;
        public bool SelectionIsCrease
        {
            get { return m_selectionIsCrease; }
            set
            {
                // The setters raise PropertyChanged on every assignment, even when the value does
                // not change.
                m_selectionIsCrease = value;
                OnPropertyChanged("SelectionIsCrease");

            }
        }
        private bool m_selectionIsSmooth;
        public bool SelectionIsSmooth
        {
            get { return m_selectionIsSmooth; }
            set
            {
                m_selectionIsSmooth = value;
                OnPropertyChanged("SelectionIsSmooth");
            }
        }

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        public EdgeStyleViewModel(AbsGeometricObject geomObject)
        {
            m_subdivObject = geomObject as VPGASubDObject;
            m_brepObject = geomObject as VPGABrepObject;
            // The subscription is made before the first refresh, so the flags track the selection
            // from construction onward.
            geomObject.AbsExecutive.SelectionChanged += new Action(RefreshSelectionProperties);
            RefreshSelectionProperties();
        }

        private void RefreshSelectionProperties()
        {
            if (m_subdivObject != null)
            {
                // Any selection other than an edge selection clears both flags.
                if (!(m_subdivObject.SubDExec.CurrentSelection is PolyEdgeSelection))
                {
                    SelectionIsSmooth = false;
                    SelectionIsCrease = false;
                    return;
                }
                PolyEdgeSelection selection = (PolyEdgeSelection)m_subdivObject.SubDExec.CurrentSelection;
                IwTArray<IwPolyEdge> edges = selection.GetSelectedEdges(false);
                // An empty edge selection returns early and leaves the flags as they were.
                if (edges.Size == 0)
                    return;
                // Both flags start true and each edge clears one. Example: with edges [crease,
                // smooth], the first clears smooth, the second clears crease, and the loop stops
                // with both false.
                SelectionIsCrease = true;
                SelectionIsSmooth = true;
                foreach (IwPolyEdge edge in edges)
                {
                    double weight = 0.0;
                    if (edge.IsSubDCrease(out weight))
                        SelectionIsSmooth = false;
                    else
                        SelectionIsCrease = false;
                    if (!SelectionIsSmooth && !SelectionIsCrease)
                        break;
                }
                OnPropertyChanged("StartFilletDistance");
                OnPropertyChanged("EndFilletDistance");
                OnPropertyChanged("IsFilletEnabled");
            }
        }

        /// <summary>
        /// This requires the view model to have been built for a subdivision object, since it uses
        /// m_subdivObject directly. The flags are set from the requested style, not read back from
        /// the edges.
        /// </summary>
        public void SendSetCreaseCommand()
        {
            SetEdgeAttributeCmd cmd = new SetEdgeAttributeCmd(m_subdivObject.SubDExec);
            cmd.EdgeAttribute.Style = EdgeSubDStyle.Crease;
            cmd.Send();
            SelectionIsCrease = true;
            SelectionIsSmooth = false;
            // Graphics are invalidated before the repaint, so the views redraw the restyled edges.
            m_subdivObject.Invalidate(ValidationTypes.AllGraphics);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// This mirrors SendSetCreaseCommand with the smooth style and the opposite flag values.
        /// </summary>
        public void SendSetSmoothCommand()
        {
            SetEdgeAttributeCmd cmd = new SetEdgeAttributeCmd(m_subdivObject.SubDExec);
            cmd.EdgeAttribute.Style = EdgeSubDStyle.Smooth;
            cmd.Send();
            SelectionIsSmooth = true;
            SelectionIsCrease = false;
            m_subdivObject.Invalidate(ValidationTypes.AllGraphics);
            Global.RepaintAllViews();
        }

        /// <summary>
        /// Keeps the new value only when both values are non-null and equal; any mismatch or null
        /// sets current to null.
        /// </summary>
        private void NullifyIfDifferent<T>(ref T? current, T? newValue) where T : struct
        {
            if (newValue != null && current != null && EqualityComparer<T>.Default.Equals(current.Value, newValue.Value))
                current = newValue;
            else
                current = null;
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }

}
