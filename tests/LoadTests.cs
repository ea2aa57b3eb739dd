/*
 * Checks plug-in start-up: the settings category bound to its file, the ready log line and a
 * single Runner object. It then checks the MelonLoader layer run under BepInEx. A MelonMod wrapped
 * by MelonCompat.Start must get its lifecycle calls in order, with each scene hook guarded so one
 * throwing hook stops nothing else. FindMelon must find loaded plug-ins by display name.
 */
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
        // Preview = true in the file is ignored: the value stays false and the file is rewritten
        // with false.
        var run = Run.Start("Preview = true");

        var cat = MelonPreferences.GetCategory("StatusEffects");
        Assert.Equal("Status Effect Indicators", cat.DisplayName);
        // The identifiers must appear in exactly this order in the category.
        Assert.Equal(new[] { "AboveSpells", "AboveWizard", "AboveSpellsSize", "AboveWizardSize", "SpellBadgesX",
            "AboveSpellsHeight", "AboveWizardHeight", "AboveSpellsSpacing", "AboveWizardSpacing", "IconNames", "Preview" },
            cat.Entries.Select(e => e.Identifier));
        Assert.False(StatusEffectsMod.Preview.Value);
        Assert.Contains("Preview = false", File.ReadAllText(run.ConfigFile));
        Assert.Contains("[Info   :Status Effect Indicators] ready", run.Log.ToString());
        // One Runner object exists after loading.
        Assert.Single(UnityEngine.Object.FindObjectsOfType<BepInExPlugin.Runner>());
    }
}

public class HostHookTests
{
    /// <summary>
    /// A plug-in whose Load only hands a MelonMod type and the Runner type to MelonCompat.Start.
    /// </summary>
    [BepInEx.BepInPlugin("test.hooks", "Hooks", "1.0")]
    public class HooksPlugin : BepInEx.Unity.IL2CPP.BasePlugin
    {
        public override void Load() => MelonCompat.Start<HooksMod, BepInExPlugin.Runner>(this, "test.hooks");
    }

    /// <summary>
    /// Records each lifecycle call in a static list, and throws from OnSceneWasLoaded to show a
    /// failing hook stops neither the later hooks nor the next scene.
    /// </summary>
    public class HooksMod : MelonMod
    {
        public static readonly System.Collections.Generic.List<string> Calls = new();
        public override void OnLateInitializeMelon() => Calls.Add("late");
        public override void OnUpdate() => Calls.Add("update");
        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            Calls.Add($"loaded {sceneName}");
            throw new System.InvalidOperationException("no " + sceneName);
        }
        public override void OnSceneWasInitialized(int buildIndex, string sceneName) => Calls.Add($"initialized {sceneName}");
        public override void OnSceneWasUnloaded(int buildIndex, string sceneName) => Calls.Add($"unloaded {sceneName}");
    }

    [Fact]
    public void Frames_RunLateInitOnceThenUpdate_AndSceneHooksAreEachGuarded()
    {
        var run = Run.Start(load: false);
        // The list is static, so it is cleared before the plug-in is loaded.
        HooksMod.Calls.Clear();
        BepInEx.Unity.IL2CPP.IL2CPPChainloader.Instance.LoadPlugin(typeof(HooksPlugin));
        // Over three frames, late init runs once, before the first of the three updates.
        run.Frames(3 * Example.Host.FrameTime);
        UnityEngine.SceneManagement.SceneManager.LoadScene("Arena");
        // Loading Town unloads Arena, so Arena's unloaded call falls between the two scenes'
        // calls.
        UnityEngine.SceneManagement.SceneManager.LoadScene("Town");

        Assert.Equal(new[] { "late", "update", "update", "update", "loaded Arena", "initialized Arena",
            "unloaded Arena", "loaded Town", "initialized Town" }, HooksMod.Calls);
        // The exception is logged as an error under the plug-in's name, and the initialized call
        // still follows it.
        Assert.Contains("[Error  :Hooks] System.InvalidOperationException: no Town", run.Log.ToString());
    }

    [Fact]
    public void FindMelon_FindsALoadedPluginByNameIgnoringCase()
    {
        var run = Run.Start();
        // The match is on the display name rather than the id, ignoring case, and gives the
        // PluginInfo of the loaded plug-in.
        var found = Assert.IsType<BepInEx.PluginInfo>(MelonBase.FindMelon("STATUS effect indicators", null));
        Assert.Same(run.Plugin, found.Instance);
        Assert.Null(MelonBase.FindMelon("Status Effects", null));
    }
}
