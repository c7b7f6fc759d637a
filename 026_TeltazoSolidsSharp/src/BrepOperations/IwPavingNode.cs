using System;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Surface;
using System.Text;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.BrepOperations
{
    // defines a Node in a Polebrep
    public class IwPavingNode
    {
        #region Members

        bool isInRow;
        bool alreadyPaved;
        IwPolyEdge polyEdgeField;
        IwPolyEdge cwPolyEdge;
        IwPolyEdge connectingPolyEdge;
        bool exteriorBoundary;
        double angleAtStartDeg;
        NodeClassification nodeClass;
        int numEdges;

        #endregion

        #region Constructors

        public IwPavingNode(IwPolyEdge polyEdge)
        {
            this.PolyEdge = polyEdge;
            // The clockwise edge is captured once at construction. A later change to PolyEdge does
            // not update it.
            this.CWPolyEdge = this.PolyEdge.CWPolyEdge; // as the poly edges are defined
        }


        #endregion

        #region Properties

        // knows whether the node is in a specified level of the brep, and whether it leads into a new level
        public bool IsInRow
        {
            get { return isInRow; }
            set { isInRow = value; }
        }
        public bool AlreadyPaved
        {
            get { return alreadyPaved; }
            set { alreadyPaved = value; }
        }
        public IwPolyEdge PolyEdge
        {
            get { return polyEdgeField; }
            set { polyEdgeField = value; }
        }
        public IwPolyEdge CWPolyEdge
        {
            get { return cwPolyEdge; }
            set { cwPolyEdge = value; }
        }
        public IwPolyEdge ConnectingPolyEdge
        {
            get { return connectingPolyEdge; }
            set { connectingPolyEdge = value; }
        }
        public bool ExteriorBoundary
        {
            get { return exteriorBoundary; }
            set { exteriorBoundary = value; }
        }
        public double AngleAtStartDeg
        {
            get { return angleAtStartDeg; }
            set { angleAtStartDeg = value; }
        }
        public NodeClassification NodeClass
        {
            get { return nodeClass; }
            set { nodeClass = value; }
        }
        public int NumEdges
        {
            get { return numEdges; }
            set { numEdges = value; }
        }

        #endregion

        #region Public Methods

        // toString to print out relevant data to the console
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendFormat(Q.j(46896), new Object[]{ NodeClass, AngleAtStartDeg,
              PolyEdge.NodeNumber, NumEdges });
            return builder.ToString();
        }

        // draw the defining poly edge, its start point and a label with the classification, angle and age
        public void Draw()
        {
            if (PolyEdge != null)
            {
                this.PolyEdge.Draw();
                // The edge endpoints are drawn as plane coordinates, without evaluating them on a
                // surface.
                this.PolyEdge.StartPoint.Draw(); // draw a point at the start node
                StringBuilder builder = new StringBuilder();
                builder.AppendFormat(Q.j(47015), NodeClass, AngleAtStartDeg, PolyEdge.StartVertex.GetAge());

                // The label scales with the edge. For example, an edge of length 30 gives a text
                // size of 3 and an offset of (1,1,0) from the start point.
                double length = this.PolyEdge.Length() / 10.0;
                IwVector3d offset = this.PolyEdge.StartPoint + new IwVector3d(length / 3, length / 3, 0);
                Gfx.DrawString(builder.ToString(), offset, length);
            }
        }

        // draw poly edge in 3D space(using surface to evaluate point) draw the defining poly edge, and print out a string of its classification and angle
        // in an easily understandable format 
        public void Draw3D(IwSurface surface)
        {
            if (PolyEdge != null)
            {
                // Without a surface nothing is drawn, because the endpoints are 2D parameters that
                // must be evaluated first.
                if (surface != null)
                {
                    IwLine line = new IwLine(PolyEdge.StartPoint, this.PolyEdge.CCWVector, new IwExtent1d(0.0, 1.0), 1.0); // just a test of the equation
                    surface.DrawAt(new IwVector2d(PolyEdge.StartPoint));

                    IwVector3d startPt, endPt;
                    // Both endpoints are mapped from parameter space onto the surface, so the
                    // drawn line is a chord in 3D.
                    surface.EvaluatePoint(new IwVector2d(PolyEdge.StartPoint), out startPt);
                    surface.EvaluatePoint(new IwVector2d(PolyEdge.EndPoint), out endPt);
                    Gfx.DrawLine(startPt, endPt);

                    StringBuilder builder = new StringBuilder();
                    builder.AppendFormat(Q.j(47048), NodeClass, AngleAtStartDeg);
                    // Label size and offset follow the same one-tenth and one-third rule as Draw,
                    // but use the 3D chord length.
                    double length = (endPt - startPt).Length() / 10.0;
                    IwVector3d offset = startPt + new IwVector3d(length / 3, length / 3, 0.0);
                    Gfx.DrawString(builder.ToString(), offset, length);
                }
            }
        }

        #endregion
    }
}
