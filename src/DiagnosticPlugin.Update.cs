/*
 * The per-frame half of the plugin: a postfix on InputManager.OnAfterInputUpdate that drives the
 * delayed panel label passes, the automatic scans and the F9, F10 and F11 keys.
 */
namespace StageTourInputMapper;

public sealed partial class DiagnosticPlugin
{
    private const int F9 = 0x78, F10 = 0x79, F11 = 0x7A;

    /// <summary>
    /// Runs after every input update. Off the startup thread it only logs, once. Keys act once per
    /// press and only while the foreground window belongs to this process. An exception is logged
    /// once and never reaches the game.
    /// </summary>
    public static void AfterInputUpdate()
    {
        if (Environment.CurrentManagedThreadId != startupThread)
        {
            if (!wrongThreadLogged) { wrongThreadLogged = true; Write("CALLBACK ignored on thread " + Environment.CurrentManagedThreadId + "; startup thread=" + startupThread); }
            return;
        }
        try
        {
            if (!callbackSeen) { callbackSeen = true; Write("CALLBACK input update seen on startup thread"); }
            var now = Clock.ElapsedMilliseconds;
            ProcessPanelLabels(now);
            if (nextScan < Delays.Length && now >= Delays[nextScan] * 1000L) RunScan("automatic " + Delays[nextScan++] + " s", now);

            var focused = GetWindowThreadProcessId(GetForegroundWindow(), out var process) != 0 && process == Environment.ProcessId;
            // F9 is ignored within a second of the last scan.
            if (Pressed(F9, focused, ref f9Down) && now - lastScan >= 1000) RunScan("F9", now);
            if (Pressed(F10, focused, ref f10Down)) TryOpenBindings();
            if (Pressed(F11, focused, ref f11Down)) SaveActiveEditor();
        }
        catch (Exception exception)
        {
            if (callbackErrorLogged) return;
            callbackErrorLogged = true;
            Write("CALLBACK ERROR " + exception);
        }
    }

    /// <summary>
    /// True only on the frame a key goes down; down keeps the key's state from the last frame.
    /// </summary>
    private static bool Pressed(int key, bool focused, ref bool down)
    {
        var wasDown = down;
        down = focused && (GetAsyncKeyState(key) & 0x8000) != 0;
        return down && !wasDown;
    }

    /// <summary>
    /// Records the start in lastScan; scanning keeps a scan from starting inside another.
    /// </summary>
    private static void RunScan(string reason, long now)
    {
        if (scanning) return;
        scanning = true;
        lastScan = now;
        try { Scan(reason); }
        finally { scanning = false; }
    }
}
