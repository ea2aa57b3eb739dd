/*
 * Draws one group of badges, one per status kind, centred on the row's anchor and growing upward
 * from it. StatusRow keeps a badge per kind and reuses it across frames. Show lays the current
 * list out left to right, makes badges for new kinds, slides the others toward their new slots and
 * fades out those whose kind has gone. Each Badge builds a ring, disc, icon and value text, plus a
 * wrapped label in full badges, and every frame sets the ring fill, dimming, text and its own
 * fading alpha.
 */
using UnityEngine;
using UnityEngine.UI;
using MelonLoader;

namespace StatusEffects;

// Same layout everywhere: the ring around the icon, then the value. Full badges also show
// what the status does underneath; compact ones are smaller and leave that out.
//
// A group's badges sit the full badge width apart (plus its spacing setting) and slide as
// the set changes, so a new badge never covers one that's already there.
internal sealed class StatusRow
{
    private readonly bool _full;
    private readonly RectTransform _root;
    private float _gap;
    /// <summary>
    /// Matches the badge widths Badge sets, so slots line up with the badges in them.
    /// </summary>
    internal float Width => _full ? 132f : 56f;
    /// <summary>
    /// A negative spacing is treated as zero.
    /// </summary>
    internal void SetGap(float gap) => _gap = Mathf.Max(0f, gap);
    private float Gap => _gap;
    // Fading ones stay where they were while they fade.
    private readonly System.Collections.Generic.Dictionary<StatusKind, Badge> _badges = new();

    internal StatusRow(string name, RectTransform parent, bool full)
    {
        _full = full;
        // Starting gaps equal the default spacing settings until SetGap is called.
        _gap = full ? 16f : 6f;
        _root = Ui.Rect(name, parent);
        _root.anchorMin = _root.anchorMax = new Vector2(.5f, .5f);
        _root.pivot = new Vector2(.5f, 0f);          // bottom centre — grows up and out
        _root.sizeDelta = new Vector2(10f, 10f);
    }

    internal void SetVisible(bool visible)
    {
        if (_root.gameObject.activeSelf != visible) _root.gameObject.SetActive(visible);
    }

    internal RectTransform Root => _root;

    internal void SetScale(float scale)
    {
        var s = new Vector3(scale, scale, 1f);
        if (_root.localScale != s) _root.localScale = s;
    }

    internal void Place(Vector2 bottomCentre) => _root.anchoredPosition = bottomCentre;

    internal void Show(System.Collections.Generic.List<StatusView> statuses)
    {
        // Kinds in this list; any badge whose kind isn't here fades out below.
        var shown = new System.Collections.Generic.HashSet<StatusKind>();
        foreach (var s in statuses) shown.Add(s.Kind);

        // First slot centre: for three full badges with gap 16, the total is 3 × 132 + 2 × 16 =
        // 428, so x starts at -214 + 66 = -148 and the slots are -148, 0 and 148.
        float x = -(statuses.Count * Width + Mathf.Max(0, statuses.Count - 1) * Gap) / 2f + Width / 2f;
        foreach (var s in statuses)
        {
            if (!_badges.TryGetValue(s.Kind, out var b))
            {
                b = new Badge(_root, s.Kind, _full);
                _badges[s.Kind] = b;
                b.SnapTo(x);                         // arrives in its place, not from the middle
            }
            b.Update(s, x);
            x += Width + Gap;
        }

        // Missing badges keep their position and are faded a little more every call until hidden;
        // they stay in the dictionary and are reused if the kind comes back.
        foreach (var (kind, b) in _badges)
            if (!shown.Contains(kind)) b.FadeOut();
    }
}

// One status's ring, icon, value and label, in a column with its bottom at the anchor
// and slid there as the set changes.
internal sealed class Badge
{
    /// <summary>
    /// At 8 per second a full fade in or out takes an eighth of a second.
    /// </summary>
    private const float FadeSpeed = 8f;              // /second either way

    private readonly RectTransform _root;
    private readonly CanvasGroup _group;
    private readonly Image _ring, _ringBack, _icon, _disc;
    private readonly TMPro.TMP_Text _value, _stat;
    private readonly Color _color;
    private readonly StatusKind _kind;
    private float _alpha;
    private bool _shown;
    private bool _hasIcon;
    private float _nextIconTry;

