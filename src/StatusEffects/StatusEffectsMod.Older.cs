using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace StatusEffects;

// Status badges for the player: a thin ring whose fill mirrors the meter, the stat each
// status actually changes, and no readouts while the condition is gone. Vanilla-style
// spell badges start above the spell slots and can be moved around; the wizard-float
// layout is also available.
public partial class StatusEffectsMod : MelonMod
{
    internal static MelonLogger.Instance Log;

    internal static MelonPreferences_Entry<bool> AboveSpells, AboveWizard;
    internal static MelonPreferences_Entry<float> SpellsSize, WizardSize;
    internal static MelonPreferences_Entry<float> SpellsHeight, SpellsOffsetX, WizardHeight;
    internal static MelonPreferences_Entry<float> SpellsSpacing, WizardSpacing;
    private static bool _hasMenu;
    private static StatusEffectsMod _instance;

    // Preview setting: while on, the sample badges stay up so the user can see and
    // check the options live instead of toggling badge options to make something show.
    // Forced off at start.
    internal static MelonPreferences_Entry<bool> Preview;
    private const float PreviewSeconds = 6f;
    private static float _previewUntil;

    // Badges are drawn at this many times their nominal size: bigger rings with
    // readouts you can actually read over the wizard.
    internal const float BaseScale = 1.4f;
    private RectTransform _container;          // our layer, child of the HUD canvas
    private Canvas _hudCanvas;
    private GameObject _fallbackCanvas;        // own canvas when no HUD was found
    private StatusRow _spellsRow;
    private StatusRow _wizardRow;
    private SpellSlotsDisplay _spells;
    private float _nextSpellSearch, _retryAt;
    private string _lastSummary = "", _lastError;

    // The wizard's screen position at a ladder of heights, for moving the badges onto
    // the game's own vertical sliders. Index = round((height - Min) / Step).
    internal const float ProjectionMin = -3f, ProjectionMax = 8f, ProjectionStep = 0.1f;
    /// <summary>
    /// 110 steps of 0.1 from -3 to 8, plus one for the inclusive end, make 111 points. For example,
    /// height 3.2 maps to index round((3.2 + 3) / 0.1) = 62.
    /// </summary>
    internal const int ProjectionCount = 111;       // Min .. Max inclusive, Step apart
    private IntPtr _measuredFor;                    // per wizard instance
    private float _measureAfter;                    // settle timer; 0 = not started
    private float _stillSince;
    private Vector3 _lastFeet;
    private Vector3 _lastCam;

    // The live badge row, for Brigade Mod Menu's move page: keeps the sample badges up
    // while it is asked for. Null while the row shows nothing (title screen, HUD down).
    internal static RectTransform LiveRow(bool spells)
    {
        var a = _instance;
        if (a == null || a._hudCanvas == null || !(spells ? AboveSpells.Value : AboveWizard.Value)) return null;
        // Max keeps a longer preview window that is already running from being cut short. Each
        // call adds only 0.3 s, so the samples drop soon after the menu stops asking.
        _previewUntil = Mathf.Max(_previewUntil, Time.unscaledTime + 0.3f);
        // Ticks now so the returned row is already placed and filled for this frame.
        a.Tick();
        var row = spells ? a._spellsRow : a._wizardRow;
        return row == null ? null : row.Root;
    }

    internal static float[] LiveProjection()
    {
        var a = _instance;
        var motor = WizardStatus.Motor;
        var cam = Camera.main;
        if (a == null || motor == null || cam == null || a._container == null) return null;
        var hudC = a._container.GetComponentInParent<Canvas>()?.rootCanvas;
        var stuiCam = hudC != null && hudC.renderMode != RenderMode.ScreenSpaceOverlay
            ? hudC.worldCamera : null;
        return a.ComputeProjection(cam, motor.transform.position, stuiCam);
    }

