using BoneLib.BoneMenu;
using MelonLoader;

namespace DoppelV2
{
    /// <summary>
    /// The entry points the loader calls. The game logic lives in Mod; the update calls
    /// are timed by Cost.
    /// </summary>
    public static class Entry
    {
        public static void Start(BoneLib.BoneMenu.Page page)
        {
            Mod.Start(page);
        }
        public static void Update()
        {
            // Update and LateUpdate are timed in slots 0 and 1; Frame closes the frame's timing
            // after both.
            Cost.Begin();
            Mod.Update();
            Cost.End(0);
        }
        public static void LateUpdate()
        {
            Cost.Begin();
            Mod.LateUpdate();
            Cost.End(1);
            Cost.Frame();
        }
        public static void SceneUnloaded() { Mod.SceneUnloaded(); }
        public static void Stop() { Mod.Stop(); }
    }
}
