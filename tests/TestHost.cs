using System;
using System.IO;
using System.Reflection;
using BepInEx.Unity.IL2CPP;
using Example;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StatusEffects.Tests;

/// <summary>One start of the game with the plug-in, as a new process would see it: the scene and
/// the plug-in's state from earlier starts are gone, and the clock has moved on past every wait.</summary>
public sealed class Run
{
    public GameScene Scene;
    public BasePlugin Plugin;
    public string ConfigDir;
    public readonly StringWriter Log = new();

    public string ConfigFile => Path.Combine(ConfigDir, BepInExPlugin.Plugin.Guid + ".cfg");
    public RectTransform Layer => GameObject("StatusEffectsLayer");
    public static RectTransform GameObject(string name)
        => Array.Find(Resources.FindObjectsOfTypeAll<RectTransform>(), t => t.name == name);

    /// <summary>A clean scene; the config file gets the given lines under [StatusEffects].</summary>
    public static Run Start(string config = null, bool menu = false, bool load = true, string configDir = null)
    {
        foreach (var o in Resources.FindObjectsOfTypeAll<UnityEngine.Object>()) UnityEngine.Object.Destroy(o);
        Engine.Frame(61f);
        ((System.Collections.IDictionary)Static(typeof(MelonPreferences), "Categories").GetValue(null)).Clear();
        Static(typeof(MelonCompat), "_lateInit").SetValue(null, false);
        foreach (var e in new[] { "sceneLoaded", "sceneUnloaded" }) Static(typeof(SceneManager), e).SetValue(null, null);
        var run = new Run { ConfigDir = configDir ?? Directory.CreateTempSubdirectory("status-effects-test-").FullName };
        if (config != null) File.WriteAllText(run.ConfigFile, "[StatusEffects]\n" + config + "\n");
        Console.SetOut(run.Log);
        run.Scene = Host.BuildScene();
        if (load) run.Plugin = Host.Load(run.ConfigDir, menu);
        return run;
    }

    private static FieldInfo Static(Type type, string name) => type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static);

    public void Frames(float seconds) => Host.Run(seconds);
}
