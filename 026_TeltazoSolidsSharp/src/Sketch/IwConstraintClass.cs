namespace Teltazo.SolidsSharp.Sketch;

/// <summary>
///     To assist us in generically working with constraints and dimensions
/// </summary>
/// <seealso cref="IwConstraint" />
[PersistedEnum("psiw.solidsharp.sketch.iwconstraintclass")]
public enum IwConstraintClass
{
    /// <summary>
    ///     Represents a standard constraint.  Dependent upon 1 to 2 edges, 1 to 2 vertices
    ///     Creates a C?, where ? > 0.
    /// </summary>
    StandardConstraint,

    /// <summary>
    ///     A normal constraint that deletes without destroying the data of the object it's a
    ///     constraint of.
    /// </summary>
    ReferenceConstraint,

    /// <summary>
    ///     Dependent upon 1 primitive and 1 primitive quantity.  Connects
    ///     a parameter to a primitive so that the primitive may be modified
    ///     parametrically.
    /// </summary>
    OperationalConstraint
}
