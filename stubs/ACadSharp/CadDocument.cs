// Stand-in for ACadSharp (DWG/DXF), which NuGet doesn't serve here: the document, header, units, layer
// and block record that 011's CadDrawingImporter reads, with only the members it uses.
using System.Collections.Generic;
using ACadSharp.Entities;
using ACadSharp.Header;
using ACadSharp.Tables;

namespace ACadSharp
{
	public class CadDocument
	{
		public CadHeader Header { get; } = new CadHeader();

		/// <summary>The model space block; its entities are those not on a paper space layout.</summary>
		public BlockRecord ModelSpace { get; } = new BlockRecord("*Model_Space");

		/// <summary>Every entity of the drawing's entity section.</summary>
		public List<Entity> Entities { get; } = new List<Entity>();
	}
}

namespace ACadSharp.Header
{
	using ACadSharp.Types.Units;

	public class CadHeader
	{
		/// <summary>The drawing units ($INSUNITS).</summary>
		public UnitsType InsUnits { get; set; }
	}
}

namespace ACadSharp.Types.Units
{
	/// <summary>Drawing units, numbered as $INSUNITS stores them.</summary>
	public enum UnitsType
	{
		Unitless = 0,
		Inches = 1,
		Feet = 2,
		Miles = 3,
		Millimeters = 4,
		Centimeters = 5,
		Meters = 6,
		Kilometers = 7,
		Microinches = 8,
		Mils = 9,
		Yards = 10,
		Angstroms = 11,
		Nanometers = 12,
		Microns = 13,
		Decimeters = 14,
		Decameters = 15,
		Hectometers = 16,
		Gigameters = 17,
		AstronomicalUnits = 18,
		LightYears = 19,
		Parsecs = 20,
		USSurveyFeet = 21,
		USSurveyInch = 22,
		USSurveyYard = 23,
		USSurveyMile = 24,
	}
}

namespace ACadSharp.Tables
{
	public class Layer
	{
		public Layer(string name)
		{
			Name = name;
		}

		public string Name { get; }

		/// <summary>False when the layer is turned off.</summary>
		public bool IsOn { get; set; } = true;
	}

	public class BlockRecord
	{
		public BlockRecord(string name)
		{
			Name = name;
		}

		public string Name { get; }
		public List<Entity> Entities { get; } = new List<Entity>();
	}
}
