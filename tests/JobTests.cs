/*
 * Runs the example as its own dotnet process for each test, writes the commands to its standard
 * input, closes it and waits, then checks the plugin's log, the scheme snapshot with its backup,
 * and the printed output. xUnit makes a new instance for each test, so root is a new temporary
 * folder each time and no test sees another's files.
 */
using System.Diagnostics;
using StageTourInputMapper;

/// <summary>
/// One test a job of the plugin, each on a fresh BepInEx folder: the example runs as the game with
/// the plugin loaded, takes the commands on its standard input and ends with them.
/// </summary>
public class JobTests
{
    private static readonly string Custom = Path.Combine(AppContext.BaseDirectory, "custom-schemes.json");
    private static readonly string Stock = Path.Combine(AppContext.BaseDirectory, "StockInputActions.json");
    /// <summary>
    /// Each test gets its own root, so the log and snapshot below start absent.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("inputmapper").FullName;

    private string Snapshot => Path.Combine(root, "InputMapper-CustomSchemes.json");
    /// <summary>
    /// The log is read afresh on each access, after the run has ended.
    /// </summary>
    private string Log => File.ReadAllText(Path.Combine(root, "InputMapperDiagnostics.log"));

    /// <summary>
    /// Returns what the game printed.
    /// </summary>
    private string Run(params string[] commands)
    {
        var start = new ProcessStartInfo("dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "example.dll"), root })
            { RedirectStandardInput = true, RedirectStandardOutput = true };
        using var game = Process.Start(start)!;
        // Output is read from the start so the game never blocks on a full output pipe while
        // commands are still being written.
        var output = game.StandardOutput.ReadToEndAsync();
        foreach (var command in commands) game.StandardInput.WriteLine(command);
        // Closing input makes the game's ReadLine return null, so its loop ends once every command
        // has run.
        game.StandardInput.Close();
        Assert.True(game.WaitForExit(60000), "the game did not end");
        return output.Result;
    }

    [Fact]
    public void LoadInstallsEachHookAndLogsTheTargetsTheGameLacks()
    {
        // Even with quit as the only command, one frame runs before it is taken, which is why the
        // callback line is logged.
        Run("quit");

        var log = Log;
        foreach (var line in new[] { "SESSION PID=", "[InputMapper] LOAD EXECUTED", "PERSIST factory import hook installed",
                     "PERSIST editor hook installed OnBindingOperationFinished", "PERSIST editor hook installed OnDisable",
                     "LABEL hook installed: native scheme localization", "LABEL hook installed: device type localization",
                     "LABEL panel hook installed: ControlSchemePanelMenu", "LABEL panel hook failed: MidiControlSchemePanelMenu",
                     "HOOK INSTALLED Void OnAfterInputUpdate()", "CALLBACK input update seen on startup thread" })
            Assert.Contains(line, log);
        // The failed panel hook is logged before the input update hook is installed.
        Assert.True(log.IndexOf("LABEL panel hook failed") < log.IndexOf("HOOK INSTALLED"));
    }

    [Fact]
    public void CaptureSavesTheEditedSchemesKeepsABackupAndSkipsAssetsWithoutCustomSchemes()
    {
        var renamed = Path.Combine(root, "renamed.json");
        File.WriteAllText(renamed, File.ReadAllText(Custom).Replace("Pad3", "Pad4"));

        // The first rebind comes before any map is selected and is skipped; the Custom edit saves
        // Pad2 and Pad3; the Stock asset has no custom schemes and leaves the snapshot alone; the
        // renamed edit saves Pad2 and Pad4 and moves the previous snapshot to the backup.
        Run("settings", "bindings", "rebind", "edit " + Custom, "rebind", "edit " + Stock, "rebind", "edit " + renamed, "back");

        Assert.Contains("PERSIST capture skipped: select a device and action set first", Log);
        Assert.Contains("PERSIST no custom schemes in editor asset; existing snapshot preserved", Log);
        Assert.Equal(new[] { "Pad2", "Pad4" }, SchemeSnapshot.CustomNames(File.ReadAllText(Snapshot)));
        Assert.Equal(new[] { "Pad2", "Pad3" }, SchemeSnapshot.CustomNames(File.ReadAllText(Snapshot + ".bak")));
        // No temporary file is left behind after the saves.
        Assert.False(File.Exists(Snapshot + ".tmp"));
    }

    [Fact]
    public void F11SavesTheOpenBindingsPageOnly()
    {
        // The first F11 comes before the bindings page is open and only logs; the second saves the
        // edited schemes.
        Run("edit " + Custom, "key F11", "settings", "bindings", "key F11");

        Assert.Contains("PERSIST F11: open the native editor first", Log);
        Assert.Equal(new[] { "Pad2", "Pad3" }, SchemeSnapshot.CustomNames(File.ReadAllText(Snapshot)));
    }

    [Fact]
    public void RestartImportsTheCompleteSavedSchemesOnly()
    {
        // The snapshot is in place before the game starts, so the plugin's import at load finds
        // it.
        File.Copy(Custom, Snapshot);

        var shown = Run("show");

        Assert.Contains("PERSIST factory imported: Pad2", Log);
        Assert.Contains("scheme Pad2: Pad2 / Pad2", shown);
        Assert.DoesNotContain("scheme Pad3", shown);

        // Without its Red binding, Pad2 is left out too, and the game's own actions stay.
        File.WriteAllText(Snapshot, File.ReadAllText(Custom).Replace("<XInputController>/buttonEast", ""));
        shown = Run("show");

        Assert.Contains("PERSIST factory: no complete new scheme to import", Log);
        Assert.DoesNotContain("scheme Pad2", shown);
    }

    [Fact]
    public void SchemeLabelsArePlainOnceACaptureNamesThem()
    {
        // Every show prints a Keyboard.Default line, so piece 1 is the first show's schemes and
        // piece 2 the second's.
        var shown = Run("edit " + Custom, "show", "rebind", "show").Split("scheme Keyboard.Default");

        Assert.Contains("scheme Pad2: Input.ControlScheme.Pad2 / Input.ControlScheme.Pad2", shown[1]);
        Assert.Contains("scheme Pad2: Pad2 / Pad2", shown[2]);
        // Keyboard.Default keeps its raw key after the capture.
        Assert.Contains(": Input.ControlScheme.Keyboard.Default / Input.ControlScheme.Keyboard.Default", shown[2]);
    }

    [Fact]
    public void PanelPassesRewriteKnownKeysAndLeaveStockOnes()
    {
        // The two-second wait gives the delayed panel passes time to run; pass 3 is logged within
        // it.
        var shown = Run("edit " + Custom, "rebind", "panel", "wait 2", "show");

        Assert.Contains("labels: Input.ControlScheme.Keyboard.Default | Input.ControlScheme.Gamepad.Controller.Default | Pad2 | Pad3", shown);
        Assert.Contains("LABEL panel corrected: Input.ControlScheme.Pad2 -> Pad2", Log);
        Assert.Contains("LABEL panel ControlSchemePanelMenu pass=0 texts=4 fixed=2 unmappedKeys=2", Log);
        Assert.Contains("LABEL panel ControlSchemePanelMenu pass=3 texts=4 fixed=0 unmappedKeys=2", Log);
    }

    [Fact]
    public void ScansRunAtFiveSecondsAndOnF9ButNotTwiceWithinASecond()
    {
        // The second F9 comes about two frames after the first, well within a second, so only one
        // F9 scan begins; the six-second wait lets the automatic five-second scan run.
        Run("key F9", "key F9", "wait 6");

        var log = Log;
        Assert.Single(log.Split('\n'), line => line.EndsWith("=== SCAN BEGIN F9 ==="));
        Assert.Contains("=== SCAN END automatic 5 s ===", log);
        // The bindings page is inactive here but still counted, as FindObjectsOfTypeAll includes
        // inactive objects.
        Assert.Contains("COUNT BindingsPage=1", log);
        Assert.Contains("TYPE NOT FOUND RebirthClient.Menu.Bindings.BindingsList", log);
    }

    [Fact]
    public void F10OpensTheBindingsPageFromSettingsOnly()
    {
        // The first F10 comes with Settings closed and aborts; the second opens the bindings page;
        // the third finds it already active.
        var shown = Run("key F10", "settings", "key F10", "show", "key F10");

        Assert.Contains("F10 ABORT: open Settings first. No navigation performed.", Log);
        Assert.Contains("F10 native PushPage returned; target active=True", Log);
        Assert.Contains("F10: bindings already active. Use native Back.", Log);
        Assert.Contains("pages: SettingsMenu, BindingsMenu (current)", shown);
    }
}