    // Sample statuses with a looping fill, for settings and move-mode previews.
    internal static List<StatusView> Samples()
    {
        float t = Time.unscaledTime;
        // Each ring drains from 1 to 0 once per period, and the offset staggers the rings. For
        // example, period 2 at t = 3 gives 1 - 1/2 = 0.5.
        float Ring(float period, float offset) { return 1f - ((t + offset) % period) / period; }
        return new List<StatusView>
        {
            new StatusView { Kind = StatusKind.Frozen, Fill = Ring(2f, 0f), Value = "1.4s", Stat = "Can't move" },
            new StatusView { Kind = StatusKind.Chilled, Fill = Ring(4f, 1f), Value = "45%", Stat = "−45% move speed" },
            new StatusView { Kind = StatusKind.Poisoned, Fill = Ring(3f, 0.5f), Value = "−50%", Stat = "Damage resistance" },
            new StatusView { Kind = StatusKind.Burning, Fill = Ring(1.5f, 0.2f), Value = "×3", Stat = "−12 health per tick" },
            new StatusView { Kind = StatusKind.Healing, Fill = Ring(5f, 2f), Value = "+8", Stat = "+8 health per tick" },
            new StatusView { Kind = StatusKind.CorruptionBuilding, Fill = 0.6f, Value = "60%", Stat = "Corruption building", Dim = true },
        };
    }

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        _instance = this;

        var cat = MelonPreferences.CreateCategory("StatusEffects", "Status Effects");
        AboveSpells = cat.CreateEntry("AboveSpells", true,
            "Show Spell Bar Badges", "Full status badges (value and what it does), starting just above your spell slots and movable anywhere");
        AboveWizard = cat.CreateEntry("AboveWizard", false,
            "Show Wizard Badges", "Compact status badges that follow your wizard, above, over or below it");
        SpellsSize = cat.CreateEntry("AboveSpellsSize", 1f, "Spell Bar Badges Size", "Size of the spell bar badges",
            validator: new MelonLoader.Preferences.ValueRange<float>(0.5f, 2f));
        WizardSize = cat.CreateEntry("AboveWizardSize", 1f, "Wizard Badges Size", "Size of the wizard badges",
            validator: new MelonLoader.Preferences.ValueRange<float>(0.5f, 2f));
        SpellsOffsetX = cat.CreateEntry("SpellBadgesX", 0f, "Spell Bar Badges Left / Right", "Move the spell bar badges left (negative) or right (positive) of the middle of the spell slots",
            validator: new MelonLoader.Preferences.ValueRange<float>(-4000f, 4000f));
        SpellsHeight = cat.CreateEntry("AboveSpellsHeight", 12f, "Spell Bar Badges Up / Down", "How far above (positive) or below (negative) the top of the spell slots the badges sit",
            validator: new MelonLoader.Preferences.ValueRange<float>(-1100f, 2100f));
        WizardHeight = cat.CreateEntry("AboveWizardHeight", 3.2f, "Wizard Badges Height", "Where the wizard badges float: below the feet (negative), over the wizard, or above it",
            validator: new MelonLoader.Preferences.ValueRange<float>(-3f, 8f));
        SpellsSpacing = cat.CreateEntry("AboveSpellsSpacing", 16f, "Spell Bar Badges Spacing", "Space between the spell bar badges",
            validator: new MelonLoader.Preferences.ValueRange<float>(0f, 80f));
        WizardSpacing = cat.CreateEntry("AboveWizardSpacing", 6f, "Wizard Badges Spacing", "Space between the wizard badges",
            validator: new MelonLoader.Preferences.ValueRange<float>(0f, 60f));
        Preview = cat.CreateEntry("Preview", false, "Preview Badges",
            "Show sample badges in both places so you can see your size, height and spacing (turns itself off when the game starts)");
        // The saved value is ignored, so preview is off at every start.
        Preview.Value = false;   // always starts off
        foreach (var e in new MelonPreferences_Entry[] { AboveSpells, AboveWizard, SpellsSize, WizardSize, SpellsHeight, SpellsOffsetX, WizardHeight, SpellsSpacing, WizardSpacing })
            e.OnEntryValueChangedUntyped.Subscribe((_, _) => _previewUntil = Time.unscaledTime + PreviewSeconds);

