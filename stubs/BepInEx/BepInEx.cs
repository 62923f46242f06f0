/*
 * Stand-in for the BepInEx 6 loader's API (BepInEx.Core and BepInEx.Unity.IL2CPP), not BepInEx.
 * It holds only what the plugin and the example call; the example does the loader's part: it sets
 * the root path, creates the [BepInPlugin] class and calls Load on the main thread.
 */
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx
{
    /// <summary>
    /// Marks the class that the loader creates; its name becomes the plugin's log source.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) => Name = name;
        public string Name { get; }
    }

    public static class Paths
    {
        /// <summary>
        /// The BepInEx folder of the game; the example sets it from its argument.
        /// </summary>
        public static string BepInExRootPath { get; set; }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Writes each message to the console, where the loader's console would show it.
    /// </summary>
    public sealed class ManualLogSource
    {
        private readonly string sourceName;
        public ManualLogSource(string sourceName) => this.sourceName = sourceName;
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{sourceName}] {data}");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin() => Log = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        public ManualLogSource Log { get; }
        public abstract void Load();
    }
}
