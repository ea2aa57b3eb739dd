using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using MelonLoader;
using BrigadeModMenu;

namespace StatusEffects;

internal static class MenuPage
{
    const string Indent = "      ";

    static StatusRow _spellsRow, _wizardRow;

    const string ProjectionKey = "StatusEffects.WizardProjection";

    // Registers the page and the two placement elements.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Register()
    {
        HudEditor.Register(SpellsElement);
        HudEditor.Register(WizardElement);
        Menu.AddPage("StatusEffects", "Status Effects")
            .Entry(StatusEffectsMod.Preview, () => "Preview Badges")
            .Note(() => "Shows sample badges during a mission so you can line them up. Changing any"
                + " setting below also shows them for a few seconds.")
            .Buttons(new MenuButton("Edit Position & Size", () => HudEditor.Open(
                StatusEffectsMod.AboveSpells.Value || !StatusEffectsMod.AboveWizard.Value ? SpellsElement : WizardElement)))
            .Entry(StatusEffectsMod.AboveSpells, () => "Show Spell Bar Badges")
                .Entry(StatusEffectsMod.SpellsSize, () => Indent + "Size")
                .Entry(StatusEffectsMod.SpellsOffsetX, () => Indent + "Move Left / Right")
                .Entry(StatusEffectsMod.SpellsHeight, () => Indent + "Move Up / Down")
                .Entry(StatusEffectsMod.SpellsSpacing, () => Indent + "Spacing")
            .Entry(StatusEffectsMod.AboveWizard, () => "Show Wizard Badges")
                .Entry(StatusEffectsMod.WizardSize, () => Indent + "Size")
                .Entry(StatusEffectsMod.WizardHeight, () => Indent + "Height (Below, Over, Above)")
                .Entry(StatusEffectsMod.WizardSpacing, () => Indent + "Spacing");
    }

    // Icon sprites by name, kept so they are found after the icon resource is gone.
    static readonly System.Collections.Generic.Dictionary<string, Sprite> Icons = new();

    // Keeps at hand the sprites whose names IconNames holds.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void RecordIcons()
    {
        var names = new System.Collections.Generic.HashSet<string>(Ui.SavedIconNames().Values);
        foreach (var s in Resources.FindObjectsOfTypeAll<Sprite>())
            if (s != null && names.Contains(s.name)) Icons[s.name] = s;
    }

    // The kept or loaded sprite of that name, or null.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static Sprite Sprite(string name)
    {
        if (Icons.TryGetValue(name, out var kept) && kept != null) return kept;
        foreach (var s in Resources.FindObjectsOfTypeAll<Sprite>())
            if (s != null && s.name == name) return Icons[name] = s;
        return null;
    }

    // ---- Wizard projection --------------------------------------------------

    // Stores the projection so the preview can use it later.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void SaveProjection(float[] values) => HudEditor.Measure(ProjectionKey, values);

    // Where a body's feet land in the preview, and the projected height for each
    // table slot. Live data wins over the stored measurement.
    static bool Projection(out Vector2 feet, out float[] heights)
    {
        // The table holds two feet coordinates followed by 111 heights, so any other length is
        // rejected rather than read partially.
        float[] v = StatusEffectsMod.LiveProjection() ?? HudEditor.Measured(ProjectionKey);
        feet = default;
        heights = null;
        if (v == null || v.Length != 2 + StatusEffectsMod.ProjectionCount)
            return false;
        feet = new Vector2(v[0], v[1]);
        heights = new float[StatusEffectsMod.ProjectionCount];
        Array.Copy(v, 2, heights, 0, heights.Length);
        return true;
    }

    /// <summary>
    /// Maps a height setting to a preview y by interpolating the table. Slot i stands for height -3
    /// + 0.1 * i, so the table covers -3 to 8.
    /// </summary>
    static float HeightToY(float[] heights, float height)
    {
        // A height of 0.55 gives f = 35.5, halfway between slots 35 and 36. Out-of-range heights
        // stick to the first or last slot.
        float f = Mathf.Clamp((height - StatusEffectsMod.ProjectionMin) / StatusEffectsMod.ProjectionStep,
            0f, heights.Length - 1);
        // At the last slot, hi equals lo so the lookup stays in range.
        int lo = Mathf.FloorToInt(f), hi = Mathf.Min(lo + 1, heights.Length - 1);
        return Mathf.Lerp(heights[lo], heights[hi], f - lo);
    }

    // The height-table slot whose projected height best matches a dragged preview y.
    static float YToHeight(float[] heights, float y)
    {
        int best = 0;
        // A tie keeps the lower slot because the comparison is strict.
        for (int i = 1; i < heights.Length; i++)
            if (Mathf.Abs(heights[i] - y) < Mathf.Abs(heights[best] - y)) best = i;
        // Rounding to one decimal removes float drift. Slot 35 gives 0.5 rather than a value a
        // hair off.
        return Mathf.Round((StatusEffectsMod.ProjectionMin + best * StatusEffectsMod.ProjectionStep) * 10f) / 10f;
    }

    // ---- Preview layer ------------------------------------------------------

    // A child of the supplied parent, stretched over it, that holds a preview row.
    static RectTransform Layer(RectTransform parent)
    {
        // Stretched with zero offsets so the layer shares its parent's rectangle and coordinates.
        var layer = Ui.Rect("StatusEffectsPreview", parent);
        layer.anchorMin = Vector2.zero; layer.anchorMax = Vector2.one;
        layer.pivot = new Vector2(0.5f, 0.5f);
        layer.offsetMin = layer.offsetMax = Vector2.zero;
        return layer;
    }

