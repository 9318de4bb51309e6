// Stand-in for Unity's UnityEngine core (objects, transforms, maths, time, rendering calls).
// Not Unity: plain objects that behave as the plug-in relies on (destroyed objects read as null,
// AddComponent runs Awake, children kept in order). The renderer parts (GL, RenderTexture,
// Texture2D) draw nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Object
    {
        // Every live object, so the Find calls can see them; a destroyed one leaves the list.
        internal static readonly List<Object> Live = new List<Object>();
        internal bool Destroyed;
        private string _name;

        public Object() { Live.Add(this); }

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.Destroyed, bn = ReferenceEquals(b, null) || b.Destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : base.Equals(o);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Destroy acts at once here through DestroyImmediate; Unity's Destroy waits until the end
        /// of the current frame.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            // A Transform passed here destroys its whole GameObject, whereas Unity refuses to
            // destroy a Transform component and logs an error.
            if (obj is Transform t) obj = t.gameObject;
            if (obj is GameObject go)
            {
                go.transform.SetParent(null, false);
                go.MarkDestroyed();
                return;
            }
            if (obj is Component c && c.gameObject != null) c.gameObject.Components.Remove(c);
            obj.Destroyed = true;
            Live.Remove(obj);
        }

        public static T FindAnyObjectByType<T>() where T : Object =>
            Live.OfType<T>().FirstOrDefault(Active);

        /// <summary>
        /// The sort argument is ignored and results come in Live order, whereas Unity sorts them by
        /// instance ID when asked for InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object =>
            Live.OfType<T>().Where(o => inactive == FindObjectsInactive.Include || Active(o)).ToArray();

        private static bool Active(Object o) => o is Component c ? c.gameObject.activeInHierarchy : !(o is GameObject g) || g.activeInHierarchy;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject(string name) : this(name, new Type[0]) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Contains(typeof(RectTransform));
            Transform t = rect ? new RectTransform() : new Transform();
            t.Attach(this);
            foreach (Type type in components)
                if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }

        public Transform transform => (Transform)Components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !Destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes in this stub; Unity also calls OnEnable or OnDisable on the
        /// object's components.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // The UI parts live on a RectTransform; Unity swaps the plain transform for one.
            if ((typeof(UI.Graphic).IsAssignableFrom(type) || type == typeof(Canvas)) && !(transform is RectTransform))
            {
                Transform old = transform;
                RectTransform rt = new RectTransform();
                Components[0] = rt;
                rt.gameObject = this;
                rt.Adopt(old);
                Live.Remove(old);
            }
            // Only Awake is run, and at once even on an inactive object; Unity waits until the
            // object is active, then also calls OnEnable and later Start, which this stub never
            // calls.
            Component c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            MethodInfo awake = type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (awake != null) awake.Invoke(c, null);
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T own = GetComponent<T>();
            if (own != null) return own;
            for (int i = 0; i < transform.childCount; i++)
            {
                T found = transform.GetChild(i).gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>
        /// Only exact names match here; Unity's Find also reads a name containing '/' as a path
        /// through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) =>
            Live.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        internal void MarkDestroyed()
        {
            Destroyed = true;
            Live.Remove(this);
            foreach (Component c in Components) { c.Destroyed = true; Live.Remove(c); }
            foreach (Transform child in transform.Children) child.gameObject.MarkDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }

        internal void Attach(GameObject go)
        {
            gameObject = go;
            go.Components.Add(this);
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Camera : Behaviour { }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public static void ForceUpdateCanvases() { }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);
        public Vector3 localEulerAngles { get; set; }
        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        /// <summary>
        /// worldPositionStays is ignored and local scale and angles are kept, whereas Unity, when
        /// it is true, changes them to keep the world pose.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            if (parent != null) parent.Children.Remove(this);
            parent = newParent;
            if (newParent != null) newParent.Children.Add(this);
        }

        // Takes over the place of a transform that a RectTransform replaces.
        internal void Adopt(Transform old)
        {
            localScale = old.localScale;
            foreach (Transform child in old.Children) { child.parent = this; Children.Add(child); }
            if (old.parent != null)
            {
                int at = old.parent.Children.IndexOf(old);
                old.parent.Children[at] = this;
                parent = old.parent;
            }
        }
    }

    public class RectTransform : Transform
    {
        // The screen the overlay canvases cover, in pixels.
        internal static readonly Vector2 Screen = new Vector2(1920f, 1080f);

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Scale(offset, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Scale(offset, pivot);
            }
        }

        private static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);

        private Rect ParentRect() => parent is RectTransform p ? p.rect : new Rect(-Screen.x / 2f, -Screen.y / 2f, Screen.x, Screen.y);

        public Rect rect
        {
            get
            {
                if (parent == null && GetComponent<Canvas>() != null) return ParentRect();
                Rect p = ParentRect();
                Vector2 size = Scale(anchorMax - anchorMin, p.size) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        // Where this pivot sits in the parent's own space.
        private Vector2 InParent()
        {
            if (parent == null && GetComponent<Canvas>() != null) return Vector2.zero;
            Rect p = ParentRect();
            Vector2 anchor = new Vector2(Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x), Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y));
            return new Vector2(p.xMin, p.yMin) + Scale(anchor, p.size) + anchoredPosition;
        }

        private static Vector2 ScreenCenter => Screen / 2f;

        /// <summary>
        /// Only position and localScale are undone; localEulerAngles is ignored, while Unity's
        /// conversion also undoes rotation.
        /// </summary>
        internal Vector2 FromScreen(Vector2 screen)
        {
            Vector2 q = parent is RectTransform p ? p.FromScreen(screen) : screen - ScreenCenter;
            Vector2 d = q - InParent();
            return new Vector2(d.x / localScale.x, d.y / localScale.y);
        }
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            Vector2 p = rect.FromScreen(screenPoint);
            Rect r = rect.rect;
            return p.x >= r.xMin && p.x <= r.xMax && p.y >= r.yMin && p.y <= r.yMax;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.FromScreen(screenPoint);
            return true;
        }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public static class Time
    {
        // The host advances it each frame.
        public static float unscaledTime { get; set; }
        public static int frameCount { get; set; }
    }

    public class GUIUtility
    {
        /// <summary>
        /// A plain string here; Unity reads and writes the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true) { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) => new RenderTexture();
        public static void ReleaseTemporary(RenderTexture rt) => Object.Destroy(rt);
    }

    // The renderer's immediate calls: nothing is drawn here.
    public static class GL
    {
        public const int TRIANGLES = 4;
        public static void Begin(int mode) { }
        public static void Vertex3(float x, float y, float z) { }
        public static void End() { }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
        public static void PushMatrix() { }
        public static void PopMatrix() { }
    }

    // Missing art is a blank sprite that carries a name.
    public class Sprite : Object
    {
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { rect = rect };
    }
}
