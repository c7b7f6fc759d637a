namespace Teltazo.SolidsSharp.Core
{
	/// <summary>
	/// @brief Class to indicate how mass properties are to be calculated for a given model.
	/// 
	/// This class contains all the values needed to define how mass properties are computed on models
	/// that are missing certain information, such as parts made up only of faces, edges or vertices.
	/// </summary>
	public class IwMassPropertyBehavior
	{
		/**
			@param dDensity			Density to be used in all cases when one is not set.  The density is
									multiplied with the computed volume to obtain the mass.
					
			@param dFaceThickness	Thickness (in order to calculate its approximate volume) of objects made up only of faces.

			@param dEdgeCrossSectionRadius	Radius of the cross section of a cylinder associated with edges.
							Edges are treated as having the shape of cylinders having a length equal to that 
							edge and curving along the path of that edge with the given cross section radius.

			@param dVertexSphereRadius	Radius of the sphere used as a proxy for vertices.
	
			@param lFaceAreaBehavior	How to deal with part volumes that will be missing volumes.
	
			@param lFaceVolumeBehavior	How to deal with parts made out of faces only.
	*/
		public double m_dDensity;
		/// <summary>
		/// Only the density is combined with volume in a formula the shown code states; how the
		/// thickness, radius and behaviour values are used is left to the code that reads them.
		/// </summary>
		public double m_dFaceThickness;
		public double m_dEdgeCrossSectionRadius;    
		public double m_dVertexSphereRadius;        
		public int m_lFaceAreaBehavior;             
		public int m_lFaceVolumeBehavior;                     

		/// <summary>
		/// Values are stored exactly as given, with no range checks, so a zero or negative density
		/// or radius passes through unchanged.
		/// </summary>
		public IwMassPropertyBehavior(double dDensity, 
						double dFaceThickness,
						double dEdgeCrossSectionRadius,
						double dVertexSphereRadius,
						int lFaceAreaBehavior,
						int lFaceVolumeBehavior)
		{
			this.m_dDensity = dDensity;
			this.m_dFaceThickness = dFaceThickness;
			this.m_dEdgeCrossSectionRadius = dEdgeCrossSectionRadius;
			this.m_dVertexSphereRadius = dVertexSphereRadius;
			this.m_lFaceAreaBehavior = lFaceAreaBehavior;
			this.m_lFaceVolumeBehavior = lFaceVolumeBehavior;
		}
	}

	/// <summary>
	/// Values for the face area behaviour of an IwMassPropertyBehavior. None (0) counts only the
	/// faceuses on the solid side of a solid/void boundary, with no one-sided or two-sided sheet
	/// handling.
	/// </summary>
	public static class MassPropertyBehaviorOptions
	{
		public const int None = 0;
	}
}
