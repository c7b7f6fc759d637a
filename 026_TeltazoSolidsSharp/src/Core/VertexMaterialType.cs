#pragma warning disable 1591


namespace Teltazo.SolidsSharp.Core
{
	public class VertexSubMaterialType
	{
		public const int Standard								=	 0;
		public const int HighLighted							=	 1;
		public const int Hovered								=	 2;
		public const int HighLightHovered						=	 3;
		public const int Standalone								=	 4;
		public const int Singularity							=	 5;
		public const int IsConstrained							=	 6;
		public const int Boundary								=	 7;
		public const int ConstrainedToFace						=	 8;
		public const int ConstrainedToEdge						=	 9;
		public const int ConstrainedToVertex					=	 10;
		/// <summary>
		/// Hidden sits at int.MaxValue, far from the consecutive codes 0 to 10.
		/// </summary>
		public const int Hidden									=	 int.MaxValue;
	}

	public class EdgeSubMaterialType
	{
		public const int Standard								=	 0;
		public const int HighLighted							=	 1;
		public const int Hovered								=	 2;
		public const int HighLightHovered						=	 3;
		public const int Lamina									=	 4;
		public const int PartialCrease							=	 5;
		public const int Crease									=	 6;
		public const int Boundary								=	 7;
		public const int Mirror									=	 8;
		public const int ConstrainedToEdge						=	 9;
		public const int ConstrainedToFace						=	 10;
		/// <summary>
		/// Count is 12, while the listed codes run from 0 to 10 and Hidden stands apart at
		/// int.MaxValue.
		/// </summary>
		public const int Count									=	 12;
		public const int Hidden									=	 int.MaxValue;
	}

}
