/*
 * Holds a person's identifier, first and last names, and lists of middle names and titles; there
 * is nothing to resolve.
 */
namespace Teltazo.SolidsSharp.StepFileReader
{
    /// <summary>
    /// Represents a PERSON STEP entity.
    /// </summary>
    internal class Person : StepEntity
    {
        internal string Id_Person { get; set; } = "";
        internal string LastName { get; set; } = "";
        internal string FirstName { get; set; } = "";
        internal List<string> MiddleNames { get; set; } = [];
        internal List<string> PrefixTitles { get; set; } = [];
        internal List<string> SuffixTitles { get; set; } = [];

        internal Person(long id) : base(id, "PERSON") { }

        internal override void ResolveReferences(Dictionary<long, StepEntity> entityMap)
        {
            // Nothing to resolve
        }

        internal override string ToDisplayString()
        {
            // Only the first name, last name and Id_Person appear; middle names and titles are
            // left out of the display.
            return $"PERSON '{FirstName} {LastName}' ({Id_Person})";
        }
    }
}
