/*
 * Stand-in for the engine's transforms and UI layout, without rotation: a transform's world point
 * is its parent's plus its scaled local position. A RectTransform's local position follows from
 * its anchors, pivot, size and anchored position inside its parent's rect, and a root
 * screen-space overlay canvas spans the screen in pixels, so world units there are pixels. The
 * camera looks along +z with a plain perspective projection.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new();
        private Vector3 _localPosition;

        public Transform parent => _parent;
        public Transform root => _parent is null ? this : _parent.root;
        public Transform Find(string name) => Children.Find(c => c.name == name);
        public Vector3 localScale { get; set; } = Vector3.one;
        public virtual Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Vector3 lossyScale => _parent is null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => _parent is null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }

        public Vector3 TransformPoint(Vector3 local) => position + Vector3.Scale(lossyScale, local);

        public Vector3 InverseTransformPoint(Vector3 world)
        {
            var s = lossyScale;
            var d = world - position;
            return new Vector3(d.x / s.x, d.y / s.y, d.z / s.z);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            var world = worldPositionStays ? position : default;
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
            if (worldPositionStays) position = world;
        }

        /// <summary>Takes over the place in the hierarchy of the transform it replaces.</summary>
        internal void Adopt(Transform old)
        {
            SetParent(old._parent, false);
            old.SetParent(null, false);
            foreach (var child in old.Children.ToArray()) child.SetParent(this, false);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new(.5f, .5f);
        public Vector2 pivot { get; set; } = new(.5f, .5f);
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);
        public Vector2 anchoredPosition { get; set; }
        private float _z;

        private bool IsScreen => parent is null && gameObject.GetComponent<Canvas>() is { renderMode: RenderMode.ScreenSpaceOverlay };
        private Rect ParentRect => parent is RectTransform p ? p.rect : default;

        /// <summary>In local space, whose origin is the pivot.</summary>
        public Rect rect
        {
            get
            {
                var size = IsScreen
                    ? new Vector2(Screen.width, Screen.height)
                    : Vector2.Scale(anchorMax - anchorMin, ParentRect.size) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>The point between the anchors, in the parent's space, that anchoredPosition starts from.</summary>
        private Vector2 AnchorPoint
        {
            get
            {
                var r = ParentRect;
                var min = r.min + Vector2.Scale(anchorMin, r.size);
                var max = r.min + Vector2.Scale(anchorMax, r.size);
                return min + Vector2.Scale(max - min, pivot);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                if (IsScreen) return new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
                var p = AnchorPoint + anchoredPosition;
                return new Vector3(p.x, p.y, _z);
            }
            set { anchoredPosition = (Vector2)value - AnchorPoint; _z = value.z; }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set => SetOffsets(value, offsetMax);
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set => SetOffsets(offsetMin, value);
        }

        private void SetOffsets(Vector2 min, Vector2 max)
        {
            sizeDelta = max - min;
            anchoredPosition = min + Vector2.Scale(sizeDelta, pivot);
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Il2CppStructArray<Vector3> corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.x, r.y, 0f));
            corners[1] = TransformPoint(new Vector3(r.x, r.y + r.height, 0f));
            corners[2] = TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0f));
            corners[3] = TransformPoint(new Vector3(r.x + r.width, r.y, 0f));
        }
    }

    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }

        /// <summary>The canvas nearest the root among this one and its parents.</summary>
        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t is not null; t = t.parent)
                    if (t.gameObject.GetComponent<Canvas>() is { } c) root = c;
                return root;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; }
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        /// <summary>The first active, enabled camera.</summary>
        public static Camera main => Array.Find(FindObjectsOfType<Camera>(), c => c.enabled);

        /// <summary>Pixels from the bottom left; z is the depth in front of the camera, at or below 0 behind it.</summary>
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            var d = world - transform.position;
            float f = Screen.height / 2f / MathF.Tan(fieldOfView * MathF.PI / 360f);
            if (d.z <= 0f) return new Vector3(0f, 0f, d.z);
            return new Vector3(Screen.width / 2f + d.x / d.z * f, Screen.height / 2f + d.y / d.z * f, d.z);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>Overlay canvases only (a null camera), where screen pixels are world units.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
            => cam is null ? worldPoint : cam.WorldToScreenPoint(worldPoint);

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            if (cam is not null) throw new NotSupportedException("only screen-space overlay canvases are laid out");
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            return true;
        }
    }
}
