/*
 * Holds a STEP file's header fields as plain strings, each starting empty so reads never see null
 * unless set otherwise.
 */
namespace Teltazo.SolidsSharp.StepFileReader
{
    public class StepHeader
    {
        public string Name { get; set; } = "";
        public string IsoStandard { get; set; } = "";
        public string Description { get; set; } = "";
        public string ImplementationLevel { get; set; } = "";
        public string TimeStamp { get; set; } = "";
        public string Author { get; set; } = "";
        public string Organization { get; set; } = "";
        public string PreprocessorVersion { get; set; } = "";
        public string OriginatingSystem { get; set; } = "";
        public string Authorization { get; set; } = "";
        /// <summary>
        /// Starts empty, and one file may list several schema identifiers.
        /// </summary>
        public List<string> SchemaIdentifiers { get; set; } = new();
    }
}
