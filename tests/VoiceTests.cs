/*
 * Sends voice orders by writing order files into the mod's voice folder, the way say.sh does, then
 * runs frames and reads the part of the log written since. Spawn places Doppels where the player
 * stands and waits until each has a name; Until polls a condition with frames and, later on,
 * real-time sleeps. The tests cover orders to a single bot, addressing by name or to everyone,
 * unknown and empty orders, fast voice setup from files in the downloads folder, and name matching
 * through filler words.
 */
using System.IO.Compression;
using DoppelV2;
using Il2CppSLZ.Marrow;
using StandIn;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Voice orders, written as the listener's stand-in (stubs/voice/say.sh) writes them.</summary>
    public class VoiceTests
    {
        /// <summary>
        /// Never reset, so every order file in the process gets a new cmd_N name.
        /// </summary>
        static int said;
        static Vector3 Feet(RigManager r) => r.physicsRig.feet.transform.position;
        static float Apart(DoppelBot b, Vector3 to) => (Feet(b.Rig) - to).magnitude;

        /// <summary>One order file: "text|seconds spoken|seconds since", under another name, then renamed.</summary>
        static void Write(World world, string text)
        {
            string dir = Path.Combine(world.Folder, "voice");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, ".say.tmp"), text);
            // The cmd_ file appears only once it is complete, because it is written under .say.tmp
            // and then renamed.
            File.Move(Path.Combine(dir, ".say.tmp"), Path.Combine(dir, "cmd_" + ++said + ".txt"));
        }

        /// <summary>Says an order and gives it the frames to be read; returns what was logged meanwhile.</summary>
        static string Say(World world, string words, int frames = 30)
        {
            // The log length before the order, so only the new lines are returned.
            int from = world.Log.Length;
            // Each order carries 1.00 s spoken and 0.10 s since.
            Write(world, words + "|1.00|0.10");
            world.Run("frames " + frames);
            return world.Log.Substring(from);
        }

        static void Until(World world, Func<bool> done)
        {
            // Past 1000 frames it also waits in real time, for work on another thread (fast voice's setup).
            for (int i = 0; i < 300 && !done(); i++) { world.Run("frames 10"); if (i >= 100) Thread.Sleep(50); }
            // Fails here if the condition never became true.
            Assert.True(done());
        }

        /// <summary>Spawns Doppels where the player stands at each x, and waits for their names.</summary>
        static List<DoppelBot> Spawn(World world, params int[] xs)
        {
            // Each bot spawns where the player stands, so xs = 0, 5 puts them 5 m apart.
            foreach (int x in xs) world.Run("goto " + x + " 0 0", "press Doppel v2/Spawn Doppel", "frames 30");
            List<DoppelBot> bots = Doppel.All.ToList();
            // A bot's name is "" until it has been given one.
            Until(world, () => bots.All(b => Voice.NameOf(b) != ""));
            return bots;
        }

        [Fact]
        public void OrdersAboutTheBotItselfReachItAndAreAnswered()
        {
            using var world = new World();
            DoppelBot bot = Spawn(world, 0)[0];
            string name = Voice.NameOf(bot);
            Vector3 stayed = Feet(bot.Rig);
            Assert.Contains(name + ": standing where it is", Say(world, "stay"));
            // The player walks away to (8, 0, -8); a bot that stays keeps within 0.3 m of its
            // spot.
            world.Run("goto 8 0 -8", "frames 200");
            Assert.InRange(Apart(bot, stayed), 0f, 0.3f);

            Assert.Contains(name + ": coming to you", Say(world, "come here", 500));
            Assert.InRange(Apart(bot, Feet(Game.Player)), 0f, 2.5f);
            Assert.Contains(name + ": going away", Say(world, "go away", 500));
            Assert.True(Apart(bot, Feet(Game.Player)) > 6f);
            Assert.Contains(name + ": following you", Say(world, "follow me", 700));
            Assert.InRange(Apart(bot, Feet(Game.Player)), 0f, 2.6f);
            stayed = Feet(bot.Rig);
            Assert.Contains(name + ": walking around on its own", Say(world, "walk around", 600));
            Assert.True(Apart(bot, stayed) > 2f);
            Assert.Contains(name + ": standing where it is", Say(world, "stop"));

            float top = 0f;
            // Zero frames, so the loop below samples the feet height from the very first frame;
            // top is the largest rise above stayed.y.
            Say(world, "jump", 0);
            for (int i = 0; i < 60; i++) { world.Run("frames 1"); top = Mathf.Max(top, Feet(bot.Rig).y - stayed.y); }
            Assert.True(top > 0.2f);
            Assert.Contains(name + ": jumping", world.Log);

            // Each order is paired with the answer the bot logs, including refusals when it has no
            // move, gun or held thing.
            foreach ((string order, string answer) in new[] {
                         ("crouch", "crouching"), ("stand up", "standing up"), ("faster", "faster"), ("slower", "slower"),
                         ("normal speed", "its own speed"), ("wave", "no Wave move recorded yet"), ("draw", "no gun put away"),
                         ("put it away", "nothing in its hand to put away"), ("reload", "no gun in hand") })
                Assert.Contains(name + ": " + answer, Say(world, order));
        }

        [Fact]
        public void StandThereWalksToTheSpotLookedAt()
        {
            using var world = new World();
            DoppelBot bot = Spawn(world, 0)[0];
            world.Run("look 4 0 -3", "frames 60");
            Assert.Contains(Voice.NameOf(bot) + ": standing there", Say(world, "stand there", 600));
            Assert.InRange(Apart(bot, new Vector3(4, 0, -3)), 0f, 0.8f);
        }

        [Fact]
        public void ANameFirstReachesThatOneAndEveryoneReachesBoth()
        {
            using var world = new World();
            List<DoppelBot> bots = Spawn(world, 0, 5);
            string[] names = bots.Select(Voice.NameOf).ToArray();
            string words = Path.Combine(world.Folder, "voice", "words.txt");
            // Waits until words.txt lists every bot as "bot:" plus its lower-case name before
            // using names in orders.
            Until(world, () => File.Exists(words) && names.All(n => File.ReadAllText(words).Contains("bot:" + n.ToLowerInvariant())));
            // Both bots are made to stay first, so only an order that reaches a bot makes it move.
            Say(world, "everyone stay");

            string heard = Say(world, names[0] + " follow me");
            Assert.Contains(names[0] + ": following you", heard);
            // An order that starts with one bot's name gets no answer from the other bot.
            Assert.DoesNotContain(names[1] + ":", heard);
            Vector3 stayed = Feet(bots[1].Rig);
            world.Run("goto -6 0 -6", "frames 600");
            Assert.InRange(Apart(bots[0], Feet(Game.Player)), 0f, 2.6f);
            Assert.InRange(Apart(bots[1], stayed), 0f, 0.3f);

            heard = Say(world, "everyone follow me");
            Assert.Contains("to all 2 of them", heard);
            Assert.Contains(names[1] + ": following you", heard);
            world.Run("goto 6 0 -6", "frames 800");
            Assert.All(bots, b => Assert.InRange(Apart(b, Feet(Game.Player)), 0f, 2.6f));
        }

        [Fact]
        public void AnUnknownPhraseIsAnsweredAndAnEmptyOrderSkipped()
        {
            using var world = new World();
            Spawn(world, 0);
            Assert.Contains("Heard \"sing a song\" but did not know it", Say(world, "sing a song"));
            Write(world, "");
            Write(world, "  ||");
            string after = Say(world, "follow me");
            // The empty and "  ||" files are consumed with the rest, and neither produces a "did
            // not know" answer.
            Assert.Empty(Directory.GetFiles(Path.Combine(world.Folder, "voice"), "cmd_*.txt"));
            Assert.DoesNotContain("did not know", after);
            Assert.Contains(": following you", after);
        }

        [Fact]
        public void FastVoiceNamesWhatIsMissingThenUnpacksWhatIsThere()
        {
            using var world = new World();
            const string button = "press Doppel v2/Set up fast voice (one press, 2.3 GB download)";
            string engine = Path.Combine(world.Folder, "voice-engine"), downloads = Path.Combine(engine, "downloads");
            world.Run(button);
            // The first press only lists what is missing from the downloads folder.
            Assert.Contains("fast voice files go here: " + downloads + " - missing: python-3.10.11-embed-amd64.zip, faster_whisper (.whl)", world.Log);
            Assert.Contains("pycparser (.whl), config.json, model.bin, tokenizer.json, vocabulary.txt", world.Log);

            void Zip(string file, string inside)
            {
                using ZipArchive z = ZipFile.Open(Path.Combine(downloads, file), ZipArchiveMode.Create);
                using StreamWriter w = new StreamWriter(z.CreateEntry(inside).Open());
                w.Write("stand-in");
            }
            Zip("python-3.10.11-embed-amd64.zip", "python.exe");
            foreach (string p in new[] { "faster_whisper", "ctranslate2", "numpy", "tokenizers", "huggingface_hub", "av", "tqdm", "colorama", "sounddevice", "cffi", "pycparser" })
                Zip(p + "-1.0-py3-none-any.whl", p + "/__init__.py");
            foreach (string m in new[] { "config.json", "model.bin", "tokenizer.json", "vocabulary.txt" }) File.WriteAllText(Path.Combine(downloads, m), m);
            world.Run(button);
            Assert.Contains("Setting up fast voice", world.Log);
            // Waits for either outcome, then asserts that setup succeeded.
            Until(world, () => world.Log.Contains("Fast voice is ready") || world.Log.Contains("did not work"));
            Assert.Contains("Fast voice is ready - Doppel hears you with Whisper now", world.Log);
            // Python goes under python/, each package's contents under python/Lib/site-packages,
            // and the model files under small.en.
            Assert.True(File.Exists(Path.Combine(engine, "python", "python.exe")));
            Assert.True(File.Exists(Path.Combine(engine, "python", "Lib", "site-packages", "numpy", "__init__.py")));
            Assert.True(File.Exists(Path.Combine(engine, "small.en", "model.bin")));
        }

        [Fact]
        public void FillersGoANameWithinOneEditIsTakenAndAllOfYouReachesEveryone()
        {
            using var world = new World();
            // Names are drawn at random; the one-edit rule needs a name of 4 letters or more.
            List<DoppelBot> bots = Spawn(world, 0, 10);
            // Respawns the bots, up to 8 times, until at least one name has 4 letters or more.
            for (int i = 0; i < 8 && bots.All(b => Voice.NameOf(b).Length < 4); i++)
            {
                world.Run("press Doppel v2/Remove all Doppels", "frames 200");
                bots = Spawn(world, 0, 10);
            }
            Assert.Contains("to all 2 of them", Say(world, "all of you stay"));
            // Told: the one with the longer name (a name of 4 letters or more may be one edit off), the player by the other.
            DoppelBot told = bots.OrderByDescending(b => Voice.NameOf(b).Length).First(), other = bots.First(b => b != told);
            string name = Voice.NameOf(told), near = Voice.NameOf(other);
            Assert.True(name.Length >= 4);
            // Each bot spawned at x 0 or 10, so the player stands 1 m from the other bot.
            world.Run("goto " + (other == bots[0] ? 1 : 11) + " 0 0", "frames 10");

            // Filler words come first, then the name with its last letter doubled, one edit off
            // (for example "Abcd" becomes "Abcdd"), and the longer-named bot still answers.
            string heard = Say(world, "hey okay so " + name + name[^1] + " come here");
            Assert.Contains(name + ": coming to you", heard);
            Assert.DoesNotContain(near + ":", heard);
            // Two or three extra letters (three for names of 7 or more) put the word beyond one
            // edit of the longer name, so the test expects an answer from the bot the player
            // stands next to and none from the longer-named one.
            heard = Say(world, name + new string('z', name.Length >= 7 ? 3 : 2) + " come here");
            Assert.Contains(near + ": coming to you", heard);
            Assert.DoesNotContain(name + ":", heard);
        }
    }
}
