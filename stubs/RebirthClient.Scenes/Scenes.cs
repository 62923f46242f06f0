/*
 * Stand-in for the game's RebirthClient.Scenes assembly, not the game: the bindings page, the
 * settings page and the device type label method. Methods that the plugin patches are never
 * inlined, so their patches run.
 */
using System.Runtime.CompilerServices;
using RebirthClient.Common.Menu.Pages;
using UnityEngine.InputSystem;

namespace RebirthClient
{
    public static class InputDeviceSelectTab
    {
        /// <summary>
        /// The stand-in has no translations, so the localized name is the raw key.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetLocalizedDeviceTypeName(string deviceType) => "Input.ControlScheme." + deviceType;
    }
}

namespace RebirthClient.Menu.Bindings
{
    /// <summary>
    /// The editor of a player's bindings; the action map it shows is the one selected.
    /// </summary>
    public sealed class BindingsPage : Page
    {
        public BindingsPage(IntPtr pointer) : base(pointer) { }
        public BindingsPage() { }
        public InputActionMap SelectedActionMap { get => Get<InputActionMap>(); set => Set(value); }

        /// <summary>
        /// Called when a rebind ends; the stand-in's editor has nothing to redraw.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnBindingOperationFinished() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDisable() { }
    }
}

namespace RebirthClient.Menu.SettingsMenu
{
    public sealed class SettingsMenu : Page
    {
        public SettingsMenu(IntPtr pointer) : base(pointer) { }
        public SettingsMenu() { }
    }
}
