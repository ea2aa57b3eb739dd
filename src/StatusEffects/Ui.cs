/*
 * Builds the add-on's UI pieces and looks up the game's artwork for them. Rect, Image and Text
 * create centred children under a parent that ignore pointer input, and Text borrows a game font.
 * RingSprite, DiscSprite and PlusSprite draw their shapes into cached textures. IconFor and
 * ColorFor map a StatusKind to an element through ElementFor, then take the icon and colour from
 * game resources found with Resources.FindObjectsOfTypeAll, retrying on timers until those
 * resources appear. Resolved icon names are written to the IconNames setting so SavedIconNames can
 * supply them early in a later run; every cache is static and shared by all callers.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using MelonLoader;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace StatusEffects
{
    internal static class Ui
    {
        /// <summary>
        /// Delay before the next heal-icon search. It doubles after each search up to 60 s, so a
        /// missing sprite is looked for at once, then after 3, 6, 12, 24 and 48 s, then every 60 s.
        /// </summary>
        static float _healSearchGap = 3f;
        /// <summary>
        /// Candidate sprite names in order of preference; IconFor keeps the match with the lowest
        /// index.
        /// </summary>
        private static readonly string[] HealIconNames = { "ui_stat_icon_health_regeneration" };
        private static Sprite _ring;
        private static Sprite _disc;
        private static TMP_FontAsset _font;
        /// <summary>
        /// The game's element icon resource; null until found, and searched for again once its
        /// object has been collected.
        /// </summary>
        private static ElementIconsResource _icons;

        // Per element: the icon sprite once resolved from the element icon resource.
        private static readonly Dictionary<ElementType, Sprite> ElementIcons =
            new Dictionary<ElementType, Sprite>();
        /// <summary>
        /// First ThemeResource found; kept for the rest of the session once set.
        /// </summary>
        private static ThemeResource _theme;
        private static Sprite _healIcon;
        private static Sprite _plus;
        /// <summary>
        /// Unscaled-time thresholds for the next heal-sprite and icon-resource scans; both start at
        /// zero, so the first call scans at once.
        /// </summary>
        private static float _nextHealSearch;
        private static float _nextIconsSearch;

        /// <summary>
        /// Creates a named GameObject with a RectTransform under parent; Image and Text start from
        /// this.
        /// </summary>
        internal static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name);
            var rt = go.AddComponent<RectTransform>();
            // worldPositionStays false keeps the new transform's local values instead of adjusting
            // them to hold a world position.
            rt.SetParent(parent, false);
            return rt;
        }

        /// <summary>
        /// Square image of size by size with centre anchors and pivot, so its anchoredPosition is
        /// an offset from the parent's centre.
        /// </summary>
        internal static Image Image(string name, RectTransform parent,
            Sprite sprite, Color color, float size)
        {
            var rt = Rect(name, parent);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(size, size);
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = sprite;
            img.color = color;
            // Excluded from raycasts so the image does not catch pointer input meant for UI
            // beneath it.
            img.raycastTarget = false;
            return img;
        }

        internal static TMP_Text Text(string name, RectTransform parent,
            float size, Color color)
        {
            var rt = Rect(name, parent);
            var t = rt.gameObject.AddComponent<TextMeshProUGUI>();
            // While the game font is not loaded, the component keeps TextMeshPro's default font.
            var font = Font();
            if (font != null)
            {
                t.font = font;
                // The material comes from the same font asset, so the glyph atlas and material
                // match.
                t.fontSharedMaterial = font.material;
            }
            t.fontSize = size;
            t.color = color;
            t.alignment = TextAlignmentOptions.Center;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Overflow;
            t.raycastTarget = false;
            // Outline so numbers hold up over busy UI.
            t.outlineWidth = 0.25f;
            t.outlineColor = new Color32(0, 0, 0, 220);
            return t;
        }

        /// <summary>
        /// Returns the cached game font. Until one is found, every call scans all loaded TMP fonts
        /// for an exact asset name; it returns null while the font is absent.
        /// </summary>
        private static TMP_FontAsset Font()
        {
            if (_font != null) return _font;
            foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (f != null && f.name == "TitilliumWeb-Bold SDF") { _font = f; break; }
            }
            return _font;
        }

        /// <summary>Element whose icon and colour stand for a status.</summary>
        private static ElementType ElementFor(StatusKind kind)
        {
            switch (kind)
            {
                // Frozen and FreezeImmune share RadiantIce. Healing and any other kind fall to
                // Dark, but IconFor and ColorFor handle Healing before consulting this mapping.
                case StatusKind.Frozen:
                case StatusKind.FreezeImmune: return ElementType.RadiantIce;
                case StatusKind.Chilled:      return ElementType.Ice;
                case StatusKind.Burning:      return ElementType.Fire;
                case StatusKind.Poisoned:     return ElementType.Acid;
                default:                      return ElementType.Dark;
            }
        }

        /// <summary>
        /// Parses the IconNames setting, which SaveIconName writes as element=sprite pairs joined
        /// with ';'. For "Fire=a;Ice=b" the map is {Fire: a, Ice: b}. A null or empty setting gives
        /// an empty map, and a later duplicate key overwrites an earlier one.
        /// </summary>
        internal static Dictionary<string, string> SavedIconNames()
        {
            var map = new Dictionary<string, string>();
            var raw = StatusEffectsMod.IconNames.Value ?? "";
            foreach (var part in raw.Split(';'))
            {
                var eq = part.IndexOf('=');
                // Skips pieces with no '=' (eq -1), an empty key ("=a", eq 0) or an empty value
                // ("Fire=", eq at the last index). Only the first '=' splits, so a value may
                // contain more.
                if (eq <= 0 || eq >= part.Length - 1) continue;
                map[part.Substring(0, eq)] = part.Substring(eq + 1);
            }
            return map;
        }

        /// <summary>Persist a resolved icon's sprite name, so the next run can show it for this
        /// element before the icon resource has been found.</summary>
        private static void SaveIconName(ElementType element, Sprite sprite)
        {
            if (sprite == null || string.IsNullOrEmpty(sprite.name)) return;
            var map = SavedIconNames();
            // Returns early when the stored name already matches, so the setting is rewritten and
            // saved only when a name is new or has changed.
            if (map.TryGetValue(element.ToString(), out var old) && old == sprite.name) return;
            map[element.ToString()] = sprite.name;

            var parts = new List<string>();
            // Rebuilds the whole string from the merged map, so names saved for other elements are
            // kept.
            foreach (var (el, name) in map) parts.Add(el + "=" + name);
            StatusEffectsMod.IconNames.Value = string.Join(";", parts);
            MelonPreferences.Save();
            if (StatusEffectsMod.HasMenu) MenuPage.RecordIcons();
        }

        /// <summary>Rounded plus sign with soft edges, drawn into the sprite's alpha.</summary>
        internal static Sprite PlusSprite()
        {
            if (_plus != null) return _plus;
            // Drawn once at 128×128 and cached; later calls return the same sprite.
            const int n = 128;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            var px = new Color32[n * n];
            for (var v = 0; v < n; v++)
            for (var u = 0; u < n; u++)
            {
                // Folds each pixel centre into one quadrant. x and y are its distance from the
                // centre in units where the texture edge is 1, so the shape is symmetric about
                // both axes.
                var x = Mathf.Abs((u + 0.5f) / n * 2f - 1f);
                var y = Mathf.Abs((v + 0.5f) / n * 2f - 1f);
                // Two rounded bars, crossing at the centre.
                var d = Mathf.Min(RoundedBox(x, y, 0.86f, 0.27f, 0.08f),
                                  RoundedBox(x, y, 0.27f, 0.86f, 0.08f));
                // d is a signed distance in those units and is negative inside. One pixel spans
                // 2/n, so d*n/2 is the distance in pixels and the edge fades over about one pixel:
                // d=0 gives alpha 127, half a pixel outside (d=1/128) gives 0, and one pixel
                // inside clamps to 255.
                var a = (byte)(Mathf.Clamp01(0.5f - d * n / 2f) * 255);
                px[v * n + u] = new Color32(255, 255, 255, a);
            }
            tex.SetPixels32(px);
            tex.Apply();
            _plus = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
            _plus.hideFlags = HideFlags.HideAndDontSave;
            return _plus;
        }

        /// <summary>
        /// Signed distance from (u, v) to a box with half-sizes w and h and corner radius r,
        /// negative inside. For the horizontal bar (0.86, 0.27, 0.08) at the centre: qx=-0.78 and
        /// qy=-0.19, so the first term is 0 and the second is -0.19. The result is -0.27, the
        /// distance to the bar's long edge.
        /// </summary>
        private static float RoundedBox(float u, float v, float w, float h, float r)
        {
            var qx = u - (w - r);
            var qy = v - (h - r);
            return new Vector2(Mathf.Max(qx, 0f), Mathf.Max(qy, 0f)).magnitude
                 + Mathf.Min(Mathf.Max(qx, qy), 0f) - r;
        }

        /// <summary>Status icon. Healing uses the game's regeneration sprite; other statuses use
        /// the element icon from the game's icon resource, falling back to the sprite name saved
        /// in an earlier run. Returns null when nothing is found yet.</summary>
        internal static Sprite IconFor(StatusKind kind)
        {
            // Any exception from the game objects yields null, the same as finding nothing, so
            // callers must handle null.
            try
            {
                if (kind == StatusKind.Healing)
                {
                    // Search with a growing delay rather than every frame; the earliest name in
                    // HealIconNames wins.
                    if (_healIcon == null && Time.unscaledTime >= _nextHealSearch)
                    {
                        // The delay grows only while the sprite is missing. Once _healIcon is set,
                        // the condition above skips any further scans.
                        _nextHealSearch = Time.unscaledTime + _healSearchGap;
                        _healSearchGap = Mathf.Min(_healSearchGap * 2f, 60f);
                        foreach (var s in Resources.FindObjectsOfTypeAll<Sprite>())
                        {
                            if (s == null) continue;
                            // rank is the name's position in HealIconNames, or -1 when absent. A
                            // lower rank replaces the current pick, so the preferred name wins
                            // whatever the scan order.
                            var rank = Array.IndexOf(HealIconNames, s.name);
                            if (rank >= 0 &&
                                (_healIcon == null ||
                                 rank < Array.IndexOf(HealIconNames, _healIcon.name)))
                            {
                                _healIcon = s;
                            }
                        }
                    }
                    return _healIcon;
                }

                var element = ElementFor(kind);

                // Already have artwork for this element — keep it.
                if (ElementIcons.TryGetValue(element, out var known) && known != null && !known.WasCollected)
                    return known;

                // Find the resource, searching at most every two seconds.
                if (_icons == null || _icons.WasCollected)
                {
                    if (Time.unscaledTime >= _nextIconsSearch)
                    {
                        _nextIconsSearch = Time.unscaledTime + 2f;
                        // Cleared before the scan so a failed search leaves null rather than a
                        // collected object; the first resource found is used.
                        _icons = null;
                        foreach (var r in Resources.FindObjectsOfTypeAll<ElementIconsResource>()) { _icons = r; break; }
                    }
                }

                // Take the resource's icon for this element and remember its name for later runs.
                if (_icons != null)
                {
                    var s = _icons.GetIconForElement(element);
                    if (s == null && element == ElementType.RadiantIce)
                        s = _icons.GetIconForElement(ElementType.Ice);  // Frozen falls back to Ice
                    if (s != null)
                    {
                        // Cached under the requested element. When the Ice fallback was taken,
                        // RadiantIce holds the Ice sprite, and that name is also saved under
                        // RadiantIce.
                        ElementIcons[element] = s;
                        SaveIconName(element, s);
                        return s;
                    }
                }

                // No resource icon yet — use the sprite name saved in an earlier run.
                if (StatusEffectsMod.HasMenu &&
                    SavedIconNames().TryGetValue(element.ToString(), out var saved))
                    return MenuPage.Sprite(saved);

                return null;
            }
            catch { return null; }
        }

        /// <summary>Status colour, taken from the active theme's damage and heal colours with
        /// alpha forced to opaque; fixed colours when no usable theme colour is found.</summary>
        internal static Color ColorFor(StatusKind kind)
        {
            try
            {
                // Scans on every call until a theme is found, then keeps it.
                if (_theme == null)
                    foreach (var t in Resources.FindObjectsOfTypeAll<ThemeResource>()) { _theme = t; break; }
                if (_theme != null && kind == StatusKind.Healing)
                {
                    var heal = _theme.HealColor;
                    // A nearly transparent heal colour (alpha 0.01 or less) is treated as unset
                    // and falls through to the fixed green.
                    if (heal.a > 0.01f) return new Color(heal.r, heal.g, heal.b, 1f);
                }
                if (kind == StatusKind.Healing) return new Color(0.35f, 1f, 0.45f);
                if (_theme != null)
                {
                    var element = ElementFor(kind);
                    // Frozen and FreezeImmune both map to RadiantIce and use IceDoubleDamageColor;
                    // kinds that map to Dark use DarkDamageColor.
                    var c = element == ElementType.Fire
                                ? _theme.FireDamageColor
                                : element == ElementType.Acid
                                    ? _theme.AcidDamageColor
                                    : element == ElementType.Ice
                                        ? _theme.IceDamageColor
                                        : element == ElementType.RadiantIce
                                            ? _theme.IceDoubleDamageColor
                                            : _theme.DarkDamageColor;
                    if (c.a > 0.01f) return new Color(c.r, c.g, c.b, 1f);  // drop alpha
                }
            }
            catch { }

            // Reached when there is no theme, the theme colour is nearly transparent, or a lookup
            // threw. Healing gets here only through an exception, and then takes the Dark colour.
            switch (ElementFor(kind))
            {
                case ElementType.Fire: return new Color(1.00f, 0.50f, 0.20f);
                case ElementType.Acid: return new Color(0.55f, 0.90f, 0.25f);
                case ElementType.Ice: return new Color(0.40f, 0.75f, 1.00f);
                case ElementType.RadiantIce: return new Color(0.75f, 0.92f, 1.00f);
                default: return new Color(0.65f, 0.45f, 1.00f);
            }
        }

        /// <summary>
        /// Each sprite is drawn on first request and then reused; the ring's hole reaches 0.78 of
        /// the radius.
        /// </summary>
        internal static Sprite RingSprite() { return _ring ?? (_ring = Circle(0.78f)); }
        internal static Sprite DiscSprite() { return _disc ?? (_disc = Circle(0f)); }

        /// <summary>
        /// Draws a white circle that exists only in alpha, with soft edges. inner is the hole's
        /// radius as a fraction of the outer radius, and 0 gives a solid disc.
        /// </summary>
        private static Sprite Circle(float inner)
        {
            const int n = 128;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            var px = new Color32[n * n];
            // Edge softness in the same units as d (radius 1). One pixel spans 2/n, so 3/n is 1.5
            // pixels.
            var feather = 3f / n;
            for (var v = 0; v < n; v++)
            {
                for (var u = 0; u < n; u++)
                {
                    var x = (u + 0.5f) / n * 2f - 1f;
                    var y = (v + 0.5f) / n * 2f - 1f;
                    var d = Mathf.Sqrt(x * x + y * y);
                    // The outer ramp is full inside 1 - feather and zero at the rim. With inner
                    // 0.78, a pixel at d = 0.79 is also scaled by 0.01 / 0.0234 ≈ 0.43 from the
                    // inner ramp.
                    var a = Mathf.Clamp01((1f - d) / feather);
                    if (inner > 0f) a *= Mathf.Clamp01((d - inner) / feather);
                    px[v * n + u] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            // Every call creates a new texture; RingSprite and DiscSprite cache the result.
            var s = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f), 100f);
            s.hideFlags = HideFlags.HideAndDontSave;
            return s;
        }
    }

    /// <summary>
    /// One status entry to draw. Fill is a 0–1 meter value, Value and Stat are display strings, and
    /// Dim marks a subdued entry. Order is the StatusKind's underlying number.
    /// </summary>
    internal sealed class StatusView
    {
        public StatusKind Kind;
        public int Order => (int)Kind;
        public float Fill;
        public string Value;
        public string Stat;
        public bool Dim;
    }
}
