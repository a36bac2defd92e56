/*
 * Checks the tuning file. Tuning.F returns its default and writes that default to
 * doppel_tuning.txt; after an edit with a later write time, the edited value is read back, while a
 * value that does not parse, and a line with no key, leave the default in place.
 */
using DoppelV2;
using StandIn;
using Xunit;

namespace Tests
{
    public class TuningTests
    {
        [Fact]
        public void DefaultsAreWrittenAnEditIsReadBackAndABadLineIsSkipped()
        {
            using var world = new World();
            string file = Path.Combine(world.Folder, "doppel_tuning.txt");
            Assert.Equal(2.5f, Tuning.F("test.alpha", 2.5f));
            Tuning.F("test.beta", 1f);
            Game.Frames(100);
            string[] lines = File.ReadAllLines(file);
            Assert.Contains(lines, l => l.Contains("test.alpha") && l.Contains("2.5"));

            File.WriteAllLines(file, lines.Select(l => l.Contains("test.alpha") ? l.Replace("2.5", "7") : l)
                .Append("test.beta = not a number").Append("garbage line"));
            // Moving the write time 5 s ahead makes it differ from the file as first written.
            File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddSeconds(5));
            Game.Frames(100);
            Assert.Equal(7f, Tuning.F("test.alpha", 2.5f));
            Assert.Equal(1f, Tuning.F("test.beta", 1f));
        }
    }
}
