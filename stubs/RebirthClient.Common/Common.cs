/*
 * Stand-in for the game's RebirthClient.Common assembly, not the game: the input manager and
 * player actions built from the stock input actions in StockInputActions.json beside it, the
 * scheme label method, menu pages and the control scheme panel. Methods that the plugin patches
 * are never inlined, so their patches run.
 */
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using RebirthClient.Common.Input.Actions;
using RebirthClient.Common.Menu.Pages;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RebirthClient.Common.Input
{
    public sealed class InputManager
    {
        /// <summary>
        /// Runs once a frame after the input system's update; the stand-in has no input to read.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnAfterInputUpdate() { }

        /// <summary>
        /// Builds a player's actions from the game's stock input actions.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PlayerActions CreatePlayerActions()
        {
            var folder = Path.GetDirectoryName(typeof(InputManager).Assembly.Location);
            return new PlayerActions(new GlyphConfig(), InputActionAsset.FromJson(File.ReadAllText(Path.Combine(folder, "StockInputActions.json"))));
        }
    }

    public static class InputActionExtensions
    {
        /// <summary>
        /// The stand-in has no translations, so the localized name is the raw key.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetLocalizedName(this InputControlScheme scheme) => "Input.ControlScheme." + scheme.name;
    }
}

namespace RebirthClient.Common.Input.Actions
{
    /// <summary>
    /// The glyphs shown for a player's bindings; the stand-in draws none.
    /// </summary>
    public sealed class GlyphConfig { }

    public sealed class PlayerActions
    {
        public PlayerActions(GlyphConfig glyphConfig, InputActionAsset asset)
        {
            _glyphConfig = glyphConfig;
            Asset = asset;
        }

        public InputActionAsset Asset { get; }
        /// <summary>
        /// The device the player last used; no device is ever used in the stand-in game.
        /// </summary>
        public object CurrentDevice => null;
        private GlyphConfig _glyphConfig { get; }
    }
}

namespace RebirthClient.Common.Menu.Pages
{
    public class Page : MonoBehaviour
    {
        public Page(IntPtr pointer) : base(pointer) { }
        public Page() { }
        public PageManager PageManager { get => Get<PageManager>(); set => Set(value); }
        /// <summary>
        /// The config that opens this page.
        /// </summary>
        public PageConfig PageConfig { get => Get<PageConfig>(); set => Set(value); }
        public bool IsCurrentPage => PageManager?.Current?.Pointer == Pointer;

        public void PushPage(PageConfig config) => PageManager.PushPage(config.Page);
    }

    public sealed class PageConfig
    {
        public PageConfig(Page page) => Page = page;
        public Page Page { get; }
    }

    /// <summary>
    /// The stack of open pages; the last one is current.
    /// </summary>
    public sealed class PageManager
    {
        private readonly List<Page> pages = new();
        public Page Current => pages.LastOrDefault();

        public void PushPage(Page page)
        {
            page.gameObject.SetActive(true);
            pages.Add(page);
        }

        /// <summary>
        /// Closes the current page, as the menu's Back does.
        /// </summary>
        public void PopPage()
        {
            var page = Current;
            pages.Remove(page);
            page.gameObject.SetActive(false);
        }
    }
}

namespace RebirthClient.Common.Menu.PlayerPanels
{
    public sealed class ControlSchemePanelMenu : MonoBehaviour
    {
        public ControlSchemePanelMenu(IntPtr pointer) : base(pointer) { }
        public ControlSchemePanelMenu() { }
        public PlayerActions Actions { get => Get<PlayerActions>(); set => Set(value); }

        /// <summary>
        /// Writes the raw key of each of the player's schemes into the panel's text labels, in
        /// order; labels left over are emptied.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnRefresh()
        {
            var schemes = Actions.Asset.controlSchemes;
            var labels = gameObject.GetComponentsInChildren(Il2CppType.From(typeof(TextMeshProUGUI)), true);
            for (var index = 0; index < labels.Length; index++)
                new TextMeshProUGUI(labels[index].Pointer).text = index < schemes.Count ? "Input.ControlScheme." + schemes[index].name : "";
        }
    }
}
