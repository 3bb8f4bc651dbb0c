// Stand-in for Il2CppInterop and the Il2CppSystem class library. Each object gets a fake native
// pointer and a class pointer per exact type, so the plugin's identity and exact-type tests work;
// arrays, lists, dictionaries and delegates are plain managed ones behind the IL2CPP names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _nextPointer = 0x10000;
        private static readonly Dictionary<IntPtr, WeakReference<Il2CppObjectBase>> Objects = new();

        public Il2CppObjectBase()
        {
            Pointer = (IntPtr)Interlocked.Add(ref _nextPointer, 16);
            lock (Objects) Objects[Pointer] = new WeakReference<Il2CppObjectBase>(this);
        }

        public IntPtr Pointer { get; }

        internal static Il2CppObjectBase At(IntPtr pointer)
        {
            lock (Objects) return Objects.TryGetValue(pointer, out var weak) && weak.TryGetTarget(out var o) ? o : null;
        }

        public T Cast<T>() where T : Il2CppObjectBase =>
            TryCast<T>() ?? throw new InvalidCastException($"Can't cast object of type {GetType().Name} to type {typeof(T).Name}");

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        protected readonly T[] Items;

        protected Il2CppArrayBase(T[] items) { Items = items; }

        public int Length => Items.Length;

        public T this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base(items) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class IL2CPP
    {
        private static readonly Dictionary<Type, IntPtr> ClassPointers = new();
        private static long _nextClass = 0x7000_0000;

        internal static IntPtr ClassPointerOf(Type type)
        {
            lock (ClassPointers)
            {
                if (!ClassPointers.TryGetValue(type, out var pointer))
                    ClassPointers.Add(type, pointer = (IntPtr)(_nextClass += 8));
                return pointer;
            }
        }

        /// <summary>The class of the object behind a native pointer: its exact runtime type.</summary>
        public static IntPtr il2cpp_object_get_class(IntPtr obj)
        {
            var o = Il2CppObjectBase.At(obj);
            return o == null ? IntPtr.Zero : ClassPointerOf(o.GetType());
        }
    }

    public static class Il2CppClassPointerStore<T>
    {
        public static readonly IntPtr NativeClassPtr = IL2CPP.ClassPointerOf(typeof(T));
    }

    public static class Il2CppType
    {
        public static Il2CppSystem.Type From(System.Type type) => new Il2CppSystem.Type(type);
    }

    public static class DelegateSupport
    {
        public static T ConvertDelegate<T>(Delegate @delegate) where T : Delegate =>
            @delegate.Method.IsStatic
                ? (T)Delegate.CreateDelegate(typeof(T), @delegate.Method)
                : (T)Delegate.CreateDelegate(typeof(T), @delegate.Target, @delegate.Method);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<System.Type> Registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));

        public static bool IsTypeRegisteredInIl2Cpp(System.Type type) => Registered.Contains(type);
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Type GetIl2CppType() => new Type(GetType());
    }

    public sealed class Type : Object
    {
        public Type(System.Type managed) { ManagedType = managed; }

        /// <summary>The managed type the stand-in runtime builds objects of.</summary>
        public System.Type ManagedType { get; }
        public string FullName => ManagedType.FullName;
    }

    public delegate void Action<T>(T obj);
    public delegate bool Predicate<T>(T obj);
}

namespace Il2CppSystem.Collections
{
    public abstract class IList : Object
    {
        public abstract int Add(Object value);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Collections.IList, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new();

        public int Count => _items.Count;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public void Add(T item) => _items.Add(item);
        public override int Add(Object value) { _items.Add((T)(object)value); return _items.Count - 1; }
        public void Clear() => _items.Clear();

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public class Dictionary<TKey, TValue> : Object, IEnumerable<System.Collections.Generic.KeyValuePair<TKey, TValue>>
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = new();

        public int Count => _items.Count;

        public TValue this[TKey key]
        {
            get => _items[key];
            set => _items[key] = value;
        }

        public void Add(TKey key, TValue value) => _items.Add(key, value);

        public IEnumerator<System.Collections.Generic.KeyValuePair<TKey, TValue>> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
