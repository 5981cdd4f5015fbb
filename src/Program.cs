using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Windows.Devices.Midi2;

// LaserLivePorts - creates 1-4 nonpersistent Windows MIDI Services loopback ports,
// owned by a detached holder process.
//   LaserLivePorts.exe --probe          -> {"ok":true} or {"ok":false,"error":"..."}
//   LaserLivePorts.exe --keep NAME...   -> start the holder (idempotent), print {"ok":...,"ports":[{"name":"..","id":"guid"}],"pid":N,"reused":bool}
//   LaserLivePorts.exe --stop           -> stop the holder and remove the ports, print {"ok":true}
//   NAME: 1-31 characters.
// Closing LaserLive doesn't touch the holder; the ports exist only while the holder
// runs (no persistence).
static class Program
{
    const int MaxNameLength = 31;
    /// <summary>
    /// "Local\\" names are per session. The mutex marks a running holder, Ready goes from the
    /// holder to the caller, and Stop goes from the caller to the holder.
    /// </summary>
    const string MutexName = "Local\\LaserLivePorts.Holder";
    const string ReadyName = "Local\\LaserLivePorts.Ready";
    const string StopName = "Local\\LaserLivePorts.Stop";

    static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LaserLive");
    static readonly string StatePath = Path.Combine(Dir, "ports-holder.json");
    static readonly string OldLivePath = Path.Combine(Dir, "ports-live.json");

    /// <summary>
    /// Lowercase property names make the printed JSON keys come out as name, id, pid, ok and error.
    /// </summary>
    sealed class Port { public string name { get; set; } = ""; public string id { get; set; } = ""; }
    sealed class State
    {
        public int pid { get; set; }
        public bool ok { get; set; }
        public string? error { get; set; }
        public List<Port> ports { get; set; } = new();
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct STARTUPINFO { public int cb; public string? lpReserved, lpDesktop, lpTitle; public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags; public short wShowWindow, cbReserved2; public nint lpReserved2, hStdInput, hStdOutput, hStdError; }
    [StructLayout(LayoutKind.Sequential)]
    struct PROCESS_INFORMATION { public nint hProcess, hThread; public int dwProcessId, dwThreadId; }
    // The holder must outlive the caller: first try to break away from the caller's job,
    // then retry without breakaway in case the job doesn't allow it.
    const uint CREATE_NO_WINDOW = 0x08000000, CREATE_NEW_PROCESS_GROUP = 0x00000200, CREATE_BREAKAWAY_FROM_JOB = 0x01000000;
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool CreateProcessW(string app, StringBuilder cmd, nint pa, nint ta, bool inherit, uint flags, nint env, string? cwd, ref STARTUPINFO si, out PROCESS_INFORMATION pi);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(nint h);

    static int Main(string[] args)
    {
        string? pr = Probe();
        string verb = args.Length > 0 ? args[0] : "";
        if (verb == "--probe")
        {
            Say(pr == null ? new { ok = true } : new { ok = false, error = pr });
            return pr == null ? 0 : 1;
        }
        // --stop runs even when the probe failed, and the failed removals are ignored.
        if (verb == "--stop") return StopHolder();
        if (pr != null) { Say(new { ok = false, error = pr }); return 1; }

        var names = new List<string>();
        // Names are trimmed before the length check, so a name of only spaces counts as empty and
        // is rejected.
        for (int i = 1; i < args.Length; i++) names.Add(args[i].Trim());
        if (verb != "--keep" && verb != "--hold") { Say(new { ok = false, error = "use --keep NAME..., --stop or --probe" }); return 2; }
        if (names.Count < 1 || names.Count > 4) { Say(new { ok = false, error = "give 1 to 4 port names" }); return 2; }
        foreach (var n in names)
            if (n.Length == 0 || n.Length > MaxNameLength)
            { Say(new { ok = false, error = $"port names must be 1-{MaxNameLength} characters: \"{n}\"" }); return 2; }

        return verb == "--keep" ? Keep(names) : Hold(names);
    }

