/*
 * Builds this frame's status rows for the local wizard. It reads freeze and immunity, corruption,
 * chill, poison, burn and healing state from the wizard's handlers and measures remaining times
 * against the current game time. Every kind listed goes through Add or AddMeter along with a
 * per-call set of current kinds. Afterwards any LongestLeft key missing from that set is removed,
 * and the list is sorted by Order.
 */
using System.Collections.Generic;
using UnityEngine;

namespace StatusEffects
{
    /// <summary>Timed-status readout from the local wizard's effect handlers.</summary>
    internal static partial class WizardStatus
    {
        internal static List<StatusView> Read()
        {
            var list = new List<StatusView>();
            // No wizard gives an empty list and leaves LongestLeft untouched.
            if (!FindLocalWizard())
            {
                return list;
            }

            // Components are searched from the root of the motor's hierarchy, inactive children
            // included.
            var wizard = _motor.transform.root;
            var combined = wizard.GetComponentInChildren<ElementEffectHandlers>(true);
            var playerHealth = wizard.GetComponentInChildren<PlayerHealthContainer>(true);
            // Scaled game time; every remaining time below is a difference from it.
            float now = Time.time;
            // Statuses listed this frame; LongestLeft is trimmed to these so a new
            // application re-baselines instead of inheriting a stale longest.
            var current = new HashSet<StatusKind>();

            var ice = combined?.iceEffectHandler;
            // Currently frozen vs. recovering and immune.
            var freezeHandler = _motor.freezeStateHandler;
            // Either the motor's freeze handler or the ice handler can report the freeze, but a
            // row appears only when the ice handler exists, because its endFreezeTime supplies the
            // time left.
            if (((freezeHandler != null && freezeHandler.IsFrozen)
                 || (ice != null && ice.isApplyingFreeze)) && ice != null)
            {
                float left = Mathf.Max(0f, ice.endFreezeTime - now);
                Add(list, current, StatusKind.Frozen, left,
                    $"{left:0.0}s", "Can't move");
            }
            else if (ice != null && TryFreezeAgainTime(ice, out float immuneTill) && immuneTill > now)
            {
                // The immune row carries the time until re-freezing is allowed but shows a fixed
                // label instead of a countdown.
                float left = immuneTill - now;
                Add(list, current, StatusKind.FreezeImmune, left,
                    "Immune", "Can't be frozen", true);
            }

            // The motor's own dark handler takes precedence over the combined one.
            var dark = _motor.darkEffectHandler ?? combined?.darkEffectHandler;
            if (dark != null)
            {
                var calc = dark.calculator;
                if (dark.CorruptionState == CorruptionState.Active)
                {
                    // Max duration minus time since corruption started: a max of 5 s started 2 s
                    // ago shows 3.0s.
                    float left = Mathf.Max(0f, dark.maxCorruptionDuration - (now - dark.corruptionStartTime));
                    Add(list, current, StatusKind.Corrupted, left,
                        $"{left:0.0}s", "Controls reversed");
                }
                else if (calc != null && calc.CorruptionValue > 0.005f)
                {
                    // Build-up appears as a meter: 0.4 shows 40%, and values at or below 0.005
                    // show nothing.
                    float fill = Mathf.Clamp01(calc.CorruptionValue);
                    AddMeter(list, current, StatusKind.CorruptionBuilding, fill,
                        $"{fill * 100f:0}%", "Corruption building");
                }
            }

            if (ice != null && ice.isSlowedDown && ice.chillFactor > 0.001f)
            {
                // A chillFactor of 0.3 shows 30% and −30% move speed.
                float left = Mathf.Max(0f, ice.endSlowTime - now);
                float percent = ice.chillFactor * 100f;
                Add(list, current, StatusKind.Chilled, left,
                    $"{percent:0}%", $"\u2212{percent:0}% move speed");
            }

            var acid = combined?.acidEffectHandler;
            if (acid != null && acid.isPoisoning)
            {
                // Shows the acid damage-resistance modifier; falls back to the
                // time left when there is none or the lookup fails.
                float resistance = 0f;
                try
                {
                    if (playerHealth != null)
                    {
                        // The modifier is negated, so -0.2 becomes 0.2 and shows as −20%.
                        resistance = -playerHealth.GetDamageResistanceModifier("AcidEffectHandler");
                    }
                }
                catch
                {
                }

                // poisonDuration is taken directly as the time left.
                float left = Mathf.Max(0f, acid.poisonDuration);
                string value = resistance > 0.001f ? $"\u2212{resistance * 100f:0}%" : $"{left:0.0}s";
                Add(list, current, StatusKind.Poisoned, left,
                    value, "Damage resistance");
            }

            var fire = combined?.fireEffectHandler;

            // Remaining burn time is the pending ticks plus what's left in the
            // current tick.
            float healLeft = 0f;
            float healPerTick = 0f;
            int healTicks = 0;
            if (fire != null && fire.numberOfTicks > 0)
            {
                // The period is floored at 0.05 s, so a zero interval still gives a positive
                // per-tick time.
                float period = Mathf.Max(0.05f, fire.secondsBetweenTicks);
                // Example: 3 ticks pending, a 1 s period and the next tick in 0.4 s give 2×1 + 0.4
                // = 2.4 s; an overdue nextTickTime clamps to 0.
                float left = (fire.numberOfTicks - 1) * period + Mathf.Clamp(fire.nextTickTime - now, 0f, period);
                var burnInfo = fire.damageInfo?.TryCast<PlayerDamageInfo>();
                // A burn whose damage info is flagged to heal becomes a healing candidate instead
                // of a Burning row.
                if (burnInfo != null && burnInfo.WillHealBecauseOfVariant)
                {
                    // Healing variant: the same ticks heal instead.
                    float healingMultiplier = burnInfo.TryCast<PlayerSpellDamageInfo>()?.HealingMultiplier ?? 1f;
                    healLeft = left;
                    healTicks = fire.numberOfTicks;
                    // A missing multiplier or one at or below 0.001 counts as 1; damagePerTick 10
                    // with multiplier 1.5 gives 15 per tick.
                    healPerTick = fire.damagePerTick * (healingMultiplier > 0.001f ? healingMultiplier : 1f);
                }
                else
                {
                    Add(list, current, StatusKind.Burning, left,
                        $"\u00d7{fire.numberOfTicks}", $"\u2212{fire.damagePerTick:0} health per tick");
                }
            }

            // Heal over time (pickup or healing burn): the longest pending schedule
            // wins the single Healing row.
            try
            {
                var hot = wizard.GetComponentInChildren<HealthPickupsHealOverTime>(true);
                var ticks = hot?.healingTicks;
                if (ticks != null && ticks.Count > 0)
                {
                    float period = Mathf.Max(0.05f, hot.tickInterval);
                    // Example: 4 queued ticks, a 0.5 s interval and the last heal 0.2 s ago give
                    // 3×0.5 + 0.3 = 1.8 s.
                    float left = (ticks.Count - 1) * period
                                 + Mathf.Clamp(period - (now - hot.lastHealingTime), 0f, period);
                    if (left > healLeft)
                    {
                        healLeft = left;
                        healTicks = ticks.Count;
                        // The per-tick amount comes from the next queued tick.
                        healPerTick = ticks.Peek()?.HealingPerTick ?? 0f;
                    }
                }
            }
            catch
            {
            }

            // Positive only when the healing burn or the pickup queue contributed.
            if (healTicks > 0)
            {
                Add(list, current, StatusKind.Healing, healLeft,
                    $"+{healPerTick:0}", $"+{healPerTick:0} health per tick");
            }

            // Drop state for statuses that cleared so they reappear fresh.
            var ended = new List<StatusKind>();
            // Keys are collected first and removed afterwards, since removing during enumeration
            // would invalidate the enumerator.
            foreach (var kind in LongestLeft.Keys)
            {
                if (!current.Contains(kind))
                {
                    ended.Add(kind);
                }
            }

            foreach (var kind in ended)
            {
                LongestLeft.Remove(kind);
            }

            // Stable presentation order so rows don't jump between ticks.
            list.Sort((a, b) => a.Order.CompareTo(b.Order));
            return list;
        }
    }
}
