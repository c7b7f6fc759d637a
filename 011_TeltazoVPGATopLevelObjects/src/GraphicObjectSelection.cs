/*
 * Exposes the current graphic selection as bulk display properties: each getter folds per-object
 * values into one, and each setter writes the value to every object. The object set is built the
 * first time it is read and then cached for the life of the instance, so later selection changes
 * need a new instance. The set holds the executive's single-type selection, then the edit object,
 * then the brep display objects from the base class. Several setters repaint all views;
 * ReferenceMeshZPushBackScale and the six hide flags other than HideSpecialColors do not. Only the
 * Transparency setter raises PropertyChanged.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SubCommands;
using System;
using System.Linq;
using System.ComponentModel;

using Teltazo.VPGATopLevelObjects.Diagnostics;

namespace Teltazo.VPGATopLevelObjects
{
    public class GraphicObjectSelection : AbstractObjectSelection, INotifyPropertyChanged
    {
        /// <summary>
        /// Cache for GraphicObjects. It stays null until the first read and is never reset
        /// afterwards.
        /// </summary>
        IwTArray<AbsGeometricObject> m_graphicObjects;

        /// <summary>
        /// The field target puts NonSerialized on the event's backing field, so subscribers are not
        /// serialized with the object.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public GraphicObjectSelection()
        {

        }

        IwTArray<AbsGeometricObject> GraphicObjects
        {
            get
            {
                if (m_graphicObjects != null)
                { return m_graphicObjects; }

                // With no context, an empty array is cached, so this instance stays empty even if
                // a context opens later.
                if (Global.OpenContext == null || Global.OpenContext.ObjectExec == null)
                {
                    m_graphicObjects = new IwTArray<AbsGeometricObject>();
                    return m_graphicObjects;
                }

                IwTArray<AbsGeometricObject> gos = Global.OpenContext.ObjectExec.GetSingleTypeSelection<AbsGeometricObject>(false);
                AbsGeometricObject editObj = Global.OpenContext.GraphicObjContainer.EditObject;
                if (editObj != null)
                {
                    gos.AddUnique(editObj);
                }

                // AddUnique keeps the edit object and already selected objects from appearing
                // twice when the descendant walk finds them again.
                foreach (var selectedObject in GetSelectedBrepDisplayObjectsIncludingDescendants())
                {
                    gos.AddUnique(selectedObject);
                }

                m_graphicObjects = gos;
                return m_graphicObjects;
            }
        }

        public int Size
        {
            get
            {
                return GraphicObjects.Size;
            }
        }

        /// <summary>
        /// The mutation is opened only when a diagnostic recorder is current. Visibility is still
        /// set on every object when there is none. The using declaration disposes the mutation when
        /// the method exits.
        /// </summary>
        public void SetRecordedVisibility(string operation, bool visible)
        {
            using var mutation = DiagnosticSessionRecorder.Current
                ?.BeginVisibility(GraphicObjects, operation, visible);

            foreach (var gobj in GraphicObjects)
            {
                DiagnosticVisibility.Set(gobj, operation, visible);
            }

            // Complete runs only after every object has been set. If Set throws, Complete is
            // skipped, but the mutation is still disposed.
            mutation?.Complete(null);
        }

        /// <summary>
        /// Only SubD objects count. The result is null when there are none or their levels differ;
        /// for example, a brep plus SubDs at levels 1 and 1 gives 1.
        /// </summary>
        public int? SubdivisionLevel
        {
            get
            {
                int? subDivLevel = null;
                if (GraphicObjects.Size > 0)
                {
                    IwTArray<VPGASubDObject> subds = new IwTArray<VPGASubDObject>();
                    foreach (AbsGeometricObject gobj in GraphicObjects)
                    {
                        if (gobj is VPGASubDObject)
                        {
                            subds.Add(gobj as VPGASubDObject);
                        }
                    }

                    if (subds.Size == 0)
                    {
                        return null;
                    }

                    subDivLevel = subds.First().SubdivisionLevel;
                    foreach (VPGASubDObject subd in subds)
                    {
                        if (subd.SubdivisionLevel != subDivLevel)
                        {
                            subDivLevel = null;
                            break;
                        }
                    }
                }
                return subDivLevel;
            }
            set
            {
                // A null value is ignored without a repaint; otherwise every SubD in the selection
                // gets the level.
                if (value.HasValue)
                {
                    IwTArray<VPGASubDObject> subds = new IwTArray<VPGASubDObject>();
                    foreach (AbsGeometricObject gobj in GraphicObjects)
                    {
                        if (gobj is VPGASubDObject)
                        {
                            subds.Add(gobj as VPGASubDObject);
                        }
                    }

                    foreach (VPGASubDObject subd in subds)
                    {
                        subd.SubdivisionLevel = value.Value;
                    }
                    Global.RepaintAllViews();
                }
            }
        }

        /// <summary>
        /// Reads and writes one setting on the open context, not on the selected objects.
        /// </summary>
        public double ReferenceMeshZPushBackScale
        {
            get { return Global.OpenContext.ReferenceMeshZPushBackScale; }
            set { Global.OpenContext.ReferenceMeshZPushBackScale = value; }
        }

        /// <summary>
        /// The result is true unless some SubD has the flag off. Non-SubD objects are ignored, and
        /// an empty selection gives true.
        /// </summary>
        public bool DrawOverReferenceMesh
        {
            get
            {
                bool v = true;
                foreach (AbsGeometricObject gobj in GraphicObjects)
                {
                    VPGASubDObject subd = gobj as VPGASubDObject;
                    if (subd != null &&
                        subd.DrawOverReferenceMesh == false)
                    {
                        v = false;
                        break;
                    }
                }
                return v;
            }
            set
            {
                foreach (AbsGeometricObject gobj in GraphicObjects)
                {
                    VPGASubDObject subd = gobj as VPGASubDObject;
                    if (subd != null)
                    {
                        subd.DrawOverReferenceMesh = value;
                    }
                }
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// The result is true as soon as any object has its Z-buffer disabled; the setter stores
        /// the inverse in ZBufferEnabled.
        /// </summary>
        public bool AlwaysVisible
        {
            get
            {
                bool v = false;
                if (GraphicObjects == null)
                { return v; }
                foreach (AbsGeometricObject gobj in GraphicObjects)
                {
                    if (gobj.ZBufferEnabled == false)
                    {
                        v = true;
                        break;
                    }
                }
                return v;
            }
            set
            {
                if (GraphicObjects == null || GraphicObjects.Size == 0)
                {
                    return;
                }
                foreach (AbsGeometricObject gobj in GraphicObjects)
                {
                    gobj.ZBufferEnabled = !value;
                }
                Global.RepaintAllViews();
            }
        }

        /// <summary>
        /// The result is true only when every object uses transparency, and an empty selection
        /// gives true.
        /// </summary>
        public bool UseTransparency
        {
            get
            {
                bool v = true;
                if (GraphicObjects == null)
                { return v; }
                foreach (AbsGeometricObject gobj in GraphicObjects)
                {
                    if (gobj.UseTransparency == false)
                    {
                        v = false;
                        break;
                    }
                }
                return v;
            }
            set
            {
                if (GraphicObjects == null || GraphicObjects.Size == 0)
                {
                    return;
                }
                // Transparency is null only for an empty selection, so with any objects selected
                // this check passes.
                if (Transparency.HasValue == false)
                {
                    return;
                }
                double transparency = Transparency.Value;
                // Turning transparency on at 0 raises it to 50 first. The Transparency setter
                // writes 50 to every object, repaints, and notifies; the loop below then writes 50
                // again.
                if (value && transparency == 0.0)
                {
                    transparency = 50;
                    Transparency = 50;
                }
                // Every object receives the same transparency value, so mixed values become the
                // single value from the Transparency getter.
                foreach (AbsGeometricObject gobj in GraphicObjects)
                {
                    gobj.UseTransparency = value;
                    gobj.Transparency = transparency;
                }
                Global.RepaintAllViews();
            }
        }

        public double? Transparency
        {
            get
            {
                // For mixed values, the result is the larger of the first value and the first
                // value that differs. For example, 20, 40, 60 gives 40 because the loop stops at
                // 40.
                double? t = null;
                if (GraphicObjects.Size > 0)
                {
                    t = GraphicObjects.First().Transparency;
                    foreach (AbsGeometricObject gobj in GraphicObjects)
                    {
                        if (gobj.Transparency != t)
                        {
                            t = Math.Max(t.Value, gobj.Transparency);
                            break;
                        }
                    }
                }
                return t;
            }
            set
            {
                if (value.HasValue)
                {
                    foreach (AbsGeometricObject gobj in GraphicObjects)
                    {
                        gobj.Transparency = value.Value;
                    }
                    Global.RepaintAllViews();
                    // The notification fires only after a non-null value has been applied.
                    NotifyPropertyChanged("Transparency");
                }
            }
        }

        #region Hide Visibility
        /// <summary>
        /// Each of the hide flags in this region except HideSpecialColors reads true if any object
        /// hides that element. Their setters write every object without invalidating or repainting.
        /// </summary>
        public bool HideVertices
        {
            get
            {
                bool val = false;
                foreach (AbsGeometricObject gobj in GraphicObjects)
                {
                    if (gobj.HideVertices)
                    { val = true; break; }
                }

                return val;
            }
            set
            {
                foreach (AbsGeometricObject gobj in GraphicObjects)
                {
                    gobj.HideVertices = value;
                }
            }
        }
        public bool HideTriangles
        {
            get
            {
                bool val = false;
                foreach (AbsGeometricObject gobj in GraphicObjects)
                {
                    if (gobj.HideTriangles)
                    { val = true; break; }
                }

                return val;
            }
            set
            {
                foreach (AbsGeometricObject gobj in GraphicObjects)
                {
                    gobj.HideTriangles = value;
                }
            }
        }
        public bool HideEdges
        {
            get
            {
                bool val = false;
                foreach (AbsGeometricObject gobj in GraphicObjects)
                {
                    if (gobj.HideEdges)
                    { val = true; break; }
                }

                return val;
            }
            set
            {
                foreach (AbsGeometricObject gobj in GraphicObjects)
                {
                    gobj.HideEdges = value;
                }
            }
        }
        public bool HideFaces
        {
            get
            {
                bool val = false;
                foreach (AbsGeometricObject gobj in GraphicObjects)
                {
                    if (gobj.HideFaces)
                    { val = true; break; }
                }

                return val;
            }
            set
            {
                foreach (AbsGeometricObject gobj in GraphicObjects)
                {
                    gobj.HideFaces = value;
                }
            }
        }

        public bool HideConstraints
        {
            get
            {
                bool val = false;
                foreach (AbsGeometricObject gobj in GraphicObjects)
                {
                    if (gobj.HideConstraints)
                    { val = true; break; }
                }

                return val;
            }
            set
            {
                foreach (AbsGeometricObject gobj in GraphicObjects)
                {
                    gobj.HideConstraints = value;
                }
            }
        }
        public bool HideDimensions
        {
            get
            {
                bool val = false;
                foreach (AbsGeometricObject gobj in GraphicObjects)
                {
                    if (gobj.HideDimensions)
                    { val = true; break; }
                }

                return val;
            }
            set
            {
                foreach (AbsGeometricObject gobj in GraphicObjects)
                {
                    gobj.HideDimensions = value;
                }
            }
        }
        /// <summary>
        /// Unlike the other hide flags, this reads true only when every object hides special
        /// colors, and an empty selection gives true.
        /// </summary>
        public bool HideSpecialColors
        {
            get
            {
                bool val = true;
                if (GraphicObjects == null)
                { return val; }
                foreach (AbsGeometricObject gobj in GraphicObjects)
                {
                    if (gobj.HideSpecialColors == false)
                    {
                        val = false;
                        break;
                    }
                }

                return val;
            }
            set
            {
                if (GraphicObjects == null || GraphicObjects.Size == 0)
                {
                    return;
                }
                foreach (AbsGeometricObject gobj in GraphicObjects)
                {
                    gobj.HideSpecialColors = value;
                    // Each object's graphic attributes are invalidated so the changed colors are
                    // rebuilt before the repaint.
                    gobj.Invalidate(ValidationTypes.GraphicAttributes);
                }
                Global.RepaintAllViews();
            }
        }
        #endregion
    }
}
