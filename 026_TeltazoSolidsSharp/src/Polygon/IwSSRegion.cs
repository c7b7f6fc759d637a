using System;
using System.Linq;
using System.Text;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
	public class IwSSRegion : IwTopology
	{
		protected internal IwSSRegion(IwSSBrep ssBrep)
		{
			try
			{
				// Registration with the brep happens during construction; a failure is reported as
				// a warning rather than thrown.
				ssBrep.PostInsert(this);
			} catch (IwException ex)
			{
				IwAssert.Warning(ex.ToString());
			}
		}

		/**********************************************************************************/
		/// <summary>	Gets SS shells. </summary>
		/// <param name="ssShells">	[out] The ss shells. </param>
		public void GetSSShells(IwTArray<IwSSShell> ssShells)
		{
			this.GetListObjects<IwSSShell>(ssShells);
		}

		#region Items from IwTopology
		/**********************************************************************************/
		/// <summary>	Gets a ss brep. </summary>
		/// <value>	The ss brep. </value>
		public IwSSBrep SSBrep { get {return ListOwner as IwSSBrep;} }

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
			var shells = new IwTArray<IwSSShell>();
			GetSSShells(shells);
			// The summary lists the node number followed by the shell count, which is gathered
			// fresh on every call.
			StringBuilder nsb = sb.AppendFormat(A.ac.ij(15822), NodeNumber, shells.Size);
			return sb.ToString();
		}
		#endregion
	}
}
