/*
 * Implements, on top of BepInEx, the Melon-named API the mod is written against. MelonCompat.Start
 * builds the mod, applies its Harmony patches, calls OnInitializeMelon, subscribes to scene events
 * and adds the runner component; the first Update then runs OnLateInitializeMelon.
 * MelonPreferences keeps categories in memory and binds each entry to the plugin's BepInEx
 * ConfigFile, so Start must set Config before any entry is created. Entries relay BepInEx
 * SettingChanged as typed and untyped old/new value events.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BaseUnityPlugin = BepInEx.Unity.IL2CPP.BasePlugin;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using MelonLoader.Preferences;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MelonLoader;

// Only the surface the mod uses, hosted on BepInEx.

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonInfoAttribute : Attribute
{
    /// <summary>
    /// The attribute constructors discard their arguments; they exist only so the assembly-level
    /// attributes compile.
    /// </summary>
    public MelonInfoAttribute(Type type, string name, string version, string author,
                              string downloadLink = null) { }
}

[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
public sealed class MelonGameAttribute : Attribute
{
    public MelonGameAttribute(string developer = null, string name = null) { }
}

[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MelonOptionalDependenciesAttribute : Attribute
{
    public MelonOptionalDependenciesAttribute(params string[] names) { }
}

public abstract class MelonBase
{
    public MelonLogger.Instance LoggerInstance { get; internal set; }
    public HarmonyLib.Harmony HarmonyInstance { get; internal set; }

    /// <summary>
    /// Looks for a loaded BepInEx plugin whose metadata name matches case-insensitively and which
    /// has an instance. It returns that plugin's info boxed as object, or null; author is not
    /// checked, and any exception also gives null.
    /// </summary>
    public static object FindMelon(string name, string author)
    {
        try
        {
            foreach (var p in IL2CPPChainloader.Instance.Plugins.Values)
                if (p?.Metadata != null &&
                    string.Equals(p.Metadata.Name, name, StringComparison.OrdinalIgnoreCase) &&
                    p.Instance != null)
                    return p;
        }
        catch { }
        return null;
    }
}

public abstract class MelonMod : MelonBase
{
    /// <summary>
    /// Empty defaults, so a mod overrides only the hooks it needs.
    /// </summary>
    public virtual void OnInitializeMelon() { }
    public virtual void OnLateInitializeMelon() { }
    public virtual void OnUpdate() { }
    public virtual void OnLateUpdate() { }
    public virtual void OnFixedUpdate() { }
    public virtual void OnGUI() { }
    public virtual void OnApplicationQuit() { }
    public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
    public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
    public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
}

public static class MelonCompat
{
    internal static BepInEx.Configuration.ConfigFile Config;
    private static MelonMod _mod;
    private static bool _lateInit;

    /// <summary>
    /// Config is set first because preferences created during OnInitializeMelon bind through it. A
    /// patching failure is logged and startup continues. The runner type must be registered with
    /// Il2Cpp before AddComponent can create it.
    /// </summary>
    public static void Start<TMod, TRunner>(BaseUnityPlugin plugin, string harmonyId)
        where TMod : MelonMod, new() where TRunner : MonoBehaviour
    {
        Config = plugin.Config;
        _mod = new TMod
        {
            LoggerInstance = new MelonLogger.Instance(plugin.Log),
            HarmonyInstance = new HarmonyLib.Harmony(harmonyId),
        };
        try { _mod.HarmonyInstance.PatchAll(typeof(TMod).Assembly); }
        catch (Exception e) { plugin.Log.LogError($"Harmony patches: {e}"); }

        _mod.OnInitializeMelon();
        HookScenes();

        ClassInjector.RegisterTypeInIl2Cpp<TRunner>();
        plugin.AddComponent<TRunner>();
    }

    private static void HookScenes()
    {
        // ConvertDelegate wraps the managed lambda as an Il2Cpp UnityAction. Loaded and
        // initialized run back to back, each guarded, so a throw in one does not skip the other.
        SceneManager.sceneLoaded += DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction<Scene, LoadSceneMode>>(
            (Action<Scene, LoadSceneMode>)((s, m) =>
            {
                Guard(() => _mod.OnSceneWasLoaded(s.buildIndex, s.name));
                Guard(() => _mod.OnSceneWasInitialized(s.buildIndex, s.name));
            }));
        SceneManager.sceneUnloaded += DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction<Scene>>(
            (Action<Scene>)(s => Guard(() => _mod.OnSceneWasUnloaded(s.buildIndex, s.name))));
    }

    /// <summary>
    /// Does nothing before Start has created the mod. OnLateInitializeMelon runs once, guarded, on
    /// the first frame; OnUpdate is not wrapped in Guard, so its exceptions leave Update.
    /// </summary>
    public static void Update()
    {
        if (_mod == null) return;
        if (!_lateInit) { _lateInit = true; Guard(_mod.OnLateInitializeMelon); }
        _mod.OnUpdate();
    }

    public static void LateUpdate() => _mod?.OnLateUpdate();
    public static void FixedUpdate() => _mod?.OnFixedUpdate();
    public static void OnGUI() => _mod?.OnGUI();
    public static void Quit() => _mod?.OnApplicationQuit();

    /// <summary>
    /// Logs through the mod's logger, so it relies on Start having set _mod.
    /// </summary>
    private static void Guard(Action a)
    {
        try { a(); }
        catch (Exception e) { _mod.LoggerInstance.Error(e.ToString()); }
    }
}

public static class MelonPreferences
{
    /// <summary>
    /// Categories keyed by identifier, kept in memory. A repeated identifier returns the existing
    /// category and ignores the new display name and hidden flag.
    /// </summary>
    private static readonly Dictionary<string, MelonPreferences_Category> Categories = new();

    public static MelonPreferences_Category CreateCategory(string identifier, string displayName = null,
                                                           bool is_hidden = false, bool is_inlined = false)
    {
        if (!Categories.TryGetValue(identifier, out var c))
            Categories[identifier] = c = new MelonPreferences_Category(identifier, displayName ?? identifier)
            { IsHidden = is_hidden };
        return c;
    }

    public static MelonPreferences_Category GetCategory(string identifier)
        => Categories.TryGetValue(identifier, out var c) ? c : null;

    /// <summary>
    /// Does nothing when Start has not set Config.
    /// </summary>
    public static void Save() => MelonCompat.Config?.Save();
}

public sealed class MelonPreferences_Category
{
    public string Identifier { get; }
    public string DisplayName { get; }
    public bool IsHidden { get; internal set; }
    public readonly List<MelonPreferences_Entry> Entries = new();

    internal MelonPreferences_Category(string identifier, string displayName)
    { Identifier = identifier; DisplayName = displayName; }

    public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null,
        string description = null, bool is_hidden = false, bool dont_save_default = false,
        ValueValidator validator = null, string oldIdentifier = null)
    {
        // The entry is hidden when either it or its category is hidden. Order is 0 for the first
        // entry, -1 for the second and so on, so it decreases in creation order.
        var attrs = new ConfigurationManagerAttributes
        {
            DispName = display_name ?? identifier,
            Browsable = !is_hidden && !IsHidden,
            Order = -Entries.Count,
            Category = DisplayName,
        };
        // Null when there is no validator; otherwise ToAcceptable turns it into BepInEx acceptable
        // values for T.
        var acceptable = validator?.ToAcceptable(typeof(T));
        // The BepInEx section is the category identifier and the key is the entry identifier.
        var cfg = MelonCompat.Config.Bind(Identifier, identifier, default_value,
            new BepInEx.Configuration.ConfigDescription(description ?? "", acceptable, attrs));
        var entry = new MelonPreferences_Entry<T>(this, cfg, identifier, display_name ?? identifier,
                                                  description, is_hidden);
        Entries.Add(entry);
        return entry;
    }

    /// <summary>
    /// Returns the first entry with that identifier, or null. The generic form also gives null when
    /// the entry's type is not T.
    /// </summary>
    public MelonPreferences_Entry GetEntry(string identifier)
        => Entries.Find(e => e.Identifier == identifier);

    public MelonPreferences_Entry<T> GetEntry<T>(string identifier)
        => GetEntry(identifier) as MelonPreferences_Entry<T>;

    public bool HasEntry(string identifier) => GetEntry(identifier) != null;

    /// <summary>
    /// printmsg is ignored, and both calls act on the whole config file, not just this category.
    /// </summary>
    public void SaveToFile(bool printmsg = true) => MelonCompat.Config?.Save();
    public void LoadFromFile(bool printmsg = true) => MelonCompat.Config?.Reload();
}

public abstract class MelonPreferences_Entry
{
    public MelonPreferences_Category Category { get; protected set; }
    public string Identifier { get; protected set; }
    public string DisplayName { get; protected set; }
    public string Description { get; protected set; }
    public bool IsHidden { get; protected set; }
    /// <summary>
    /// Receives the same old and new values as OnEntryValueChanged, boxed as object.
    /// </summary>
    public readonly MelonEvent<object, object> OnEntryValueChangedUntyped = new();

    public abstract BepInEx.Configuration.ConfigEntryBase Raw { get; }
    public abstract object BoxedValue { get; set; }
    public abstract void ResetToDefault();
}

public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
{
    private readonly BepInEx.Configuration.ConfigEntry<T> _cfg;
    private T _last;
    public readonly MelonEvent<T, T> OnEntryValueChanged = new();
    /// <summary>
    /// Set to the same event object as OnEntryValueChanged, so handlers on either name receive the
    /// same notifications.
    /// </summary>
    public readonly MelonEvent<T, T> OnValueChanged;

    internal MelonPreferences_Entry(MelonPreferences_Category category,
        BepInEx.Configuration.ConfigEntry<T> cfg, string identifier, string displayName,
        string description, bool hidden)
    {
        Category = category; _cfg = cfg; Identifier = identifier; DisplayName = displayName;
        Description = description; IsHidden = hidden;
        OnValueChanged = OnEntryValueChanged;
        // Snapshot used as the old value reported to handlers.
        _last = cfg.Value;
        cfg.SettingChanged += OnSettingChanged;
    }

    /// <summary>
    /// Fires the typed event, then the untyped one, only when the default equality comparer sees a
    /// real change from the last snapshot.
    /// </summary>
    private void OnSettingChanged(object sender, EventArgs e)
    {
        var old = _last;
        _last = _cfg.Value;
        if (!EqualityComparer<T>.Default.Equals(old, _last))
        {
            OnEntryValueChanged.Invoke(old, _last);
            OnEntryValueChangedUntyped.Invoke(old, _last);
        }
    }

    public T Value { get => _cfg.Value; set => _cfg.Value = value; }
    public T DefaultValue => (T)_cfg.DefaultValue;
    public override BepInEx.Configuration.ConfigEntryBase Raw => _cfg;
    public override object BoxedValue { get => _cfg.BoxedValue; set => _cfg.BoxedValue = value; }
    /// <summary>
    /// Goes through the BepInEx value setter, so the change events fire when the value differs from
    /// the default.
    /// </summary>
    public override void ResetToDefault() => _cfg.Value = DefaultValue;
}