        // The menu is detected by loaded assembly name, without referencing its types here.
        if (System.Array.Exists(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "BrigadeModMenu"))
        {
            _hasMenu = true;
            try { RegisterMenu(); }   // separate method: no reference to the menu DLL unless it exists
            catch (Exception ex) { Log.Warning("Mod List page: " + ex.Message); }
        }
        Log.Msg("ready");
    }

    // Only called when BrigadeModMenu is installed, so the game never sees the reference.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void RegisterMenu() => MenuPage.Register();

    public override void OnUpdate()
    {
        if (Time.unscaledTime < _retryAt) return;
        try { Tick(); }
        catch (Exception e)
        {
            // The key is the exception type plus the first stack line, so a repeated failure is
            // logged only once until a different one occurs.
            var key = e.GetType().Name + e.StackTrace?.Split('\n')[0];
            if (_lastError != key) { _lastError = key; Log.Error($"status display: {e}"); }
            // Updates pause for 2 s after a failure, and the layer stays hidden until a later Tick
            // succeeds.
            _retryAt = Time.unscaledTime + 2f;
            SetShown(false);
        }
    }

    private void Tick()
    {
        bool aboveSp = AboveSpells.Value, aboveWiz = AboveWizard.Value;
        var statuses = aboveSp || aboveWiz ? WizardStatus.Read() : null;
        var motor = WizardStatus.Motor;
        // Samples only replace an actual reading. When Read returns null, nothing shows, even with
        // Preview on.
        bool preview = statuses != null && (Preview.Value || Time.unscaledTime < _previewUntil);
        if (preview) statuses = Samples();          // badge options are easier to see with everything on
        // A missing motor is allowed only in preview. EnsureLayer must succeed before _container
        // and the rows are used below.
        if (statuses == null || (motor == null && !preview) || !EnsureLayer()) { SetShown(false); return; }
        SetShown(true);

        // Screen projection uses the HUD canvas's own camera, which may not be the
        // overlay camera on a scaled canvas.
        var hudC = _container.GetComponentInParent<Canvas>()?.rootCanvas;
        // A null camera is what RectTransformUtility expects for a screen-space overlay canvas.
        var uiCam = hudC != null && hudC.renderMode != RenderMode.ScreenSpaceOverlay ? hudC.worldCamera : null;

        // The projection is measured only when the menu is present to receive it.
        if (_hasMenu && motor != null && _hudCanvas) MeasureProjection(motor, uiCam);

        bool spVisible = false;
        if (aboveSp && TrySpellsTop(out var spt) && ToLocal(spt, uiCam, out var sp))
        {
            _spellsRow.Place(sp + new Vector2(SpellsOffsetX.Value, SpellsHeight.Value));
            _spellsRow.SetScale(BaseScale * SpellsSize.Value);
            _spellsRow.SetGap(SpellsSpacing.Value);
            spVisible = true;
        }
        // Visibility is set every frame, so a row hides as soon as its placement fails. A hidden
        // row gets no Show, so its badges don't advance their fades.
        _spellsRow.SetVisible(spVisible);
        if (spVisible) _spellsRow.Show(statuses);

        bool waVisible = false;
        if (aboveWiz && motor != null)
        {
            var cam = Camera.main;
            if (cam != null)
            {
                var above = cam.WorldToScreenPoint(motor.transform.position + Vector3.up * WizardHeight.Value);
                // z > 0 keeps only points in front of the camera. A point behind it would project
                // to a mirrored screen position.
                if (above.z > 0 && ToLocal(new Vector2(above.x, above.y), uiCam, out var local))
                {
                    _wizardRow.Place(local);
                    _wizardRow.SetScale(BaseScale * WizardSize.Value);
                    _wizardRow.SetGap(WizardSpacing.Value);
                    waVisible = true;
                }
            }
        }
        _wizardRow.SetVisible(waVisible);
        if (waVisible) _wizardRow.Show(statuses);

        // Only a change in the set of kinds is logged. An empty list is recorded but not printed.
        string summary = string.Join(",", statuses.ConvertAll(s => s.Kind.ToString()));
        if (summary != _lastSummary)
        {
            _lastSummary = summary;
            if (summary.Length > 0)
                Log.Msg($"showing [{summary}] — above spells: {(spVisible ? "yes" : "no")}, above wizard: {(waVisible ? "yes" : "no")}, in {(_hudCanvas != null ? "HUD '" + _hudCanvas.name + "'" : "own canvas")}");
        }
    }

    // Sample the wizard's screen-height response over the game's own slider range, but
    // only once the camera is settled (camera and feet stationary for a moment).
    // Redone per wizard instance (door, new game).
    private void MeasureProjection(PlayerMotor motor, Camera uiCam)
    {
        // The pointer identifies the wizard instance, so a measured wizard is skipped until a new
        // instance appears.
        if (motor.Pointer == _measuredFor) return;
        var cam = Camera.main;
        if (cam == null) return;
        var feet = motor.transform.position;
        var camPos = cam.transform.position;
        if (_measureAfter <= 0f)                        // first look at this wizard: start settling
        {
            // A measurement waits at least 8 s after the wizard is first seen. On top of that, the
            // feet and camera must hold still for 1.5 s.
            _measureAfter = Time.unscaledTime + 8f;
            _lastFeet = feet; _lastCam = camPos; _stillSince = Time.unscaledTime;
            return;
        }
        // A squared distance under 1e-6 means less than 0.001 units of movement since the last
        // frame.
        bool still = (feet - _lastFeet).sqrMagnitude < 1e-6f && (camPos - _lastCam).sqrMagnitude < 1e-6f;
        _lastFeet = feet; _lastCam = camPos;
        if (!still) _stillSince = Time.unscaledTime;
        if (Time.unscaledTime < _measureAfter) return;
        if (Time.unscaledTime - _stillSince < 1.5f) return;     // not settled long enough yet

        var pts = ComputeProjection(cam, feet, uiCam);
        // _measureAfter stays set, so the measurement is retried on each later frame that is
        // settled.
        if (pts == null) return;                                // a point left the screen: try again later
        // Resetting to 0 lets the next wizard instance start its own settle timer.
        _measuredFor = motor.Pointer; _measureAfter = 0f;
        MenuPage.SaveProjection(pts);
    }

    // offsets[0..1] = the feet badge point; offsets[2..112] = y at each height step.
    // A point behind the camera or off the HUD canvas returns null (try again later).
    private float[] ComputeProjection(Camera cam, Vector3 feet, Camera uiCam)
    {
        // The array is 113 long: two slots for the feet point, then one y per height step. Any
        // single failed point discards the whole set, so callers never get a partial ladder.
        var offsets = new float[2 + ProjectionCount];
        if (!Project(cam, feet, uiCam, out var feetOff)) return null;
        offsets[0] = feetOff.x; offsets[1] = feetOff.y;
        for (int i = 0; i < ProjectionCount; i++)
        {
            float height = ProjectionMin + i * ProjectionStep;
            if (!Project(cam, feet + Vector3.up * height, uiCam, out var y)) return null;
            offsets[2 + i] = y.y;
        }
        return offsets;
    }

    private bool Project(Camera cam, Vector3 world, Camera uiCam, out Vector2 local)
    {
        local = default;
        var s = cam.WorldToScreenPoint(world);
        return s.z > 0 && ToLocal(new Vector2(s.x, s.y), uiCam, out local);
    }

    private void SetShown(bool shown)
    {
        if (_container != null && _container.gameObject.activeSelf != shown) _container.gameObject.SetActive(shown);
    }

    // Parent our container (created with its two rows on first use) to the given
    // canvas, stretched to fill it.
    private void MoveLayerInto(Transform parent)
    {
        if (_container == null)
        {
            _container = Ui.Rect("StatusEffectsLayer", parent);
            _spellsRow = new StatusRow("AboveSpells", _container, full: true);
            _wizardRow = new StatusRow("AboveWizard", _container, full: false);
        }
        else _container.SetParent(parent, false);
        // The container fills the canvas with a centred pivot. ToLocal then returns points
        // measured from the canvas centre, the same origin the rows' centre anchors use for
        // anchoredPosition.
        _container.anchorMin = Vector2.zero; _container.anchorMax = Vector2.one;
        _container.pivot = new Vector2(0.5f, 0.5f);
        _container.offsetMin = _container.offsetMax = Vector2.zero;
        _container.localScale = Vector3.one;
    }

    private bool ToLocal(Vector2 screen, Camera uiCam, out Vector2 local)
        => RectTransformUtility.ScreenPointToLocalPointInRectangle(_container, screen, uiCam, out local);

    // The active spell bar, searched for at most once a second.
    private SpellSlotsDisplay FindSpells()
    {
        // WasCollected catches a spell bar whose native object is gone while the managed wrapper
        // is still held.
        if (_spells != null && !_spells.WasCollected && _spells.isActiveAndEnabled) return _spells;
        _spells = null;
        // A failed search also waits a second before trying again.
        if (Time.unscaledTime < _nextSpellSearch) return null;
        _nextSpellSearch = Time.unscaledTime + 1f;
        foreach (var s in UnityEngine.Object.FindObjectsOfType<SpellSlotsDisplay>())
            if (s != null && s.isActiveAndEnabled) { _spells = s; break; }
        return _spells;
    }

    // Where the top of the spell bar sits, in screen coordinates: the middle of its
    // top edge. False when no spell bar is on screen.
    private bool TrySpellsTop(out Vector2 top)
    {
        top = default;
        var s = FindSpells();
        if (s == null) return false;
        // The active layout's rect takes precedence over the display's own rect when it is
        // enabled.
        var rt = (s.activeLayout != null && s.activeLayout.isActiveAndEnabled)
            ? s.activeLayout.GetComponent<RectTransform>() : s.GetComponent<RectTransform>();
        if (rt == null) return false;
        var c = rt.GetComponentInParent<Canvas>()?.rootCanvas;
        var uiCam = c != null && c.renderMode != RenderMode.ScreenSpaceOverlay ? c.worldCamera : null;
        var corners = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(4);
        rt.GetWorldCorners(corners);
        var a = RectTransformUtility.WorldToScreenPoint(uiCam, corners[1]);   // top-left
        var b = RectTransformUtility.WorldToScreenPoint(uiCam, corners[2]);   // top-right
        // The x is the midpoint of the top edge, and the y is the higher of its two corners.
        top = new Vector2((a.x + b.x) / 2f, Mathf.Max(a.y, b.y));
        return true;
    }
}