    static void Say(object o) { Console.Out.WriteLine(JsonSerializer.Serialize(o)); Console.Out.Flush(); }

    // Start the holder if it isn't running (waits until its ports are created and
    // reports the endpoint IDs), then print the port list.
    static int Keep(List<string> names)
    {
        var st = ReadState();
        // Every check must pass before reuse. A live pid alone could be an unrelated process that
        // got the same number, so the mutex must also exist. The names must match in the same
        // order.
        if (st != null && st.ok && Alive(st.pid) && SameNames(st, names) && HolderRunning())
        { Say(new { ok = true, ports = st.ports, pid = st.pid, reused = true }); return 0; }

        if (HolderRunning()) StopHolder(quiet: true);

        RemoveLeftovers(st);

        // Run the holder from a copy of this program's folder.
        using var ready = new EventWaitHandle(false, EventResetMode.ManualReset, ReadyName);
        // The named event can outlive an earlier run while another handle is open, and a
        // manual-reset event stays set. Clearing it first stops the wait below from returning
        // before this holder has signalled.
        ready.Reset();
        int pid;
        try { pid = StartDetached(HolderCopy(), "--hold " + string.Join(" ", names.ConvertAll(Quote))); }
        catch (Exception ex) { Say(new { ok = false, error = "could not start the port holder: " + ex.Message }); return 1; }

        // Waits up to 10 s in 100 ms steps. Between steps it checks whether the holder has already
        // exited.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!ready.WaitOne(100))
        {
            // A failing holder writes its error to the state file before it signals and exits, so
            // the error can still be read here.
            if (!Alive(pid)) { var est = ReadState(); Say(new { ok = false, error = est?.error ?? "the port holder stopped before making the ports" }); return 1; }
            if (DateTime.UtcNow > deadline) { Say(new { ok = false, error = "the port holder did not answer" }); return 1; }
        }
        var s = ReadState();
        if (s == null || !s.ok) { Say(new { ok = false, error = s?.error ?? "the port holder failed" }); return 1; }
        Say(new { ok = true, ports = s.ports, pid = s.pid, reused = false });
        return 0;
    }

    // Copies this program's folder to holder/ (only changed files), so the installed
    // files are not held open by the holder. Falls back to the installed exe if the
    // copy can't be made.
    static string HolderCopy()
    {
        try
        {
            var src = Path.GetDirectoryName(Environment.ProcessPath)!;
            string dst = Path.Combine(Dir, "holder");
            Directory.CreateDirectory(dst);
            foreach (var f in Directory.GetFiles(src))
            {
                string target = Path.Combine(dst, Path.GetFileName(f));
                var a = new FileInfo(f);
                var b = new FileInfo(target);
                if (b.Exists && a.Length == b.Length && a.LastWriteTimeUtc == b.LastWriteTimeUtc) continue;
                File.Copy(f, target, true);
                File.SetLastWriteTimeUtc(target, a.LastWriteTimeUtc);
            }
            return Path.Combine(dst, Path.GetFileName(Environment.ProcessPath)!);
        }
        catch { return Environment.ProcessPath!; }
    }

    static bool SameNames(State st, List<string> names)
    {
        if (st.ports.Count != names.Count) return false;
        for (int i = 0; i < names.Count; i++) if (st.ports[i].name != names[i]) return false;
        return true;
    }

