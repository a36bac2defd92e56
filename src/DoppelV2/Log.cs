using MelonLoader;

namespace DoppelV2
{
    public static class Log
    {
        /// <summary>
        /// One line in the game's own log. The navigation lines are only kept with
        /// log.chatty on.
        /// </summary>
        public static void Event(string what)
        {
            if (what == null) return;
            // Lines starting with "nav:" are dropped unless log.chatty is at least 0.5.
            if (what.StartsWith("nav:", System.StringComparison.Ordinal)
                && Tuning.F("log.chatty", 0f) < 0.5f) return;
            MelonLogger.Msg("Doppel: " + what);
        }
    }
}
