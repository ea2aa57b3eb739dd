/*
 * Stand-in for the game's own types that the plug-in reads, and for Unity.Netcode's
 * NetworkBehaviour. They only hold what the host sets on them; the ice handler keeps the time
 * until which the wizard can't be frozen again in its native memory, which its wrapper doesn't
 * expose.
 */
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>
        /// A plain flag that the host sets here. In Unity.Netcode it cannot be set from outside,
        /// and it follows the network object's owner.
        /// </summary>
        public bool IsOwner { get; set; }
    }
}

public enum ElementType { Fire, Ice, RadiantIce, Acid, Dark }
public enum CorruptionState { Inactive, Active }

public class PlayerMotor : Unity.Netcode.NetworkBehaviour
{
    public FreezeStateHandler freezeStateHandler;
    public DarkEffectHandler darkEffectHandler;
}

public class FreezeStateHandler : MonoBehaviour
{
    public bool IsFrozen { get; set; }
}

public class ElementEffectHandlers : MonoBehaviour
{
    public IceEffectHandler iceEffectHandler;
    public FireEffectHandler fireEffectHandler;
    public AcidEffectHandler acidEffectHandler;
    public DarkEffectHandler darkEffectHandler;
}

[NativeField("freezeAgainTime", 24)]
public class IceEffectHandler : MonoBehaviour
{
    public bool isApplyingFreeze;
    public float endFreezeTime;
    public bool isSlowedDown;
    public float chillFactor;
    public float endSlowTime;
}

public class FireEffectHandler : MonoBehaviour
{
    public int numberOfTicks;
    public float secondsBetweenTicks;
    public float nextTickTime;
    public float damagePerTick;
    public DamageInfo damageInfo;
}

public class AcidEffectHandler : MonoBehaviour
{
    public bool isPoisoning;
    public float poisonDuration;
}

public class DarkEffectHandler : MonoBehaviour
{
    public CorruptionCalculator calculator;
    public CorruptionState CorruptionState { get; set; }
    public float maxCorruptionDuration;
    public float corruptionStartTime;
}

public class CorruptionCalculator : Il2CppObjectBase
{
    public float CorruptionValue { get; set; }
}

public class DamageInfo : Il2CppObjectBase { }

public class PlayerDamageInfo : DamageInfo
{
    public bool WillHealBecauseOfVariant { get; set; }
}

public class PlayerSpellDamageInfo : PlayerDamageInfo
{
    public float HealingMultiplier { get; set; }
}

public class PlayerHealthContainer : MonoBehaviour
{
    /// <summary>Resistance modifiers by the name of what applies them.</summary>
    public readonly Dictionary<string, float> resistanceModifiers = new();

    public float GetDamageResistanceModifier(string source)
        => resistanceModifiers.TryGetValue(source, out var modifier) ? modifier : 0f;
}

public class HealingTick : Il2CppObjectBase
{
    public float HealingPerTick { get; set; }
}

public class HealthPickupsHealOverTime : MonoBehaviour
{
    public readonly Queue<HealingTick> healingTicks = new();
    public float tickInterval;
    public float lastHealingTime;
}

public class SpellSlotsDisplay : MonoBehaviour
{
    public SpellSlotsLayout activeLayout;
}

public class SpellSlotsLayout : MonoBehaviour { }

public class ElementIconsResource : ScriptableObject
{
    public readonly Dictionary<ElementType, Sprite> icons = new();

    public Sprite GetIconForElement(ElementType element) => icons.TryGetValue(element, out var icon) ? icon : null;
}

public class ThemeResource : ScriptableObject
{
    public Color HealColor, FireDamageColor, AcidDamageColor, IceDamageColor, IceDoubleDamageColor, DarkDamageColor;
}
