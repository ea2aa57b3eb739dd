/*
 * Checks the mod-menu integration: the Status Effects page, the Page helpers and the two
 * HUD-editor elements for the spell bar and wizard rows. The elements preview the badges and turn
 * drags into clamped settings. For the wizard row, a vertical screen offset is mapped onto a
 * height step through a projection table. That table is measured from the live camera and stored
 * in HudEditor under ProjectionKey, so a later open can use it when no wizard is present. The last
 * test checks that an icon name saved in one run serves the next.
 */
using System.Linq;
using BrigadeModMenu;
using Example;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace StatusEffects.Tests;

public class MenuTests
{
    /// <summary>
    /// Key under which the wizard projection table is stored with HudEditor.Measure and read back
    /// with Measured.
    /// </summary>
    private const string ProjectionKey = "StatusEffects.WizardProjection";

    /// <summary>
    /// HUD-editor elements are registered under the row name prefixed with 'Status Effects: '.
    /// </summary>
    private static HudElement Element(string name) => HudEditor.Elements.Single(e => e.Name == "Status Effects: " + name);

    [Fact]
    public void Page_ListsPreviewANoteTheEditButtonAndBothRowsEntries()
    {
        Run.Start(menu: true);
        var page = Menu.Pages.Single(p => p.Id == "StatusEffects");

        Assert.Equal("Status Effects", page.Title);
        // Buttons read as [label], entries as label = value, and anything else as a note; indented
        // labels belong to the row above them.
        Assert.Equal(new[] { "Preview Badges = False", "note", "[Edit Position & Size]",
                "Show Spell Bar Badges = True", "      Size = 1", "      Move Left / Right = 0", "      Move Up / Down = 12", "      Spacing = 16",
                "Show Wizard Badges = False", "      Size = 1", "      Height (Below, Over, Above) = 3.2", "      Spacing = 6" },
            page.Items.Select(i => i.Buttons != null ? $"[{i.Buttons.Single().Label}]"
                : i.Entry != null ? $"{i.Label()} = {i.Entry.BoxedValue}" : "note"));
        // The page item holds the raw preference entry itself.
        Assert.Same(StatusEffectsMod.Preview.Raw, page.Items[0].Entry);

        // The button opens the wizard element only when that row alone is on.
        var edit = page.Items[2].Buttons[0];
        // With the default settings, spell bar on and wizard off, the button opens the spell bar
        // preview.
        edit.Click();
        Assert.NotNull(Run.GameObject("StatusEffectsPreview_Spells"));
        StatusEffectsMod.AboveSpells.Value = false;
        StatusEffectsMod.AboveWizard.Value = true;
        edit.Click();
        Assert.NotNull(Run.GameObject("StatusEffectsPreview_Wizard"));
        Assert.Null(Run.GameObject("StatusEffectsPreview_Spells"));
    }

    [Fact]
    public void PageHelpers_AddEntriesUnderTheirNames_AndACategoryInPlaceOfItsOwnListing()
    {
        Run.Start(menu: true);
        // The null entry adds no item, since WizardSize's item comes first.
        var page = new Page("test", "Test")
            .Entry((MelonPreferences_Entry)null)
            .Entry(StatusEffectsMod.WizardSize)
            .Category(MelonPreferences.GetCategory("StatusEffects"));

        Assert.Equal("Wizard Badges Size", page.Items[0].Label());
        // The category adds its entries but leaves out IconNames, and is then hidden from the
        // menu's own listing.
        Assert.Equal(11, page.Items.Count);
        Assert.DoesNotContain(page.Items, i => i.Entry == StatusEffectsMod.IconNames.Raw);
        Assert.Contains("StatusEffects", Menu.HiddenCategories);
    }

    [Fact]
    public void SpellBarElement_PreviewsAtTheSpellSlots_AndDragSizeResetAndLiveSetTheRow()
    {
        var run = Run.Start(menu: true);
        run.Frames(.5f);
        var element = Element("Spell Bar Badges");

        Assert.Equal("StatusEffectsPreview_Spells", HudEditor.Open(element).name);
        var badges = Host.Badges();
        Assert.Equal(6, badges.Count);
        // At size 1 a slot is 132 × 1.4 = 184.8 px and the spacing 16 × 1.4 = 22.4 px, so centres
        // are 207.2 apart; five gaps span 1036, which centred on 960 gives 442 and 1478.
        Assert.EndsWith("at (442, 152)", badges.First());
        Assert.EndsWith("at (1478, 152)", badges.Last());

        // X is rounded (10.6 to 11) and y is clamped to 2100; the low limits are −4000 and −1100.
        element.SetOffset(new Vector2(10.6f, 5000f));
        Assert.Equal(new Vector2(11f, 2100f), element.GetOffset());
        element.SetOffset(new Vector2(-9999f, -9999f));
        Assert.Equal(new Vector2(-4000f, -1100f), element.GetOffset());
        // The spacing is set outside the element, to check that Reset leaves it alone.
        StatusEffectsMod.SpellsSpacing.Value = 30f;
        element.SetSize(1.5f);
        Assert.Equal(1.5f, element.GetSize());
        // Reset restores offset (0, 12) and size 1 but keeps the spacing of 30.
        element.Reset();
        Assert.Equal(new Vector2(0f, 12f), element.GetOffset());
        Assert.Equal(1f, element.GetSize());
        Assert.Equal(30f, StatusEffectsMod.SpellsSpacing.Value);

        // With the editor gone, Live returns the real AboveSpells row; the sample badges still
        // show 7.2 s after closing and are gone by 7.6 s.
        Object.Destroy(Run.GameObject("HudEditor").gameObject);
        run.Frames(7f);
        Assert.Same(Run.GameObject("AboveSpells"), element.Live());
        run.Frames(.2f);
        Assert.Equal(6, Host.Badges().Count);
        run.Frames(.4f);
        Assert.Empty(Host.Badges());

        // With the spell slots hidden the preview is created but inactive; with the row turned
        // off, Open gives null.
        run.Scene.Spells.gameObject.SetActive(false);
        HudEditor.Open(element);
        Assert.False(Run.GameObject("StatusEffectsPreview_Spells").gameObject.activeSelf);
        StatusEffectsMod.AboveSpells.Value = false;
        Assert.Null(HudEditor.Open(element));
    }

