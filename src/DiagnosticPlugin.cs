/*
 * Restores player-made control schemes across restarts, shows their plain names in menus, and logs
 * diagnostics of the bindings menu. When the bindings page finishes a rebind or is disabled, the
 * editor's input asset JSON is written to a snapshot file. When the game later creates its player
 * actions, that snapshot is merged in and the actions are rebuilt only if every imported scheme
 * survives the rebuild. Label postfixes and a delayed panel pass replace raw scheme keys with
 * names held in a shared, locked set. Diagnostic scans and a guarded F10 push into the bindings
 * page report through Write. Every hook returns early unless it runs on the thread that ran Load.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace StageTourInputMapper;

[BepInPlugin(PluginId, "Stage Tour Input Mapper Diagnostic", "0.6.2")]
public sealed partial class DiagnosticPlugin : BasePlugin
{
    /// <summary>
    /// Used as the Harmony ID of the input update patch and as the base of the persistence ID; the
    /// label and panel hooks use separate IDs built from the same text.
    /// </summary>
    public const string PluginId = "local.stagetour.inputmapdiagnostic";
    /// <summary>
    /// Full name of the bindings page type in RebirthClient.Scenes, used by the persistence hooks,
    /// the F11 save, the F10 navigation and scans.
    /// </summary>
    private const string BindingsPageType = "RebirthClient.Menu.Bindings.BindingsPage";
    /// <summary>
    /// Text starting with this prefix is followed by a scheme name; "Input.ControlScheme.Pad2"
    /// becomes "Pad2" only when Pad2 is a known custom name.
    /// </summary>
    private const string SchemeKeyPrefix = "Input.ControlScheme.";
    private static ManualLogSource logger;
    private static string logPath = "";
    /// <summary>
    /// Managed thread ID recorded in Load; the hooks and the panel queue do nothing when called
    /// from any other thread.
    /// </summary>
    private static int startupThread;
    private static long lastScan = -1000L;
    /// <summary>
    /// Started in Load; panel label due times are measured in this clock's milliseconds.
    /// </summary>
    private static readonly Stopwatch Clock = new();
    /// <summary>
    /// These values match the automatic scan times announced in the install log line.
    /// </summary>
    private static readonly int[] Delays = { 5, 15, 45 };
    /// <summary>
    /// Property names read from each loaded bindings page during a detailed scan; a name the type
    /// lacks is logged as missing rather than failing the scan.
    /// </summary>
    private static readonly string[] Dependencies =
    {
        "_page", "_dialogManager", "_bindingsList", "_deviceEntryPrefab",
        "_currentDevice", "_currentScheme", "_currentMap",
        "_devicePromptDialog", "_deviceSelectionDialog", "_rebindDialog",
        "SelectedDevice", "SelectedActionMap"
    };
    /// <summary>
    /// Ordinal set of custom scheme names, filled from the snapshot at startup and on each editor
    /// capture and never cleared. It is locked on every access because the localization postfixes
    /// have no thread check.
    /// </summary>
    private static readonly HashSet<string> CustomLabels = new(StringComparer.Ordinal);
    /// <summary>
    /// Win32 imports for polling key state and finding the process that owns the foreground window.
    /// </summary>
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    static bool callbackSeen, wrongThreadLogged, f9Down, f10Down, f11Down, scanning, callbackErrorLogged;
    static int nextScan;

    /// <summary>
    /// Logger, log path, thread ID and clock are set before any Write or hook runs. All hooks share
    /// one try block, so if the OnAfterInputUpdate lookup fails, no persistence or label hook is
    /// installed.
    /// </summary>
    public override void Load()
    {
        logger = Log;
        logPath = Path.Combine(Paths.BepInExRootPath, "InputMapperDiagnostics.log");
        startupThread = Environment.CurrentManagedThreadId;
        Clock.Start();
        Write($"SESSION PID={Environment.ProcessId}; v0.6.2; startup thread={startupThread}");
        Write("[InputMapper] LOAD EXECUTED");
        try
        {
            // GetType with throwOnError true sends a missing type to the catch instead of
            // returning null.
            var common = Assembly.Load("RebirthClient.Common");
            var type = common.GetType("RebirthClient.Common.Input.InputManager", true);
            // Only the public, parameterless instance overload is accepted; any other shape throws
            // before patching.
            var method = type.GetMethod("OnAfterInputUpdate",
                BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null)
                ?? throw new MissingMethodException(type.FullName, "OnAfterInputUpdate()");
            if (method.ReturnType != typeof(void)) throw new InvalidOperationException("Unexpected input update return type.");

            new Harmony(PluginId).Patch(method,
                postfix: new HarmonyMethod(typeof(DiagnosticPlugin), nameof(AfterInputUpdate)));
            // Each installer catches its own failures, so a hook that cannot be found does not
            // stop the installers after it.
            InstallPersistenceHooks(type.Assembly);
            InstallLabelHooks(type.Assembly);
            InstallPanelLabelHooks(type.Assembly);
            Write("HOOK INSTALLED " + method + "; automatic scans at 5, 15, 45 s; F9 to rescan; F10 in Settings to try native navigation");
        }
        catch (Exception exception)
        {
            Write("HOOK FAILED " + exception);
        }
    }

    /// <summary>
    /// Names are only added, so a scheme removed in the editor keeps its plain label until the next
    /// restart.
    /// </summary>
    private static void UpdateLabels(string json)
    {
        var names = SchemeSnapshot.CustomNames(json);
        lock (CustomLabels)
        {
            foreach (var name in names) CustomLabels.Add(name);
        }
    }

    private static void InstallLabelHooks(Assembly common)
    {
        try
        {
            // Loads names from the last saved snapshot so labels are plain before any editor
            // capture; a read failure is logged and the hooks below still install.
            if (File.Exists(SnapshotPath)) UpdateLabels(File.ReadAllText(SnapshotPath));
        }
        catch (Exception exception) { Write("LABEL snapshot read failed: " + exception.Message); }

        var harmony = new Harmony("local.stagetour.inputmapdiagnostic.labels");
        try
        {
            var inputSystem = Assembly.Load("Unity.InputSystem");
            var controlSchemeType = inputSystem.GetType("UnityEngine.InputSystem.InputControlScheme", true);
            var extensions = common.GetType("RebirthClient.Common.Input.InputActionExtensions", true);
            // The overload is chosen by its InputControlScheme parameter type; a missing method or
            // a non-string return throws into the catch.
            var method = extensions.GetMethod("GetLocalizedName", BindingFlags.Public | BindingFlags.Static,
                null, new[] { controlSchemeType }, null);
            if (method == null || method.ReturnType != typeof(string)) throw new MissingMethodException("GetLocalizedName(InputControlScheme)");
            harmony.Patch(method, postfix: new HarmonyMethod(typeof(DiagnosticPlugin), nameof(CleanSchemeLabel)));
            Write("LABEL hook installed: native scheme localization");
        }
        catch (Exception exception) { Write("LABEL scheme hook failed: " + exception); }

        try
        {
            var scenes = Assembly.Load("RebirthClient.Scenes");
            // Device type names get the same postfix, since CleanSchemeLabel only looks at the
            // returned string and not at the argument.
            var tab = scenes.GetType("RebirthClient.InputDeviceSelectTab", true);
            var method = tab.GetMethod("GetLocalizedDeviceTypeName", BindingFlags.Public | BindingFlags.Static,
                null, new[] { typeof(string) }, null);
            if (method == null || method.ReturnType != typeof(string)) throw new MissingMethodException("GetLocalizedDeviceTypeName(string)");
            harmony.Patch(method, postfix: new HarmonyMethod(typeof(DiagnosticPlugin), nameof(CleanSchemeLabel)));
            Write("LABEL hook installed: device type localization");
        }
        catch (Exception exception) { Write("LABEL device type hook failed: " + exception); }
    }

    /// <summary>
    /// Harmony passes the patched method's return value by reference through the __result name.
    /// Null text, text without the prefix, and names not in CustomLabels keep their localized form,
    /// so built-in schemes are left alone.
    /// </summary>
    public static void CleanSchemeLabel(ref string __result)
    {
        if (__result == null || !__result.StartsWith(SchemeKeyPrefix, StringComparison.Ordinal)) return;
        var name = __result[SchemeKeyPrefix.Length..];
        lock (CustomLabels)
        {
            if (CustomLabels.Contains(name)) __result = name;
        }
    }

    /// <summary>
    /// Reflected GetComponentsInChildren taking an interop type and a bool; its component array
    /// must be rewrapped per type to reach the text property.
    /// </summary>
    private static MethodInfo panelGetChildren;
    private static bool panelLabelErrorLogged;
    /// <summary>
    /// One queued panel: Due is a Clock time in milliseconds and Pass counts completed passes from
    /// 0 up to 4.
    /// </summary>
    private sealed class PanelLabelWork { public Component Panel; public long Due; public int Pass; }
    /// <summary>
    /// Keyed by instance ID, so another refresh of the same panel replaces its pending work and
    /// restarts it at pass 0.
    /// </summary>
    private static readonly Dictionary<int, PanelLabelWork> PendingPanelLabels = new();
    /// <summary>
    /// Text component types that passed verification; only these are searched on panels.
    /// </summary>
    private static readonly List<Type> PanelTextTypes = new();

    private static void InstallPanelLabelHooks(Assembly common)
    {
        try
        {
            // Known signature: UnityEngine.GameObject.GetComponentsInChildren(Il2CppSystem.Type, bool).
            panelGetChildren = typeof(GameObject).GetMethod("GetComponentsInChildren", BindingFlags.Public | BindingFlags.Instance, null,
                new[] { typeof(Il2CppSystem.Type), typeof(bool) }, null);
            if (panelGetChildren == null || panelGetChildren.ReturnType != typeof(Il2CppReferenceArray<Component>))
                throw new MissingMethodException("GameObject.GetComponentsInChildren(Type, bool)");

            // A candidate is kept only if it is a Component, has a readable and writable string
            // text property, and has the IntPtr constructor used to rewrap native pointers. An
            // unavailable type is logged and skipped.
            foreach (var (assemblyName, typeName) in new[] { ("Unity.TextMeshPro", "TMPro.TextMeshProUGUI"),
                                         ("Unity.TextMeshPro", "TMPro.TextMeshPro"),
                                         ("UnityEngine.UI", "UnityEngine.UI.Text") })
            {
                try
                {
                    var type = Assembly.Load(assemblyName).GetType(typeName, true);
                    var property = type.GetProperty("text", BindingFlags.Instance | BindingFlags.Public);
                    if (typeof(Component).IsAssignableFrom(type) && property != null && property.PropertyType == typeof(string) &&
                        property.CanRead && property.CanWrite && type.GetConstructor(new[] { typeof(IntPtr) }) != null)
                    {
                        PanelTextTypes.Add(type);
                        Write("LABEL text wrapper verified: " + type.FullName);
                    }
                }
                catch (Exception exception) { Write("LABEL optional text wrapper unavailable: " + typeName + " " + exception.Message); }
            }
            // With no usable text type this throws into the outer catch, so no panel refresh is
            // patched.
            if (PanelTextTypes.Count == 0) throw new InvalidOperationException("No supported text wrapper");

            var harmony = new Harmony("local.stagetour.inputmapdiagnostic.panellabels");
            foreach (var panelName in new[] { "ControlSchemePanelMenu", "MidiControlSchemePanelMenu", "MidiSettingsPanelMenu", "ControllerSettingsPanelMenu" })
            {
                try
                {
                    var type = common.GetType("RebirthClient.Common.Menu.PlayerPanels." + panelName, true);
                    // DeclaredOnly restricts this to an OnRefresh the panel type declares itself;
                    // a panel without one is logged and skipped.
                    var refresh = type.GetMethod("OnRefresh", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (refresh == null || refresh.ReturnType != typeof(void)) { Write("LABEL no declared refresh on " + panelName); continue; }
                    harmony.Patch(refresh, postfix: new HarmonyMethod(typeof(DiagnosticPlugin), nameof(QueuePanelLabels)));
                    Write("LABEL panel hook installed: " + panelName);
                }
                catch (Exception exception) { Write("LABEL panel hook failed: " + panelName + " " + exception.Message); }
            }
        }
        catch (Exception exception) { Write("LABEL panel fallback unavailable: " + exception); }
    }

    /// <summary>
    /// Runs after a panel refresh but only queues work, with Due set to now so the first pass
    /// happens on the next ProcessPanelLabels call. Errors are reported once and never reach the
    /// panel.
    /// </summary>
    public static void QueuePanelLabels(object __instance)
    {
        if (Environment.CurrentManagedThreadId != startupThread) return;
        try
        {
            // The second test uses Unity's overloaded null check, so a destroyed panel is not
            // queued.
            if (__instance is not Component component || component == null) return;
            PendingPanelLabels[component.GetInstanceID()] = new PanelLabelWork { Panel = component, Due = Clock.ElapsedMilliseconds, Pass = 0 };
        }
        catch (Exception exception) { ReportPanelLabelError(exception); }
    }

    /// <summary>
    /// Runs four passes per queued panel. Queued at t=0, pass 0 runs at the first call; pass 1 is
    /// due 150 ms later, pass 2 450 ms after that, and pass 3 1000 ms after that, after which the
    /// entry is removed. Panels that are inactive still use up passes without being cleaned.
    /// </summary>
    private static void ProcessPanelLabels(long now)
    {
        if (PendingPanelLabels.Count == 0) return;
        // Iterates over a copy of the keys because entries are removed inside the loop.
        foreach (var key in new List<int>(PendingPanelLabels.Keys))
        {
            if (!PendingPanelLabels.TryGetValue(key, out var work) || now < work.Due) continue;
            // Any exception drops that panel from the queue and is reported through the once-only
            // error log.
            try
            {
                // A destroyed panel or game object removes its entry without counting a pass.
                if (work.Panel == null || work.Panel.gameObject == null) { PendingPanelLabels.Remove(key); continue; }
                if (work.Panel.gameObject.activeInHierarchy) CleanVisiblePanelLabels(work.Panel, work.Pass);
                work.Pass++;
                if (work.Pass >= 4) PendingPanelLabels.Remove(key);
                else work.Due = now + (work.Pass == 1 ? 150 : work.Pass == 2 ? 450 : 1000);
            }
            catch (Exception exception) { PendingPanelLabels.Remove(key); ReportPanelLabelError(exception); }
        }
    }

    /// <summary>
    /// For each verified text type, the panel's active child texts are fetched, rewrapped as that
    /// type, and any prefixed value is passed through CleanSchemeLabel. A value that comes back
    /// unchanged counts as an unmapped key and is left as it is.
    /// </summary>
    private static void CleanVisiblePanelLabels(Component panel, int pass)
    {
        var visible = 0; var fixedLabels = 0; var inspectedUnknown = 0;
        foreach (var type in PanelTextTypes)
        {
            // The false argument leaves out inactive children.
            var array = panelGetChildren.Invoke(panel.gameObject, new object[] { Il2CppType.From(type), false }) as Il2CppReferenceArray<Component>;
            if (array == null) continue;
            var constructor = type.GetConstructor(new[] { typeof(IntPtr) });
            var property = type.GetProperty("text", BindingFlags.Instance | BindingFlags.Public);
            for (var index = 0; index < array.Length; index++)
            {
                var child = array[index];
                if (child == null || child.gameObject == null || !child.gameObject.activeInHierarchy) continue;
                // The returned elements are plain Components, so each native pointer is rewrapped
                // as the verified type before its text property is read or set.
                var typed = constructor.Invoke(new object[] { child.Pointer }) as Component;
                if (typed == null) continue;
                visible++;
                var value = property.GetValue(typed) as string;
                if (value != null && value.StartsWith(SchemeKeyPrefix, StringComparison.Ordinal))
                {
                    var cleaned = value;
                    CleanSchemeLabel(ref cleaned);
                    if (cleaned == value) { inspectedUnknown++; continue; }
                    property.SetValue(typed, cleaned);
                    fixedLabels++;
                    Write("LABEL panel corrected: " + value + " -> " + cleaned);
                }
            }
        }
        // Logs on the first pass, on any pass that fixed text, and on the last pass if unmapped
        // keys remain, which keeps the four passes from flooding the log.
        if (pass == 0 || fixedLabels > 0 || (pass == 3 && inspectedUnknown > 0))
            Write($"LABEL panel {panel.GetType().Name} pass={pass} texts={visible} fixed={fixedLabels} unmappedKeys={inspectedUnknown}");
    }

    /// <summary>
    /// Only the first panel label error of the session is written; later ones are dropped silently.
    /// </summary>
    private static void ReportPanelLabelError(Exception exception)
    {
        if (panelLabelErrorLogged) return;
        panelLabelErrorLogged = true;
        Write("LABEL panel fallback error: " + exception);
    }


    /// <summary>
    /// Looks for an exact match on the runtime types of the arguments first, then takes the first
    /// public overload of the same name and arity whose parameters accept each argument. Arguments
    /// must be non-null because their types are read, and no match throws MissingMethodException.
    /// </summary>
    private static object Call(object target, string name, params object[] args)
    {
        var types = Array.ConvertAll(args, a => a.GetType());
        var method = target.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.Instance, null, types, null);
        if (method == null)
        {
            foreach (var candidate in target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (candidate.Name != name || candidate.GetParameters().Length != args.Length) continue;
                var matched = true;
                var parameters = candidate.GetParameters();
                for (var index = 0; index < args.Length; index++)
                    if (!parameters[index].ParameterType.IsInstanceOfType(args[index])) matched = false;
                if (matched) { method = candidate; break; }
            }
        }
        if (method == null) throw new MissingMethodException(target.GetType().FullName, name);
        return method.Invoke(target, args);
    }

    /// <summary>
    /// Snapshot JSON in the BepInEx root: CaptureEditor writes it, and InstallLabelHooks and
    /// AfterActionsCreated read it.
    /// </summary>
    private static string SnapshotPath => Path.Combine(Paths.BepInExRootPath, "InputMapper-CustomSchemes.json");

    /// <summary>
    /// Installs one factory import postfix and two editor capture hooks; each group fails on its
    /// own, and a missing page method is logged and skipped.
    /// </summary>
    private static void InstallPersistenceHooks(Assembly common)
    {
        var harmony = new Harmony(PluginId + ".persistence");
        try
        {
            var type = common.GetType("RebirthClient.Common.Input.InputManager", true);
            var factory = type.GetMethod("CreatePlayerActions", Type.EmptyTypes);
            if (factory == null) throw new MissingMethodException("CreatePlayerActions");
            harmony.Patch(factory,
                postfix: new HarmonyMethod(typeof(DiagnosticPlugin), nameof(AfterActionsCreated)));
            Write("PERSIST factory import hook installed");
        }
        catch (Exception exception) { Write("PERSIST factory hook failed " + exception); }

        try
        {
            var scenes = Assembly.Load("RebirthClient.Scenes");
            var page = scenes.GetType(BindingsPageType, true);
            foreach (var name in new[] { "OnBindingOperationFinished", "OnDisable" })
            {
                var method = page.GetMethod(name, BindingFlags.Public | BindingFlags.Instance,
                    null, Type.EmptyTypes, null);
                if (method == null) { Write("PERSIST editor hook missing " + name); continue; }
                var hook = new HarmonyMethod(typeof(DiagnosticPlugin), nameof(EditorCapture));
                // OnDisable gets a prefix, so the capture runs before the page's own OnDisable
                // body; OnBindingOperationFinished gets a postfix, so it sees the finished
                // binding.
                if (name == "OnDisable") harmony.Patch(method, prefix: hook);
                else harmony.Patch(method, postfix: hook);
                Write("PERSIST editor hook installed " + name);
            }
        }
        catch (Exception exception) { Write("PERSIST editor hook failed " + exception); }
    }

    /// <summary>
    /// __result is replaced only after every step checks out; any failed check throws into the
    /// catch, and the game keeps its original PlayerActions. Nothing happens without a snapshot
    /// file, off the startup thread, or when the factory returned nothing.
    /// </summary>
    public static void AfterActionsCreated(ref RebirthClient.Common.Input.Actions.PlayerActions __result)
    {
        if (!File.Exists(SnapshotPath) || Environment.CurrentManagedThreadId != startupThread || !Live(__result)) return;
        object original;
        try
        {
            original = Read(__result, "Asset"); if (!Live(original)) return;
            var enabled = Read(original, "enabled");
            // Import goes ahead only when the asset reports enabled as a bool false and no current
            // device is set; otherwise input is treated as already running.
            if (!(enabled is bool value) || value || Live(Read(__result, "CurrentDevice"))) { Write("PERSIST factory import skipped: input already active"); return; }
            // Merge combines the live asset JSON with the snapshot and reports the schemes it
            // added; an empty list ends the import with no changes.
            var merged = SchemeSnapshot.Merge((string)Call(original, "ToJson"),
                File.ReadAllText(SnapshotPath), out var added);
            if (added.Count == 0) { Write("PERSIST factory: no complete new scheme to import"); return; }

            var assetType = original.GetType();
            var fromJson = assetType.GetMethod("FromJson", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(string) }, null)
                ?? throw new MissingMethodException("InputActionAsset.FromJson");
            var replacement = fromJson.Invoke(null, new object[] { merged });
            if (!Live(replacement)) throw new InvalidOperationException("Fresh asset creation returned null");
            // The new asset must still contain every added scheme after FromJson, or the import is
            // abandoned.
            var complete = SchemeSnapshot.CustomNames((string)Call(replacement, "ToJson"));
            foreach (var name in added) if (!complete.Contains(name)) throw new InvalidOperationException("Missing imported scheme: " + name);
            // The original glyph configuration is reused so the replacement actions differ from
            // the original only in their asset.
            var glyphs = Read(__result, "_glyphConfig"); if (!Live(glyphs)) throw new InvalidOperationException("Original glyph configuration is missing");
            var constructor = __result.GetType().GetConstructor(new[] { glyphs.GetType(), assetType })
                ?? throw new MissingMethodException("PlayerActions(glyphs, asset)");
            var actions = constructor.Invoke(new[] { glyphs, replacement }) as RebirthClient.Common.Input.Actions.PlayerActions;
            if (!Live(actions)) throw new InvalidOperationException("Replacement PlayerActions missing");
            var actualAsset = Read(actions, "Asset"); if (!Live(actualAsset)) throw new InvalidOperationException("Replacement asset missing");
            // The asset is read back from the constructed actions and checked again, because the
            // constructor receives the asset but the result is what the game will use.
            var actualNames = SchemeSnapshot.CustomNames((string)Call(actualAsset, "ToJson"));
            foreach (var name in added) if (!actualNames.Contains(name)) throw new InvalidOperationException("Factory replacement lost scheme: " + name);
            __result = actions;
            Write("PERSIST factory imported: " + string.Join(", ", added));
        }
        catch (Exception exception) { Write("PERSIST factory import error (original retained): " + exception); }
    }

    /// <summary>
    /// Page hook entry point: skipped off the startup thread, and capture errors are logged instead
    /// of reaching the page method.
    /// </summary>
    public static void EditorCapture(object __instance)
    {
        if (Environment.CurrentManagedThreadId != startupThread) return;
        try { CaptureEditor(__instance); }
        catch (Exception exception) { Write("PERSIST capture error " + exception); }
    }

    /// <summary>
    /// Captures the first active bindings page in the loaded Menu scene and logs a hint when none
    /// is open.
    /// </summary>
    private static void SaveActiveEditor()
    {
        foreach (var editor in SceneComponents(Assembly.Load("RebirthClient.Scenes").GetType(BindingsPageType, true)))
            if (editor.gameObject.activeInHierarchy) { CaptureEditor(editor); return; }
        Write("PERSIST F11: open the native editor first");
    }

    /// <summary>
    /// Follows SelectedActionMap to its asset and serializes it. Labels are updated before the
    /// count check, and an asset with no custom schemes leaves the existing snapshot in place.
    /// Identical text skips the write; otherwise the JSON goes to a .tmp file that then replaces
    /// the snapshot, keeping a .bak copy, or is moved into place if no snapshot exists yet.
    /// </summary>
    private static void CaptureEditor(object editor)
    {
        var map = Read(editor, "SelectedActionMap");
        if (!Live(map)) { Write("PERSIST capture skipped: select a device and action set first"); return; }
        var asset = Read(map, "asset");
        if (!Live(asset)) { Write("PERSIST capture skipped: editor asset unavailable"); return; }
        var json = Call(asset, "ToJson") as string;
        if (string.IsNullOrWhiteSpace(json)) return;
        var names = SchemeSnapshot.CustomNames(json);
        UpdateLabels(json);
        Write("PERSIST editor custom schemes = " + string.Join(", ", names));
        if (names.Count == 0) { Write("PERSIST no custom schemes in editor asset; existing snapshot preserved"); return; }
        if (File.Exists(SnapshotPath) && File.ReadAllText(SnapshotPath) == json) return;
        var temp = SnapshotPath + ".tmp";
        File.WriteAllText(temp, json);
        if (File.Exists(SnapshotPath)) File.Replace(temp, SnapshotPath, SnapshotPath + ".bak");
        else File.Move(temp, SnapshotPath);
        Write("PERSIST saved " + names.Count + " custom scheme(s): " + SnapshotPath);
    }

    /// <summary>
    /// The bindings page gets the detailed inspection; the other types are optional. The finally
    /// block writes the end marker even when the scan fails.
    /// </summary>
    static void Scan(string reason)
    {
        Write($"=== SCAN BEGIN {reason} ===");
        try
        {
            var scenesAssembly = Assembly.Load("RebirthClient.Scenes");
            var commonAssembly = Assembly.Load("RebirthClient.Common");
            Inspect(scenesAssembly.GetType(BindingsPageType, true), true);
            InspectOptional(scenesAssembly, "RebirthClient.Menu.Bindings.BindingsList");
            InspectOptional(scenesAssembly, "RebirthClient.Menu.SettingsMenu.SettingsMenu");
            InspectOptional(commonAssembly, "RebirthClient.Common.Menu.Pages.Page");
            InspectOptional(commonAssembly, "RebirthClient.Common.Menu.MenuManager");
            InspectOptional(commonAssembly, "RebirthClient.Common.Menu.Pages.PageManager");
        }
        catch (Exception exception) { Write("SCAN ERROR " + exception); }
        finally { Write($"=== SCAN END {reason} ==="); }
    }

    /// <summary>
    /// Reads a public or non-public instance property by name. A missing or indexed property
    /// returns null, the same as a property whose value is null.
    /// </summary>
    private static object Read(object instance, string name)
    {
        var p = instance.GetType().GetProperty(name,
            BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
        return p == null || p.GetIndexParameters().Length != 0 ? null : p.GetValue(instance);
    }

    /// <summary>
    /// Unity objects also count as dead when Unity's overloaded equality reports them destroyed;
    /// other objects only need to be non-null.
    /// </summary>
    private static bool Live(object obj) => obj != null && (!(obj is UnityEngine.Object u) || u != null);

    /// <summary>
    /// FindObjectsOfTypeAll also returns assets and inactive objects, so results are rewrapped and
    /// kept only when they are in a valid, loaded scene named Menu. A type without an IntPtr
    /// constructor yields an empty list.
    /// </summary>
    private static List<Component> SceneComponents(Type type)
    {
        var result = new List<Component>();
        var constructor = type.GetConstructor(new[] { typeof(IntPtr) });
        if (constructor == null) return result;
        var values = Resources.FindObjectsOfTypeAll(Il2CppType.From(type));
        if (values == null) return result;
        for (var index = 0; index < values.Length; index++)
        {
            var source = values[index];
            if (source == null) continue;
            var component = (Component)constructor.Invoke(new object[] { source.Pointer });
            if (component == null || component.gameObject == null) continue;
            var scene = component.gameObject.scene;
            if (scene.IsValid() && scene.isLoaded && scene.name == "Menu") result.Add(component);
        }
        return result;
    }

    /// <summary>
    /// Every check runs before PushPage. There must be exactly one page at each expected hierarchy
    /// path, bindings must be inactive, settings must be active, current and have a live
    /// PageManager, and the target must be a PageConfig. Any failure logs an abort and changes
    /// nothing.
    /// </summary>
    private static void TryOpenBindings()
    {
        Write("=== F10 NATIVE NAVIGATION ===");
        var common = Assembly.Load("RebirthClient.Common");
        var page = common.GetType("RebirthClient.Common.Menu.Pages.Page", true);
        var config = common.GetType("RebirthClient.Common.Menu.Pages.PageConfig", true);
        var pages = SceneComponents(page);
        Component bindingsPage = null, settingsPage = null;
        var bindingsCount = 0; var settingsCount = 0;
        foreach (var item in pages)
        {
            var path = Hierarchy(item.transform);
            if (path == "Menu Canvas/BindingsMenu") { bindingsPage = item; bindingsCount++; }
            if (path == "Menu Canvas/SettingsMenu") { settingsPage = item; settingsCount++; }
        }
        if (bindingsCount != 1 || settingsCount != 1) { Write($"F10 ABORT: expected one bindings and settings page; found {bindingsCount}/{settingsCount}"); return; }
        if (bindingsPage.gameObject.activeInHierarchy) { Write("F10: bindings already active. Use native Back."); return; }
        // IsCurrentPage must read as a bool true; a missing property reads as null and aborts.
        if (!(settingsPage.gameObject.activeInHierarchy && Read(settingsPage, "IsCurrentPage") is bool current && current))
        { Write("F10 ABORT: open Settings first. No navigation performed."); return; }
        if (!Live(Read(settingsPage, "PageManager"))) { Write("F10 ABORT: current settings PageManager missing."); return; }

        var target = Read(bindingsPage, "PageConfig");
        Write("Target PageConfig: " + Describe(target));
        // Falls back to searching loaded configs only when the bindings page exposes no live
        // PageConfig.
        if (!Live(target)) target = FindLinkedConfig(config, bindingsPage);
        if (!Live(target) || !config.IsInstanceOfType(target)) { Write("F10 ABORT: no verified target PageConfig. See CONFIG lines. No scene objects changed."); return; }
        var push = page.GetMethod("PushPage", BindingFlags.Public | BindingFlags.Instance, null, new[] { config }, null);
        if (push == null || push.ReturnType != typeof(void)) { Write("F10 ABORT: expected native PushPage(PageConfig) missing."); return; }
        Write("F10 calling native Settings Page.PushPage with " + Describe(target));
        push.Invoke(settingsPage, new[] { target });
        Write("F10 native PushPage returned; target active=" + bindingsPage.gameObject.activeInHierarchy);
        Write("Use F9 to inspect the resulting UI. Use native Back to leave.");
    }

    /// <summary>
    /// Unity objects are shown by type, name and instance ID; primitives, enums and strings by
    /// value; any other object only by its type name.
    /// </summary>
    private static string Describe(object value)
    {
        if (!Live(value)) return "<null>";
        if (value is UnityEngine.Object unity) return value.GetType().FullName + " name='" + unity.name + "' id=" + unity.GetInstanceID();
        var type = value.GetType();
        return type.IsPrimitive || type.IsEnum || value is string ? Convert.ToString(value) : type.FullName + " (present)";
    }

    /// <summary>
    /// Logs the config type's declared properties, then scans loaded config objects. A config
    /// counts as verified when a declared property holds the target's GameObject or a Component on
    /// it. Only a single verified config is returned: two matches give null, and F10 then aborts.
    /// </summary>
    private static object FindLinkedConfig(Type configType, Component target)
    {
        Write("CONFIG TYPE " + configType.FullName + " base=" + configType.BaseType?.FullName);
        foreach (var property in configType.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            Write("CONFIG PROPERTY " + property.PropertyType.FullName + " " + property.Name);
        // Only Unity objects can be found by the loaded-resource search, so other config types
        // return null after logging.
        if (!typeof(UnityEngine.Object).IsAssignableFrom(configType)) { Write("CONFIG is not a Unity object; loaded resource scan unavailable."); return null; }
        var constructor = configType.GetConstructor(new[] { typeof(IntPtr) });
        if (constructor == null) return null;
        var values = Resources.FindObjectsOfTypeAll(Il2CppType.From(configType));
        if (values == null) return null;
        Write("CONFIG COUNT " + values.Length);
        object singleMatch = null;
        var matches = 0;
        for (var index = 0; index < values.Length; index++)
        {
            if (values[index] == null) continue;
            var typed = constructor.Invoke(new object[] { values[index].Pointer });
            Write("CONFIG " + Describe(typed));
            var verified = false;
            foreach (var property in configType.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                var type = property.PropertyType;
                // Only non-indexed properties of primitive, enum, string or Unity object type are
                // read and logged.
                if (property.GetIndexParameters().Length != 0 || !(type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(UnityEngine.Object).IsAssignableFrom(type))) continue;
                try
                {
                    var value = property.GetValue(typed);
                    Write("  CONFIG " + property.Name + " = " + Describe(value));
                    if (value is Component component && component != null && component.gameObject != null && component.gameObject.GetInstanceID() == target.gameObject.GetInstanceID()) verified = true;
                    if (value is GameObject game && game != null && game.GetInstanceID() == target.gameObject.GetInstanceID()) verified = true;
                }
                catch (Exception exception) { Write("  CONFIG READ ERROR " + property.Name + ": " + exception.Message); }
            }
            if (verified) { matches++; singleMatch = typed; }
        }
        Write("CONFIG verified target reference matches=" + matches);
        return matches == 1 ? singleMatch : null;
    }

    /// <summary>
    /// Logs every declared method whose name contains Page, Open, Show, Navigate or Push, ignoring
    /// case, once per method, then runs the brief inspection; errors are logged per type.
    /// </summary>
    private static void InspectOptional(Assembly assembly, string name)
    {
        try
        {
            var type = assembly.GetType(name);
            if (type == null) { Write("TYPE NOT FOUND " + name); return; }
            foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly))
            {
                var methodName = method.Name;
                if (methodName.IndexOf("Page", StringComparison.OrdinalIgnoreCase) >= 0 || methodName.IndexOf("Open", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    methodName.IndexOf("Show", StringComparison.OrdinalIgnoreCase) >= 0 || methodName.IndexOf("Navigate", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    methodName.IndexOf("Push", StringComparison.OrdinalIgnoreCase) >= 0) Write("NAV METHOD " + type.FullName + "::" + method);
            }
            Inspect(type, false);
        }
        catch (Exception exception) { Write("OPTIONAL TYPE ERROR " + name + ": " + exception); }
    }

    /// <summary>
    /// Every found object is counted as nonSceneOrUnloaded if its scene is invalid or unloaded, as
    /// active if active in the hierarchy, and as inactive otherwise. Per-object lines are written
    /// only for array indices below the limit (100 detailed, 30 brief), while the counts cover the
    /// whole array.
    /// </summary>
    static void Inspect(Type type, bool detailed)
    {
        Write("TYPE " + type.FullName + " assembly=" + type.Assembly.GetName().Name + " base=" + type.BaseType?.FullName);
        if (!typeof(Component).IsAssignableFrom(type)) { Write("Not a Unity Component. No object lookup."); return; }
        var objects = Resources.FindObjectsOfTypeAll(Il2CppType.From(type));
        if (objects == null) { Write("LOOKUP RETURNED NULL"); return; }
        Write($"COUNT {type.Name}={objects.Length}");
        var constructor = type.GetConstructor(new[] { typeof(IntPtr) });
        if (constructor == null) { Write("No public pointer wrapper constructor; cannot inspect."); return; }

        var limit = detailed ? 100 : 30;
        var live = 0; var inactive = 0; var deadScene = 0; var errors = 0;
        for (var index = 0; index < objects.Length; index++)
        {
            try
            {
                var source = objects[index];
                if (source == null) continue;
                var component = (Component)constructor.Invoke(new object[] { source.Pointer });
                if (component == null) continue;
                var gameObject = component.gameObject;
                if (gameObject == null) continue;
                var scene = gameObject.scene;
                var sceneValid = scene.IsValid();
                var sceneLoaded = sceneValid && scene.isLoaded;
                if (!sceneValid || !sceneLoaded) deadScene++;
                else if (gameObject.activeInHierarchy) live++;
                else inactive++;

                if (index < limit)
                {
                    Write($"  [{index}] id={component.GetInstanceID()} sceneValid={sceneValid} sceneLoaded={sceneLoaded} scene='{(sceneValid ? scene.name : "<no scene>")}' " +
                        $"activeSelf={gameObject.activeSelf} activeInHierarchy={gameObject.activeInHierarchy} enabled=" + (component is Behaviour b ? b.enabled.ToString() : "n/a") +
                        " path=" + Hierarchy(gameObject.transform));
                    // Brief inspections stop after the object line; only detailed ones read the
                    // Dependencies properties.
                    if (!detailed) continue;
                    foreach (var dependency in Dependencies) DescribeProperty(type, component, dependency);
                }
            }
            catch (Exception exception)
            {
                errors++;
                // Each failing object is counted, but its exception is written only within the
                // detail limit.
                if (index < limit) Write($"  [{index}] INSPECT ERROR {exception}");
            }
        }
        Write($"SUMMARY {type.Name} activeScene={live} inactiveScene={inactive} nonSceneOrUnloaded={deadScene} errors={errors}");
        if (objects.Length > limit) Write("Detailed entries truncated to " + limit);
        if (detailed && objects.Length == 0) Write("No loaded BindingsPage in this scan; an unloaded addressable/prefab is still possible.");
    }

    /// <summary>
    /// Builds a root-first path joined by '/', for example "Menu Canvas/BindingsMenu", walking up
    /// at most 32 levels; deeper objects lose their topmost ancestors.
    /// </summary>
    static string Hierarchy(Transform transform)
    {
        var parts = new List<string>();
        for (var steps = 0; steps < 32 && transform != null; steps++, transform = transform.parent) parts.Add(transform.name);
        parts.Reverse();
        return string.Join("/", parts);
    }

    /// <summary>
    /// Looks the property up on the inspected type rather than the runtime type. A Unity object
    /// that compares equal to null is logged as Unity null, and a Component also gets its hierarchy
    /// path.
    /// </summary>
    static void DescribeProperty(Type type, Component instance, string name)
    {
        try
        {
            var property = type.GetProperty(name,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (property == null) { Write("    " + name + " = <property missing>"); return; }

            var value = property.GetValue(instance);
            if (value is UnityEngine.Object unityObject)
            {
                if (unityObject == null) { Write("    " + name + " = <Unity null>"); return; }
                Write("    " + name + " = " + value.GetType().FullName + " name='" +
                    unityObject.name + "' id=" + unityObject.GetInstanceID());
                if (unityObject is Component component && component.gameObject != null)
                    Write("      hierarchy=" + Hierarchy(component.gameObject.transform));
            }
            else Write("    " + name + " = " + (value == null ? "<null>" : value.GetType().FullName + " (present)"));
        }
        catch (Exception exception) { Write("    " + name + " = <read error: " + exception.Message + ">"); }
    }

    /// <summary>
    /// Each message is appended to the log file with a round-trip ("o") timestamp and also sent to
    /// the BepInEx logger; a failure in either output is swallowed without affecting the other.
    /// </summary>
    static void Write(string message)
    {
        try
        {
            File.AppendAllText(logPath,
                DateTimeOffset.Now.ToString("o") + " " + message + Environment.NewLine);
        }
        catch { /* Logging must not fail gameplay or the mod loader */ }
        try { logger?.LogInfo(message); }
        catch { /* Tool/mod-loader contexts may not provide a console logger */ }
    }
}
