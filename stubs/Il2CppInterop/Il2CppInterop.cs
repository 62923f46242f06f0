/*
 * Stand-in for the Il2CppInterop runtime and the Il2CppSystem.Type of the game's interop
 * assemblies, not Il2CppInterop. There is no native runtime here: a pointer names one object of
 * this process, and every wrapper made from the same Pointer reads and writes that object's field
 * table, as interop wrappers share one native object.
 */
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        /// <summary>
        /// Every object made so far by pointer, with the wrapper that made it and its fields;
        /// nothing is destroyed.
        /// </summary>
        private static readonly Dictionary<IntPtr, (Il2CppObjectBase Made, Dictionary<string, object> Fields)> Objects = new();

        /// <summary>
        /// Wraps an object made before; its fields are that object's.
        /// </summary>
        protected Il2CppObjectBase(IntPtr pointer) => Pointer = pointer;

        /// <summary>
        /// Makes a new object with the next free pointer and no fields set.
        /// </summary>
        protected Il2CppObjectBase()
        {
            Pointer = new IntPtr(Objects.Count + 1);
            Objects.Add(Pointer, (this, new Dictionary<string, object>()));
        }

        public IntPtr Pointer { get; }

        /// <summary>
        /// The objects made so far, in the order they were made, as the wrappers that made them.
        /// </summary>
        internal static IEnumerable<Il2CppObjectBase> All => Objects.Values.Select(entry => entry.Made);

        /// <summary>
        /// Reads the field named after the calling property; an unset field reads as the default.
        /// </summary>
        protected T Get<T>([CallerMemberName] string name = null) =>
            Objects[Pointer].Fields.TryGetValue(name, out var value) ? (T)value : default;

        protected void Set(object value, [CallerMemberName] string name = null) => Objects[Pointer].Fields[name] = value;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppReferenceArray<T> where T : Il2CppObjectBase
    {
        private readonly T[] items;
        public Il2CppReferenceArray(T[] items) => this.items = items;
        public int Length => items.Length;
        public T this[int index] => items[index];
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type From(System.Type type) => new(type);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>
    /// The plugin imports this namespace and calls nothing in it; the class makes it exist.
    /// </summary>
    public static class ClassInjector { }
}

namespace Il2CppSystem
{
    /// <summary>
    /// A runtime type as the engine's lookups take it; here it holds the managed type it stands for.
    /// </summary>
    public sealed class Type
    {
        internal Type(System.Type managed) => Managed = managed;
        internal System.Type Managed { get; }
    }
}