    internal Badge(RectTransform parent, StatusKind kind, bool full)
    {
        float ring = full ? 56f : 38f;
        _color = Ui.ColorFor(kind);
        _root = Ui.Rect("Status_" + kind.ToString(), parent);
        _root.anchorMin = _root.anchorMax = new Vector2(.5f, 0f);
        _root.pivot = new Vector2(.5f, 0f);                                  // bottom centre
        _root.sizeDelta = new Vector2(full ? 132f : 56f, full ? 112f : 62f);
        // The group fades the whole badge together and lets clicks pass through it.
        _group = _root.gameObject.AddComponent<CanvasGroup>();
        _group.alpha = 0f;
        _group.interactable = false;
        _group.blocksRaycasts = false;

        var ringRoot = Ui.Rect("Ring", _root);                               // ring centred
        ringRoot.anchorMin = ringRoot.anchorMax = new Vector2(.5f, 1f);
        ringRoot.pivot = new Vector2(.5f, 1f);
        ringRoot.sizeDelta = new Vector2(ring, ring);
        ringRoot.anchoredPosition = Vector2.zero;
        // Later siblings draw on top, so the order is disc, faint full ring, draining ring, then
        // icon.
        _disc = Ui.Image("Disc", ringRoot, Ui.DiscSprite(), new Color(.05f, .05f, .08f, .72f), ring * .86f);
        _ringBack = Ui.Image("RingBack", ringRoot, Ui.RingSprite(), new Color(_color.r, _color.g, _color.b, .25f), ring);
        _ring = Ui.Image("RingFill", ringRoot, Ui.RingSprite(), _color, ring);
        _ring.type = Image.Type.Filled;
        _ring.fillMethod = Image.FillMethod.Radial360;
        _ring.fillOrigin = (int)Image.Origin360.Top;
        _ring.fillClockwise = false;                                         // runs out clockwise
        _kind = kind;
        var art = Ui.IconFor(kind);
        var dot = kind == StatusKind.Healing ? Ui.PlusSprite() : Ui.DiscSprite();
        // Without icon art, healing gets a plus and others a dot, tinted in the status colour;
        // real art is drawn untinted.
        _icon = Ui.Image("Icon", ringRoot, art ?? dot, art != null ? Color.white : _color, ring * .58f);
        _icon.preserveAspect = true;
        _hasIcon = art != null;

        float vs = full ? 20f : 15f;
        _value = Ui.Text("Value", _root, vs, Color.white);
        var vrt = _value.rectTransform;
        vrt.anchorMin = vrt.anchorMax = new Vector2(.5f, 1f);
        vrt.pivot = new Vector2(.5f, 1f);                                    // top, below the ring
        vrt.sizeDelta = new Vector2(full ? 128f : 56f, vs * 1.3f);
        // The value sits one pixel below the ring's bottom edge.
        vrt.anchoredPosition = new Vector2(0, -ring - 1);

        if (full)
        {
            _stat = Ui.Text("Stat", _root, 13f, new Color(1f, .82f, .78f, 1f));
            var srt = _stat.rectTransform;
            srt.anchorMin = srt.anchorMax = new Vector2(.5f, 1f);
            srt.pivot = new Vector2(.5f, 1f);
            srt.sizeDelta = new Vector2(128f, 34f);                          // two lines
            // The label starts below the value's line height and wraps to fit its two-line box.
            srt.anchoredPosition = new Vector2(0, -ring - vs * 1.3f);
            _stat.textWrappingMode = TMPro.TextWrappingModes.Normal;
        }
    }

    /// <summary>
    /// Places a new badge directly in its slot, so it doesn't slide in from the centre.
    /// </summary>
    internal void SnapTo(float x) => _root.anchoredPosition = new Vector2(x, 0);
    internal void Update(StatusView s, float x)
    {
        _shown = true;
        if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);
        var p = _root.anchoredPosition;                                      // slides as it changes
        // Moves 1 - e^(-14 dt) of the way each frame, the same speed at any frame rate; at 60 fps
        // that is about 21% of the remaining distance.
        _root.anchoredPosition = new Vector2(Mathf.Lerp(p.x, x, 1 - Mathf.Exp(-14f * Time.unscaledDeltaTime)), 0);
        // The icon art may not be there yet when the badge is made — look for it again
        // once a second until it turns up.
        if (!_hasIcon && Time.unscaledTime >= _nextIconTry)
        {
            _nextIconTry = Time.unscaledTime + 1f;
            var art = Ui.IconFor(_kind);
            if (art != null) { _icon.sprite = art; _icon.color = Color.white; _hasIcon = true; }
        }
        // Fill comes straight from the view, 1 for full and 0 for empty.
        _ring.fillAmount = s.Fill;
        float a = s.Dim ? 0.55f : 1f;
        _ring.color = new Color(_color.r, _color.g, _color.b, a);              // dimmed before it's affecting anything
        // Only the icon's alpha changes, so a tinted fallback keeps its colour.
        _icon.color = new Color(_icon.color.r, _icon.color.g, _icon.color.b, s.Dim ? 0.6f : 1f);
        _value.text = s.Value;
        // Compact badges have no label, so _stat is null for them.
        if (_stat != null) _stat.text = Tr.T(s.Stat);
        Fade();
    }
    internal void FadeOut() { _shown = false; Fade(); }

    private void Fade()
    {
        float target = _shown ? 1f : 0f;
        _alpha = Mathf.MoveTowards(_alpha, target, FadeSpeed * Time.unscaledDeltaTime);
        _group.alpha = _alpha;
        // A badge is deactivated only once fully faded; Update turns it back on.
        if (!_shown && _alpha <= 0f && _root.gameObject.activeSelf) _root.gameObject.SetActive(false);
    }
}