// One row of badges sharing a position: the spell bar gets the full badges, the
// wizard float gets the compact ones.
internal sealed class StatusRow
{
    private readonly bool _full;
    private readonly RectTransform _root;
    private float _gap;

    /// <summary>
    /// These widths must match the badge root widths set in the Badge constructor.
    /// </summary>
    internal float Width => _full ? 132f : 56f;

    internal void SetGap(float gap) { _gap = Mathf.Max(0f, gap); }
    private float Gap => _gap;
    private readonly Dictionary<StatusKind, Badge> _badges = new Dictionary<StatusKind, Badge>();

    internal StatusRow(string name, RectTransform parent, bool full)
    {
        _full = full;
        // These starting gaps equal the defaults of the spacing preferences.
        _gap = full ? 16f : 6f;
        _root = Ui.Rect(name, parent);
        _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0.5f);
        // The bottom-centre pivot makes Place set where the bottom middle of the row sits.
        _root.pivot = new Vector2(0.5f, 0f);
        _root.sizeDelta = new Vector2(10f, 10f);
    }

    internal void SetVisible(bool visible)
    {
        if (_root.gameObject.activeSelf != visible) _root.gameObject.SetActive(visible);
    }

    internal RectTransform Root => _root;

    internal void SetScale(float scale)
    {
        var target = new Vector3(scale, scale, 1f);
        if (_root.localScale != target) _root.localScale = target;
    }

    internal void Place(Vector2 bottomCentre) => _root.anchoredPosition = bottomCentre;

    internal void Show(List<StatusView> statuses)
    {
        var live = new HashSet<StatusKind>();
        foreach (var s in statuses) live.Add(s.Kind);
        // Example with 3 full badges and gap 16: total = 3*132 + 2*16 = 428, x0 = -214 + 66 =
        // -148, which gives centres at -148, 0 and 148.
        float total = statuses.Count * Width + Mathf.Max(0, statuses.Count - 1) * Gap;
        float x0 = -total / 2f + Width / 2f;
        for (int i = 0; i < statuses.Count; i++)
        {
            var s = statuses[i];
            if (!_badges.TryGetValue(s.Kind, out var badge))
            {
                badge = new Badge(_root, s.Kind, _full);
                _badges[s.Kind] = badge;
                // A new badge starts at its slot, because Update only eases from the current
                // position.
                badge.SnapTo(x0 + i * (Width + Gap)); // appear at their slot, not sweep in from the centre
            }
            badge.Update(s, x0 + i * (Width + Gap));
        }
        // Badges are never removed from the dictionary. A badge whose kind is gone fades and
        // deactivates, and it is reused if that kind comes back.
        foreach (var (kind, badge) in _badges)
            if (!live.Contains(kind)) badge.FadeOut();
    }
}

