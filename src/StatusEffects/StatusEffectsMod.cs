/*
 * Reads the wizard's current statuses each frame and lays them out as badges in two rows on one UI
 * layer: one placed from the top middle of the spell slot panel and shifted by the offset
 * settings, the other projected from a point above the wizard's feet. OnUpdate drives Tick, which
 * reads the statuses and swaps in samples while the preview window is open. Tick then positions,
 * scales and spaces each row and hands the list to the rows to draw. Any exception hides the layer
 * and pauses updates for two seconds, logging each distinct error once. When the menu assembly is
 * loaded, Tick also measures, once per motor, how heights above the feet map to canvas pixels,
 * waiting for the motor and camera to settle first.
 */
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace StatusEffects;

// Shows what is on your wizard right now as badges: a ring that runs down, an icon, the
// value and what it does.
//
// AboveSpells puts full badges just above your spell slots, movable left/right and
// up/down. AboveWizard puts compact badges that follow the wizard, at a height measured
// from the feet, so they can sit below, over or above the robe.
// Changing any of these settings shows sample badges for a few seconds, so you can see
// where they go.
//
// The badges are plain Unity UI. Text is TMP, and the ring and disc are sprites behind
// the icon.
public partial class StatusEffectsMod : MelonMod
{
    internal static MelonLogger.Instance Log = null!;
    internal static MelonPreferences_Entry<bool> AboveSpells = null!, AboveWizard = null!;
    internal static MelonPreferences_Entry<float> SpellsSize = null!, WizardSize = null!;
    internal static MelonPreferences_Entry<float> SpellsHeight = null!, SpellsOffsetX = null!, WizardHeight = null!;
    internal static MelonPreferences_Entry<float> SpellsSpacing = null!, WizardSpacing = null!;

    internal static MelonPreferences_Entry<string> IconNames = null!;
    // While on, the sample badges stay up. Forced off at start.
    internal static MelonPreferences_Entry<bool> Preview = null!;

    /// <summary>
    /// True only when the menu assembly was found at start, even if registering its page then
    /// failed.
    /// </summary>
    private static bool _hasMenu;
    private static StatusEffectsMod? _instance;
    private const float PreviewSeconds = 6f;
    /// <summary>
    /// Shared by the settings callbacks, LiveRow and Tick; samples show while unscaled time is
    /// below it.
    /// </summary>
    private static float _previewUntil;
    /// <summary>
    /// Multiplies each size setting, so a size of 1 draws badges at 1.4 times their built size, and
    /// the largest size of 2 at 2.8.
    /// </summary>
    internal const float BaseScale = 1.4f;
    private RectTransform? _container;
    private Canvas? _hudCanvas;
    private GameObject? _fallbackCanvas;
    private StatusRow? _spellsRow, _wizardRow;
    private SpellSlotsDisplay? _spells;
    /// <summary>
    /// Unscaled time before which OnUpdate does nothing, set two seconds ahead after an exception.
    /// </summary>
    private float _retryAt;
    /// <summary>
    /// Type name plus first stack line of the last logged exception, so an error repeating every
    /// frame is logged once.
    /// </summary>
    private string? _lastError;
    /// <summary>
    /// Comma-joined kinds last shown, so the log line is only written when the set changes.
    /// </summary>
    private string _lastSummary = "";

    // What the stacks draw into, so other mods can put something of their own where they
    // are. Null while nothing is showing.
    internal static RectTransform? LiveRow(bool spells)
    {
        var me = _instance;
        if (me == null || me._hudCanvas == null || !(spells ? AboveSpells.Value : AboveWizard.Value))
            return null;
        // Each call keeps the samples on for at least another 0.3 seconds, so a caller polling
        // this sees sample badges, and Tick runs at once so Root sits where this frame puts it.
        _previewUntil = Mathf.Max(_previewUntil, Time.unscaledTime + 0.3f);
        me.Tick();
        var row = spells ? me._spellsRow : me._wizardRow;
        return row?.Root;
    }

    // The projection table for the wizard as it stands now: where the feet are drawn,
    // then world height -3 .. 8 above the feet in 0.1 steps, in canvas pixels.
    internal static float[]? LiveProjection()
    {
        var me = _instance;
        var motor = WizardStatus.Motor;
        var cam = Camera.main;
        // Null when there is no mod instance, motor, main camera or layer yet.
        if (me == null || motor == null || cam == null || me._container == null) return null;
        var canvas = me._container.GetComponentInParent<Canvas>()?.rootCanvas;
        // Overlay canvases convert screen points with a null camera; other modes need the canvas's
        // own world camera.
        var uiCam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        return me.ComputeProjection(cam, motor.transform.position, uiCam);
    }

