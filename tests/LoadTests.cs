using System.IO;
using System.Linq;
using MelonLoader;
using Xunit;

namespace StatusEffects.Tests;

public class LoadTests
{
    [Fact]
    public void Load_CreatesTheCategoryBoundToTheConfigFileAndLogsReady()
    {
        var run = Run.Start("Preview = true");

        var cat = MelonPreferences.GetCategory("StatusEffects");
        Assert.Equal("Status Effect Indicators", cat.DisplayName);
        Assert.Equal(new[] { "AboveSpells", "AboveWizard", "AboveSpellsSize", "AboveWizardSize", "SpellBadgesX",
            "AboveSpellsHeight", "AboveWizardHeight", "AboveSpellsSpacing", "AboveWizardSpacing", "IconNames", "Preview" },
            cat.Entries.Select(e => e.Identifier));
        Assert.False(StatusEffectsMod.Preview.Value);
        Assert.Contains("Preview = false", File.ReadAllText(run.ConfigFile));
        Assert.Contains("[Info   :Status Effect Indicators] ready", run.Log.ToString());
        Assert.Single(UnityEngine.Object.FindObjectsOfType<BepInExPlugin.Runner>());
    }
}
