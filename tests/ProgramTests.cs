/*
 * Drives the built program only through its command line and reads back one JSON value and an exit
 * code. It checks argument errors, --probe, --keep starting, reusing and replacing a background
 * holder, --stop, and cleanup of loopbacks left by a dead holder or listed in an older state file.
 * It checks results against the MIDI loopback manager and /proc. Because every test shares one
 * data folder and one service, each test relies on the --stop in Dispose to leave nothing behind.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Windows.Devices.Midi2.Transports.BasicLoopback;
using Xunit;

/// <summary>
/// Runs the built program as a caller does and reads its JSON line and exit code. The program's
/// data folder and the MIDI stand-in's store are in a temporary LocalApplicationData, which the
/// holder inherits. Each test stops what it started.
/// </summary>
public class ProgramTests : IDisposable
{
    /// <summary>
    /// First throws if the test assembly carries no "Program" metadata, so a misbuilt test project
    /// fails before any test runs.
    /// </summary>
    static readonly string Exe = typeof(ProgramTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "Program").Value!;
    static readonly string Data = Directory.CreateTempSubdirectory("laserlive-tests").FullName;
    static readonly string Dir = Path.Combine(Data, "LaserLive");
    /// <summary>
    /// On Linux, .NET takes LocalApplicationData from XDG_DATA_HOME, and started processes inherit
    /// the environment. The static constructor sets it before any Run, so every run writes under
    /// Data.
    /// </summary>
    static ProgramTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);

    /// <summary>
    /// xUnit creates and disposes a new instance for each test, so --stop runs after every test,
    /// even one that failed.
    /// </summary>
    public void Dispose() => Run("--stop");

    static (JsonElement json, int code) Run(params string[] args)
    {
        // Standard output is read to the end before WaitForExit so a full pipe cannot block the
        // child. The whole output is parsed as one JSON document, so the program must print
        // exactly one JSON value, even when it exits with an error code.
        using var p = Process.Start(new ProcessStartInfo(Exe, args) { RedirectStandardOutput = true })!;
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (JsonDocument.Parse(output).RootElement, p.ExitCode);
    }

    /// <summary>
    /// Returns the port ids in the order the program printed them, which is the order of the names
    /// given.
    /// </summary>
    static List<Guid> Ids(JsonElement json) => json.GetProperty("ports").EnumerateArray().Select(p => p.GetProperty("id").GetGuid()).ToList();
    /// <summary>Removal succeeds only for a loopback that the service still has.</summary>
    static bool InService(Guid id) => MidiBasicLoopbackManager.RemoveTransientLoopback(new(id)).Success;
    /// <summary>A zombie counts as ended: init reaps it here only after some seconds.</summary>
    static bool Ended(int pid) { try { return File.ReadAllText($"/proc/{pid}/stat").Split(") ")[1][0] == 'Z'; } catch (IOException) { return true; } }
    /// <summary>
    /// Process.Start and WaitForExit leave a pid whose process has already exited.
    /// </summary>
    static int DeadPid() { using var p = Process.Start("true")!; p.WaitForExit(); return p.Id; }

    [Fact]
    public void ProbeFindsTheServiceAndLoopbackTransport()
    {
        var (json, code) = Run("--probe");
        Assert.Equal(0, code);
        // GetRawText compares the exact text, so the program must print this compact form with no
        // spaces.
        Assert.Equal("""{"ok":true}""", json.GetRawText());
    }

    [Theory]
    [InlineData("use --keep NAME..., --stop or --probe", "--bogus", "A")]
    [InlineData("give 1 to 4 port names", "--keep")]
    [InlineData("give 1 to 4 port names", "--keep", "A", "B", "C", "D", "E")]
    [InlineData("port names must be 1-31 characters: \"\"", "--keep", "   ")]
    [InlineData("port names must be 1-31 characters: \"12345678901234567890123456789012\"", "--keep", "12345678901234567890123456789012")]
    public void ArgumentChecksExitWith2(string error, params string[] args)
    {
        var (json, code) = Run(args);
        Assert.Equal(2, code);
        Assert.False(json.GetProperty("ok").GetBoolean());
        Assert.Equal(error, json.GetProperty("error").GetString());
    }

    [Fact]
    public void KeepStartsTheHolderThenReusesIt()
    {
        var (first, code) = Run("--keep", "A", "B");
        Assert.Equal(0, code);
        Assert.False(first.GetProperty("reused").GetBoolean());
        Assert.Equal(new[] { "A", "B" }, first.GetProperty("ports").EnumerateArray().Select(p => p.GetProperty("name").GetString()));
        Assert.False(Ended(first.GetProperty("pid").GetInt32()));

        var (again, _) = Run("--keep", "A", "B");
        Assert.True(again.GetProperty("reused").GetBoolean());
        Assert.Equal(first.GetProperty("pid").GetInt32(), again.GetProperty("pid").GetInt32());
        // Same pid and same ids show the second run only read the running holder and did not
        // recreate the ports.
        Assert.Equal(Ids(first), Ids(again));
    }

    [Fact]
    public void KeepWithOtherNamesReplacesTheHolder()
    {
        var (old, _) = Run("--keep", "A");
        var (json, code) = Run("--keep", "B");
        Assert.Equal(0, code);
        Assert.False(json.GetProperty("reused").GetBoolean());
        Assert.True(Ended(old.GetProperty("pid").GetInt32()));
        // The old holder's only port must be gone from the service, and the new holder's port must
        // be present.
        Assert.False(InService(Ids(old)[0]));
        Assert.True(InService(Ids(json)[0]));
    }

    [Fact]
    public void NamesWithTheSameUniqueIdBothGetPorts()
    {
        var (json, code) = Run("--keep", "Main Out 1", "Main-Out-1");
        Assert.Equal(0, code);
        var ids = Ids(json);
        // The two names differ only in spaces and hyphens; each must still get its own id, and
        // both must be in the service.
        Assert.Equal(2, ids.Distinct().Count());
        Assert.All(ids, id => Assert.True(InService(id)));
    }

    [Fact]
    public void StopEndsTheHolderAndRemovesItsPorts()
    {
        var (kept, _) = Run("--keep", "A");
        var (json, code) = Run("--stop");
        Assert.Equal(0, code);
        Assert.Equal("""{"ok":true}""", json.GetRawText());
        Assert.True(Ended(kept.GetProperty("pid").GetInt32()));
        Assert.False(InService(Ids(kept)[0]));
        // --stop also deletes the holder's state file.
        Assert.False(File.Exists(Path.Combine(Dir, "ports-holder.json")));
    }

    [Fact]
    public void PortsOfADeadHolderAreRemovedByTheNextRun()
    {
        var (kept, _) = Run("--keep", "A");
        int pid = kept.GetProperty("pid").GetInt32();
        Process.GetProcessById(pid).Kill();
        string state = Path.Combine(Dir, "ports-holder.json");
        // A killed holder can stay a zombie with its pid still present, so the state file's pid is
        // swapped for one that has surely exited. The Replace only matches compact JSON with no
        // space after "pid":.
        File.WriteAllText(state, File.ReadAllText(state).Replace($"\"pid\":{pid}", $"\"pid\":{DeadPid()}"));

        var (json, _) = Run("--keep", "B");
        Assert.False(InService(Ids(kept)[0]));
        Assert.True(InService(Ids(json)[0]));
    }

    [Fact]
    public void IdsInTheOldLayoutFileAreRemoved()
    {
        var created = MidiBasicLoopbackManager.CreateTransientLoopback(new(new() { Name = "Old", UniqueId = "laserlive-old" }));
        string live = Path.Combine(Dir, "ports-live.json");
        Directory.CreateDirectory(Dir);
        // Writes the older layout, a plain JSON array of association ids in ports-live.json, for a
        // loopback the program never created itself.
        File.WriteAllText(live, JsonSerializer.Serialize(new[] { created.CreatedLoopbackEntry.AssociationId }));
        // Another LaserLivePorts process keeps the file, and a holder of an earlier test may still be a zombie.
        SpinWait.SpinUntil(() => Process.GetProcessesByName("LaserLivePorts").Length == 0, 10000);

        Run("--stop");
        Assert.False(InService(created.CreatedLoopbackEntry.AssociationId));
        // --stop must remove the listed loopback and delete the older file, even with no holder
        // running.
        Assert.False(File.Exists(live));
    }
}