    /// <summary>
    /// Each double quote and the backslashes before it are escaped, and trailing backslashes are
    /// doubled, so that each name reaches the holder unchanged as a single argument.
    /// </summary>
    static string Quote(string s) => "\"" + Regex.Replace(Regex.Replace(s, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"";

    static bool HolderRunning()
    {
        if (!Mutex.TryOpenExisting(MutexName, out var m)) return false;
        m.Dispose(); return true;
    }

    static bool Alive(int pid)
    {
        if (pid <= 0) return false;
        // A pid that can't be opened counts as not running.
        try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
        catch { return false; }
    }

    // The holder itself: create the ports, report their IDs, then keep them alive
    // until a stop event (or process exit) removes them.
    static int Hold(List<string> names)
    {
        // The holder keeps this mutex for its whole life, and HolderRunning detects it by name. A
        // second holder exits at once with 3 and does not touch the existing ports.
        using var mutex = new Mutex(true, MutexName, out bool first);
        if (!first) return 3;

        using var stop = new EventWaitHandle(false, EventResetMode.ManualReset, StopName);
        // A stop event left set by an earlier run would end the hold as soon as the ports are
        // made, so it is cleared first.
        stop.Reset();

        var made = new List<(string name, Guid id)>();
        void RemoveMade()
        { foreach (var m in made) Remove(m.id); made.Clear(); }

        // Ports are created in order. If any one fails, the ports made so far are removed, so a
        // failed start leaves no ports behind.
        try
        {
            foreach (var n in names) made.Add((n, Create(n)));
        }
        catch (Exception ex) { RemoveMade(); WriteState(new State { pid = Environment.ProcessId, ok = false, error = ex.Message }); SignalReady(); return 1; }

        WriteState(new State { pid = Environment.ProcessId, ok = true, ports = made.ConvertAll(p => new Port { name = p.name, id = p.id.ToString() }) });
        SignalReady();

        // This is registered only after every port is made. RemoveMade clears the list, so a
        // second call removes nothing. A killed holder runs no exit handlers, and RemoveLeftovers
        // then uses the state file.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => RemoveMade();
        stop.WaitOne();
        RemoveMade();
        // The state file is deleted only after a clean stop. A killed holder leaves it behind, and
        // its dead pid marks its ports for removal.
        try { File.Delete(StatePath); } catch { }
        return 0;
    }

    /// <summary>
    /// Only an event that already exists is set. If the caller is gone, nothing happens.
    /// </summary>
    static void SignalReady() { try { if (EventWaitHandle.TryOpenExisting(ReadyName, out var h)) { h.Set(); h.Dispose(); } } catch { } }

    static int StopHolder(bool quiet = false)
    {
        var st = ReadState();
        try { if (EventWaitHandle.TryOpenExisting(StopName, out var h)) { h.Set(); h.Dispose(); } } catch { }
        if (st != null)
        {
            var deadline = DateTime.UtcNow.AddSeconds(3);
            while (Alive(st.pid) && DateTime.UtcNow < deadline) Thread.Sleep(50);
            if (Alive(st.pid)) { try { using var p = Process.GetProcessById(st.pid); p.Kill(); p.WaitForExit(3000); } catch { } }
        }
        // State is read again after the stop. A holder that stopped cleanly has already deleted
        // the file. A killed holder's file now names a dead pid, so its ports are removed.
        RemoveLeftovers(ReadState());
        if (!quiet) Say(new { ok = true });
        return 0;
    }

    // Remove the ports and the state file a holder that is no longer running left
    // behind, and the ports listed in the old-layout live file unless another instance
    // is still running.
    static void RemoveLeftovers(State? st)
    {
        try
        {
            // Only a dead holder's ports are removed. A live holder's ports stay.
            if (st != null && !Alive(st.pid))
            {
                foreach (var p in st.ports)
                    if (Guid.TryParse(p.id, out var id)) Remove(id);
                File.Delete(StatePath);
            }
            if (File.Exists(OldLivePath))
            {
                // The old-layout file is handled only when no other LaserLivePorts process runs
                // besides the holder and this one. If that can't be determined, the file is kept.
                if (!OtherHelperRunning(st?.pid ?? 0))
                {
                    var ids = JsonSerializer.Deserialize<List<Guid>>(File.ReadAllText(OldLivePath));
                    foreach (var id in ids ?? new List<Guid>()) Remove(id);
                    File.Delete(OldLivePath);
                }
            }
        }
        catch { }
    }

    // Another LaserLivePorts that is neither the holder nor this run is still running.
    static bool OtherHelperRunning(int holderPid)
    {
        try
        {
            foreach (var p in Process.GetProcessesByName("LaserLivePorts"))
                using (p)
                    if (p.Id != Environment.ProcessId && p.Id != holderPid) return true;
            return false;
        }
        catch { return true; }   // can't tell -> assume yes
    }

    /// <summary>
    /// Any read or parse error is treated as if there were no state.
    /// </summary>
    static State? ReadState() { try { return File.Exists(StatePath) ? JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath)) : null; } catch { return null; } }
    /// <summary>
    /// Writing to a .part file and then moving it over the state file means a reader never parses a
    /// half-written file.
    /// </summary>
    static void WriteState(State s) { try { Directory.CreateDirectory(Dir); File.WriteAllText(StatePath + ".part", JsonSerializer.Serialize(s)); File.Move(StatePath + ".part", StatePath, true); } catch { } }

