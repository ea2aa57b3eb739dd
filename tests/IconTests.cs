/*
 * Checks where badge icons and colours come from. Icons are game sprites found by name, and the
 * found names are saved in the IconNames setting and the config file. Until an icon resource
 * exists, a badge shows a tinted disc. Colours come from the theme with fixed fallbacks, and three
 * sprites are drawn by the UI itself. Most checks call Ui directly; the badge checks go through a
 * run and the Icon helper.
 */
using System.IO;
using System.Linq;
using Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace StatusEffects.Tests;

public class IconTests
{
    /// <summary>
    /// Formats a colour to two decimals per channel, so comparisons ignore tiny float differences
    /// and failures print readably.
    /// </summary>
    private static string C(Color c) => $"{c.r:0.00} {c.g:0.00} {c.b:0.00} {c.a:0.00}";

    /// <summary>
    /// Finds a badge's icon image by the Status_&lt;kind&gt;/Ring/Icon path; MenuTests uses it too.
    /// </summary>
    internal static Image Icon(string kind)
        => Run.GameObject("Status_" + kind).Find("Ring").Find("Icon").GetComponent<Image>();

    [Fact]
    public void Icons_ComeFromTheGame_FrozenFallsBackToIce_AndFoundNamesAreSaved()
    {
        var run = Run.Start();
        // Frozen and Chilled both resolve to the ice icon, and Healing to a stat icon rather than
        // an element one.
        Assert.Equal(new[] { "icon_element_ice", "icon_element_ice", "icon_element_fire", "icon_element_acid",
                             "icon_element_dark", "ui_stat_icon_health_regeneration" },
            new[] { StatusKind.Frozen, StatusKind.Chilled, StatusKind.Burning, StatusKind.Poisoned,
                    StatusKind.CorruptionBuilding, StatusKind.Healing }.Select(k => Ui.IconFor(k).name));
        // Healing's stat icon has no entry here; only element keys are saved, each mapped to the
        // sprite name found for it.
        const string saved = "RadiantIce=icon_element_ice;Ice=icon_element_ice;Fire=icon_element_fire;Acid=icon_element_acid;Dark=icon_element_dark";
        Assert.Equal(saved, StatusEffectsMod.IconNames.Value);
        Assert.Contains("IconNames = " + saved, File.ReadAllText(run.ConfigFile));
    }

    [Fact]
    public void Badge_ShowsATintedStandInUntilTheIconResourceTurnsUp()
    {
        // The plug-in is loaded only after the icon resource is destroyed, so it starts with no
        // element icons.
        var run = Run.Start(load: false);
        Object.Destroy(run.Scene.Icons);
        Host.Load(run.ConfigDir, false);
        run.Scene.Handlers.iceEffectHandler.isSlowedDown = true;
        run.Scene.Handlers.iceEffectHandler.chillFactor = .4f;
        run.Frames(.5f);
        // Until an icon exists, the badge shows the drawn disc tinted with the theme's ice colour.
        Assert.Same(Ui.DiscSprite(), Icon("Chilled").sprite);
        Assert.Equal(C(run.Scene.Theme.IceDamageColor), C(Icon("Chilled").color));

        // A resource created later holding only the ice sprite is picked up within 3 s, and the
        // tint returns to white so the sprite's own colours show.
        var icons = new ElementIconsResource();
        icons.icons[ElementType.Ice] = Host.Sprite("late_ice");
        run.Frames(3f);
        Assert.Equal("late_ice", Icon("Chilled").sprite.name);
        Assert.Equal(C(Color.white), C(Icon("Chilled").color));
    }

    [Fact]
    public void Colours_ComeFromTheThemeMadeOpaque_ElseFixedOnes()
    {
        var run = Run.Start(load: false);
        var theme = run.Scene.Theme;
        // Half alpha is raised to full: Burning keeps the RGB values but reads 1.00 alpha.
        theme.FireDamageColor = new Color(1f, .45f, .1f, .5f);
        // A fully transparent theme colour is not used, so Poisoned falls back to a fixed colour.
        theme.AcidDamageColor = new Color(1f, 1f, 1f, 0f);
        Assert.Equal("1.00 0.45 0.10 1.00", C(Ui.ColorFor(StatusKind.Burning)));
        Assert.Equal("0.55 0.90 0.25 1.00", C(Ui.ColorFor(StatusKind.Poisoned)));
        Assert.Equal(C(theme.HealColor), C(Ui.ColorFor(StatusKind.Healing)));
        Assert.Equal(C(theme.IceDoubleDamageColor), C(Ui.ColorFor(StatusKind.FreezeImmune)));
        Assert.Equal(C(theme.IceDamageColor), C(Ui.ColorFor(StatusKind.Chilled)));
        Assert.Equal(C(theme.DarkDamageColor), C(Ui.ColorFor(StatusKind.Corrupted)));

        // With no theme object, each kind gets a fixed colour.
        Object.Destroy(theme);
        Assert.Equal("0.35 1.00 0.45 1.00", C(Ui.ColorFor(StatusKind.Healing)));
        Assert.Equal("0.75 0.92 1.00 1.00", C(Ui.ColorFor(StatusKind.Frozen)));
        Assert.Equal("0.65 0.45 1.00 1.00", C(Ui.ColorFor(StatusKind.CorruptionBuilding)));
    }

    [Fact]
    public void DrawnSprites_AreARingADiscAndAPlus()
    {
        // Reads the alpha at pixel (u, v), assuming a 128 × 128 texture stored row by row.
        static int Alpha(Sprite s, int u, int v) => s.texture.GetPixels32()[v * 128 + u].a;
        var ring = Ui.RingSprite();
        var disc = Ui.DiscSprite();
        var plus = Ui.PlusSprite();
        // The ring is clear at the centre, solid 56 px out at (120, 64), and clear in the corner.
        Assert.Equal(new[] { 0, 255, 0 }, new[] { Alpha(ring, 64, 64), Alpha(ring, 120, 64), Alpha(ring, 127, 127) });
        // The disc is solid at the centre and 56 px out, and clear in the corner.
        Assert.Equal(new[] { 255, 255, 0 }, new[] { Alpha(disc, 64, 64), Alpha(disc, 120, 64), Alpha(disc, 127, 127) });
        // The plus is solid at the centre and 36 px along its arms, and clear on the diagonal and
        // at the edge.
        Assert.Equal(new[] { 255, 255, 255, 0, 0 },
            new[] { Alpha(plus, 64, 64), Alpha(plus, 100, 64), Alpha(plus, 64, 28), Alpha(plus, 96, 96), Alpha(plus, 127, 64) });
    }
}
