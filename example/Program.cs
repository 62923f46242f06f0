/*
 * Does the host's part for the plugin and no more: the BepInEx loader's (root folder, plugin
 * creation, Load on the main thread) and the game's (the Menu scene, the player's actions, one
 * input update a frame at about 60 a second), taking one command a line from standard input
 * between frames. Usage: dotnet run --project example -- DIR, with DIR as the BepInEx root.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using RebirthClient;
using RebirthClient.Common.Input;
using RebirthClient.Common.Menu.Pages;
using RebirthClient.Common.Menu.PlayerPanels;
using RebirthClient.Menu.Bindings;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

// The first argument is the loader's root folder, created if it is missing.
Paths.BepInExRootPath = Directory.CreateDirectory(args[0]).FullName;
// Single throws unless exactly one type in the plugin assembly carries BepInPlugin; Load then runs
// on this thread before any frame, as the loader would run it.
var pluginType = Assembly.Load("StageTourInputMapper").GetTypes().Single(type => type.GetCustomAttribute<BepInPlugin>() != null);
((BasePlugin)Activator.CreateInstance(pluginType)).Load();

// A child's scene is its root's, so moving only the canvas also puts every page made under it into
// the Menu scene.
var menu = SceneManager.CreateScene("Menu");
var canvas = new GameObject("Menu Canvas");
SceneManager.MoveGameObjectToScene(canvas, menu);
var pages = new PageManager();
var settings = AddPage<RebirthClient.Menu.SettingsMenu.SettingsMenu>("SettingsMenu");
var bindings = AddPage<BindingsPage>("BindingsMenu");
// The config points back to the bindings page, so the bindings command's settings.PushPage opens
// this page on the same stack.
bindings.PageConfig = new PageConfig(bindings);
var panelObject = new GameObject("ControlSchemePanel");
SceneManager.MoveGameObjectToScene(panelObject, menu);
var panel = panelObject.AddComponent<ControlSchemePanelMenu>();
var labels = new List<TextMeshProUGUI>();
// OnRefresh writes the schemes into these four labels in order and empties any left over; Show
// prints them back.
for (var index = 0; index < 4; index++)
{
    var label = new GameObject("Label" + index);
    label.transform.parent = panelObject.transform;
    labels.Add(label.AddComponent<TextMeshProUGUI>());
}

var inputManager = new InputManager();
var player = inputManager.CreatePlayerActions();
// OnRefresh reads Actions.Asset, so the panel needs the player's actions before any panel command.
panel.Actions = player;

var lines = new BlockingCollection<string>();
// A blocking ReadLine never stalls the frames; CompleteAdding at end of input lets IsCompleted
// turn true once the queue is drained.
new Thread(() =>
{
    for (var line = Console.ReadLine(); line != null; line = Console.ReadLine()) lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();
var keys = new Dictionary<string, int> { ["F9"] = 0x78, ["F10"] = 0x79, ["F11"] = 0x7A };
var clock = Stopwatch.StartNew();
var resumeAt = 0L;
var pressed = 0;
// After a final key command, for example, the loop runs one more frame to release the key before
// it ends.
while (!lines.IsCompleted || pressed != 0 || clock.ElapsedMilliseconds < resumeAt)
{
    // This call is the input update the plugin hooks, so each pass is one frame; the 16 ms sleep
    // gives about 60 frames a second.
    inputManager.OnAfterInputUpdate();
    Thread.Sleep(16);
    // A pressed key is released for the next frame, and no command is taken before it.
    if (pressed != 0) { SetKeyDown(pressed, 0); pressed = 0; continue; }
    // During a wait frames keep running but no command is taken; TryTake returns at once when
    // nothing is queued.
    if (clock.ElapsedMilliseconds < resumeAt || !lines.TryTake(out var command)) continue;
    // Splitting into at most two parts keeps an argument with spaces whole; a blank line gives no
    // words, so the default case reports it.
    var words = command.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    switch (words.FirstOrDefault())
    {
        case "settings": pages.PushPage(settings); break;
        case "bindings": settings.PushPage(bindings.PageConfig); break;
        case "edit":
            // The asset is reloaded in place, so the panel and the scheme lines read the file's
            // schemes; FindActionMap gives null when the file has no Menu map.
            player.Asset.LoadFromJson(File.ReadAllText(words[1]));
            bindings.SelectedActionMap = player.Asset.FindActionMap("Menu");
            break;
        case "rebind": bindings.OnBindingOperationFinished(); break;
        case "back": pages.PopPage(); break;
        case "panel": panel.OnRefresh(); break;
        case "show": Show(); break;
        // The key is held for one frame and released on the next; a name not in keys throws.
        case "key": pressed = keys[words[1]]; SetKeyDown(pressed, 1); break;
        // wait 1.5 sets resumeAt 1500 ms ahead; the invariant culture reads the dot as the decimal
        // point on any locale.
        case "wait": resumeAt = clock.ElapsedMilliseconds + (long)(double.Parse(words[1], CultureInfo.InvariantCulture) * 1000); break;
        case "quit": return;
        default: Console.WriteLine("unknown command: " + command); break;
    }
}

// The page starts inactive under the canvas, so it stays closed until PushPage activates it.
T AddPage<T>(string name) where T : Page, new()
{
    var page = new GameObject(name);
    page.transform.parent = canvas.transform;
    page.SetActive(false);
    var component = page.AddComponent<T>();
    component.PageManager = pages;
    return component;
}

void Show()
{
    // Only pages active in the hierarchy are listed, so a popped page drops off this line.
    Console.WriteLine("pages: " + string.Join(", ", new Page[] { settings, bindings }
        .Where(page => page.gameObject.activeInHierarchy).Select(page => page.name + (page.IsCurrentPage ? " (current)" : ""))));
    Console.WriteLine("labels: " + string.Join(" | ", labels.Select(label => label.text)));
    // Each scheme line shows both localized names, from the two label methods the plugin hooks.
    foreach (var scheme in player.Asset.controlSchemes)
        Console.WriteLine($"scheme {scheme.name}: {scheme.GetLocalizedName()} / {InputDeviceSelectTab.GetLocalizedDeviceTypeName(scheme.name)}");
}

[DllImport("user32.dll")]
static extern void SetKeyDown(int key, int down);
