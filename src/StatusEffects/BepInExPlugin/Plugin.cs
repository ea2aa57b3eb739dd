/*
 * BepInEx entry point: Load hands the mod to MelonCompat with the plugin GUID as the Harmony id,
 * and Runner forwards Unity's Update to it.
 */
using BepInEx;
using MelonLoader;
using UnityEngine;
using BaseUnityPlugin = BepInEx.Unity.IL2CPP.BasePlugin;

namespace StatusEffects.BepInExPlugin;

[BepInPlugin(Guid, "Status Effect Indicators", "1.2.1")]
[BepInDependency("BrigadeModMenu", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "SpellBrigade.StatusEffects";
    public override void Load() => MelonCompat.Start<StatusEffectsMod, Runner>(this, Guid);
}

public class Runner : MonoBehaviour
{
    /// <summary>
    /// The IntPtr constructor lets Il2CppInterop create this injected component.
    /// </summary>
    public Runner(System.IntPtr ptr) : base(ptr) { }
    private void Update() => MelonCompat.Update();
}
