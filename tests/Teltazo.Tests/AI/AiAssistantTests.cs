using System.Linq;
using Teltazo.AIBridge;
using Teltazo.SolidsSharp.Brep;
using Teltazo.SolidsSharp.Core;
using Teltazo.Tests.App;
using Teltazo.VPGATopLevelObjects;
using Xunit;

namespace Teltazo.Tests.AI;

/// <summary>
/// The AI assistant (007) in the main window's open document (MainWindowSession): typed commands
/// through the offline parser (AiCommandTools.RunText).
/// </summary>
[Collection("Main window")]
public sealed class AiAssistantTests(MainWindowSession app)
{
    [Fact]
    public void TypedBoxAndSphereAreMadeWithTheSizesTyped()
    {
        var (box, boxSize, sphereSize) = app.Run(() =>
        {
            TextCommandResult made = AiCommandTools.Default.RunText("create a box 10 by 20 by 30");
            IwVector3d boxExtent = Extent(Made(made));
            return (made, boxExtent, Extent(Made(AiCommandTools.Default.RunText("make a sphere of radius 5"))));
        });

        Assert.True(box.Execution.Success, box.Message);
        // The executor's notes are part of the reply.
        Assert.EndsWith("— Resolved 'height' → ZHeight", box.Message);
        Assert.Equal(6000, boxSize.x * boxSize.y * boxSize.z, 6);
        // The sphere's vertices are its poles.
        Assert.Equal(10, sphereSize.z, 6);
    }

    /// <summary>The brep a typed command made.</summary>
    static IwBrep Made(TextCommandResult result) =>
        Global.OpenContext.GraphicObjContainer.GetChildrenRecursive<VPGARealBrepObject>().Single(item => item.UniqueGUID == result.Execution.ResultObjectId).Brep;

    /// <summary>The size of the box around a brep's vertices.</summary>
    static IwVector3d Extent(IwBrep brep)
    {
        var vertices = new IwTArray<IwVertex>();
        brep.GetVertices(vertices);
        var points = Enumerable.Range(0, vertices.Size).Select(index => vertices[index].Point).ToList();
        return new IwVector3d(points.Max(p => p.x) - points.Min(p => p.x), points.Max(p => p.y) - points.Min(p => p.y), points.Max(p => p.z) - points.Min(p => p.z));
    }
}
