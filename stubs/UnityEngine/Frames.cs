/*
 * Stand-in for the engine's clock, scenes and frame loop. The host calls Engine.Frame for each
 * frame: the clocks advance, then every active, enabled MonoBehaviour's Update runs. Loading a
 * scene unloads the one before it; both raise the scene events.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }

        internal static void Advance(float deltaTime)
        {
            unscaledDeltaTime = deltaTime;
            unscaledTime += deltaTime;
            time += deltaTime;
        }
    }

    /// <summary>The host's side of the engine: not an engine type.</summary>
    public static class Engine
    {
        private static readonly Dictionary<Type, MethodInfo> Updates = new();

        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            foreach (var b in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (b.WasCollected || !b.isActiveAndEnabled) continue;
                var type = b.GetType();
                if (!Updates.TryGetValue(type, out var update))
                    Updates[type] = update = type.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                update?.Invoke(b, null);
            }
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        public int buildIndex { get; internal set; }
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static readonly List<string> Names = new();
        private static Scene? _active;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        public static void LoadScene(string sceneName)
        {
            if (_active is { } old) sceneUnloaded?.Invoke(old);
            if (!Names.Contains(sceneName)) Names.Add(sceneName);
            var scene = new Scene { buildIndex = Names.IndexOf(sceneName), name = sceneName };
            _active = scene;
            sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
        }
    }
}
