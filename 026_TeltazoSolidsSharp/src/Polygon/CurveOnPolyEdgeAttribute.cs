/*
 * Stores the curve an edge lies on, together with the parameters of the edge's start and end
 * points on that curve, as an IwAttribute with id 325 and Reference behavior. The constructor sets
 * all three values, and the plain property accessors can replace them later.
 */
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;

namespace Teltazo.SolidsSharp.Polygon
{
    public class CurveOnPolyEdgeAttribute : IwAttribute
    {             
        private double m_dStartPointParam;                  //The parameter to the start point of edge's curve
        private double m_dEndPointParam;                    //The parameter to the end point of edge's curve
        private IwCurve m_cCurveOfEdge;                     //Curve of Edge

        /// <summary>
        /// Values are stored as given through the property setters, and startPtParam need not be
        /// smaller than endPtParam.
        /// </summary>
        public CurveOnPolyEdgeAttribute(IwCurve curve, double startPtParam, double endPtParam) : base(325, IwAttributeBehaviorType.Reference)
        {
            this.CurveOfEdge = curve;
            this.StartPointParam = startPtParam;
            this.EndPointParam = endPtParam;
        }

        public double StartPointParam 
        { 
            get 
            { 
                return m_dStartPointParam; 
            } 
            set 
            { 
                m_dStartPointParam = value; 
            } 
        }

        public double EndPointParam 
        { 
            get 
            { 
                return m_dEndPointParam; 
            } 
            set
            { 
                m_dEndPointParam = value; 
            } 
        }

        public IwCurve CurveOfEdge 
        { 
            get 
            { 
                return m_cCurveOfEdge; 
            } 
            set 
            { 
                m_cCurveOfEdge = value; 
            } 
        }
    }
}
