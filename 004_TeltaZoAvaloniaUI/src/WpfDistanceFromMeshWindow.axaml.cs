using System.CodeDom.Compiler;
using System.ComponentModel;
using Teltazo.SolidsSharp.Core;
using Teltazo.VPGATopLevelObjects;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Teltazo.AvaloniaUI
{
    public partial class WpfDistanceFromMeshWindow : ApplicationWindow, INotifyPropertyChanged
    {
        Distance m_minDist;
        Distance m_maxDist;

        AbsGeometricObject m_graphicObject;

        bool m_curvatureDisplay;

        static WpfDistanceFromMeshWindow currentOpenWindow = null;


        void AvaloniaEvent1(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Recalculate_Click(sender, e);
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        public Distance MinDist
        {
            get { return m_minDist; }
            set {
                m_minDist = value;
                if (m_curvatureDisplay)
                {
                    if (HSLColor.globalCurvatureMin != m_minDist.DistanceInUnits)
                    {
                        HSLColor.globalCurvatureMin = m_minDist.DistanceInUnits;
                        m_graphicObject.Invalidate(ValidationTypes.AllGraphics);
                        Global.RepaintAllViews();
                    }
                }
                else if (HSLColor.globalDistanceMin != m_minDist.DistanceInUnits)
                {
                    HSLColor.globalDistanceMin = m_minDist.DistanceInUnits; 
                    m_graphicObject.Invalidate(ValidationTypes.AllGraphics);
                    Global.RepaintAllViews();
                }
                OnPropertyChanged("MinDist");
            }
        }

        public Distance MaxDist
        {
            get { return m_maxDist; }
            set {
                m_maxDist = value;
                if (m_curvatureDisplay)
                {
                    if (HSLColor.globalCurvatureMax != m_maxDist.DistanceInUnits)
                    {
                        HSLColor.globalCurvatureMax = m_maxDist.DistanceInUnits; 
                        m_graphicObject.Invalidate(ValidationTypes.AllGraphics);
                        Global.RepaintAllViews();
                    }
                }
                else if (HSLColor.globalDistanceMax != m_maxDist.DistanceInUnits)
                {
                    HSLColor.globalDistanceMax = m_maxDist.DistanceInUnits; 
                    m_graphicObject.Invalidate(ValidationTypes.AllGraphics);
                    Global.RepaintAllViews();
                }
                OnPropertyChanged("MaxDist");
            }
        }

        public WpfDistanceFromMeshWindow(AbsGeometricObject graphObject, bool curvatureDisplay)
            : base()
        {
            if (currentOpenWindow != null)
            {
                currentOpenWindow.Close();
                currentOpenWindow = null;
            }

            // set initial values
            Closing += OnWindowClosing;

            m_graphicObject = graphObject;
            m_curvatureDisplay = curvatureDisplay;

            InitializeComponent();
            Left = GlobalCore.UICallback.NewWindowLeft();
            Top = GlobalCore.UICallback.NewWindowTop();
            Owner = GlobalCore.UICallback.GetMainWindow() as Window;
            DataContext = this; 

            if (m_curvatureDisplay)
            {
                m_graphicObject.ShaderDisplay = ShaderDisplayStyle.Curvature;  
            }
            else
            {
                m_graphicObject.ShaderDisplay = ShaderDisplayStyle.Distance; 
            }

            if (m_graphicObject is VPGASubDObject subD)
            {
                if (subD.DisplayMode == SubDDisplayMode.ControlMesh)
                {
                    subD.DisplayMode = SubDDisplayMode.SubDCage;
                }
            }

            m_graphicObject.Invalidate(ValidationTypes.AllGraphics);
                Global.RepaintAllViews();

            if (m_curvatureDisplay)
            {
                Title = "Curvature Display";  
                m_minDist = new Distance(HSLColor.globalCurvatureMin);
                m_maxDist = new Distance(HSLColor.globalCurvatureMax);
            }
            else
            {
                Title = "Distance Display";  
                m_minDist = new Distance(HSLColor.globalDistanceMin);
                m_maxDist = new Distance(HSLColor.globalDistanceMax);
            }

            OnPropertyChanged("MinDist");
            OnPropertyChanged("MaxDist");

            currentOpenWindow = this;
        }

        public void OnWindowClosing(object sender, CancelEventArgs e)
        {
            m_graphicObject.ShaderDisplay = ShaderDisplayStyle.Default;
            currentOpenWindow = null;  
            m_graphicObject.Invalidate(ValidationTypes.AllGraphics);
            Global.RepaintAllViews();
        }

        void Recalculate_Click(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            var subD = m_graphicObject as VPGASubDObject;
            if (subD != null)
            {
                if (subD.DisplayMode == SubDDisplayMode.ControlMesh)
                {
                    subD.DisplayMode = SubDDisplayMode.SubDCage;
                }
            }

            if (m_curvatureDisplay)
            {
                HSLColor.globalCurvatureMax = -1.7976931348623158e+307;  
                HSLColor.globalCurvatureMin = 1.7976931348623158e+307; 
            }
            else
            {
                HSLColor.globalDistanceMax = -1.7976931348623158e+307;  
                HSLColor.globalDistanceMin = 1.7976931348623158e+307; 
            }
            m_graphicObject.Invalidate(ValidationTypes.AllGraphics);
            Global.RepaintAllViews();
            if (m_curvatureDisplay)
            {
                MinDist = new Distance(HSLColor.globalCurvatureMin);
                MaxDist = new Distance(HSLColor.globalCurvatureMax);  
            }
            else
            {
                MinDist = new Distance(HSLColor.globalDistanceMin);
                MaxDist = new Distance(HSLColor.globalDistanceMax);  
            }

        }
    }
}
