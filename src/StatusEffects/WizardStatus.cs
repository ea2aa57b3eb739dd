/*
 * Tracks the PlayerMotor this client owns, together with the cached references and per-status
 * maxima tied to it. FindLocalWizard keeps the current motor while it stays alive and owned, and
 * otherwise rescans at most once a second. Add and AddMeter append StatusView entries and record
 * each kind in a seen set. Add turns the remaining time into a fill measured against the longest
 * time seen.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using Unity.Netcode;
using UnityEngine;

namespace StatusEffects
{
    /// <summary>Finds the local wizard and tracks its effect state. Reset clears everything
    /// cached for the previous wizard.</summary>
    internal static partial class WizardStatus
    {
        private static PlayerMotor _motor;
        internal static PlayerMotor Motor => _motor;
        private static float _nextSearch;
        private static float _nextParts;
        private static nint _partsRoot;
        private static ElementEffectHandlers _handlers;
        private static PlayerHealthContainer _health;
        private static HealthPickupsHealOverTime _potions;
        /// <summary>
        /// Largest remaining time seen for each status, used as the denominator for timer fill;
        /// cleared by Reset and when a new wizard is found.
        /// </summary>
        private static readonly Dictionary<StatusKind, float> LongestLeft =
            new Dictionary<StatusKind, float>();

        internal static void Reset()
        {
            _motor = null;
            _partsRoot = System.IntPtr.Zero;
            _handlers = null;
            _health = null;
            _potions = null;
            LongestLeft.Clear();
        }

        private static void Add(List<StatusView> list, HashSet<StatusKind> seen,
                                StatusKind kind, float left, string value, string stat,
                                bool dim = false)
        {
            seen.Add(kind);
            // The stored value grows only when left exceeds it by more than 0.05, which absorbs
            // small jitter, and it never shrinks. With 8 stored: left 2 gives fill 0.25, left 8.03
            // keeps 8 and clamps fill to 1, and left 10 stores 10. A stored value of 0.01 or less
            // gives fill 0.
            if (!LongestLeft.TryGetValue(kind, out var longest) || left > longest + 0.05f)
                longest = left;
            LongestLeft[kind] = longest;
            list.Add(new StatusView { Kind = kind, Fill = longest > 0.01f ? Mathf.Clamp01(left / longest) : 0f,
                                      Value = value, Stat = stat, Dim = dim });
        }

        private static int _freezeAgainOffset = -1;

        /// <summary>Game time until which the wizard can't be frozen again. The ice handler keeps
        /// it in a field its wrapper doesn't expose, so it is read from the native object at the
        /// field's offset, looked up once by name. False when the field can't be found.</summary>
        private static bool TryFreezeAgainTime(IceEffectHandler ice, out float immuneTill)
        {
            immuneTill = 0f;
            if (_freezeAgainOffset < 0)
            {
                var field = IL2CPP.GetIl2CppField(Il2CppClassPointerStore<IceEffectHandler>.NativeClassPtr, "freezeAgainTime");
                if (field == System.IntPtr.Zero) return false;
                _freezeAgainOffset = (int)IL2CPP.il2cpp_field_get_offset(field);
            }
            immuneTill = System.BitConverter.Int32BitsToSingle(Marshal.ReadInt32(ice.Pointer, _freezeAgainOffset));
            return true;
        }

        private static void AddMeter(List<StatusView> list, HashSet<StatusKind> seen,
                                     StatusKind kind, float fill, string value, string stat)
        {
            seen.Add(kind);
            // Drawn like a gauge, not a timer.
            list.Add(new StatusView { Kind = kind, Fill = fill, Value = value, Stat = stat, Dim = true });
        }

        /// <summary>Whichever wizard this client owns — single and multiplayer alike. Searches at
        /// most once a second.</summary>
        private static bool FindLocalWizard()
        {
            if (_motor != null && !_motor.WasCollected && _motor.gameObject != null && _motor.IsOwner)
                return true;
            // Cleared before the throttle check, so Motor reads null while no owned wizard is
            // held.
            _motor = null;
            if (Time.unscaledTime < _nextSearch) return false;
            _nextSearch = Time.unscaledTime + 1.0f;
            foreach (var m in Object.FindObjectsByType<PlayerMotor>(FindObjectsSortMode.None))
            {
                // The first owned motor in unsorted search order wins, and the timer maxima
                // restart for it.
                if (m != null && m.IsOwner) { _motor = m; LongestLeft.Clear(); return true; }
            }
            return false;
        }
    }
}
