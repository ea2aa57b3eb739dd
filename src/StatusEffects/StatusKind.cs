namespace StatusEffects
{
    /// <summary>What a badge stands for. The declaration order is the display order.</summary>
    internal enum StatusKind
    {
        Frozen,
        FreezeImmune,
        Chilled,
        Poisoned,
        Burning,
        Healing,
        Corrupted,
        CorruptionBuilding,
    }
}
