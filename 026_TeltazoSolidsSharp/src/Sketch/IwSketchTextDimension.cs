/*
 * Declares an empty type with no state and only a parameterless constructor.
 */
using Teltazo.SolidsSharp.Core;

namespace Teltazo.SolidsSharp.Sketch;

public class IwSketchTextDimension {
    public IwSketchTextDimension() { }
}
