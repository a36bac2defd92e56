// Stand-in for MelonLoader's loading of a mod: the mod's assembly is loaded, the mod is found by
// its [assembly: MelonInfo], registered, started (OnInitializeMelon) and joined to the frame loop;
// on quit each mod is stopped (OnDeinitializeMelon).
using System;
using System.Reflection;
using MelonLoader;

namespace StandIn
{
    public static class Loader
    {
        public static MelonBase Load(Assembly asm)
        {
            var info = asm.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException(asm.GetName().Name + " has no MelonInfo: it is not a mod");
            var mod = (MelonBase)Activator.CreateInstance(info.SystemType);
            mod.Register(info);
            MelonLogger.Msg($"Loaded {info.Name} v{info.Version} by {info.Author}");
            Game.Mods.Add(mod);
            mod.OnInitializeMelon();
            return mod;
        }

        public static MelonBase Load(string assemblyName) => Load(Assembly.Load(assemblyName));

        public static void Quit()
        {
            foreach (MelonBase m in Game.Mods.ToArray()) m.OnDeinitializeMelon();
            Game.Mods.Clear();
            BoneLib.BoneMenu.Page.Close();
        }
    }
}
