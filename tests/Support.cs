using System.Diagnostics;
using System.Reflection;
using DoppelV2;
using MelonLoader;
using StandIn;
using Xunit;

// The stand-in game is one static world: every test runs in this one collection, one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A fresh start as the host makes one: a new UserData folder, the mod loaded by its MelonInfo,
    /// a level with the player's rig, and log lines caught.
    /// </summary>
    public class World : IDisposable
    {
        public readonly string UserData = Path.Combine(Path.GetTempPath(), "doppel-tests-" + Guid.NewGuid().ToString("N"));
        readonly StringWriter log = new StringWriter();
        readonly TextWriter was = Console.Out;
        public string Log => log.ToString();
        public string Folder => Path.Combine(UserData, "DoppelV2");

        public World(bool load = true)
        {
            Directory.CreateDirectory(UserData);
            Environment.SetEnvironmentVariable("USERDATA_DIR", UserData);
            Console.SetOut(log);
            if (!load) return;
            Loader.Load(typeof(PublicMod).Assembly);
            Game.Load();
            Game.Frames(2);
        }

        public string Run(params string[] lines) => string.Concat(lines.Select(Commands.Run));

        static readonly string SayScript = Path.Combine(Root(new DirectoryInfo(AppContext.BaseDirectory)), "stubs", "voice", "say.sh");
        static string Root(DirectoryInfo d) => File.Exists(Path.Combine(d.FullName, "Doppel.slnx")) ? d.FullName : Root(d.Parent!);

        /// <summary>The voice listener's stand-in (stubs/voice/say.sh) speaks an order into this world's UserData.</summary>
        public void Say(string words)
        {
            var run = new ProcessStartInfo("bash") { UseShellExecute = false };
            run.ArgumentList.Add(SayScript);
            foreach (string w in words.Split(' ', StringSplitOptions.RemoveEmptyEntries)) run.ArgumentList.Add(w);
            run.Environment["USERDATA_DIR"] = UserData;
            using Process p = Process.Start(run)!;
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }

        public void Dispose()
        {
            try { if (Game.Mods.Count > 0) Loader.Quit(); }
            finally
            {
                if (Game.Player != null) Game.Unload();
                Console.SetOut(was);
                Environment.SetEnvironmentVariable("USERDATA_DIR", null);
            }
        }
    }
}
