/*
 * Checks WizardStatus.Read, which turns the owned wizard's effect handlers, health resistances and
 * potion queue into StatusView rows. Each row carries a kind, a value, stat text, a fill and a dim
 * flag. Each helper sets the handler fields for one effect on a scene built without loading the
 * plug-in. Engine.Frame moves the clock so remaining times and fills can be checked. A data table
 * gives one theory case per status, and the facts cover ordering, freeze immunity, fill across
 * re-application, the healing row's choice and the case with no owned wizard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;

namespace StatusEffects.Tests;

public class StatusTests
{
    /// <summary>
    /// The plug-in is not loaded, so Read works from the scene alone.
    /// </summary>
    private static GameScene Scene() => Run.Start(load: false).Scene;

    /// <summary>
    /// One line per view: kind, value, quoted stat, fill to two places, and 'dim' when set.
    /// </summary>
    private static string Show(StatusView v) => $"{v.Kind} {v.Value} \"{v.Stat}\" {v.Fill:0.00}{(v.Dim ? " dim" : "")}";

    /// <summary>
    /// Frozen for 2 s from now, so the value reads 2.0s.
    /// </summary>
    private static void Frozen(GameScene s) { s.Motor.freezeStateHandler.IsFrozen = true; s.Handlers.iceEffectHandler.endFreezeTime = Time.time + 2f; }
    private static void Chilled(GameScene s) { var i = s.Handlers.iceEffectHandler; i.isSlowedDown = true; i.chillFactor = .4f; i.endSlowTime = Time.time + 8f; }
    private static void Poisoned(GameScene s) { s.Handlers.acidEffectHandler.isPoisoning = true; s.Handlers.acidEffectHandler.poisonDuration = 4f; }
    /// <summary>
    /// Corruption lasting 5 s that began 2 s ago has 3.0 s left.
    /// </summary>
    private static void Corrupted(GameScene s) { var d = s.Handlers.darkEffectHandler; d.CorruptionState = CorruptionState.Active; d.maxCorruptionDuration = 5f; d.corruptionStartTime = Time.time - 2f; }
    private static void Burning(GameScene s, DamageInfo info = null)
    {
        var f = s.Handlers.fireEffectHandler;
        // Four ticks 0.5 s apart with the next due in 0.2 s; the damage info decides whether the
        // ticks hurt or heal.
        f.numberOfTicks = 4; f.secondsBetweenTicks = .5f; f.nextTickTime = Time.time + .2f; f.damagePerTick = 10f; f.damageInfo = info;
    }
    private static void Pickups(GameScene s, int ticks, float sinceLastHeal)
    {
        // Queues healing ticks of 8 each, one per second, with the last heal sinceLastHeal seconds
        // ago.
        for (int i = 0; i < ticks; i++) s.Potions.healingTicks.Enqueue(new HealingTick { HealingPerTick = 8f });
        s.Potions.tickInterval = 1f;
        s.Potions.lastHealingTime = Time.time - sinceLastHeal;
    }

    /// <summary>
    /// Pairs a scene setup with the single line Read must give. FreezeImmune and CorruptionBuilding
    /// come out dim. A resistance modifier replaces Poisoned's time with −25%. A healing burn with
    /// multiplier 1.5 turns 10 damage into +15.
    /// </summary>
    public static IEnumerable<object[]> EachStatus() => new (Action<GameScene>, string)[]
    {
        (Frozen, "Frozen 2.0s \"Can't move\" 1.00"),
        (s => Host.SetFreezeAgainTime(s.Handlers.iceEffectHandler, Time.time + 3f), "FreezeImmune Immune \"Can't be frozen\" 1.00 dim"),
        (Corrupted, "Corrupted 3.0s \"Controls reversed\" 1.00"),
        (s => s.Handlers.darkEffectHandler.calculator = new CorruptionCalculator { CorruptionValue = .6f }, "CorruptionBuilding 60% \"Corruption building\" 0.60 dim"),
        (Chilled, "Chilled 40% \"−40% move speed\" 1.00"),
        (s => { Poisoned(s); s.Health.resistanceModifiers["AcidEffectHandler"] = -.25f; }, "Poisoned −25% \"Damage resistance\" 1.00"),
        (Poisoned, "Poisoned 4.0s \"Damage resistance\" 1.00"),
        (s => Burning(s), "Burning ×4 \"−10 health per tick\" 1.00"),
        (s => Burning(s, new PlayerSpellDamageInfo { WillHealBecauseOfVariant = true, HealingMultiplier = 1.5f }), "Healing +15 \"+15 health per tick\" 1.00"),
        (s => Pickups(s, 3, .4f), "Healing +8 \"+8 health per tick\" 1.00"),
    }.Select(c => new object[] { c.Item1, c.Item2 });

    [Theory]
    [MemberData(nameof(EachStatus))]
    public void Read_GivesEachStatusWithItsValueAndStat(Action<GameScene> apply, string expected)
    {
        var s = Scene();
        apply(s);
        // Each case yields exactly one row.
        Assert.Equal(new[] { expected }, WizardStatus.Read().Select(Show));
    }

    [Fact]
    public void Read_GivesSeveralTogetherInStatusKindOrder()
    {
        var s = Scene();
        Pickups(s, 2, 0f);
        Corrupted(s);
        Burning(s);
        Poisoned(s);
        Chilled(s);
        Frozen(s);
        // The result follows StatusKind order, not the order the statuses were set in.
        Assert.Equal(new[] { "Frozen", "Chilled", "Poisoned", "Burning", "Healing", "Corrupted" },
            WizardStatus.Read().Select(v => v.Kind.ToString()));
    }

    [Fact]
    public void Read_ShowsFreezeImmunityOnlyWhenNotFrozenAndUntilItEnds()
    {
        var s = Scene();
        Frozen(s);
        Host.SetFreezeAgainTime(s.Handlers.iceEffectHandler, Time.time + 3f);
        Assert.Equal("Frozen", WizardStatus.Read().Single().Kind.ToString());

        s.Motor.freezeStateHandler.IsFrozen = false;
        Assert.Equal("FreezeImmune", WizardStatus.Read().Single().Kind.ToString());
        // 3.1 s passes the freeze-again time, so the immunity has ended.
        Engine.Frame(3.1f);
        Assert.Empty(WizardStatus.Read());
    }

    [Fact]
    public void Read_FillIsTimeLeftOverTheLongestSeen_AndStartsAfreshOnceTheStatusEnds()
    {
        var s = Scene();
        var ice = s.Handlers.iceEffectHandler;
        Chilled(s);
        Assert.Equal(1f, WizardStatus.Read().Single().Fill);
        Engine.Frame(6f);
        // After 6 s, 2 of the 8 s are left: 2 / 8 = 0.25.
        Assert.Equal(.25f, WizardStatus.Read().Single().Fill, 3);

        // Applied again: a shorter time keeps the longest, a longer one becomes it.
        ice.endSlowTime = Time.time + 4f;
        // 4 s left over the longest seen, 8 s, gives 0.5.
        Assert.Equal(.5f, WizardStatus.Read().Single().Fill, 3);
        ice.endSlowTime = Time.time + 10f;
        Assert.Equal(1f, WizardStatus.Read().Single().Fill);

        // Ending and restarting the status forgets the old longest, so the fill is full again.
        ice.isSlowedDown = false;
        Assert.Empty(WizardStatus.Read());
        ice.isSlowedDown = true;
        Assert.Equal(1f, WizardStatus.Read().Single().Fill);
    }

    [Fact]
    public void Read_HealingRowTakesTheLongerOfHealingBurnAndPickups()
    {
        var s = Scene();
        // The healing burn has 1.7 s left.
        Burning(s, new PlayerDamageInfo { WillHealBecauseOfVariant = true });
        Pickups(s, 2, .3f);
        // Two pickup ticks do not outlast the burn, so the burn's +10 is shown.
        Assert.Equal("+10", WizardStatus.Read().Single().Value);
        // This adds a third queued tick, so the pickups now last longer and their +8 is shown.
        Pickups(s, 1, .3f);
        Assert.Equal("+8", WizardStatus.Read().Single().Value);
    }

    [Fact]
    public void Read_GivesNothingWithoutAnOwnedWizard()
    {
        var s = Scene();
        Chilled(s);
        // Once the wizard is no longer owned, Read gives no rows and Motor is null.
        s.Motor.IsOwner = false;
        Assert.Empty(WizardStatus.Read());
        Assert.Null(WizardStatus.Motor);
    }
}
