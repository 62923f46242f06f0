/*
 * Stand-in for the parts of the Unity engine (UnityEngine) that the plugin, the stand-in game and
 * the example use, not Unity. Objects keep their state in the Il2CppInterop stand-in's field
 * tables, so a wrapper rebuilt from a Pointer sees and changes the same object.
 */
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        public Object(IntPtr pointer) : base(pointer) { }
        public Object() { }
        public string name { get => Get<string>(); set => Set(value); }
        public int GetInstanceID() => (int)Pointer;
    }

    public sealed class GameObject : Object
    {
        /// <summary>
        /// A new object is active, has its Transform and is in no scene until it is moved into one
        /// or given a parent.
        /// </summary>
        public GameObject(string name)
        {
            this.name = name;
            activeSelf = true;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get => Get<Transform>(); private set => Set(value); }
        public bool activeSelf { get => Get<bool>(); private set => Set(value); }
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// A child is in its root's scene.
        /// </summary>
        public Scene scene { get => transform.parent != null ? transform.parent.gameObject.scene : Get<Scene>(); internal set => Set(value); }

        public T AddComponent<T>() where T : Component, new() => new() { gameObject = this, name = name };

        /// <summary>
        /// Behaviours that this leaves inactive get their OnDisable message, as Unity sends it.
        /// </summary>
        public void SetActive(bool value)
        {
            var enabled = Components(false).OfType<Behaviour>().Where(behaviour => behaviour.enabled).ToList();
            activeSelf = value;
            foreach (var behaviour in enabled.Where(behaviour => !behaviour.gameObject.activeInHierarchy))
                behaviour.GetType().GetMethod("OnDisable", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null)?.Invoke(behaviour, null);
        }

        /// <summary>
        /// Components of the given type on this object and its descendants; without includeInactive,
        /// those on objects inactive in the hierarchy are left out.
        /// </summary>
        public Il2CppReferenceArray<Component> GetComponentsInChildren(Il2CppSystem.Type type, bool includeInactive) =>
            new(Components(includeInactive).Where(type.Managed.IsInstanceOfType).ToArray());

        private IEnumerable<Component> Components(bool includeInactive) =>
            All.OfType<Component>().Where(component => (includeInactive || component.gameObject.activeInHierarchy) && Holds(component.transform));

        private bool Holds(Transform child)
        {
            for (var step = child; step != null; step = step.parent)
                if (step.Pointer == transform.Pointer) return true;
            return false;
        }
    }

    public class Component : Object
    {
        public Component(IntPtr pointer) : base(pointer) { }
        public Component() { }
        public GameObject gameObject { get => Get<GameObject>(); internal set => Set(value); }
        public Transform transform => gameObject.transform;
    }

    public sealed class Transform : Component
    {
        public Transform parent { get => Get<Transform>(); set => Set(value); }
    }

    public class Behaviour : Component
    {
        public Behaviour(IntPtr pointer) : base(pointer) { }
        public Behaviour() => enabled = true;
        public bool enabled { get => Get<bool>(); set => Set(value); }
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
        public MonoBehaviour() { }
    }

    public static class Resources
    {
        /// <summary>
        /// Every object made of the type or a subclass, inactive ones and ones in no scene included.
        /// </summary>
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) =>
            new(Il2CppObjectBase.All.Where(type.Managed.IsInstanceOfType).Cast<Object>().ToArray());
    }
}

namespace UnityEngine.SceneManagement
{
    public readonly struct Scene
    {
        /// <summary>
        /// Scenes made by the stand-in's SceneManager are loaded; the default value is no scene.
        /// </summary>
        internal Scene(string name) => this.name = name;
        public string name { get; }
        public bool isLoaded => name != null;
        public bool IsValid() => name != null;
    }

    public static class SceneManager
    {
        public static Scene CreateScene(string sceneName) => new(sceneName);
        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.scene = scene;
    }
}
