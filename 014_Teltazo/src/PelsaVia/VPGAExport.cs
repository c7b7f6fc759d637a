/*
 * Pairs a geometric object with an export flag that construction sets to true.
 */
using Teltazo.VPGATopLevelObjects;

namespace Teltazo.PelsaVia
{    public class VPGAImportGeom
    {
        public bool ExportNode { get; set; }
        public AbsGeometricObject geomObject {get; set;}
        public VPGAImportGeom(AbsGeometricObject obj)
        {
            geomObject = obj;
            ExportNode = true;
        }
    }
}
