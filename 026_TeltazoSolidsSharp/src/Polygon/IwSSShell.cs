using System;
using System.Text;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
	public class IwSSShell : IwTopology
	{
		protected internal IwTArray<IwSSFace> m_faces = new IwTArray<IwSSFace>();

		protected internal IwSSShell(IwSSRegion ssRegion)
		{
			// Registration with the region happens during construction; a failure is reported as a
			// warning, and the shell still exists without an owner.
			try {
				ssRegion.PostInsert(this);
			} catch (IwException ex)
			{
				IwAssert.Warning(ex.ToString());
			}
		}

		/**********************************************************************************/
		/// <summary>	Gets SS faces. </summary>
		/// <param name="ssFaces">	[out] The ss faces. </param>
		public void GetSSFaces(IwTArray<IwSSFace> ssFaces)
		{
			ssFaces.CopyFromFast(m_faces);
		}

		#region Items From IwTopology


		/**********************************************************************************/
		/// <summary>	Gets a ss region. </summary>
		/// <value>	The ss region. </value>
		public IwSSRegion SSRegion
		{
			get { return ListOwner as IwSSRegion; }
		}

		/**********************************************************************************/
		/// <summary>	Gets a ss brep. </summary>
		/// <value>	The ss brep. </value>
		public IwSSBrep SSBrep
		{
			// Throws if the shell has no owning region.
			get { return SSRegion.SSBrep; }
		}

		/**********************************************************************************/
		/// <summary>	Dumps this object. </summary>
		public override void Dump()
		{
			Console.WriteLine(ToString());
		}

		/**********************************************************************************/
		/// <summary>	Convert this object into a string representation. </summary>
		/// <returns>	A string that represents this object. </returns>
		public override string ToString()
		{
			var sb = new StringBuilder();
			// The summary lists the node number followed by the face count.
			StringBuilder nsb = sb.AppendFormat(A.ac.ij(15759), NodeNumber, m_faces.Size);
			return sb.ToString();
		}

		#endregion
	}
}
