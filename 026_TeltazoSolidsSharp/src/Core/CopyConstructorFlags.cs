namespace Teltazo.SolidsSharp.Core;

//  "Monostate enumeration to specify which class variables are copied by the
//   object copy constructor";
[Flags]
[PersistedEnum("psiw.solidsharp.core.copyconstructorflags")]
public enum CopyConstructorFlags
{
    /// <summary>
    ///     Just sets pointers to nullptr.
    /// </summary>
    None = 0,

    /// <summary>
    ///     Copies the children of the original object and sets correct parentage of the copies to the children in the new
    ///     object.
    /// </summary>
    Children = 1 << 0,

    /// <summary>
    ///     Copies the parameters into the new object, and sets the references in the new object to the input parameters in the
    ///     new object.
    /// </summary>
    Inputs = 1 << 1,

    /// <summary>
    ///     Copies the parameters into the new object, and sets the references in the new object to the output parameters in
    ///     the new object.
    /// </summary>
    Outputs = 3,

    /// <summary>
    ///     Copies all of an objects children and copies the parameters to the children, and sets the parameter references in
    ///     the copies of the children to the input parameters of the copies.
    /// </summary>
    DeepCopyOneLevel = 4,

    /// <summary>
    ///     Copies the parameters into the new object, and sets references in the new object to the output parameters in the
    ///     new object..
    /// </summary>
    DeepCopyAllLevels = 5
}
