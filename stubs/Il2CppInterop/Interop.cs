// Stand-in for Il2CppInterop.Runtime (the loader's bridge to the game's IL2CPP objects): object
// base with Pointer/TryCast/Cast, arrays, Il2CppType, ClassInjector. Here every object is a plain
// .NET object, so a cast is a type test and a pointer is the object's instance id.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public partial class Il2CppObjectBase
    {
        static long nextId = 1;
        internal long id = System.Threading.Interlocked.Increment(ref nextId);
        public IntPtr Pointer => new IntPtr(id);
        /// <summary>
        /// Always false here, where Il2CppInterop reports whether the native object behind the
        /// wrapper was collected.
        /// </summary>
        public bool WasCollected => false;
        public T TryCast<T>() where T : class => this as T;
        public Type GetIl2CppType() => GetType();
        public T Cast<T>() where T : class => this as T ?? throw new InvalidCastException(GetType().Name + " is not " + typeof(T).Name);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract partial class Il2CppArrayBase<T> : IEnumerable<T>
    {
        internal T[] items;
        protected Il2CppArrayBase(T[] items) { this.items = items; }
        public int Length => items.Length;
        public int Count => items.Length;
        public T this[int i] { get => items[i]; set => items[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        public static implicit operator T[](Il2CppArrayBase<T> a) => a?.items;
    }
    public partial class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(long n) : base(new T[n]) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] a) => a == null ? null : new Il2CppReferenceArray<T>(a);
    }
    public partial class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(long n) : base(new T[n]) { }
        public Il2CppStructArray(T[] items) : base(items) { }
        public static implicit operator Il2CppStructArray<T>(T[] a) => a == null ? null : new Il2CppStructArray<T>(a);
    }
}

namespace Il2CppInterop.Runtime
{
    public static partial class Il2CppType
    {
        /// <summary>
        /// Gives a System.Type here, not the Il2CppSystem.Type that Il2CppInterop returns.
        /// </summary>
        public static Type Of<T>() => typeof(T);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static partial class ClassInjector
    {
        /// <summary>
        /// Does nothing here, whereas Il2CppInterop registers the managed type with the IL2CPP
        /// runtime.
        /// </summary>
        public static void RegisterTypeInIl2Cpp<T>() { }
    }
}
