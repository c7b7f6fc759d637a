using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Polygon
{
	public partial class IwPolyBrep
	{
		/// <summary>
		/// Write this PolyBrep to an already open IwDatabaseIO object, followed by its own
		/// attributes: the layout the static ReadFromDB(IwDatabaseIO) reads back.
		/// </summary>
		public void WriteToTopLevelDB(IwDatabaseIO db, int databaseVersion)
		{
			IwPolyBrepData pData = new IwPolyBrepData();
			IwTArray<IwAttribute> pAttrs = new IwTArray<IwAttribute>();
			pData.FromPolyBrep(this, pAttrs);
			pData.WriteToDB(databaseVersion, pAttrs, db);
			IwBrepData.WriteAllAttributesToDB(pAttrs, db);
		}
	}
}
