// Stand-in for Unity's Transform, RectTransform (a plain 2D layout computed as Unity does),
// Canvas, Camera, Screen and RectTransformUtility. No scale or rotation in the layout.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 localPos;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion rotation { get => localRotation; set => localRotation = value; }
        public virtual Vector3 localPosition { get => localPos; set => localPos = value; }
        public Vector3 position
        {
            // World position is the sum of local positions up the parent chain, ignoring parent
            // rotation and scale, unlike Unity, which applies both.
            get => parentT is null ? localPosition : parentT.position + localPosition;
            set => localPosition = parentT is null ? value : value - parentT.position;
        }
        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root => parentT is null ? this : parentT.root;
        public void SetAsLastSibling() { if (parentT is null) return; parentT.children.Remove(this); parentT.children.Add(this); }

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent is not null && newParent.destroyed) newParent = null;
            if (ReferenceEquals(newParent, parentT)) return;
            bool was = gameObject.activeInHierarchy;
            Vector3 world = position;
            parentT?.children.Remove(this);
            parentT = newParent;
            newParent?.children.Add(this);
            // A RectTransform keeps its anchored layout here, whatever worldPositionStays says,
            // while Unity keeps its world position when that flag is true.
            if (worldPositionStays && this is not RectTransform) position = world;
            bool now = gameObject.activeInHierarchy;
            if (!was && now && !GameObject.suspendWake) GameObject.Wake(gameObject);
        }

        /// <summary>A direct child by name, or a path of names separated by '/'.</summary>
        public bool IsChildOf(Transform other) { for (Transform t = this; t != null; t = t.parentT) if (t == other) return true; return false; }
        public Transform Find(string n)
        {
            Transform at = this;
            foreach (string part in n.Split('/'))
            {
                at = at.children.FirstOrDefault(c => c.name == part);
                if (at is null) return null;
            }
            return at;
        }
        /// <summary>
        /// Only adds the position, ignoring rotation and scale, which Unity applies to the point.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) => position + point;
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        internal virtual void CopyTo(Transform to)
        {
            to.localPos = localPos; to.localRotation = localRotation; to.localScale = localScale;
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 anchorMin { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new Vector2(.5f, .5f);
        public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        bool IsRootCanvas => GetComponent<Canvas>() is Canvas c && c.isRootCanvas;
        Vector2 ParentSize => parentT is RectTransform p ? p.rect.size : Vector2.zero;

        public Rect rect
        {
            get
            {
                Vector2 size = IsRootCanvas ? new Vector2(Screen.width, Screen.height)
                    : ParentSize * (anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        Vector2 AnchorReference()
        {
            Rect p = ((RectTransform)parentT).rect;
            return new Vector2(
                p.x + p.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                p.y + p.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
        }

        public override Vector3 localPosition
        {
            get
            {
                if (IsRootCanvas) return new Vector3(Screen.width * pivot.x, Screen.height * pivot.y, 0f) - (parentT?.position ?? Vector3.zero);
                if (parentT is RectTransform) { Vector2 a = AnchorReference() + anchoredPosition; return new Vector3(a.x, a.y, localPos.z); }
                return localPos;
            }
            set
            {
                if (parentT is RectTransform && !IsRootCanvas) { anchoredPosition = (Vector2)value - AnchorReference(); localPos.z = value.z; }
                else localPos = value;
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 s = sizeDelta, parent = ParentSize;
            if (axis == Axis.Horizontal) s.x = size - parent.x * (anchorMax.x - anchorMin.x);
            else s.y = size - parent.y * (anchorMax.y - anchorMin.y);
            sizeDelta = s;
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world units (screen pixels).</summary>
        public void GetWorldCorners(Vector3[] corners) => Corners(corners, position);
        void Corners(Vector3[] corners, Vector3 origin)
        {
            Rect r = rect;
            corners[0] = origin + new Vector3(r.xMin, r.yMin);
            corners[1] = origin + new Vector3(r.xMin, r.yMax);
            corners[2] = origin + new Vector3(r.xMax, r.yMax);
            corners[3] = origin + new Vector3(r.xMax, r.yMin);
        }

        internal override void CopyTo(Transform to)
        {
            base.CopyTo(to);
            var r = (RectTransform)to;
            r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.pivot = pivot; r.anchoredPosition = anchoredPosition; r.sizeDelta = sizeDelta;
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public bool isRootCanvas => transform.parentT is null || transform.parentT.GetComponentInParent<Canvas>(true) is null;
        public Canvas rootCanvas => GetComponentsInParent<Canvas>(true).LastOrDefault() ?? this;
    }

    public sealed class Camera : Behaviour
    {
        static Camera mainCamera;
        public static Camera main { get => mainCamera ? mainCamera : Object.FindObjectOfType<Camera>(); set => mainCamera = value; }
        /// <summary>
        /// Returns the world position unchanged, with no projection through the camera as in Unity.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position) => position;
    }

    public static class Screen
    {
        /// <summary>
        /// Settable, with fixed defaults, while Unity's Screen.width and Screen.height are
        /// read-only and report the real display size.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The cam argument is ignored, so z is always dropped; Unity projects through cam when it
        /// is not null.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // Ignores cam, rotation and scale, and always returns true.
            localPoint = screenPoint - (Vector2)rect.position;
            return true;
        }
    }
}
