/*
 * Does the host's part through the stand-ins: lays out a game scene (camera, HUD with the spell
 * slots, an owned wizard with its handlers, the icon and theme resources), loads the plug-in as
 * the loader would and runs frames as the engine does.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;

namespace Example;

/// <summary>
/// Holds the pieces BuildScene lays out, so that AddStatuses and the program can reach them without
/// searching the scene.
/// </summary>
public sealed class GameScene
{
    public Camera Camera;
    public Canvas Hud;
    public SpellSlotsDisplay Spells;
    public RectTransform Layout;
    public PlayerMotor Motor;
    public ElementEffectHandlers Handlers;
    public PlayerHealthContainer Health;
    public HealthPickupsHealOverTime Potions;
    public ElementIconsResource Icons;
    public ThemeResource Theme;
}

public static class Host
{
    /// <summary>
    /// One frame at 60 frames per second, about 0.0167 s; Run advances time by this step.
    /// </summary>
    public const float FrameTime = 1f / 60f;

    /// <summary>
    /// Passing false to SetParent keeps the new rect's local values rather than shifting them to
    /// hold a world position.
    /// </summary>
    public static RectTransform Rect(string name, Transform parent)
    {
        var rt = new GameObject(name).AddComponent<RectTransform>();
        rt.SetParent(parent, false);
        return rt;
    }

    public static Sprite Sprite(string name)
    {
        // A blank 64×64 texture cut whole into a sprite with a centred pivot and 100 pixels per
        // unit; only the name given to it varies.
        var sprite = UnityEngine.Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0, 0, 64, 64), new Vector2(.5f, .5f), 100f);
        sprite.name = name;
        return sprite;
    }

    /// <summary>A 1920×1080 screen, the camera 20 units behind and 10 above the wizard's feet,
    /// and the spell slots 480×120 at the bottom middle, 20 px up.</summary>
    public static GameScene BuildScene()
    {
        Screen.SetResolution(1920, 1080, true);
        var s = new GameScene();
        s.Camera = new GameObject("Main Camera").AddComponent<Camera>();
        s.Camera.transform.position = new Vector3(0f, 10f, -20f);

        s.Hud = new GameObject("HUD").AddComponent<Canvas>();
        s.Hud.renderMode = RenderMode.ScreenSpaceOverlay;
        var panel = Rect("SpellSlotsDisplay_Panel", s.Hud.transform);
        // Anchors and pivot sit at the bottom centre, so an anchoredPosition of (0, 20) puts the
        // panel's bottom edge 20 px above the screen's bottom, centred across the screen.
        panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(.5f, 0f);
        panel.sizeDelta = new Vector2(480f, 120f);
        panel.anchoredPosition = new Vector2(0f, 20f);
        s.Spells = panel.gameObject.AddComponent<SpellSlotsDisplay>();
        s.Layout = Rect("Layout_4Slots", panel);
        // Anchors 0 to 1 with zero offsets stretch the layout over the whole panel, 480×120.
        s.Layout.anchorMin = Vector2.zero;
        s.Layout.anchorMax = Vector2.one;
        s.Layout.offsetMin = s.Layout.offsetMax = Vector2.zero;
        s.Spells.activeLayout = s.Layout.gameObject.AddComponent<SpellSlotsLayout>();

        var wizard = new GameObject("Wizard");
        s.Motor = wizard.AddComponent<PlayerMotor>();
        // Marked as owned: WizardStatus.Read lists nothing while it finds no owned motor.
        s.Motor.IsOwner = true;
        s.Motor.freezeStateHandler = wizard.AddComponent<FreezeStateHandler>();
        var effects = new GameObject("Effects");
        // The handlers sit on a child of the wizard, which Read still reaches because it searches
        // with GetComponentInChildren from the wizard's root.
        effects.transform.SetParent(wizard.transform, false);
        s.Handlers = effects.AddComponent<ElementEffectHandlers>();
        s.Handlers.iceEffectHandler = effects.AddComponent<IceEffectHandler>();
        s.Handlers.fireEffectHandler = effects.AddComponent<FireEffectHandler>();
        s.Handlers.acidEffectHandler = effects.AddComponent<AcidEffectHandler>();
        // The motor and the combined handlers share one dark handler, so Read gets the same one
        // whichever it prefers.
        s.Motor.darkEffectHandler = s.Handlers.darkEffectHandler = effects.AddComponent<DarkEffectHandler>();
        s.Health = wizard.AddComponent<PlayerHealthContainer>();
        s.Potions = wizard.AddComponent<HealthPickupsHealOverTime>();

        s.Icons = new ElementIconsResource { name = "ElementIcons" };
        foreach (var e in new[] { ElementType.Ice, ElementType.Fire, ElementType.Acid, ElementType.Dark })
            s.Icons.icons[e] = Sprite("icon_element_" + e.ToString().ToLowerInvariant());
        // Created only under this name; the reference is not kept.
        Sprite("ui_stat_icon_health_regeneration");
        s.Theme = new ThemeResource
        {
            HealColor = new Color(.3f, .9f, .4f), FireDamageColor = new Color(1f, .45f, .1f),
            AcidDamageColor = new Color(.5f, .85f, .2f), IceDamageColor = new Color(.4f, .7f, 1f),
            IceDoubleDamageColor = new Color(.7f, .9f, 1f), DarkDamageColor = new Color(.6f, .4f, 1f),
        };
        new TMP_FontAsset { name = "TitilliumWeb-Bold SDF", material = new Material() };
        return s;
    }

    /// <summary>Chilled, immune to freezing, poisoned, burning, healing and corruption building.</summary>
    public static void AddStatuses(GameScene s)
    {
        // Every end time below is measured from Time.time, the clock Read compares against.
        float now = Time.time;
        var ice = s.Handlers.iceEffectHandler;
        ice.isSlowedDown = true;
        // A factor of 0.4 shows in Read as "40%" and "−40% move speed" for the 5 s until
        // endSlowTime.
        ice.chillFactor = .4f;
        ice.endSlowTime = now + 5f;
        // The ice handler is not freezing, so Read shows FreezeImmune until this time, 10 s from
        // now.
        SetFreezeAgainTime(ice, now + 10f);
        s.Handlers.acidEffectHandler.isPoisoning = true;
        s.Handlers.acidEffectHandler.poisonDuration = 4f;
        // Read negates this modifier, so the Poisoned row shows "−25%" rather than the 4.0 s left.
        s.Health.resistanceModifiers["AcidEffectHandler"] = -.25f;
        var fire = s.Handlers.fireEffectHandler;
        fire.numberOfTicks = 4;
        fire.secondsBetweenTicks = .5f;
        fire.nextTickTime = now + .5f;
        fire.damagePerTick = 12f;
        // Unless this damage info reports the healing variant, Read gives a Burning row "×4". With
        // the next tick 0.5 s away it has 3 × 0.5 + 0.5 = 2.0 s left.
        fire.damageInfo = new PlayerDamageInfo();
        // Three queued ticks of 8, one second apart, with the last heal just now, give Read 2 × 1
        // + 1 = 3 s. That is longer than any burn heal, so the Healing row reads "+8".
        for (int i = 0; i < 3; i++) s.Potions.healingTicks.Enqueue(new HealingTick { HealingPerTick = 8f });
        s.Potions.tickInterval = 1f;
        s.Potions.lastHealingTime = now;
        // If the dark handler is not in its Active state, Read shows this value as "35%"
        // corruption building.
        s.Handlers.darkEffectHandler.calculator = new CorruptionCalculator { CorruptionValue = .35f };
    }

    /// <summary>Writes the game's own field, which lies in the handler's native memory.</summary>
    public static void SetFreezeAgainTime(IceEffectHandler ice, float time)
    {
        // The field is looked up by name in the class's native layout. Its offset is counted from
        // the start of the handler's native object.
        var field = IL2CPP.GetIl2CppField(Il2CppClassPointerStore<IceEffectHandler>.NativeClassPtr, "freezeAgainTime");
        // Marshal has no float writer, so the float's bits are written as a 32-bit integer at that
        // offset.
        Marshal.WriteInt32(ice.Pointer, (int)IL2CPP.il2cpp_field_get_offset(field), System.BitConverter.SingleToInt32Bits(time));
    }

    /// <summary>Loads the plug-in with its config file in the given folder, the menu first when installed.</summary>
    public static BasePlugin Load(string configDir, bool menu)
    {
        // Set before loading because the plug-in's constructor builds its config file path from
        // ConfigPath.
        Paths.ConfigPath = configDir;
        // Loaded before the plug-in is constructed, so the menu's types are already loaded when
        // the plug-in's Load runs.
        if (menu) System.Reflection.Assembly.Load("BrigadeModMenu");
        return IL2CPPChainloader.Instance.LoadPlugin(typeof(StatusEffects.BepInExPlugin.Plugin));
    }

    public static void Run(float seconds)
    {
        // Three seconds take about 180 frames, each passing FrameTime to the engine.
        for (float t = 0f; t < seconds; t += FrameTime) Engine.Frame(FrameTime);
    }

    /// <summary>Each visible badge: its row, kind, value, stat and where its bottom centre is on screen.</summary>
    public static List<string> Badges()
    {
        var lines = new List<string>();
        foreach (var group in Object.FindObjectsOfType<CanvasGroup>())
        {
            var t = group.transform;
            // Only objects named Status_ with a visible alpha count as badges.
            if (!t.name.StartsWith("Status_") || group.alpha <= 0f) continue;
            // The Stat child is optional, but every badge is expected to have a Value child.
            var stat = t.Find("Stat")?.GetComponent<TMP_Text>().text;
            var p = t.position;
            // Dropping the first seven characters removes "Status_", so Status_Burning prints as
            // Burning. The parent's name gives the row, and the position is rounded to whole
            // units.
            lines.Add($"{t.parent.name} {t.name[7..]} {t.Find("Value").GetComponent<TMP_Text>().text}"
                      + (stat != null ? $" \"{stat}\"" : "") + $" at ({p.x:0}, {p.y:0})");
        }
        return lines;
    }
}
