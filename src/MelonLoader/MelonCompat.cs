/*
 * Lets a mod written against MelonLoader's API run as a BepInEx IL2CPP plugin. MelonCompat.Start
 * builds the mod and gives it a logger and a Harmony instance. It then applies the mod's patches,
 * calls OnInitializeMelon, subscribes to scene events, and finally injects and attaches the runner
 * MonoBehaviour, whose Update calls drive the rest of the lifecycle. The mod instance and the
 * plugin's config file are held in static fields, so one mod per process is served, and Start must
 * run before Update or before entries are created. MelonPreferences turns categories and entries
 * into BepInEx config bindings in that shared config file.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace MelonLoader
{
    /// <summary>Marker attributes for assembly metadata.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// Stores none of its arguments, so the attribute carries no readable data at runtime.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null) { }
    }

    /// <summary>
    /// AllowMultiple lets several game attributes sit on one assembly; like the others, its
    /// arguments are discarded.
    /// </summary>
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
}

namespace MelonLoader
{
    /// <summary>The slice of MelonLoader's API this mod uses, backed by BepInEx.</summary>
    public abstract class MelonBase
    {
        /// <summary>
        /// Assigned by MelonCompat.Start before OnInitializeMelon runs; null on a mod constructed
        /// any other way.
        /// </summary>
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }

        /// <summary>The loaded plugin whose name matches, returned opaquely;
        /// the author is not compared.</summary>
        public static object FindMelon(string name, string author)
        {
            // Any exception while enumerating the chainloader's plugins is swallowed, and the
            // method falls through to null.
            try
            {
                foreach (var info in BepInEx.Unity.IL2CPP.IL2CPPChainloader.Instance.Plugins.Values)
                {
                    // Names compare ordinally and ignore case; records without metadata or without
                    // a live instance are skipped, so the first loaded match wins.
                    if (info?.Metadata != null
                        && string.Equals(info.Metadata.Name, name, StringComparison.OrdinalIgnoreCase)
                        && info.Instance != null)
                    {
                        // Returns the chainloader's info record itself, not info.Instance.
                        return info;
                    }
                }
            }
            catch
            {
            }

            return null;
        }
    }

    /// <summary>
    /// Every hook is an empty virtual, so a mod overrides only what it needs; MelonCompat decides
    /// when each one is called.
    /// </summary>
    public abstract class MelonMod : MelonBase
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnApplicationQuit() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        /// <summary>
        /// Called right after OnSceneWasLoaded on the same sceneLoaded event, with the same
        /// arguments.
        /// </summary>
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
    }

    /// <summary>Bridges the MelonMod lifecycle onto the mono runner's Update.</summary>
    public static class MelonCompat
    {
        /// <summary>
        /// Shared with MelonPreferences. It is null until Start runs, which is why saves and
        /// reloads use ?. while CreateEntry dereferences it directly.
        /// </summary>
        internal static BepInEx.Configuration.ConfigFile Config;
        private static MelonMod _mod;
        /// <summary>
        /// Makes OnLateInitializeMelon fire once, on the first Update after Start.
        /// </summary>
        private static bool _lateInit;

        public static void Start<TMod, TRunner>(BepInEx.Unity.IL2CPP.BasePlugin plugin, string harmonyId)
            where TMod : MelonMod, new()
            where TRunner : UnityEngine.MonoBehaviour
        {
            Config = plugin.Config;

            // The new() constraint lets Start build the mod itself; logger and Harmony are
            // attached before any hook can use them.
            var mod = new TMod();
            mod.LoggerInstance = new MelonLogger.Instance(plugin.Log);
            mod.HarmonyInstance = new HarmonyLib.Harmony(harmonyId);
            _mod = mod;

            // A patching failure is logged and startup continues, so the mod still initialises
            // without its patches.
            try
            {
                _mod.HarmonyInstance.PatchAll(typeof(TMod).Assembly);
            }
            catch (Exception e)
            {
                plugin.Log.LogError($"Harmony patches: {e}");
            }

            // Runs after patching and before the scene hooks exist, so scene events only reach the
            // mod once it has initialised.
            _mod.OnInitializeMelon();
            HookScenes();

            // The runner type has to be registered with the IL2CPP runtime before AddComponent can
            // create it; such types need an IntPtr constructor, as Runner has.
            ClassInjector.RegisterTypeInIl2Cpp<TRunner>();
            plugin.AddComponent<TRunner>();
        }

        private static void HookScenes()
        {
            // The managed Actions are converted to IL2CPP UnityAction delegates so Unity's native
            // scene events can invoke them.
            SceneManager.sceneLoaded += DelegateSupport.ConvertDelegate<UnityAction<Scene, UnityEngine.SceneManagement.LoadSceneMode>>(
                new Action<Scene, UnityEngine.SceneManagement.LoadSceneMode>(OnSceneLoaded));
            SceneManager.sceneUnloaded += DelegateSupport.ConvertDelegate<UnityAction<Scene>>(
                new Action<Scene>(OnSceneUnloaded));
        }

        private static void OnSceneLoaded(Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            // Each hook is guarded separately, so an exception in OnSceneWasLoaded is logged and
            // OnSceneWasInitialized still runs.
            Guard(() => _mod.OnSceneWasLoaded(scene.buildIndex, scene.name));
            Guard(() => _mod.OnSceneWasInitialized(scene.buildIndex, scene.name));
        }

        private static void OnSceneUnloaded(Scene scene)
        {
            Guard(() => _mod.OnSceneWasUnloaded(scene.buildIndex, scene.name));
        }

        public static void Update()
        {
            // Returns quietly if Start has not yet stored a mod.
            if (_mod == null)
            {
                return;
            }

            if (!_lateInit)
            {
                // The flag is set before the call, so a late init that throws is logged once and
                // not retried every frame.
                _lateInit = true;
                Guard(_mod.OnLateInitializeMelon);
            }

            // Unlike the late-init call, OnUpdate is not wrapped in Guard, so its exceptions reach
            // the caller.
            _mod.OnUpdate();
        }

        /// <summary>
        /// The null-conditional turns calls made before Start into no-ops.
        /// </summary>
        public static void LateUpdate() { _mod?.OnLateUpdate(); }
        public static void FixedUpdate() { _mod?.OnFixedUpdate(); }
        public static void OnGUI() { _mod?.OnGUI(); }
        public static void Quit() { _mod?.OnApplicationQuit(); }

        private static void Guard(Action a)
        {
            // Logs the full exception text through the mod's logger; every caller runs only after
            // Start has set _mod.
            try { a(); } catch (Exception e) { _mod.LoggerInstance.Error(e.ToString()); }
        }
    }
}

namespace MelonLoader
{
    /// <summary>Categories are bags of BepInEx config entries, saved through the
    /// mod's own BepInEx config file.</summary>
    public static class MelonPreferences
    {
        /// <summary>
        /// Keyed by identifier with the default string comparer, so identifiers are case-sensitive;
        /// the registry is static for the process.
        /// </summary>
        private static readonly Dictionary<string, MelonPreferences_Category> Categories =
            new Dictionary<string, MelonPreferences_Category>();

        public static MelonPreferences_Category CreateCategory(string identifier,
                                                               string displayName = null,
                                                               bool is_hidden = false,
                                                               bool is_inlined = false)
        {
            // A repeated identifier returns the existing category untouched, and later displayName
            // or is_hidden arguments are ignored.
            if (!Categories.TryGetValue(identifier, out var category))
            {
                category = new MelonPreferences_Category(identifier, displayName ?? identifier)
                {
                    IsHidden = is_hidden,
                };
                Categories[identifier] = category;
            }

            return category;
        }

        public static MelonPreferences_Category GetCategory(string identifier)
        {
            // Returns null for an unknown identifier rather than creating a category.
            return Categories.TryGetValue(identifier, out var category) ? category : null;
        }

        public static void Save()
        {
            // No-op until Start has stored the config file.
            MelonCompat.Config?.Save();
        }
    }

    public sealed class MelonPreferences_Category
    {
        public string Identifier { get; }
        public string DisplayName { get; }
        public bool IsHidden { get; internal set; }
        /// <summary>
        /// Entry order here sets each new entry's Order, and GetEntry searches it front to back.
        /// </summary>
        public readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier, string displayName)
        {
            Identifier = identifier;
            DisplayName = displayName;
        }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier,
                                                        T default_value,
                                                        string display_name = null,
                                                        string description = null,
                                                        bool is_hidden = false,
                                                        bool dont_save_default = false,
                                                        MelonLoader.Preferences.ValueValidator validator = null,
                                                        string oldIdentifier = null)
        {
            // Entries get decreasing Order values in creation order: the first 0, the second -1,
            // the third -2. The entry is hidden from browsing if either it or its category is
            // hidden, and DisplayName groups it.
            var attributes = new ConfigurationManagerAttributes
            {
                DispName = display_name ?? identifier,
                Browsable = !is_hidden && !IsHidden,
                Order = -Entries.Count,
                Category = DisplayName,
            };

            // Null when no validator is given, which leaves the bound value unrestricted.
            var acceptable = validator?.ToAcceptable(typeof(T));
            // The section is the category Identifier and the key is the entry identifier; BepInEx
            // Bind loads a saved value for that key if one exists, otherwise default_value. Config
            // must be set, so Start has to have run.
            var entry = MelonCompat.Config.Bind(
                Identifier,
                identifier,
                default_value,
                new BepInEx.Configuration.ConfigDescription(description ?? "", acceptable, attributes));

            var wrapper = new MelonPreferences_Entry<T>(this, entry, identifier,
                display_name ?? identifier, description, is_hidden);
            // Not deduplicated: creating the same identifier twice adds two wrappers, and GetEntry
            // returns the first.
            Entries.Add(wrapper);
            return wrapper;
        }

        public MelonPreferences_Entry GetEntry(string identifier)
        {
            // Linear search with ordinal string equality; null when absent.
            return Entries.Find(e => e.Identifier == identifier);
        }

        public MelonPreferences_Entry<T> GetEntry<T>(string identifier)
        {
            // Null either when the entry is missing or when it was created with a different T.
            return GetEntry(identifier) as MelonPreferences_Entry<T>;
        }

        public bool HasEntry(string identifier)
        {
            return GetEntry(identifier) != null;
        }

        /// <summary>
        /// Saves the whole shared config file, so every category's entries are written, not only
        /// this one's.
        /// </summary>
        public void SaveToFile(bool printmsg = true)
        {
            MelonCompat.Config?.Save();
        }

        public void LoadFromFile(bool printmsg = true)
        {
            // Reload re-reads the whole file and affects bound entries in every category.
            MelonCompat.Config?.Reload();
        }
    }
}
