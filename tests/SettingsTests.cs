/*
 * Checks the StatusEffects preferences category. Values are written to the config file as soon as
 * they are set, and are read back at the next Run.Start, except Preview. Ranges hold both when the
 * file is loaded and when a value is set. Change events fire only on a real change, and the
 * category's lookups and saving work as expected.
 */
using System.Collections.Generic;
using System.IO;
using MelonLoader;
using Xunit;

namespace StatusEffects.Tests;

public class SettingsTests
{
    [Fact]
    public void Settings_AreSavedAndReadBackAtTheNextStart_ExceptPreview()
    {
        var run = Run.Start();
        StatusEffectsMod.SpellsSize.Value = 1.5f;
        StatusEffectsMod.AboveWizard.Value = true;
        StatusEffectsMod.IconNames.Value = "Fire=a;Ice=b";
        StatusEffectsMod.Preview.Value = true;
        // The file already holds the new size, with no explicit save call.
        Assert.Contains("AboveSpellsSize = 1.5", File.ReadAllText(run.ConfigFile));

        // A new start in the same directory reads the file back; only Preview returns to false.
        Run.Start(configDir: run.ConfigDir);
        Assert.Equal(1.5f, StatusEffectsMod.SpellsSize.Value);
        Assert.True(StatusEffectsMod.AboveWizard.Value);
        Assert.Equal("Fire=a;Ice=b", StatusEffectsMod.IconNames.Value);
        Assert.False(StatusEffectsMod.Preview.Value);
    }

    [Fact]
    public void Settings_StayWithinTheirRanges_FromTheFileAndWhenSet()
    {
        // Out-of-range values from the file are clamped on load: 9 to the size maximum 2, and
        // −5000 to −4000.
        Run.Start("AboveSpellsSize = 9\nSpellBadgesX = -5000");
        Assert.Equal(2f, StatusEffectsMod.SpellsSize.Value);
        Assert.Equal(-4000f, StatusEffectsMod.SpellsOffsetX.Value);

        StatusEffectsMod.WizardHeight.Value = 20f;
        Assert.Equal(8f, StatusEffectsMod.WizardHeight.Value);
        // Setting through BoxedValue is clamped too, −1 to 0.
        StatusEffectsMod.WizardSpacing.BoxedValue = -1f;
        Assert.Equal(0f, StatusEffectsMod.WizardSpacing.BoxedValue);
    }

    [Fact]
    public void ChangeEvents_FireOnlyOnARealChange_FromSettingResettingAndLoading()
    {
        var run = Run.Start();
        var entry = MelonPreferences.GetCategory("StatusEffects").GetEntry<float>("AboveSpellsHeight");
        var typed = new List<string>();
        var untyped = new List<string>();
        entry.OnEntryValueChanged.Subscribe((a, b) => typed.Add($"{a}>{b}"));
        entry.OnEntryValueChangedUntyped.Subscribe((a, b) => untyped.Add($"{a}>{b}"));

        // 12 is the default, so this first set is no change and raises nothing.
        entry.Value = 12f;
        entry.Value = 40f;
        entry.ResetToDefault();
        // The second reset finds the value already at the default and raises nothing.
        entry.ResetToDefault();
        // The file holds 12 at this point, so rewriting that line and reloading moves the value to
        // 25 and raises 12>25.
        File.WriteAllText(run.ConfigFile, File.ReadAllText(run.ConfigFile).Replace("AboveSpellsHeight = 12", "AboveSpellsHeight = 25"));
        MelonPreferences.GetCategory("StatusEffects").LoadFromFile();

        Assert.Equal(new[] { "12>40", "40>12", "12>25" }, typed);
        // The typed and untyped events see the same pairs.
        Assert.Equal(typed, untyped);
        Assert.Equal(25f, entry.Value);
    }

    [Fact]
    public void Category_FindsEntriesByIdentifierAndType_AndSavesThemToTheFile()
    {
        var run = Run.Start();
        var cat = MelonPreferences.GetCategory("StatusEffects");
        Assert.Null(MelonPreferences.GetCategory("Other"));
        Assert.True(cat.HasEntry("IconNames"));
        Assert.False(cat.HasEntry("Missing"));
        Assert.Same(StatusEffectsMod.AboveSpells, cat.GetEntry("AboveSpells"));
        // The typed lookup gives null when the type differs, here a bool entry asked for as a
        // float.
        Assert.Null(cat.GetEntry<float>("AboveSpells"));
        // Creating a category with an existing identifier returns the existing one.
        Assert.Same(cat, MelonPreferences.CreateCategory("StatusEffects", "Another name"));

        // Both SaveToFile and the global Save recreate the deleted file.
        File.Delete(run.ConfigFile);
        cat.SaveToFile();
        Assert.Contains("AboveSpells = true", File.ReadAllText(run.ConfigFile));
        File.Delete(run.ConfigFile);
        MelonPreferences.Save();
        Assert.Contains("[StatusEffects]", File.ReadAllText(run.ConfigFile));
    }
}
