namespace CyberGrindRoulette
{
    /// <summary>
    /// The twelve modifiers run from 1 to RouletteManager.TotalModifiersCount, in the order
    /// ApplyModifier lists them; None is no modifier.
    /// </summary>
    public enum WaveModifier
    {
        None = 0,
        ZeroGravity,
        FloorIsLava,
        PriorityTarget,
        AirSuperiority,
        Bloodlust,
        SniperDuel,
        RicochetArena,
        ParryHunt,
        BlackHole,
        GlassCannon,
        ArenaDecay,
        WeaponEmbargo
    }
}
