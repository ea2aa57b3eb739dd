/*
 * Builds UGUI pieces for the status rows and supplies their art and colours, preferring assets
 * from the loaded game and generating simple sprites where needed. Rect, Image and Text create
 * children under a parent, and Text pulls its font from a cache that Font fills. IconFor and
 * ColorFor map a StatusKind to the game's element icon and theme tint through ElementFor, and they
 * cache the first ElementIconsResource and ThemeResource they find. PlusSprite, RingSprite and
 * DiscSprite each draw a white 128-pixel texture once and cache it, so the Image tint supplies the
 * colour.
 */
using System;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace StatusEffects
{
    /// <summary>Game-derived building blocks for the status rows.</summary>
    internal static class Ui
    {
        private static Sprite _ring;
        private static Sprite _disc;
        private static TMP_FontAsset _font;
        private static ElementIconsResource _icons;
        private static ThemeResource _theme;
        private static Sprite _healIcon;
        private static Sprite _plus;
        /// <summary>
        /// Unscaled time before which IconFor won't rescan for the heal icon; it starts at 0, so
        /// the first request scans.
        /// </summary>
        private static float _nextHealSearch;

        internal static RectTransform Rect(string name, Transform parent)
        {
            var rt = new GameObject(name).AddComponent<RectTransform>();
            // worldPositionStays false keeps local layout values instead of preserving the
            // object's world placement.
            rt.SetParent(parent, false);
            return rt;
        }

        internal static Image Image(string name, RectTransform parent, Sprite sprite, Color color, float size)
        {
            var rt = Rect(name, parent);
            // With a centred pivot and anchors, sizeDelta is the absolute square size and the
            // position is relative to the parent's centre.
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(size, size);
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = sprite;
            img.color = color;
            // Pointer input passes through the icon to whatever lies beneath.
            img.raycastTarget = false;
            return img;
        }

        internal static TMP_Text Text(string name, RectTransform parent, float size, Color color)
        {
            var text = Rect(name, parent).gameObject.AddComponent<TextMeshProUGUI>();
            var font = Font();
            // If the font isn't found, TMP keeps its default font; the shared material is set
            // together with the font so the glyph atlas matches it.
            if (font != null)
            {
                text.font = font;
                text.fontSharedMaterial = font.material;
            }

            text.fontSize = size;
            text.color = color;
            text.alignment = TextAlignmentOptions.Top;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Overflow;
            text.raycastTarget = false;
            text.outlineWidth = 0.25f;
            text.outlineColor = new Color32(0, 0, 0, 220);
            return text;
        }

        private static TMP_FontAsset Font()
        {
            // Cached after the first match; while it is missing, every call rescans all loaded
            // font assets for the exact name.
            if (_font != null)
            {
                return _font;
            }

            foreach (var font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (font != null && font.name == "TitilliumWeb-Bold SDF")
                {
                    _font = font;
                    break;
                }
            }

            return _font;
        }

        /// <summary>The game's element icon ids.</summary>
        private static ElementType ElementFor(StatusKind kind)
        {
            // Frozen and FreezeImmune share Ice, and therefore a colour; Healing, the corruption
            // kinds and any other kind map to Hidden.
            switch (kind)
            {
                case StatusKind.Frozen:
                case StatusKind.FreezeImmune:
                    return ElementType.Ice;
                case StatusKind.Chilled:
                    return ElementType.Water;
                case StatusKind.Burning:
                    return ElementType.Fire;
                case StatusKind.Poisoned:
                    return ElementType.Acid;
                default:
                    return ElementType.Hidden;
            }
        }

        /// <summary>
        /// Ordered by preference: IconFor keeps the sprite whose name has the lowest index here.
        /// </summary>
        private static readonly string[] HealIconNames =
        {
            "ui_stat_icon_health_regeneration",
        };

        internal static bool IsStandIn(Sprite s)
        {
            // Compares native pointers, so it matches the same underlying sprite object; false
            // before the plus has been generated.
            return s != null && _plus != null && s.Pointer == _plus.Pointer;
        }

        /// <summary>Generated plus sign used as a stand-in icon.</summary>
        internal static Sprite PlusSprite()
        {
            if (_plus != null)
            {
                return _plus;
            }

            // Side length in pixels; at 100 pixels per unit the sprite is 1.28 units wide.
            const int W = 128;

            // No mipmaps; HideAndDontSave keeps the texture out of the hierarchy and stops it
            // being unloaded between scenes.
            var small = new Texture2D(W, W, TextureFormat.RGBA32, false);
            small.hideFlags = HideFlags.HideAndDontSave;
            small.wrapMode = TextureWrapMode.Clamp;
            small.filterMode = FilterMode.Bilinear;

            var pixels = new Color32[W * W];
            for (int py = 0; py < W; py++)
            {
                for (int px = 0; px < W; px++)
                {
                    // Rounded-rect union of the cross arms; pixel-centre coverage antialiases.
                    float dx = Mathf.Abs((px + 0.5f) / W * 2f - 1f);
                    // Pixel centres map to -1..1 and fold by symmetry: px 0 gives about 0.992, px
                    // 64 gives about 0.008.
                    float dy = Mathf.Abs((py + 0.5f) / W * 2f - 1f);
                    // The minimum of two signed distances is their union: a horizontal arm with
                    // half-extents 0.86 by 0.27, a vertical arm with 0.27 by 0.86, both with
                    // corner radius 0.08.
                    float arms = Mathf.Min(
                        RoundedBox(dx, dy, 0.86f, 0.27f, 0.08f),
                        RoundedBox(dx, dy, 0.27f, 0.86f, 0.08f));
                    // arms·W/2 converts the normalised distance to pixels. A pixel centred on the
                    // edge gets alpha 127, one at least half a pixel inside gets 255, and one at
                    // least half a pixel outside gets 0.
                    byte a = (byte)(Mathf.Clamp01(0.5f - arms * W / 2f) * 255f);
                    pixels[py * W + px] = new Color32(255, 255, 255, a);
                }
            }

            small.SetPixels32(pixels);
            small.Apply();
            _plus = Sprite.Create(small, new Rect(0f, 0f, W, W), new Vector2(0.5f, 0.5f), 100f);
            _plus.hideFlags = HideFlags.HideAndDontSave;
            return _plus;
        }

        private static float RoundedBox(float u, float v, float w, float h, float r)
        {
            // Signed distance to a rounded box centred at the origin: negative inside, zero on the
            // edge. Example: u=v=0 with w 0.86, h 0.27, r 0.08 gives du -0.78 and dv -0.19, so 0 +
            // (-0.19) - 0.08 = -0.27, the distance to the nearer edge.
            float du = u - (w - r);
            float dv = v - (h - r);
            return new Vector2(Mathf.Max(du, 0f), Mathf.Max(dv, 0f)).magnitude
                   + Mathf.Min(Mathf.Max(du, dv), 0f) - r;
        }

        internal static Sprite IconFor(StatusKind kind)
        {
            try
            {
                // Healing uses a named sprite instead of an element icon.
                if (kind == StatusKind.Healing)
                {
                    // The health-regeneration icon; searched every 3 s while missing,
                    // so it appears if the sprite only loads after our first look.
                    if (_healIcon == null && Time.unscaledTime >= _nextHealSearch)
                    {
                        // The next search time is set before the scan, so a scan that finds
                        // nothing or throws still waits 3 s.
                        _nextHealSearch = Time.unscaledTime + 3f;
                        foreach (var sprite in Resources.FindObjectsOfTypeAll<Sprite>())
                        {
                            if (sprite == null)
                            {
                                continue;
                            }

                            // An unlisted name gives -1; a lower-ranked match replaces an earlier
                            // pick. With one listed name every match ranks 0, so the first one
                            // found is kept.
                            int rank = Array.IndexOf(HealIconNames, sprite.name);
                            if (rank >= 0 && (_healIcon == null
                                              || rank < Array.IndexOf(HealIconNames, _healIcon.name)))
                            {
                                _healIcon = sprite;
                            }
                        }
                    }

                    // Null until a matching sprite has been found.
                    return _healIcon;
                }

                // The first ElementIconsResource found is cached; while none is loaded, each call
                // rescans and returns null.
                if (_icons == null)
                {
                    foreach (var containers in Resources.FindObjectsOfTypeAll<ElementIconsResource>())
                    {
                        _icons = containers;
                        break;
                    }
                }

                return _icons?.GetIconForElement(ElementFor(kind));
            }
            catch
            {
                // Any lookup failure yields no icon rather than an exception.
                return null;
            }
        }

        /// <summary>Per-element tints from the game's theme, with built-in fallbacks;
        /// alpha is forced to 1.</summary>
        internal static Color ColorFor(StatusKind kind)
        {
            // Variants sharing an element share a colour and differ by icon.
            try
            {
                if (_theme == null)
                {
                    foreach (var themes in Resources.FindObjectsOfTypeAll<ThemeResource>())
                    {
                        _theme = themes;
                        break;
                    }
                }

                // The theme's heal colour is used only when its alpha is above 0.01; otherwise the
                // fixed green below applies.
                if (_theme != null && kind == StatusKind.Healing)
                {
                    var c = _theme.HealColor;
                    if (c.a > 0.01f)
                    {
                        return new Color(c.r, c.g, c.b, 1f);
                    }
                }

                if (kind == StatusKind.Healing)
                {
                    return new Color(0.35f, 1f, 0.45f);
                }

                // Water (chilled) takes the theme's ice damage colour, Ice (frozen and immune) its
                // double-damage colour, and Hidden kinds the dark colour.
                if (_theme != null)
                {
                    Color c;
                    switch (ElementFor(kind))
                    {
                        case ElementType.Fire:
                            c = _theme.FireDamageColor;
                            break;
                        case ElementType.Acid:
                            c = _theme.AcidDamageColor;
                            break;
                        case ElementType.Water:
                            c = _theme.IceDamageColor;
                            break;
                        case ElementType.Ice:
                            c = _theme.IceDoubleDamageColor;
                            break;
                        default:
                            c = _theme.DarkDamageColor;
                            break;
                    }

                    // A near-transparent theme colour falls through to the built-in palette.
                    if (c.a > 0.01f)
                    {
                        return new Color(c.r, c.g, c.b, 1f);
                    }
                }
            }
            catch
            {
            }

            // Reached with no theme, with a near-transparent theme colour, or after an exception;
            // it uses the same element grouping as the theme branch.
            switch (ElementFor(kind))
            {
                case ElementType.Fire:
                    return new Color(1f, 0.5f, 0.2f);
                case ElementType.Acid:
                    return new Color(0.55f, 0.9f, 0.25f);
                case ElementType.Water:
                    return new Color(0.4f, 0.75f, 1f);
                case ElementType.Ice:
                    return new Color(0.75f, 0.92f, 1f);
                default:
                    return new Color(0.65f, 0.45f, 1f);
            }
        }

        internal static Sprite RingSprite()
        {
            // The hole is 0.78 of the outer radius, so the band is about 0.22 of the radius,
            // roughly 14 pixels at 128.
            return _ring ?? (_ring = Circle(0.78f));
        }

        internal static Sprite DiscSprite()
        {
            // Inner 0 skips the hole, giving a solid disc.
            return _disc ?? (_disc = Circle(0f));
        }

        private static Sprite Circle(float inner)
        {
            const int S = 128;
            var tex = new Texture2D(S, S, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;

            var pixels = new Color32[S * S];
            // Fade width in the -1..1 space, 1.5/S, which is three quarters of a pixel.
            float aa = 1.5f / S;
            for (int y = 0; y < S; y++)
            {
                for (int x = 0; x < S; x++)
                {
                    float dx = (x + 0.5f) / S * 2f - 1f;
                    float dy = (y + 0.5f) / S * 2f - 1f;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // Alpha falls from 1 to 0 across aa as d reaches 1; pixels near the centre
                    // clamp to 1.
                    float a = Mathf.Clamp01((1f - d) / aa);
                    if (inner > 0f)
                    {
                        // Multiplies in a fade from 0 at d = inner to 1 at inner + aa, which
                        // hollows the ring.
                        a *= Mathf.Clamp01((d - inner) / aa);
                    }

                    pixels[y * S + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            }

            tex.SetPixels32(pixels);
            tex.Apply();

            var sprite = Sprite.Create(tex, new Rect(0f, 0f, S, S), new Vector2(0.5f, 0.5f), 100f);
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }
    }
}