// One status badge: a thin ring around the status icon, with the reading below it.
// The ring's fill is the whole meter; full badges also say what the status does to
// your stats.
internal sealed class Badge
{
    private readonly RectTransform _root;
    private readonly UnityEngine.UI.Image _ring;
    private readonly UnityEngine.UI.Image _icon;
    private readonly UnityEngine.UI.Image _disc;
    private readonly TMPro.TMP_Text _value;
    private readonly UnityEngine.UI.Image _ringBack;
    private readonly TMPro.TMP_Text _stat;
    private readonly Color _color;
    private readonly StatusKind _kind;
    private readonly CanvasGroup _group;
    private float _alpha;
    private bool _shown;

    private const float FadeSpeed = 8f;

    internal Badge(RectTransform parent, StatusKind kind, bool full)
    {
        float size = full ? 56f : 38f;
        _color = Ui.ColorFor(kind);
        _root = Ui.Rect("Status_" + kind, parent);
        _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 0f);
        _root.pivot = new Vector2(0.5f, 0f);
        _root.sizeDelta = new Vector2(full ? 132f : 56f, full ? 112f : 62f);
        _group = _root.gameObject.AddComponent<CanvasGroup>();
        // The badge starts invisible and fades in. It never blocks clicks on the HUD underneath.
        _group.alpha = 0f; _group.interactable = false; _group.blocksRaycasts = false;