    static string? Probe()
    {
        try
        {
            if (!MidiApi.EnsureServiceAvailable()) return "The Windows MIDI service could not be started.";
            if (!Windows.Devices.Midi2.Transports.BasicLoopback.MidiBasicLoopbackManager.IsTransportAvailable)
                return "The Windows MIDI Services loopback transport is not installed.";
            return null;
        }
        catch (Exception ex) { return "Windows MIDI Services is not available (" + ex.GetType().Name + ")."; }
    }

    static bool Remove(Guid id)
    {
        try { return Windows.Devices.Midi2.Transports.BasicLoopback.MidiBasicLoopbackManager.RemoveTransientLoopback(new(id)).Success; } catch { return false; }
    }

    static int StartDetached(string exe, string args)
    {
        // The first attempt breaks away from the caller's job. The second runs without breakaway
        // for jobs that refuse it.
        foreach (uint flags in new[] { CREATE_NO_WINDOW | CREATE_NEW_PROCESS_GROUP | CREATE_BREAKAWAY_FROM_JOB, CREATE_NO_WINDOW | CREATE_NEW_PROCESS_GROUP })
        {
            var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>() };
            // CreateProcessW may write into the command buffer, so it must be mutable. The quoted
            // exe path becomes the first argument.
            var cmd = new StringBuilder("\"" + exe + "\" " + args);
            if (CreateProcessW(exe, cmd, 0, 0, false, flags, 0, Path.GetDirectoryName(exe), ref si, out var pi))
            { CloseHandle(pi.hThread); CloseHandle(pi.hProcess); return pi.dwProcessId; }
        }
        throw new InvalidOperationException("CreateProcess failed (" + Marshal.GetLastWin32Error() + ")");
    }

    static Guid Create(string name)
    {
        // Only lowercased letters and digits are kept, so "Main Out 1" becomes
        // "laserlive-mainout1". "Main-Out-1" maps to the same ID.
        string baseId = "laserlive-" + new string(name.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        // First try the stable ID, then one with a random suffix if that fails.
        foreach (var candidate in new[] { baseId, baseId + "-" + Guid.NewGuid().ToString("N")[..8] })
        {
            var resp = Windows.Devices.Midi2.Transports.BasicLoopback.MidiBasicLoopbackManager.CreateTransientLoopback(
                new(new() { Name = name, Description = "Virtual port created by LaserLive", UniqueId = candidate }));
            if (resp.Success) return resp.CreatedLoopbackEntry.AssociationId;
            // Only a failure on the stable ID is retried. The second candidate adds 8 random hex
            // digits, for example "laserlive-mainout1-" followed by them.
            if (candidate == baseId) continue;
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(resp.ErrorMessage) ? "Windows MIDI Services refused to create the port." : resp.ErrorMessage);
        }
        throw new InvalidOperationException("Windows MIDI Services refused to create the port.");
    }
}
