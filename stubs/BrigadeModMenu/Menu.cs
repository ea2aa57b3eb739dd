/*
 * Stand-in for the game's mod menu: pages keep their items in order (config entries with their
 * labels, notes, buttons), categories can be hidden from their own listing, and the HUD editor
 * keeps its registered elements and stored measurements. Open builds an element on an editor
 * layer that spans the screen and places what it built.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BrigadeModMenu
{
    public static class Menu
    {
        public static readonly List<Page> Pages = new();
        public static readonly HashSet<string> HiddenCategories = new();

        /// <summary>A page added again under the same id takes the old one's place.</summary>
        public static Page AddPage(string id, string title)
        {
            var page = new Page(id, title);
            int i = Pages.FindIndex(p => p.Id == id);
            if (i >= 0) Pages[i] = page; else Pages.Add(page);
            return page;
        }

        public static void HideCategory(string identifier) => HiddenCategories.Add(identifier);
    }

    public sealed class PageItem
    {
        public Func<string> Label;
        public ConfigEntryBase Entry;
        public MenuButton[] Buttons;
    }

    public sealed class Page
    {
        public Page(string id, string title) { Id = id; Title = title; }
        public string Id { get; }
        public string Title { get; }
        public readonly List<PageItem> Items = new();

        public Page Entry(ConfigEntryBase entry, Func<string> label) => Add(new PageItem { Entry = entry, Label = label });
        public Page Note(Func<string> text) => Add(new PageItem { Label = text });
        public Page Buttons(params MenuButton[] buttons) => Add(new PageItem { Buttons = buttons });

        private Page Add(PageItem item)
        {
            Items.Add(item);
            return this;
        }
    }

    public sealed class MenuButton
    {
        private readonly Action _onClick;
        public MenuButton(string label, Action onClick) { Label = label; _onClick = onClick; }
        public string Label { get; }
        public void Click() => _onClick();
    }

    public sealed class HudElement
    {
        public string Name;
        public Func<RectTransform, RectTransform> Build;
        public Action<RectTransform> Place;
        public Func<RectTransform> Live;
        public Func<Vector2> GetOffset;
        public Action<Vector2> SetOffset;
        public Func<float> GetSize;
        public Action<float> SetSize;
        public Action Reset;
    }

    public static class HudEditor
    {
        public static readonly List<HudElement> Elements = new();
        public static readonly Dictionary<string, float[]> Measurements = new();
        private static GameObject _layer;

        public static void Register(HudElement element)
        {
            if (!Elements.Contains(element)) Elements.Add(element);
        }

        /// <summary>Closes the editor if open, then opens it on the element; gives what it built.</summary>
        public static RectTransform Open(HudElement element)
        {
            if (_layer != null) Object.Destroy(_layer);
            _layer = new GameObject("HudEditor");
            _layer.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var built = element.Build((RectTransform)_layer.transform);
            if (built != null) element.Place(built);
            return built;
        }

        public static void Measure(string key, float[] values) => Measurements[key] = values;
        public static float[] Measured(string key) => Measurements.TryGetValue(key, out var v) ? v : null;

        /// <summary>The active RectTransform whose hierarchy path ends with the given one.</summary>
        public static RectTransform Recorded(string path)
        {
            foreach (var rt in Object.FindObjectsOfType<RectTransform>())
            {
                var full = rt.name;
                for (var t = rt.parent; t is not null; t = t.parent) full = t.name + "/" + full;
                if (("/" + full).EndsWith("/" + path)) return rt;
            }
            return null;
        }
    }
}
