/*
 * Stand-in for Unity's Input System package (assembly Unity.InputSystem), not that package. An
 * asset is the input-action JSON it was read from, with its maps and control schemes; nothing
 * here reads devices or enables input.
 */
using System.Text.Json.Nodes;

namespace UnityEngine.InputSystem
{
    public sealed class InputActionAsset : Object
    {
        private JsonObject document;

        /// <summary>
        /// No player input runs in the stand-in game, so no asset is ever enabled.
        /// </summary>
        public bool enabled => false;

        public IReadOnlyList<InputControlScheme> controlSchemes =>
            document["controlSchemes"].AsArray().Select(scheme => new InputControlScheme((string)scheme["name"])).ToList();

        /// <summary>
        /// Throws on text that is not a JSON object.
        /// </summary>
        public static InputActionAsset FromJson(string json)
        {
            var asset = new InputActionAsset();
            asset.LoadFromJson(json);
            return asset;
        }

        /// <summary>
        /// Replaces the maps and schemes of this asset with those of the JSON.
        /// </summary>
        public void LoadFromJson(string json) =>
            document = JsonNode.Parse(json)?.AsObject() ?? throw new FormatException("Input actions JSON is null");

        public string ToJson() => document.ToJsonString();

        /// <summary>
        /// The map of that name, or null.
        /// </summary>
        public InputActionMap FindActionMap(string nameOrId) =>
            document["maps"].AsArray().Any(map => (string)map["name"] == nameOrId) ? new InputActionMap(this) : null;
    }

    public sealed class InputActionMap
    {
        public InputActionMap(InputActionAsset asset) => this.asset = asset;
        public InputActionAsset asset { get; }
    }

    public readonly struct InputControlScheme
    {
        public InputControlScheme(string name) => this.name = name;
        public string name { get; }
    }
}