        var ring = Ui.Rect("Ring", _root);
        ring.anchorMin = new Vector2(0.5f, 1f); ring.anchorMax = new Vector2(0.5f, 1f);
        ring.pivot = new Vector2(0.5f, 1f);
        ring.sizeDelta = new Vector2(size, size);
        ring.anchoredPosition = Vector2.zero;
        _disc = Ui.Image("Disc", ring, Ui.DiscSprite(), new Color(0.05f, 0.05f, 0.08f, 0.72f), size * 0.86f);
        _ringBack = Ui.Image("RingBack", ring, Ui.RingSprite(), new Color(_color.r, _color.g, _color.b, 0.25f), size);
        _ring = Ui.Image("RingFill", ring, Ui.RingSprite(), _color, size);
        _ring.type = UnityEngine.UI.Image.Type.Filled;
        _ring.fillMethod = UnityEngine.UI.Image.FillMethod.Radial360;
        _ring.fillOrigin = (int)UnityEngine.UI.Image.Origin360.Top;
        // The fill starts at the top and runs counter-clockwise.
        _ring.fillClockwise = false;
        _kind = kind;
        var icon = Ui.IconFor(kind);         // the game's own status icon
        var fallback = kind == StatusKind.Healing ? (Sprite)Ui.PlusSprite() : Ui.DiscSprite();
        _icon = Ui.Image("Icon", ring, icon ?? fallback,
            icon != null ? Color.white : _color, size * 0.58f);
        _icon.preserveAspect = true;

