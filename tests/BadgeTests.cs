/*
 * Drives whole game runs through Run and checks the badge layer by the text lines Host.Badges
 * reports: row, kind, value, optional stat and screen position. Each test sets fields on the
 * scene's effect handlers to cause statuses, advances game time with Run.Frames, then reads the
 * badges, the layer's parent and the captured log. The settings lines passed to Run.Start decide
 * which rows show and where they sit, so the expected coordinates are worked from those lines.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Example;
using UnityEngine;
using Xunit;

namespace StatusEffects.Tests;

public class BadgeTests
{
    /// <summary>
    /// Sets a 40% chill lasting 30 s from now; the end time is what the ring fill is measured
    /// against.
    /// </summary>
    private static void Chill(GameScene s)
    {
        var ice = s.Handlers.iceEffectHandler;
        ice.isSlowedDown = true;
        ice.chillFactor = .4f;
        ice.endSlowTime = Time.time + 30f;
    }

    /// <summary>
    /// Sets a burn of four ticks of 12 damage half a second apart, which shows as Burning ×4 with
    /// −12 health per tick.
    /// </summary>
    private static void Burn(GameScene s)
    {
        var fire = s.Handlers.fireEffectHandler;
        fire.numberOfTicks = 4;
        fire.secondsBetweenTicks = .5f;
        fire.damagePerTick = 12f;
    }

    /// <summary>
    /// Counts literal occurrences of text in the captured console log; Regex.Escape keeps brackets
    /// and other characters in status lists from acting as pattern syntax.
    /// </summary>
    private static int Count(Run run, string text) => Regex.Matches(run.Log.ToString(), Regex.Escape(text)).Count;

    [Fact]
    public void SpellBarBadges_SitAboveTheSpellSlotsWhereTheSettingsPutThem()
    {
        // Two badges centred on 960 sit 46.2 px either side, at 913.8 and 1006.2; SpellBadgesX
        // adds 100, giving 1014 and 1106, and the height of 30 lifts y from 140 to 170.
        var run = Run.Start("SpellBadgesX = 100\nAboveSpellsHeight = 30\nAboveSpellsSize = 0.5\nAboveSpellsSpacing = 0");
        Chill(run.Scene);
        Burn(run.Scene);
        run.Frames(1f);

        // The slots' top middle is (960, 140); scale 1.4 × 0.5 puts the 132 px slots 92.4 px apart.
        Assert.Equal(new[] { "AboveSpells Chilled 40% \"−40% move speed\" at (1014, 170)",
                             "AboveSpells Burning ×4 \"−12 health per tick\" at (1106, 170)" }, Host.Badges());
        // The count of 1 shows the summary is written once across the whole second of frames, and
        // the layer sits under the scene's HUD.
        Assert.Equal(1, Count(run, "showing [Chilled,Burning] — above spells: yes, above wizard: no, in HUD 'HUD'"));
        Assert.Equal(run.Scene.Hud.transform, run.Layer.parent);
        // 29 of the 30 s of the chill are left.
        var ring = Run.GameObject("Status_Chilled").Find("Ring").Find("RingFill").GetComponent<UnityEngine.UI.Image>();
        Assert.InRange(ring.fillAmount, .96f, .97f);
    }

    [Fact]
    public void SpellBarBadges_NewKindsSnapToTheirSlotAndGoneKindsFadeOut()
    {
        // No X offset or height is given, so the defaults apply and the row sits at y 152, which
        // is 140 + 12.
        var run = Run.Start("AboveSpellsSize = 0.5\nAboveSpellsSpacing = 0");
        Chill(run.Scene);
        Burn(run.Scene);
        run.Frames(1f);
        // Ending the chill makes Chilled a kind that has gone, and leaves Burning to move to the
        // single middle slot.
        run.Scene.Handlers.iceEffectHandler.isSlowedDown = false;
        run.Frames(Host.FrameTime);

        var chilled = Object.FindObjectsOfType<CanvasGroup>().Single(g => g.name == "Status_Chilled");
        // One frame in, the chilled badge is part-way through its fade, neither fully shown nor
        // gone.
        Assert.InRange(chilled.alpha, .1f, .99f);
        // The burning badge slides from its old slot (1006) towards the middle.
        Assert.Matches(@"^AboveSpells Burning ×4 .* at \(99\d, 152\)$", Host.Badges().Last());
        run.Frames(.2f);
        // By 0.2 s more the fade has finished and the badge object is deactivated.
        Assert.False(chilled.gameObject.activeSelf);
        run.Frames(1f);
        // After another second the slide is over and Burning sits at the middle, 960.
        Assert.EndsWith("at (960, 152)", Host.Badges().Single());

        // Poisoned sorts before Burning, so it snaps straight into the left slot at 914 (960 −
        // 46.2) with no slide.
        run.Scene.Handlers.acidEffectHandler.isPoisoning = true;
        run.Frames(Host.FrameTime);
        Assert.EndsWith("at (914, 152)", Host.Badges().Single(b => b.Contains("Poisoned")));
        // Each distinct list of shown kinds is logged once.
        Assert.Equal(1, Count(run, "showing [Burning]"));
        Assert.Equal(1, Count(run, "showing [Poisoned,Burning]"));
    }

    [Fact]
    public void Layer_MovesToAnOwnCanvasWhileThereIsNoHud()
    {
        // Only the wizard row is added; the spell bar row stays on by default.
        var run = Run.Start("AboveWizard = true");
        Chill(run.Scene);
        run.Frames(.5f);
        // Deactivating the spell slots makes the layer leave the HUD for its own canvas within 1.1
        // s, and only the wizard badge stays.
        run.Scene.Spells.gameObject.SetActive(false);
        run.Frames(1.1f);

        Assert.Equal("StatusEffectsCanvas", run.Layer.parent.name);
        Assert.Equal(new[] { "AboveWizard" }, Host.Badges().Select(b => b.Split(' ')[0]));

        // Reactivating the slots returns the layer to the HUD, with one badge on each row again.
        run.Scene.Spells.gameObject.SetActive(true);
        run.Frames(1.1f);
        Assert.Equal(run.Scene.Hud.transform, run.Layer.parent);
        Assert.Equal(2, Host.Badges().Count);
    }

    [Fact]
    public void WizardBadges_FollowTheWizardAtTheHeightAndHideBehindTheCamera()
    {
        // Only the wizard row is on, one unit above the feet.
        var run = Run.Start("AboveSpells = false\nAboveWizard = true\nAboveWizardHeight = 1");
        Chill(run.Scene);
        run.Frames(.5f);
        // The camera is 20 ahead of and 10 above the feet, 935.3 px per unit at that depth.
        Assert.Equal(new[] { "AboveWizard Chilled 40% at (960, 119)" }, Host.Badges());

        // Moving the wizard 2 units sideways shifts the badge 94 px, from 960 to 1054, while y
        // stays at 119.
        run.Scene.Motor.transform.position = new Vector3(2f, 0f, 0f);
        run.Frames(Host.FrameTime);
        Assert.Equal(new[] { "AboveWizard Chilled 40% at (1054, 119)" }, Host.Badges());

        // At z −25 the wizard is behind the camera, so no badge is drawn at all.
        run.Scene.Motor.transform.position = new Vector3(0f, 0f, -25f);
        run.Frames(Host.FrameTime);
        Assert.Empty(Host.Badges());
    }

    [Fact]
    public void Preview_ShowsTheSixSamplesForSixSecondsAfterAPlacementChange_AndWhileOn()
    {
        // No status is set, so without a placement change or the Preview setting nothing shows.
        var run = Run.Start();
        run.Frames(.5f);
        Assert.Empty(Host.Badges());

        // Changing a placement setting starts a preview with one sample badge per kind, listed in
        // this order.
        StatusEffectsMod.SpellsSize.Value = 1.2f;
        run.Frames(.5f);
        Assert.Equal(new[] { "Frozen", "Chilled", "Poisoned", "Burning", "Healing", "CorruptionBuilding" },
            Host.Badges().Select(b => b.Split(' ')[1]));
        // At 0.5 + 5.7 = 6.2 s after the change the preview has ended.
        run.Frames(5.7f);
        Assert.Empty(Host.Badges());

        // With Preview on, the samples stay however long the frames run.
        StatusEffectsMod.Preview.Value = true;
        run.Frames(10f);
        Assert.Equal(6, Host.Badges().Count);
    }

    [Fact]
    public void FaultInAFrame_HidesTheLayer_IsLoggedOnce_AndPausesUpdatesForTwoSeconds()
    {
        var run = Run.Start("AboveWizard = true");
        Chill(run.Scene);
        run.Frames(.5f);
        // Destroying a badge object makes the next frame's update throw.
        Object.Destroy(Run.GameObject("Status_Chilled").gameObject);
        run.Frames(Host.FrameTime);

        Assert.False(run.Layer.gameObject.activeSelf);
        // The exception is written once, under the 'status display' prefix.
        Assert.Equal(1, Count(run, "status display: UnityEngine.MissingReferenceException"));

        // Without the HUD the layer is made anew in an own canvas, but only once updates resume.
        Object.Destroy(run.Scene.Hud.gameObject);
        // One frame plus 1.8 s is still inside the two-second pause, so no layer is rebuilt yet;
        // the further 0.3 s passes it.
        run.Frames(1.8f);
        Assert.Null(run.Layer);
        run.Frames(.3f);
        Assert.True(run.Layer.gameObject.activeSelf);
        // As in the no-HUD case above, only the wizard badge is shown.
        Assert.Equal(new[] { "AboveWizard Chilled 40% at (960, 222)" }, Host.Badges());

        // A second failure in a later frame adds no second log line.
        Object.Destroy(Run.GameObject("Status_Chilled").gameObject);
        run.Frames(3f);
        Assert.Equal(1, Count(run, "status display: UnityEngine.MissingReferenceException"));
    }
}