    // The top centre of the recorded spell slot layout in the layer's space, or
    // null when the layer or the layout is missing.
    static Vector2? SpellsTop(RectTransform layer)
    {
        var layout = HudEditor.Recorded("SpellSlotsDisplay_Panel/Layout_4Slots");
        if (layer == null || layout == null) return null;
        // Unity fills corners bottom-left, top-left, top-right, bottom-right, so c[1] and c[2] are
        // the two top corners.
        var c = new Il2CppStructArray<Vector3>(4);
        layout.GetWorldCorners(c);
        var slot1 = layer.InverseTransformPoint(c[1]);
        var slot4 = layer.InverseTransformPoint(c[2]);
        return new Vector2((slot1.x + slot4.x) / 2f, Mathf.Max(slot1.y, slot4.y));
    }

    static readonly HudElement SpellsElement = new()
    {
        Name = "Status Effects: Spell Bar Badges",
        Build = parent => StatusEffectsMod.AboveSpells.Value ? (_spellsRow = new StatusRow(
            "StatusEffectsPreview_Spells", Layer(parent), true)).Root : null,
        Place = _ =>
        {
            if (_spellsRow == null) return;
            _spellsRow.Show(StatusEffectsMod.Samples());
            // The preview draws at 1.4 times the size setting, so a size of 1 shows at 1.4.
            _spellsRow.SetScale(StatusEffectsMod.BaseScale * StatusEffectsMod.SpellsSize.Value);
            _spellsRow.SetGap(StatusEffectsMod.SpellsSpacing.Value);
            var top = SpellsTop(_spellsRow.Root.parent?.TryCast<RectTransform>());
            // Without a recorded spell bar the row is hidden rather than placed at the layer
            // origin.
            _spellsRow.SetVisible(top.HasValue);
            if (top.HasValue)
                _spellsRow.Place(top.Value + new Vector2(
                    StatusEffectsMod.SpellsOffsetX.Value, StatusEffectsMod.SpellsHeight.Value));
        },
        Live = () => StatusEffectsMod.LiveRow(true),
        GetOffset = () => new Vector2(StatusEffectsMod.SpellsOffsetX.Value, StatusEffectsMod.SpellsHeight.Value),
        SetOffset = v =>
        {
            // Dragging stores whole units, clamped to the ranges the settings accept.
            StatusEffectsMod.SpellsOffsetX.Value = Mathf.Clamp(Mathf.Round(v.x), -4000f, 4000f);
            StatusEffectsMod.SpellsHeight.Value = Mathf.Clamp(Mathf.Round(v.y), -1100f, 2100f);
        },
        GetSize = () => StatusEffectsMod.SpellsSize.Value,
        SetSize = s => StatusEffectsMod.SpellsSize.Value = s,
        Reset = () =>
        {
            // Spacing is left unchanged.
            StatusEffectsMod.SpellsHeight.Value = StatusEffectsMod.SpellsHeight.DefaultValue;
            StatusEffectsMod.SpellsOffsetX.Value = StatusEffectsMod.SpellsOffsetX.DefaultValue;
            StatusEffectsMod.SpellsSize.Value = StatusEffectsMod.SpellsSize.DefaultValue;
        },
    };

    static readonly HudElement WizardElement = new()
    {
        Name = "Status Effects: Wizard Badges",
        Build = parent => StatusEffectsMod.AboveWizard.Value ? (_wizardRow = new StatusRow(
            "StatusEffectsPreview_Wizard", Layer(parent), false)).Root : null,
        Place = _ =>
        {
            if (_wizardRow == null) return;
            _wizardRow.Show(StatusEffectsMod.Samples());
            _wizardRow.SetScale(StatusEffectsMod.BaseScale * StatusEffectsMod.WizardSize.Value);
            _wizardRow.SetGap(StatusEffectsMod.WizardSpacing.Value);
            // No projection means no ground to place against, so the row is hidden.
            bool ok = Projection(out var feet, out var heights);
            _wizardRow.SetVisible(ok);
            if (ok) _wizardRow.Place(new Vector2(feet.x, HeightToY(heights, StatusEffectsMod.WizardHeight.Value)));
        },
        Live = () => StatusEffectsMod.LiveRow(false),
        // Height only: the drag maps back to the height setting through the
        // projected height table, so the sideways axis stays at zero.
        GetOffset = () => Projection(out _, out var heights)
            ? new Vector2(0f, HeightToY(heights, StatusEffectsMod.WizardHeight.Value)) : Vector2.zero,
        SetOffset = v => { if (Projection(out _, out var heights))
            StatusEffectsMod.WizardHeight.Value = YToHeight(heights, v.y); },
        GetSize = () => StatusEffectsMod.WizardSize.Value,
        SetSize = s => StatusEffectsMod.WizardSize.Value = s,
        // The sideways position has no setting of its own; it always follows the body.
        Reset = () =>
        {
            StatusEffectsMod.WizardHeight.Value = StatusEffectsMod.WizardHeight.DefaultValue;
            StatusEffectsMod.WizardSize.Value = StatusEffectsMod.WizardSize.DefaultValue;
        },
    };
}
