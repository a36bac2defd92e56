namespace DoppelV2
{
    /// <summary>
    /// The button bits of a fed controller, as Feed reads them (1 stick click, 2 A, 4 B,
    /// 16 trigger, 32 grip).
    /// </summary>
    public static class RigButton
    {
        // A is the jump.
        public const int Primary = 2;
        // The stick click is the sprint click.
        public const int StickClick = 1;
    }
}
