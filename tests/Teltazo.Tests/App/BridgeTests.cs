using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ModelContextProtocol.Protocol;
using PowerSurfacing.Automation;
using PowerSurfacing.Mcp;
using Teltazo.VPGATopLevelObjects;
using Xunit;

namespace Teltazo.Tests.App;

/// <summary>
/// The bridge the app starts for the MCP helper (016): ApplicationLifecycle.Initialize on the main
/// window (MainWindowSession), and 016's own tools sending through 010's client to this process.
/// </summary>
[Collection("Main window")]
public sealed class BridgeTests(MainWindowSession app)
{
    [Fact]
    public void HelperReadsTheOpenDocumentAndAddsABoxOnceAiConnectionIsOn()
    {
        var (document, open, refused, created, breps) = app.Run(async () =>
        {
            var tools = new ModelTools(new BridgeClient(System.Environment.ProcessId));
            int before = Global.OpenContext.GraphicObjContainer.GetChildrenRecursive<VPGABrepObject>().Count();
            bool saved = Global.PlatformSettings.McpEnabled;
            try
            {
                Global.PlatformSettings.McpEnabled = false;
                BridgeResponse read = Response(await tools.GetDocument(CancellationToken.None));
                Assert.True(read.Success, read.Message);
                JsonElement context = read.Data;
                Task<CallToolResult> Box() => tools.CreatePrimitive("brep.create_box",
                    JsonSerializer.SerializeToElement(new { XLength = 10, YWidth = 20, ZHeight = 30 }),
                    context.GetProperty("sessionId").GetString(), context.GetProperty("documentId").GetString(),
                    context.GetProperty("partId").GetString(), context.GetProperty("stateToken").GetString(),
                    System.Guid.NewGuid().ToString("D"), CancellationToken.None);
                BridgeResponse off = Response(await Box());
                // The AI Connection checkbox sets the setting through its binding.
                Global.PlatformSettings.McpEnabled = true;
                BridgeResponse made = Response(await Box());
                int after = Global.OpenContext.GraphicObjContainer.GetChildrenRecursive<VPGABrepObject>().Count();
                return (read, Global.OpenContext.UniqueGUID, off, made, after - before);
            }
            finally
            {
                Global.PlatformSettings.McpEnabled = saved;
            }
        });

        // get_document describes the window's open document: read-only while AI Connection is off.
        Assert.Equal(System.Environment.ProcessId, document.Data.GetProperty("processId").GetInt32());
        Assert.False(document.Data.GetProperty("editingEnabled").GetBoolean());
        Assert.True(document.Data.GetProperty("modelEditIdle").GetBoolean());
        Assert.Equal(open, document.Data.GetProperty("documentId").GetGuid());
        Assert.False(string.IsNullOrEmpty(document.Data.GetProperty("partId").GetString()));
        Assert.Equal("read_only", refused.ErrorCode);
        // With it on, the same context creates the box in the open document.
        Assert.True(created.Success, created.Message);
        Assert.Equal("brep.create_box", created.Data.GetProperty("commandId").GetString());
        Assert.Equal(20, created.Data.GetProperty("parameters").GetProperty("YWidth").GetDouble());
        Assert.Equal(1, breps);
    }

    static BridgeResponse Response(CallToolResult result)
        => JsonSerializer.Deserialize<BridgeResponse>(((TextContentBlock)result.Content[0]).Text, BridgeWire.Json);
}