        float fs = full ? 20f : 15f;
        _value = Ui.Text("Value", _root, fs, Color.white);
        var vt = _value.rectTransform;
        vt.anchorMin = vt.anchorMax = new Vector2(0.5f, 1f);
        vt.pivot = new Vector2(0.5f, 1f);
        vt.sizeDelta = new Vector2(full ? 128f : 56f, fs * 1.3f);
        // The value text sits 1 unit below the ring.
        vt.anchoredPosition = new Vector2(0f, -size - 1f);
        if (full)
        {
            // What the status does, in game units — shown whenever it's up.
            _stat = Ui.Text("Stat", _root, 13, new Color(1f, 0.82f, 0.78f, 1f));
            var st = _stat.rectTransform;
            st.anchorMin = st.anchorMax = new Vector2(0.5f, 1f);
            st.pivot = new Vector2(0.5f, 1f);
            st.sizeDelta = new Vector2(128f, 34f);
            // The stat text starts right under the value line, whose height is fs * 1.3.
            st.anchoredPosition = new Vector2(0f, -size - fs * 1.3f);
            _stat.textWrappingMode = TMPro.TextWrappingModes.Normal;
        }
    }

    internal void SnapTo(float x) => _root.anchoredPosition = new Vector2(x, 0f);

    internal void Update(StatusView s, float x)
    {
        _shown = true;
        if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);
        var p = _root.anchoredPosition;
        // Frame-rate independent easing toward the slot. At 60 fps, 1 - exp(-14/60) ≈ 0.21, so
        // each frame covers about a fifth of the remaining distance.
        _root.anchoredPosition = new Vector2(Mathf.Lerp(p.x, x, 1f - Mathf.Exp(-14f * Time.unscaledDeltaTime)), 0f);
        // Badges built before the game's status icons loaded hold the round stand-in;
        // pick up the real icon the next time one shows.
        if (_kind == StatusKind.Healing && Ui.IsStandIn(_icon.sprite))
        {
            var icon = Ui.IconFor(_kind);
            if (icon != null) { _icon.sprite = icon; _icon.color = Color.white; }
        }
        _ring.fillAmount = s.Fill;
        float a = s.Dim ? 0.55f : 1f;
        _ring.color = new Color(_color.r, _color.g, _color.b, a);
        _icon.color = new Color(_icon.color.r, _icon.color.g, _icon.color.b, s.Dim ? 0.6f : 1f);
        _value.text = s.Value;
        if (_stat != null) _stat.text = s.Stat;
        Fade();
    }

    internal void FadeOut() { _shown = false; Fade(); }

    private void Fade()
    {
        float target = _shown ? 1f : 0f;
        // At 8 per second, a full fade in or out takes 0.125 s.
        _alpha = Mathf.MoveTowards(_alpha, target, FadeSpeed * Time.unscaledDeltaTime);
        _group.alpha = _alpha;
        // Deactivation happens only once the badge has fully faded. Update reactivates it.
        if (!_shown && _alpha <= 0f && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
    }
}
