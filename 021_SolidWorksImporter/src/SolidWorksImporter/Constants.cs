using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SolidWorksImporter
{
    public class Constants
    {
        //These IDs are constants to indicate the ID of each group and each control.
        public const int ID_GROUP = 1;
        public const int ID_FILENAME = 2;
        public const int ID_MACRONAME = 3;
        public const int ID_FILENAMELABEL = 4;
        public const int ID_MACRONAMELABEL = 5;



        //Whether the page creates or edits.
        public enum swPageCmdState
        {
            swCmdCreate = 1,
            swCmdEdit = 2
        };
    }
}
