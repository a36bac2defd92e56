// Stand-in for the game's Il2CppSystem (mscorlib as the loader wraps it): Action<T> and
// Nullable<T>, the two types the code hands to the game. An Il2CppSystem.Action<T> is made from a
// System.Action<T> by a cast, as the loader's delegate conversion allows, and runs it on Invoke.
namespace Il2CppSystem
{
    public class Action<T>
    {
        readonly System.Action<T> call;

        public Action(System.Action<T> call) { this.call = call; }

        public void Invoke(T arg) => call?.Invoke(arg);

        public static implicit operator Action<T>(System.Action<T> call) => call == null ? null : new Action<T>(call);
    }

    public struct Nullable<T> where T : struct
    {
        readonly T value;

        public Nullable(T value) { this.value = value; HasValue = true; }

        public bool HasValue { get; }

        public T Value => HasValue ? value : throw new System.InvalidOperationException("Nullable object must have a value.");
    }
}