    [Fact]
    public void WizardElement_PreviewsWhereTheLiveRowIs_AndDragsToTheNearestHeightStep()
    {
        var run = Run.Start("AboveWizard = true", menu: true);
        run.Frames(.5f);
        var element = Element("Wizard Badges");
        // From index 2 the table holds one screen y per 0.1 step of height from −3 to 8, 111
        // entries, which makes the length 113.
        var table = StatusEffectsMod.LiveProjection();

        Assert.True(HudEditor.Open(element).position == Run.GameObject("AboveWizard").position);
        // A y 40% of the way from step 53 (2.3) to step 54 (2.4) snaps to the nearer one, 2.3.
        element.SetOffset(new Vector2(0f, Mathf.Lerp(table[2 + 53], table[2 + 54], .4f)));
        Assert.Equal(2.3f, StatusEffectsMod.WizardHeight.Value);
        // Offsets beyond the table clamp to its ends, −3 and 8, and GetOffset then reports the
        // table's last y.
        element.SetOffset(new Vector2(0f, -1e5f));
        Assert.Equal(-3f, StatusEffectsMod.WizardHeight.Value);
        element.SetOffset(new Vector2(0f, 1e5f));
        Assert.Equal(8f, StatusEffectsMod.WizardHeight.Value);
        Assert.Equal(table[112], element.GetOffset().y);
        // A height between steps is shown between their y values: 0.55 sits halfway between steps
        // 35 (0.5) and 36 (0.6).
        StatusEffectsMod.WizardHeight.Value = .55f;
        Assert.Equal((table[2 + 35] + table[2 + 36]) / 2f, element.GetOffset().y, 3);
        element.Reset();
        Assert.Equal(3.2f, StatusEffectsMod.WizardHeight.Value);

        // Away from the wizard the stored table is used, and only one of the right length.
        Object.Destroy(run.Scene.Motor.gameObject);
        run.Frames(.1f);
        HudEditor.Measure(ProjectionKey, new float[10]);
        HudEditor.Open(element);
        Assert.False(Run.GameObject("StatusEffectsPreview_Wizard").gameObject.activeSelf);
        Assert.Equal(Vector2.zero, element.GetOffset());
        element.SetOffset(new Vector2(0f, 1e5f));
        Assert.Equal(3.2f, StatusEffectsMod.WizardHeight.Value);
        // A stored table of the right length is then used.
        HudEditor.Measure(ProjectionKey, table);
        Assert.True(HudEditor.Open(element).gameObject.activeSelf);
    }

    [Fact]
    public void Projection_IsMeasuredOncePerWizardAfterEightSecondsAndAMomentAtRest()
    {
        var run = Run.Start(menu: true);
        HudEditor.Measurements.Clear();
        // Moving the camera every frame for 7.5 s keeps it from ever being at rest.
        for (float t = 0f; t < 7.5f; t += Host.FrameTime)
        {
            run.Scene.Camera.transform.position += new Vector3(.01f, 0f, 0f);
            run.Frames(Host.FrameTime);
        }
        // At 8.9 s nothing is measured yet; by 9.1 s the 113-entry table is stored, and it matches
        // the live one.
        run.Frames(1.4f);
        Assert.Null(HudEditor.Measured(ProjectionKey));
        run.Frames(.2f);
        var first = HudEditor.Measured(ProjectionKey);
        Assert.Equal(113, first.Length);
        Assert.Equal(first, StatusEffectsMod.LiveProjection());

        // With the store cleared, 10 s more shows the same wizard is not measured twice.
        HudEditor.Measurements.Clear();
        run.Frames(10f);
        Assert.Null(HudEditor.Measured(ProjectionKey));

        Object.Destroy(run.Scene.Motor.gameObject);
        // A new owned wizard 2 units to the side is measured again after 9.6 s, its first entry
        // 93.5 px larger.
        var wizard = new GameObject("Wizard").AddComponent<PlayerMotor>();
        wizard.IsOwner = true;
        wizard.transform.position = new Vector3(2f, 0f, 0f);
        run.Frames(9.6f);
        Assert.Equal(first[0] + 93.5f, HudEditor.Measured(ProjectionKey)[0], 1);
    }

    [Fact]
    public void SavedIconName_GivesTheIconBeforeTheIconResourceIsFound_InALaterRun()
    {
        var first = Run.Start(menu: true);
        Ui.IconFor(StatusKind.Chilled);
        // The later run reuses the first run's config directory, so the icon name saved by the
        // IconFor call is read back.
        var later = Run.Start(menu: true, load: false, configDir: first.ConfigDir);
        Object.Destroy(later.Scene.Icons);
        // The icon resource is destroyed before loading, so only the saved name can supply the
        // sprite.
        Host.Load(later.ConfigDir, true);
        later.Scene.Handlers.iceEffectHandler.isSlowedDown = true;
        later.Scene.Handlers.iceEffectHandler.chillFactor = .4f;
        later.Frames(.5f);
        Assert.Equal("icon_element_ice", IconTests.Icon("Chilled").sprite.name);
    }
}
