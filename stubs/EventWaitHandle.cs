// Stand-in for Windows named events, which .NET has only on Windows. Declared in the global
// namespace, so Program.cs binds to it before System.Threading's. Only what Program.cs calls: a
// manual-reset event shared by name between the processes of one session. A named mutex of the
// same session, which .NET shares between processes here, marks that the event exists while some
// process holds a handle to it; the state is a file that every handle reads and writes.
using System.Runtime.InteropServices;

sealed class EventWaitHandle : IDisposable
{
    readonly Mutex exists;
    readonly string statePath;

    public EventWaitHandle(bool initialState, EventResetMode mode, string name) : this(new Mutex(false, name + ".event", out bool createdNew), name)
    { if (createdNew) Write(initialState); }

    EventWaitHandle(Mutex exists, string name)
    {
        this.exists = exists;
        string dir = Path.Combine(Path.GetTempPath(), ".events", "session" + getsid(0));
        Directory.CreateDirectory(dir);
        statePath = Path.Combine(dir, name.Replace('\\', '_'));
    }

    public static bool TryOpenExisting(string name, out EventWaitHandle result)
    {
        result = null!;
        if (!Mutex.TryOpenExisting(name + ".event", out var m)) return false;
        result = new EventWaitHandle(m, name);
        return true;
    }

    public bool Set() { Write(true); return true; }
    public bool Reset() { Write(false); return true; }
    public bool WaitOne() => WaitOne(Timeout.Infinite);

    /// <summary>Polls the state every 5 ms until it is set or the timeout runs out.</summary>
    public bool WaitOne(int millisecondsTimeout)
    {
        var deadline = Environment.TickCount64 + millisecondsTimeout;
        while (!IsSet())
        {
            if (millisecondsTimeout != Timeout.Infinite && Environment.TickCount64 >= deadline) return false;
            Thread.Sleep(5);
        }
        return true;
    }

    public void Dispose() => exists.Dispose();

    void Write(bool state) => File.WriteAllText(statePath, state ? "1" : "0");
    bool IsSet() { try { return File.ReadAllText(statePath) == "1"; } catch (IOException) { return false; } }

    [DllImport("libc")] static extern int getsid(int pid);
}