    internal static bool HasMenu => _hasMenu;

    // A fixed set of statuses for the preview. Each badge winds with its own clock, so
    // the rings don't all run down together.
    internal static System.Collections.Generic.List<StatusView> Samples()
    {
        float t = Time.unscaledTime;
        // Fill runs from 1 down to 0 over the period and then jumps back; for period 2, offset 0
        // at t = 3.5, (3.5 % 2) / 2 = 0.75, so the fill is 0.25.
        float Ring(float period, float offset) => 1 - ((t + offset) % period) / period;
        // The last sample keeps a fixed fill of 0.6 and is dimmed, unlike the winding ones above
        // it.
        return new System.Collections.Generic.List<StatusView>
        {
            new() { Kind = StatusKind.Frozen,      Fill = Ring(2f, 0), Value = "1.4s", Stat = "Can't move" },
            new() { Kind = StatusKind.Chilled,     Fill = Ring(4f, 1), Value = "−45%", Stat = "Move speed" },
            new() { Kind = StatusKind.Poisoned,    Fill = Ring(3f, .5f), Value = "−50%", Stat = "Damage resistance" },
            new() { Kind = StatusKind.Burning,     Fill = Ring(1.5f, .2f), Value = "×3", Stat = Tr.F("−{0} health per tick", 12) },
            new() { Kind = StatusKind.Healing,     Fill = Ring(5, 2), Value = "+8", Stat = Tr.F("+{0} health per tick", 8) },
            new() { Kind = StatusKind.CorruptionBuilding, Fill = .6f, Value = "60%", Stat = "Corruption building", Dim = true },
        };
    }

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        _instance = this;
        var cat = MelonPreferences.CreateCategory("StatusEffects", "Status Effect Indicators");
        AboveSpells = cat.CreateEntry("AboveSpells", true,
            "Show Spell Bar Badges",
            "Full status badges (value and what it does), starting just above your spell slots and movable anywhere");
        AboveWizard = cat.CreateEntry("AboveWizard", false,
            "Show Wizard Badges",
            "Compact status badges that follow your wizard, above, over or below it");
        // The value range limits what the menu lets the entry hold, here 0.5 to 2 times.
        SpellsSize = cat.CreateEntry("AboveSpellsSize", 1f, "Spell Bar Badges Size", "Size of the spell bar badges", false, false, new MelonLoader.Preferences.ValueRange<float>(0.5f, 2f));
        WizardSize = cat.CreateEntry("AboveWizardSize", 1f, "Wizard Badges Size", "Size of the wizard badges", false, false, new MelonLoader.Preferences.ValueRange<float>(0.5f, 2f));
        SpellsOffsetX = cat.CreateEntry("SpellBadgesX", 0f, "Spell Bar Badges Left / Right",
            "Move the spell bar badges left (negative) or right (positive) of the middle of the spell slots",
            false, false, new MelonLoader.Preferences.ValueRange<float>(-4000f, 4000f));
        SpellsHeight = cat.CreateEntry("AboveSpellsHeight", 12f, "Spell Bar Badges Up / Down",
            "How far above (positive) or below (negative) the top of the spell slots the badges sit",
            false, false, new MelonLoader.Preferences.ValueRange<float>(-1100f, 2100f));
        // Measured in world units up from the feet, within the same -3 to 8 span as the projection
        // table.
        WizardHeight = cat.CreateEntry("AboveWizardHeight", 3.2f, "Wizard Badges Height",
            "Where the wizard badges float: below the feet (negative), over the wizard, or above it",
            false, false, new MelonLoader.Preferences.ValueRange<float>(ProjectionMin, ProjectionMax));
        SpellsSpacing = cat.CreateEntry("AboveSpellsSpacing", 16f, "Spell Bar Badges Spacing",
            "Space between the spell bar badges", false, false, new MelonLoader.Preferences.ValueRange<float>(0f, 80f));
        WizardSpacing = cat.CreateEntry("AboveWizardSpacing", 6f, "Wizard Badges Spacing",
            "Space between the wizard badges", false, false, new MelonLoader.Preferences.ValueRange<float>(0f, 60f));
        IconNames = cat.CreateEntry("IconNames", "", is_hidden: true);
        Preview = cat.CreateEntry("Preview", false, "Preview Badges",
            "Show sample badges in both places so you can see your size, height and spacing (turns itself off when the game starts)");
        Preview.Value = false;

