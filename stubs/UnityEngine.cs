// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI and TMPro), which no registry serves.
// Only the members that the plug-in and the host example call. Nothing is rendered: objects,
// transforms, textures and IMGUI controls keep their values so that the host can show them, and
// FrameLoop runs the frames (Awake on AddComponent, then Update and OnGUI on live MonoBehaviours).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string _name = "";
        internal bool Destroyed;

        public virtual string name
        {
            get { return _name; }
            set { _name = value ?? ""; }
        }

        // A destroyed object compares equal to null and is false, as in Unity.
        public static implicit operator bool(Object obj)
        {
            return obj is not null && !obj.Destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aliveA = a;
            bool aliveB = b;
            if (!aliveA || !aliveB) return aliveA == aliveB;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object obj ? this == obj : other == null && !this;
        }

        public override int GetHashCode()
        {
            return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        }

        public static void Destroy(Object obj)
        {
            // Destruction takes effect at once in this stub, so the object turns false, leaves the
            // live lists and gets OnDestroy before the call returns; Unity delays it until after
            // the current Update loop.
            if (obj) obj.OnDestroyed();
        }

        internal virtual void OnDestroyed()
        {
            Destroyed = true;
        }

        /// <summary>Copies a GameObject, or the GameObject of a component, with its components and children.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            GameObject copy = source.Copy(parent);
            copy.name = source.name + "(Clone)";
            if (original is GameObject) return (T)(Object)copy;
            return (T)(Object)copy.Components[source.Components.IndexOf((Component)(Object)original)];
        }

        /// <summary>
        /// Only components are searched in this stub, so asking for GameObject, Texture or Sprite
        /// gives an empty array, while Unity also finds those objects.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (Component component in GameObject.Live)
                if (component is T match && component.gameObject.activeInHierarchy) found.Add(match);
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<Component> Live = new List<Component>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public int layer;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
            foreach (Type type in components)
                if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }

        private GameObject(bool empty)
        {
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get { return _activeSelf; } }
        public bool activeInHierarchy
        {
            get { return _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            _activeSelf = value;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            if (component is Transform t) transform = t;
            Components.Add(component);
            Live.Add(component);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            // Awake runs here right after the component is added, even on an inactive GameObject;
            // Unity calls Awake on an inactive object only once that object is set active.
            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (component is MonoBehaviour behaviour) FrameLoop.Start(behaviour);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in Components)
                if (component is T match && !component.Destroyed) return match;
            return default;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T match = t.gameObject.GetComponent<T>();
                if (match != null) return match;
            }
            return default;
        }

        public T GetComponentInChildren<T>()
        {
            // The object's own component is returned here even when that object is inactive,
            // unlike Unity, which returns a component only from an active GameObject when inactive
            // objects are not included.
            T match = GetComponent<T>();
            if (match != null) return match;
            for (int i = 0; i < transform.childCount; i++)
            {
                GameObject child = transform.GetChild(i).gameObject;
                match = child.activeInHierarchy ? child.GetComponentInChildren<T>() : default;
                if (match != null) return match;
            }
            return default;
        }

        internal GameObject Copy(Transform parent)
        {
            GameObject copy = new GameObject(true) { name = name, layer = layer, _activeSelf = _activeSelf };
            foreach (Component component in Components)
                copy.Attach(component.CopyFor(copy));
            copy.transform.SetParent(parent, false);
            foreach (Transform child in transform.Children.ToArray())
                child.gameObject.Copy(copy.transform);
            foreach (Component component in copy.Components)
                if (component is MonoBehaviour behaviour) FrameLoop.Start(behaviour);
            return copy;
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            foreach (Transform child in transform.Children.ToArray())
                child.gameObject.OnDestroyed();
            foreach (Component component in Components.ToArray())
                component.OnDestroyed();
            transform.parent?.Children.Remove(transform);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
        public T GetComponentInChildren<T>() { return gameObject.GetComponentInChildren<T>(); }

        internal virtual Component CopyFor(GameObject owner)
        {
            Component copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            GameObject.Live.Remove(this);
            if (this is MonoBehaviour behaviour) FrameLoop.Stop(behaviour);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal List<Transform> Children = new List<Transform>();
        public Vector3 localPosition;
        public Vector3 localEulerAngles;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get; private set; }
        public int childCount { get { return Children.Count; } }

        internal override Component CopyFor(GameObject owner)
        {
            Transform copy = (Transform)base.CopyFor(owner);
            copy.Children = new List<Transform>();
            copy.parent = null;
            return copy;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
            // Only the world position is kept here; Unity's SetParent with worldPositionStays also
            // keeps the world rotation and scale.
            if (worldPositionStays) position = world;
        }

        public Transform GetChild(int index) { return Children[index]; }

        public Transform Find(string path)
        {
            Transform found = this;
            foreach (string part in path.Split('/'))
            {
                found = found.Children.Find(child => child.name == part);
                if (found == null) return null;
            }
            return found;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parent)
                if (t == other) return true;
            return false;
        }

        public int GetSiblingIndex() { return parent == null ? 0 : parent.Children.IndexOf(this); }

        public void SetSiblingIndex(int index)
        {
            if (parent == null) return;
            parent.Children.Remove(this);
            parent.Children.Insert(Mathf.Clamp(index, 0, parent.Children.Count), this);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localEulerAngles, localScale);
                return parent == null ? local : parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

        public Vector3 position
        {
            get { return localToWorldMatrix.MultiplyPoint3x4(Vector3.zero); }
            set { localPosition = parent == null ? value : parent.worldToLocalMatrix.MultiplyPoint3x4(value); }
        }

        // Rotations of the parents are added up, which is exact for turns about one axis.
        public Vector3 eulerAngles
        {
            get
            {
                Vector3 sum = parent == null ? localEulerAngles : parent.eulerAngles + localEulerAngles;
                return new Vector3(Mathf.Repeat(sum.x, 360f), Mathf.Repeat(sum.y, 360f), Mathf.Repeat(sum.z, 360f));
            }
            set { localEulerAngles = parent == null ? value : value - parent.eulerAngles; }
        }

        public Vector3 forward
        {
            get
            {
                Vector3 angles = eulerAngles * Mathf.Deg2Rad;
                return new Vector3(Mathf.Sin(angles.y) * Mathf.Cos(angles.x), -Mathf.Sin(angles.x),
                    Mathf.Cos(angles.y) * Mathf.Cos(angles.x));
            }
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);

        // Anchors sit on the parent's pivot, so the anchored position is the local position.
        public Vector2 anchoredPosition
        {
            get { return localPosition; }
            set { localPosition = new Vector3(value.x, value.y, localPosition.z); }
        }

        public Rect rect
        {
            get { return new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y); }
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero { get { return new Vector2(0f, 0f); } }

        public float sqrMagnitude { get { return x * x + y * y; } }
        public float magnitude { get { return Mathf.Sqrt(sqrMagnitude); } }
        public Vector2 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }

        public static float Dot(Vector2 a, Vector2 b) { return a.x * b.x + a.y * b.y; }
        public static float Distance(Vector2 a, Vector2 b) { return (a - b).magnitude; }

        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        public static Vector2 operator *(Vector2 a, float d) { return new Vector2(a.x * d, a.y * d); }
        public static Vector2 operator /(Vector2 a, float d) { return new Vector2(a.x / d, a.y / d); }
        public static bool operator ==(Vector2 a, Vector2 b) { return (a - b).sqrMagnitude < 1e-10f; }
        public static bool operator !=(Vector2 a, Vector2 b) { return !(a == b); }
        public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
        public static implicit operator Vector3(Vector2 v) { return new Vector3(v.x, v.y, 0f); }

        public override bool Equals(object other) { return other is Vector2 v && x == v.x && y == v.y; }
        public override int GetHashCode() { return HashCode.Combine(x, y); }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##})", x, y); }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
        public static Vector3 right { get { return new Vector3(1f, 0f, 0f); } }
        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }

        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public float magnitude { get { return Mathf.Sqrt(sqrMagnitude); } }
        public Vector3 normalized { get { float m = magnitude; return m > 1e-5f ? this / m : zero; } }

        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator *(float d, Vector3 a) { return a * d; }
        public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }
        public static bool operator ==(Vector3 a, Vector3 b) { return (a - b).sqrMagnitude < 1e-10f; }
        public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }

        public override bool Equals(object other) { return other is Vector3 v && x == v.x && y == v.y && z == v.z; }
        public override int GetHashCode() { return HashCode.Combine(x, y, z); }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", x, y, z); }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float xMax { get { return x + width; } }
        public float yMax { get { return y + height; } }
        public Vector2 size { get { return new Vector2(width, height); } }
    }

    /// <summary>An affine matrix: rotation and scale in the 3x3 part, translation in the last column.</summary>
    public struct Matrix4x4
    {
        public float m00, m01, m02, m03;
        public float m10, m11, m12, m13;
        public float m20, m21, m22, m23;

        // Unity's order: rotate about z, then x, then y.
        internal static Matrix4x4 TRS(Vector3 t, Vector3 eulerDegrees, Vector3 s)
        {
            Vector3 a = eulerDegrees * Mathf.Deg2Rad;
            float cx = Mathf.Cos(a.x), sx = Mathf.Sin(a.x);
            float cy = Mathf.Cos(a.y), sy = Mathf.Sin(a.y);
            float cz = Mathf.Cos(a.z), sz = Mathf.Sin(a.z);
            return new Matrix4x4
            {
                m00 = (cy * cz + sy * sx * sz) * s.x, m01 = (-cy * sz + sy * sx * cz) * s.y, m02 = sy * cx * s.z, m03 = t.x,
                m10 = cx * sz * s.x, m11 = cx * cz * s.y, m12 = -sx * s.z, m13 = t.y,
                m20 = (-sy * cz + cy * sx * sz) * s.x, m21 = (sy * sz + cy * sx * cz) * s.y, m22 = cy * cx * s.z, m23 = t.z,
            };
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            return new Matrix4x4
            {
                m00 = a.m00 * b.m00 + a.m01 * b.m10 + a.m02 * b.m20,
                m01 = a.m00 * b.m01 + a.m01 * b.m11 + a.m02 * b.m21,
                m02 = a.m00 * b.m02 + a.m01 * b.m12 + a.m02 * b.m22,
                m03 = a.m00 * b.m03 + a.m01 * b.m13 + a.m02 * b.m23 + a.m03,
                m10 = a.m10 * b.m00 + a.m11 * b.m10 + a.m12 * b.m20,
                m11 = a.m10 * b.m01 + a.m11 * b.m11 + a.m12 * b.m21,
                m12 = a.m10 * b.m02 + a.m11 * b.m12 + a.m12 * b.m22,
                m13 = a.m10 * b.m03 + a.m11 * b.m13 + a.m12 * b.m23 + a.m13,
                m20 = a.m20 * b.m00 + a.m21 * b.m10 + a.m22 * b.m20,
                m21 = a.m20 * b.m01 + a.m21 * b.m11 + a.m22 * b.m21,
                m22 = a.m20 * b.m02 + a.m21 * b.m12 + a.m22 * b.m22,
                m23 = a.m20 * b.m03 + a.m21 * b.m13 + a.m22 * b.m23 + a.m23,
            };
        }

        public Matrix4x4 inverse
        {
            get
            {
                float c00 = m11 * m22 - m12 * m21, c01 = m02 * m21 - m01 * m22, c02 = m01 * m12 - m02 * m11;
                float c10 = m12 * m20 - m10 * m22, c11 = m00 * m22 - m02 * m20, c12 = m02 * m10 - m00 * m12;
                float c20 = m10 * m21 - m11 * m20, c21 = m01 * m20 - m00 * m21, c22 = m00 * m11 - m01 * m10;
                float det = m00 * c00 + m01 * c10 + m02 * c20;
                float k = Mathf.Abs(det) < 1e-12f ? 0f : 1f / det;
                Matrix4x4 r = new Matrix4x4
                {
                    m00 = c00 * k, m01 = c01 * k, m02 = c02 * k,
                    m10 = c10 * k, m11 = c11 * k, m12 = c12 * k,
                    m20 = c20 * k, m21 = c21 * k, m22 = c22 * k,
                };
                Vector3 t = r.MultiplyVector(new Vector3(m03, m13, m23));
                r.m03 = -t.x;
                r.m13 = -t.y;
                r.m23 = -t.z;
                return r;
            }
        }

        private Vector3 MultiplyVector(Vector3 v)
        {
            return new Vector3(m00 * v.x + m01 * v.y + m02 * v.z, m10 * v.x + m11 * v.y + m12 * v.z,
                m20 * v.x + m21 * v.y + m22 * v.z);
        }

        public Vector3 MultiplyPoint3x4(Vector3 p)
        {
            return MultiplyVector(p) + new Vector3(m03, m13, m23);
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;

        public static float Sin(float f) { return (float)Math.Sin(f); }
        public static float Cos(float f) { return (float)Math.Cos(f); }
        public static float Atan2(float y, float x) { return (float)Math.Atan2(y, x); }
        public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
        public static float Abs(float f) { return Math.Abs(f); }
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static int Min(int a, int b) { return a < b ? a : b; }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static int Max(int a, int b) { return a > b ? a : b; }
        public static int RoundToInt(float f) { return (int)Math.Round(f); }
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
        public static float InverseLerp(float a, float b, float value) { return a != b ? Clamp01((value - a) / (b - a)) : 0f; }
        public static float Repeat(float t, float length) { return Clamp(t - (float)Math.Floor(t / length) * length, 0f, length); }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b) : this(r, g, b, 1f)
        {
        }

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
        public static Color black { get { return new Color(0f, 0f, 0f, 1f); } }
        public static Color clear { get { return new Color(0f, 0f, 0f, 0f); } }

        public static Color operator +(Color x, Color y) { return new Color(x.r + y.r, x.g + y.g, x.b + y.b, x.a + y.a); }
        public static Color operator *(Color x, Color y) { return new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a); }
        public static Color operator /(Color x, float d) { return new Color(x.r / d, x.g / d, x.b / d, x.a / d); }

        public static bool operator ==(Color x, Color y)
        {
            float dr = x.r - y.r, dg = x.g - y.g, db = x.b - y.b, da = x.a - y.a;
            return dr * dr + dg * dg + db * db + da * da < 1e-10f;
        }

        public static bool operator !=(Color x, Color y) { return !(x == y); }

        public static implicit operator Color(Color32 c) { return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f); }

        public static implicit operator Color32(Color c)
        {
            return new Color32((byte)Mathf.RoundToInt(Mathf.Clamp01(c.r) * 255f), (byte)Mathf.RoundToInt(Mathf.Clamp01(c.g) * 255f),
                (byte)Mathf.RoundToInt(Mathf.Clamp01(c.b) * 255f), (byte)Mathf.RoundToInt(Mathf.Clamp01(c.a) * 255f));
        }

        public static Color HSVToRGB(float h, float s, float v)
        {
            float sector = Mathf.Repeat(h, 1f) * 6f;
            int i = Math.Min((int)sector, 5);
            float f = sector - i;
            float p = v * (1f - s), q = v * (1f - s * f), t = v * (1f - s * (1f - f));
            switch (i)
            {
                case 0: return new Color(v, t, p);
                case 1: return new Color(q, v, p);
                case 2: return new Color(p, v, t);
                case 3: return new Color(p, q, v);
                case 4: return new Color(t, p, v);
                default: return new Color(v, p, q);
            }
        }

        public override bool Equals(object other) { return other is Color c && this == c; }
        public override int GetHashCode() { return HashCode.Combine(r, g, b, a); }
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color color)
        {
            Color32 c = color;
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }

        public static string ToHtmlStringRGBA(Color color)
        {
            Color32 c = color;
            return ToHtmlStringRGB(color) + c.a.ToString("X2");
        }

        /// <summary>Reads "#RGB", "#RGBA", "#RRGGBB" or "#RRGGBBAA".</summary>
        public static bool TryParseHtmlString(string text, out Color color)
        {
            // Only '#' hex forms are read in this stub; Unity also accepts named colours such as
            // "red" without the '#'.
            color = Color.black;
            if (string.IsNullOrEmpty(text) || text[0] != '#') return false;
            string hex = text.Substring(1);
            if (hex.Length == 3 || hex.Length == 4)
            {
                string wide = "";
                foreach (char c in hex) wide += new string(c, 2);
                hex = wide;
            }
            if (hex.Length == 6) hex += "FF";
            uint rgba;
            if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out rgba))
                return false;
            color = new Color32((byte)(rgba >> 24), (byte)(rgba >> 16), (byte)(rgba >> 8), (byte)rgba);
            return true;
        }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        internal Color[] Pixels;

        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }

        protected void Allocate(int w, int h)
        {
            width = w;
            height = h;
            Pixels = new Color[w * h];
        }
    }

    public class Texture2D : Texture
    {
        private static Texture2D _white;

        /// <summary>
        /// The format, mip chain and linear flags are ignored here; pixels are always stored as
        /// Color values.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            Allocate(width, height);
        }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height, format, mipChain)
        {
        }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white) return _white;
                _white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                Array.Fill(_white.Pixels, Color.white);
                return _white;
            }
        }

        /// <summary>
        /// Coordinates go straight into the array here, so an out-of-range x wraps into the next
        /// row or throws; Unity clamps or repeats the coordinate according to wrapMode.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { Pixels[y * width + x] = color; }
        public Color[] GetPixels() { return (Color[])Pixels.Clone(); }
        public void SetPixels(Color[] colors) { Array.Copy(colors, Pixels, Pixels.Length); }
        /// <summary>
        /// Does nothing in this stub because pixels live in the array; in Unity, changes made with
        /// SetPixel only reach the GPU copy after Apply.
        /// </summary>
        public void Apply() { }

        /// <summary>Raw RGBA32 bytes, a row at a time from the bottom.</summary>
        public void LoadRawTextureData(byte[] data)
        {
            for (int i = 0; i < Pixels.Length; i++)
                Pixels[i] = new Color32(data[4 * i], data[4 * i + 1], data[4 * i + 2], data[4 * i + 3]);
        }

        /// <summary>Copies a block of the active render texture into this one.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    SetPixel(destX + x, destY + y, from.Pixels[((int)source.y + y) * from.width + (int)source.x + x]);
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer)
        {
            RenderTexture texture = new RenderTexture();
            texture.Allocate(width, height);
            return texture;
        }

        public static void ReleaseTemporary(RenderTexture texture) { Destroy(texture); }
    }

    public static class Graphics
    {
        /// <summary>Copies the source into the target, scaled to its size.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Sampling here is nearest-pixel by integer division and ignores filterMode, and
            // RenderTexture.active is left unchanged; Unity samples on the GPU with the texture's
            // filter and makes dest the active render target.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.Pixels[y * dest.width + x] = source.Pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            // The pivot argument is ignored in this stub; Unity stores it on the sprite.
            return new Sprite { texture = texture, textureRect = rect };
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get { return time; } }
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        KeypadEnter, UpArrow, DownArrow, RightArrow, LeftArrow,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt
    }

    /// <summary>The keyboard. A pressed key is down for one frame and held during it.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static readonly List<Event> Events = new List<Event>();

        public static bool GetKeyDown(KeyCode key) { return Down.Contains(key); }
        public static bool GetKey(KeyCode key) { return Held.Contains(key); }

        /// <summary>The host presses a key, with the modifiers held, for the next frame.</summary>
        public static void Press(KeyCode key, params KeyCode[] modifiers)
        {
            Down.Add(key);
            Held.Add(key);
            foreach (KeyCode modifier in modifiers)
            {
                Down.Add(modifier);
                Held.Add(modifier);
            }
            Events.Add(new Event { type = EventType.KeyDown, keyCode = key });
        }

        internal static void EndFrame()
        {
            Down.Clear();
            Held.Clear();
            Events.Clear();
        }
    }

    public class Collider : Component
    {
        public bool enabled = true;

        internal virtual bool Raycast(Vector3 origin, Vector3 direction, out float distance)
        {
            distance = 0f;
            return false;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        // A ray that starts inside the sphere does not hit it, as in Unity.
        internal override bool Raycast(Vector3 origin, Vector3 direction, out float distance)
        {
            // The sphere's centre and radius are used unscaled here; Unity scales the radius by
            // the largest axis of the transform's scale and the centre by the transform as well.
            Vector3 offset = origin - (transform.position + center);
            float b = Vector3.Dot(offset, direction);
            float c = offset.sqrMagnitude - radius * radius;
            distance = -b - Mathf.Sqrt(Mathf.Max(b * b - c, 0f));
            return c > 0f && b * b - c >= 0f && distance >= 0f;
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask)
        {
            Vector3 dir = direction.normalized;
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                if (!collider.enabled || (layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                if (collider.Raycast(origin, dir, out float distance) && distance <= maxDistance)
                    hits.Add(new RaycastHit { collider = collider, point = origin + dir * distance, distance = distance });
            }
            return hits.ToArray();
        }
    }

    public static class LayerMask
    {
        /// <summary>
        /// A fixed table of layer names in this stub; Unity reads the names from the project's tag
        /// and layer settings.
        /// </summary>
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "item", "piece", "piece_nonsolid", "static_solid", "Default_small", "character", "character_net", "vehicle"
        };

        public static int NameToLayer(string layerName)
        {
            return string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string layerName in layerNames)
                if (NameToLayer(layerName) >= 0) mask |= 1 << NameToLayer(layerName);
            return mask;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed values in this stub; Unity reports the actual window or display size.
        /// </summary>
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    /// <summary>Runs the frames: Awake when a MonoBehaviour is added, then Update and OnGUI on the live ones.</summary>
    public static class FrameLoop
    {
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// Only Awake is called when a behaviour starts here; OnEnable and Start are never called,
        /// while Unity calls OnEnable right after Awake and Start before the first Update.
        /// </summary>
        internal static void Start(MonoBehaviour behaviour)
        {
            Behaviours.Add(behaviour);
            Call(behaviour, "Awake");
        }

        internal static void Stop(MonoBehaviour behaviour)
        {
            if (Behaviours.Remove(behaviour)) Call(behaviour, "OnDestroy");
        }

        /// <summary>One frame: time moves on, Update runs, then a GUI pass for each key event and a repaint pass.</summary>
        public static void Step(float deltaTime)
        {
            Time.time += deltaTime;
            Time.frameCount++;
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
                if (behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy) Call(behaviour, "Update");
            // No Layout event is sent before these passes in this stub; Unity sends one ahead of
            // each other event.
            foreach (Event key in Input.Events.ToArray()) GuiPass(key);
            GuiPass(new Event { type = EventType.Repaint });
            Input.EndFrame();
        }

        private static void GuiPass(Event current)
        {
            GUI.BeginPass(current);
            foreach (MonoBehaviour behaviour in Behaviours.ToArray())
                if (behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy) Call(behaviour, "OnGUI");
            GUI.EndPass();
        }

        private static void Call(MonoBehaviour behaviour, string name)
        {
            Type type = behaviour.GetType();
            if (!Methods.TryGetValue((type, name), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                Methods[(type, name)] = method;
            }
            try
            {
                method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                System.Console.WriteLine("[Error  : Unity Log] " + type.Name + "." + name + ": " + e.InnerException);
            }
        }
    }

    public enum EventType { MouseDown, MouseUp, KeyDown, KeyUp, Repaint, Layout, Used }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type;
        public KeyCode keyCode;

        public bool isKey { get { return type == EventType.KeyDown || type == EventType.KeyUp; } }

        public void Use() { type = EventType.Used; }
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");
        public string text;

        public GUIContent(string text) { this.text = text; }
    }

    /// <summary>A control drawn in a GUI pass, as the host shows it.</summary>
    public sealed class GUIControl
    {
        public int Index;
        public string Kind;
        public string Label;
        public string Value;
        public string Name;

        public override string ToString()
        {
            return "#" + Index + " " + Kind + (Label != null ? " \"" + Label.Replace("\n", "\\n") + "\"" : "") +
                (Value != null ? " " + Value : "");
        }
    }

    /// <summary>
    /// IMGUI. Each pass records the controls drawn; the host can click a button (by label or index)
    /// and type into a text field (the chosen one or the focused one) in the next repaint pass.
    /// </summary>
    public static class GUI
    {
        private static List<GUIControl> _drawing = new List<GUIControl>();
        private static string _nextName;
        private static string _focused;
        private static string _click;
        private static string _typed;
        private static int _typedInto = -1;

        public static Color color = Color.white;
        public static List<GUIControl> LastPass { get; private set; } = new List<GUIControl>();

        /// <summary>The host clicks a button: its label, or "#N" for the control with index N.</summary>
        public static void Click(string labelOrIndex) { _click = labelOrIndex; }

        /// <summary>The host types text into the text field with this index, or the focused one (-1).</summary>
        public static void Type(string text, int index)
        {
            _typed = text;
            _typedInto = index;
        }

        internal static void BeginPass(Event current)
        {
            Event.current = current;
            _drawing = new List<GUIControl>();
            color = Color.white;
        }

        internal static void EndPass()
        {
            if (Event.current.type != EventType.Repaint) return;
            LastPass = _drawing;
            _click = null;
            _typed = null;
        }

        private static GUIControl Record(string kind, string label, string value)
        {
            GUIControl control = new GUIControl { Index = _drawing.Count, Kind = kind, Label = label, Value = value, Name = _nextName };
            _nextName = null;
            _drawing.Add(control);
            return control;
        }

        internal static bool ButtonControl(string label)
        {
            GUIControl control = Record("button", label, null);
            // A button reports a click only in the repaint pass here; in Unity, Button returns
            // true while handling the mouse event, not while repainting.
            if (Event.current.type != EventType.Repaint || _click == null) return false;
            if (_click != "#" + control.Index && _click != label) return false;
            _click = null;
            return true;
        }

        internal static string TextFieldControl(string text, int maxLength)
        {
            GUIControl control = Record("textfield", null, "\"" + text + "\"");
            bool chosen = _typedInto >= 0 ? _typedInto == control.Index : control.Name != null && control.Name == _focused;
            if (Event.current.type != EventType.Repaint || _typed == null || !chosen) return text;
            text = _typed.Length > maxLength ? _typed.Substring(0, maxLength) : _typed;
            control.Value = "\"" + text + "\"";
            _typed = null;
            return text;
        }

        internal static void LabelControl(string text) { Record("label", text, null); }

        public static bool Button(Rect position, string text) { return ButtonControl(text); }
        public static bool Button(Rect position, GUIContent content) { return ButtonControl(content.text); }
        public static void Label(Rect position, string text) { LabelControl(text); }
        /// <summary>
        /// Records nothing in this stub, so boxes never appear in LastPass.
        /// </summary>
        public static void Box(Rect position, GUIContent content) { }
        public static string TextField(Rect position, string text, int maxLength) { return TextFieldControl(text, maxLength); }
        public static void DrawTexture(Rect position, Texture image) { Record("image", null, ColorUtility.ToHtmlStringRGBA(color)); }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords)
        {
            Record("icon", null, ColorUtility.ToHtmlStringRGBA(color));
        }

        public static void SetNextControlName(string name) { _nextName = name; }
        public static void FocusControl(string name) { _focused = name; }
    }

    public sealed class GUILayoutOption
    {
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption(); }

        /// <summary>
        /// Layout groups, spacing and the size options have no effect here; positions are not
        /// computed.
        /// </summary>
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void Space(float pixels) { }

        public static void Label(string text, params GUILayoutOption[] options) { GUI.LabelControl(text); }
        public static bool Button(string text, params GUILayoutOption[] options) { return GUI.ButtonControl(text); }
        public static string TextField(string text, params GUILayoutOption[] options) { return GUI.TextFieldControl(text, int.MaxValue); }
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) { return GUI.TextFieldControl(text, maxLength); }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            // The rectangle always sits at the origin with the requested size; Unity places it in
            // the current layout group.
            return new Rect(0f, 0f, width, height);
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform { get { return transform as RectTransform; } }
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class Mask : Behaviour
    {
        public bool showMaskGraphic = true;
    }

    public class RectMask2D : Behaviour
    {
    }
}

namespace TMPro
{
    public enum VerticalAlignmentOptions { Top = 256, Middle = 512, Bottom = 1024 }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public float fontSize = 36f;
        public bool enableAutoSizing;
        public bool richText = true;
        public VerticalAlignmentOptions verticalAlignment = VerticalAlignmentOptions.Top;

        public void SetText(string sourceText) { text = sourceText ?? ""; }
    }
}
