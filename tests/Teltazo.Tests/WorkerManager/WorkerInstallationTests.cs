/*
 * These tests check WorkerInstallation's queue-folder handling against a temporary root that is
 * seeded with a worker-settings.json holding a cache folder and AutoMaxFrames. SaveQueues
 * validates the whole list first: it removes duplicates, caps the count and rejects bad paths. It
 * then writes the settings file under a process.lock in the cache folder, and Queues reads the
 * list back. Each rejection must leave the file byte-for-byte unchanged.
 */
using System.Reflection;
using System.Runtime.Loader;
using System.Text.Json.Nodes;
using PowerSurfacing.WorkerManager;
using Xunit;

namespace Teltazo.Tests.WorkerManager;

/// <summary>
/// 012's queue-folder rules as its net48 build runs them: what Add queue accepts, and what Save
/// queue locations writes to worker-settings.json under the installation root. Each test makes its
/// own root with a local cache folder.
/// </summary>
public sealed class WorkerInstallationTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own root, which Dispose
    /// deletes.
    /// </summary>
    readonly string root = Directory.CreateTempSubdirectory("wm-").FullName;

    // The net48 build binds System.Text.Json 10.0.0.15 (the package's .NET Framework build); here
    // the framework's own 10.0.0.0 serves it, as a binding redirect would.
    static WorkerInstallationTests() => AssemblyLoadContext.Default.Resolving += (context, name) =>
        name.Name == "System.Text.Json" ? context.LoadFromAssemblyName(new AssemblyName(name.Name)) : null;

    /// <summary>
    /// AutoMaxFrames = 26 is seeded so a save can be shown to keep keys it does not own.
    /// </summary>
    public WorkerInstallationTests() =>
        File.WriteAllText(Path.Combine(root, "worker-settings.json"),
            new JsonObject { ["CacheDirectory"] = Path.Combine(root, "cache"), ["AutoMaxFrames"] = 26 }.ToJsonString());

    public void Dispose() => Directory.Delete(root, true);

    /// <summary>
    /// Queue folders are absolute paths under the root.
    /// </summary>
    string Queue(int n) => Path.Combine(root, "queues", "Q" + n);

    [Fact]
    public void SaveWritesQueuesThatTheWindowReadsBack()
    {
        var installation = new WorkerInstallation(root);
        // Case and a trailing separator make no new entry.
        installation.SaveQueues([Queue(1) + Path.DirectorySeparatorChar, Queue(2), Queue(1).ToLowerInvariant()]);

        // Duplicates collapse to the first spelling seen, and the order is kept.
        Assert.Equal([Queue(1), Queue(2)], installation.Queues());
        string text = File.ReadAllText(installation.SettingsPath);
        var saved = JsonNode.Parse(text)!;
        Assert.Equal(Queue(1), saved["QueueDirectory"]!.GetValue<string>());
        Assert.Equal(26, saved["AutoMaxFrames"]!.GetValue<int>());
        // The saved file uses CRLF line endings throughout and ends with one.
        Assert.EndsWith("}\r\n", text);
        Assert.DoesNotContain("\n", text.Replace("\r\n", ""));
        // Saving takes the lock file in the cache folder and leaves no temporary files behind.
        Assert.True(File.Exists(Path.Combine(root, "cache", "process.lock")));
        Assert.Empty(Directory.GetFiles(root, "*.tmp.*"));
    }

    [Fact]
    public void AtMostSixteenQueuesCountedAfterDuplicatesAndNoneIsWrittenBeyond()
    {
        var installation = new WorkerInstallation(root);
        string before = File.ReadAllText(installation.SettingsPath);
        var seventeen = Enumerable.Range(1, 17).Select(Queue).ToArray();

        // Seventeen distinct folders and an empty list are both rejected before anything is
        // written.
        var error = Assert.Throws<ArgumentException>(() => installation.SaveQueues(seventeen));
        Assert.Contains("between 1 and 16", error.Message);
        Assert.Throws<ArgumentException>(() => installation.SaveQueues([]));
        Assert.Equal(before, File.ReadAllText(installation.SettingsPath));

        // Seventeen entries reduce to sixteen once the upper-case Q16 is treated as a duplicate,
        // which is within the limit.
        installation.SaveQueues([.. seventeen.Take(16), Queue(16).ToUpperInvariant()]);
        Assert.Equal(16, installation.Queues().Length);
    }

    [Fact]
    public void OneBadQueueLeavesTheSettingsFileUntouched()
    {
        var installation = new WorkerInstallation(root);
        string before = File.ReadAllText(installation.SettingsPath);

        // One relative path rejects the whole list, so not even the valid Q1 is saved.
        Assert.Throws<ArgumentException>(() => installation.SaveQueues([Queue(1), "queues/relative"]));
        // A disk or share root is no queue folder.
        Assert.Throws<ArgumentException>(() => installation.SaveQueues([Queue(1), Path.GetPathRoot(root)!]));
        Assert.Equal(before, File.ReadAllText(installation.SettingsPath));
        Assert.Empty(installation.Queues());
    }

    [Fact]
    public void SaveFailsWhileAnotherProcessHoldsTheCacheLock()
    {
        var installation = new WorkerInstallation(root);
        Directory.CreateDirectory(Path.Combine(root, "cache"));
        string before = File.ReadAllText(installation.SettingsPath);
        // FileShare.None holds the lock exclusively, so SaveQueues must fail with an IOException
        // and leave the file unchanged.
        using (new FileStream(Path.Combine(root, "cache", "process.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            Assert.ThrowsAny<IOException>(() => installation.SaveQueues([Queue(1)]));
        Assert.Equal(before, File.ReadAllText(installation.SettingsPath));
    }

    [Fact]
    public void SingleQueueKeyIsReadWhenTheListIsEmpty()
    {
        // With an empty QueueDirectories array, Queues falls back to the single QueueDirectory
        // key.
        File.WriteAllText(Path.Combine(root, "worker-settings.json"),
            new JsonObject { ["CacheDirectory"] = root, ["QueueDirectory"] = Queue(3), ["QueueDirectories"] = new JsonArray() }.ToJsonString());
        Assert.Equal([Queue(3)], new WorkerInstallation(root).Queues());
    }
}
