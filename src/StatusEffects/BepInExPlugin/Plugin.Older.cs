/*
 * Registers the BepInEx plugin with a soft dependency on BrigadeModMenu, hands Load over to
 * MelonCompat.Start, and attaches Runner to forward each Unity Update.
 */
using BepInEx;

namespace StatusEffects.BepInExPlugin
{
    [BepInPlugin(Guid, "Status Effects", "1.1.0")]
    [BepInDependency("BrigadeModMenu", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BepInEx.Unity.IL2CPP.BasePlugin
    {
        public const string Guid = "SpellBrigade.StatusEffects";

        public override void Load()
        {
            MelonLoader.MelonCompat.Start<StatusEffectsMod, Runner>(this, Guid);
        }
    }

    public class Runner : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// IL2CPP-injected types need this native-pointer constructor.
        /// </summary>
        public Runner(System.IntPtr ptr) : base(ptr) { }

        private void Update()
        {
            MelonLoader.MelonCompat.Update();
        }
    }
}