        // Any change to where or how the badges show brings up the sample badges for a
        // few seconds, so you can see what it did.
        foreach (var v in new MelonPreferences_Entry[] { AboveSpells, AboveWizard, SpellsSize,
                WizardSize, SpellsHeight, SpellsOffsetX, WizardHeight, SpellsSpacing, WizardSpacing })
            v.OnEntryValueChangedUntyped.Subscribe((_, _) => _previewUntil = Time.unscaledTime + PreviewSeconds);

        // The menu is found by assembly name; registering it is wrapped so a failure only logs a
        // warning and the badges still work.
        if (System.Array.Exists(System.AppDomain.CurrentDomain.GetAssemblies(),
                a => a.GetName().Name == "BrigadeModMenu"))
        {
            _hasMenu = true;
            try { RegisterMenu(); }
            catch (System.Exception e) { Log.Warning("Mod List page: " + e.Message); }
        }

        Log.Msg("ready");
    }

    // Its own method so the Mod Menu type isn't touched before it's loaded.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void RegisterMenu() => MenuPage.Register();

    public override void OnUpdate()
    {
        // Skips every frame until the retry time after a failure.
        if (Time.unscaledTime < _retryAt) return;
        try { Tick(); }
        catch (System.Exception e)
        {
            string sig = e.GetType().Name + e.StackTrace?.Split('\n')[0];
            if (_lastError != sig) { _lastError = sig; Log.Error($"status display: {e}"); }
            _retryAt = Time.unscaledTime + 2f;
            // Hides the whole layer until a later Tick succeeds.
            SetShown(false);
        }
    }

    /// <summary>
    /// Order matters: the layer must exist and be shown before its canvas and camera are looked up
    /// for placing rows.
    /// </summary>
    private void Tick()
    {
        bool spells = AboveSpells.Value, wizard = AboveWizard.Value;
        // Statuses are only read while at least one row is enabled; with both off the list stays
        // null and the layer is hidden.
        var list = spells || wizard ? WizardStatus.Read() : null;
        var motor = WizardStatus.Motor;
        // While previewing, the samples stand in for whatever the wizard has, so the
        // badges can be placed before anything happens to you.
        bool preview = list != null && (Preview.Value || Time.unscaledTime < _previewUntil);
        if (preview) list = Samples();
        // Without a motor nothing shows unless previewing; EnsureLayer is only reached when the
        // earlier checks pass.
        if (list == null || (motor == null && !preview) || !EnsureLayer())
        {
            SetShown(false);
            return;
        }
        SetShown(true);

        var canvas = _container.GetComponentInParent<Canvas>()?.rootCanvas;
        var uiCam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        // The projection table is only measured when the menu is present and a HUD canvas was
        // found.
        if (_hasMenu && motor != null && _hudCanvas != null)
            MeasureProjection(motor, uiCam);

        bool spellsShown = false;
        // The row's bottom centre goes to the top middle of the spell slots plus the left/right
        // and up/down settings, all in layer pixels.
        if (spells && TrySpellsTop(out var top) && ToLocal(top, uiCam, out var l))
        {
            _spellsRow.Place(l + new Vector2(SpellsOffsetX.Value, SpellsHeight.Value));
            _spellsRow.SetScale(BaseScale * SpellsSize.Value);
            _spellsRow.SetGap(SpellsSpacing.Value);
            spellsShown = true;
        }
        // A row that can't be placed is hidden and not given the list, so its badges keep their
        // last state.
        _spellsRow.SetVisible(spellsShown);
        if (spellsShown) _spellsRow.Show(list);

        bool wizardShown = false;
        if (wizard && motor != null)
        {
            var cam = Camera.main;
            if (cam != null)
            {
                // Measured up from the feet by the height setting.
                var s = cam.WorldToScreenPoint(motor.transform.position + Vector3.up * WizardHeight.Value);
                // A z of zero or less means the point is behind the camera, so the row is hidden
                // rather than mirrored onto the screen.
                if (s.z > 0 && ToLocal(new Vector2(s.x, s.y), uiCam, out var l2))
                {
                    _wizardRow.Place(l2);
                    _wizardRow.SetScale(BaseScale * WizardSize.Value);
                    _wizardRow.SetGap(WizardSpacing.Value);
                    wizardShown = true;
                }
            }
        }
        _wizardRow.SetVisible(wizardShown);
        if (wizardShown) _wizardRow.Show(list);

        // An empty list updates the summary but logs nothing.
        string sum = string.Join(",", list.ConvertAll(s => s.Kind.ToString()));
        if (sum != _lastSummary)
        {
            _lastSummary = sum;
            if (sum.Length > 0) Log.Msg($"showing [{sum}] — above spells: {(spellsShown ? "yes" : "no")}, above wizard: {(wizardShown ? "yes" : "no")}, in {(_hudCanvas != null ? "HUD '" + _hudCanvas.name + "'" : "own canvas")}");
        }
    }

    // Which motor the projection was last measured for, and when it may be measured next.
    private nint _measuredFor;
    /// <summary>
    /// A _measureAfter of zero means no wait has started yet.
    /// </summary>
    private float _measureAfter, _stillSince;          // let the camera come to rest first
    private Vector3 _lastFeet, _lastCam;

    // Waits for the motor to go somewhere new and for both that and the camera to rest
    // before measuring where it's drawn, rather than sampling mid-glide.
    private void MeasureProjection(PlayerMotor motor, Camera? uiCam)
    {
        // A motor already measured is never measured again; a new motor has a different pointer
        // and starts over.
        if (motor.Pointer == _measuredFor) return;
        var cam = Camera.main; if (cam == null) return;
        var feet = motor.transform.position;
        var camPos = cam.transform.position;
        // The first call for a new motor only starts the eight-second wait and records where the
        // feet and camera are.
        if (_measureAfter <= 0)
        {
            _measureAfter = Time.unscaledTime + 8f;      // wait at least this long
            _lastFeet = feet; _lastCam = camPos; _stillSince = Time.unscaledTime;
            return;
        }
        // Moving means either the feet or the camera shifted more than 0.001 units since the last
        // frame.
        bool moving = (feet - _lastFeet).sqrMagnitude > 1f / 1e6f || (camPos - _lastCam).sqrMagnitude > 1f / 1e6f;
        _lastFeet = feet; _lastCam = camPos;
        if (moving) _stillSince = Time.unscaledTime;
        // Needs both the eight seconds to pass and 1.5 seconds without movement.
        if (Time.unscaledTime < _measureAfter || Time.unscaledTime - _stillSince < 1.5f) return;
        var p = ComputeProjection(cam, feet, uiCam);
        // If a point can't be projected the wait stays done and it is tried again next frame.
        if (p == null) return;
        _measuredFor = motor.Pointer;
        // Resets the wait so the next motor gets a fresh eight seconds.
        _measureAfter = 0f;
        MenuPage.SaveProjection(p);
    }

    // World height -3 (below the feet) .. 8 in 0.1 steps, in canvas pixels.
    internal const float ProjectionMin = -3f, ProjectionMax = 8f, ProjectionStep = 0.1f;
    /// <summary>
    /// (8 - (-3)) / 0.1 + 1 = 111 heights, both ends included.
    /// </summary>
    internal const int ProjectionCount = 111;             // -3 .. 8 by 0.1

    // Where the feet are drawn, then the canvas height of each step from ProjectionMin to
    // ProjectionMax. Null if any point lies behind the camera or off the canvas.
    private float[]? ComputeProjection(Camera cam, Vector3 feet, Camera? uiCam)
    {
        // The first two floats are where the feet are drawn.
        var table = new float[2 + ProjectionCount];
        // Index 2 + i holds height -3 + 0.1 i, so index 32 (i = 30) is level with the feet and the
        // last index, 112, is height 8.
        if (!Project(cam, feet, uiCam, out var atFeet)) return null;
        table[0] = atFeet.x; table[1] = atFeet.y;
        for (int i = 0; i < ProjectionCount; i++)
        {
            if (!Project(cam, feet + Vector3.up * (ProjectionMin + i * ProjectionStep), uiCam, out var p)) return null;
            table[2 + i] = p.y;
        }
        return table;
    }

    private bool Project(Camera cam, Vector3 world, Camera? uiCam, out Vector2 local)
    {
        local = default;
        var s = cam.WorldToScreenPoint(world);
        // False when the point is behind the camera or the conversion into the layer fails.
        return s.z > 0 && ToLocal(new Vector2(s.x, s.y), uiCam, out local);
    }

    private void SetShown(bool shown)
    {
        // Only changes the active state when it differs, avoiding a SetActive call every frame.
        if (_container != null && _container.gameObject.activeSelf != shown) _container.gameObject.SetActive(shown);
    }

    // Keeps the layer in the HUD, the root canvas of the spell slots, or in an own overlay
    // canvas while there is no HUD. The layer moves only when its parent must change.
    private bool EnsureLayer()
    {
        var spells = FindSpells();
        _hudCanvas = spells != null ? spells.GetComponentInParent<Canvas>()?.rootCanvas : null;
        if (_hudCanvas == null && _fallbackCanvas == null)
        {
            _fallbackCanvas = new GameObject("StatusEffectsCanvas");
            _fallbackCanvas.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        }
        var parent = _hudCanvas != null ? _hudCanvas.transform : _fallbackCanvas.transform;
        if (_container == null || _container.parent != parent) MoveLayerInto(parent);
        return _container != null;
    }

    // Puts the layer under the given parent, stretched over all of it, creating it and
    // both rows the first time.
    private void MoveLayerInto(Transform parent)
    {
        // The layer and both rows are created once and then only moved between parents.
        if (_container == null)
        {
            _container = Ui.Rect("StatusEffectsLayer", parent);
            _spellsRow = new StatusRow("AboveSpells", _container, true);
            _wizardRow = new StatusRow("AboveWizard", _container, false);
        }
        else _container.SetParent(parent, false);
        _container.anchorMin = Vector2.zero;
        _container.anchorMax = Vector2.one;
        _container.pivot = new Vector2(.5f, .5f);
        // Zero offsets with full anchors make the layer exactly the parent's size, so its centre
        // is the parent's centre.
        _container.offsetMin = _container.offsetMax = Vector2.zero;
        _container.localScale = Vector3.one;
    }

    /// <summary>
    /// Gives a point relative to the layer's centre, which is the anchor both rows are placed from.
    /// </summary>
    private bool ToLocal(Vector2 screen, Camera? uiCam, out Vector2 local)
        => RectTransformUtility.ScreenPointToLocalPointInRectangle(_container, screen, uiCam, out local);

    // --- spell slots ----------------------------------------------------------------

    // Vanilla's slot display. The one found is kept until it is destroyed or no longer
    // active; null and inactive ones are never taken.
    private float _nextSpellSearch;
    private SpellSlotsDisplay? FindSpells()
    {
        // WasCollected catches a display whose native object is gone, and a hidden display is
        // dropped and searched for again.
        if (_spells != null && !_spells.WasCollected && _spells.isActiveAndEnabled) return _spells;
        _spells = null;
        // The scene search is costly, and once a second is more than quick enough to
        // catch a new display.
        if (Time.unscaledTime < _nextSpellSearch) return null;
        _nextSpellSearch = Time.unscaledTime + 1f;
        // The first active, enabled display found is taken.
        foreach (var d in UnityEngine.Object.FindObjectsOfType<SpellSlotsDisplay>())
            if (d != null && d.isActiveAndEnabled) { _spells = d; break; }
        return _spells;
    }

    private bool TrySpellsTop(out Vector2 top)
    {
        top = default;
        var display = FindSpells();
        if (display == null) return false;
        // The active layout's rectangle is used when it is showing; otherwise the display's own
        // rectangle.
        RectTransform? row = display.activeLayout != null && display.activeLayout.isActiveAndEnabled
            ? display.activeLayout.GetComponent<RectTransform>()
            : display.GetComponent<RectTransform>();
        if (row == null) return false;
        var rowCanvas = row.GetComponentInParent<Canvas>()?.rootCanvas;
        // Same rule as for the layer: overlay canvases use a null camera.
        var rowCam = rowCanvas != null && rowCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? rowCanvas.worldCamera : null;
        var corners = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(4);
        row.GetWorldCorners(corners);
        // corners: bottom-left, top-left, top-right, bottom-right in world space — straight
        // up the middle of the panel, left edge plus right edge halved.
        var tl = RectTransformUtility.WorldToScreenPoint(rowCam, corners[1]);
        var tr = RectTransformUtility.WorldToScreenPoint(rowCam, corners[2]);
        // For example, top-left (400, 120) and top-right (880, 122) give a top of (640, 122), the
        // higher of the two corners so a tilted panel isn't overlapped.
        top = new Vector2((tl.x + tr.x) / 2, Mathf.Max(tl.y, tr.y));
        return true;
    }
}
