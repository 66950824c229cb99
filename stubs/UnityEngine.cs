/*
 * Stand-in for the Unity engine (UnityEngine): objects, GameObjects with components and a
 * transform tree, the value types, time, key input, PlayerPrefs and Resources. The host drives it:
 * Time.Advance moves the clock, Input.Press holds a key down until Input.EndFrame, and
 * GameObject.SendMessage calls a method on every component, as the engine does for Start and
 * Update. Nothing is rendered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // Every object not yet destroyed, in creation order; Resources and GameObject.Find search it.
        internal static readonly List<Object> Live = new List<Object>();

        public string name;

        public Object()
        {
            Live.Add(this);
        }

        /// <summary>
        /// Unlike Unity, which destroys at the end of the frame and makes a destroyed object
        /// compare equal to null, this stub removes the object from Live at once and the reference
        /// stays non-null.
        /// </summary>
        public static void Destroy(Object obj)
        {
            var go = obj as GameObject;
            if (go == null)
            {
                // A destroyed component leaves Live but stays in its GameObject's component list,
                // so GetComponent still returns it; Unity removes it from the object.
                Live.Remove(obj);
                return;
            }
            go.transform.SetParent(null);
            go.Forget();
        }

        // There are no scene loads here, so every object already lives until it is destroyed.
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool active = true;

        public Transform transform { get; }

        public bool activeSelf => active;

        // All components are attached before any Awake runs, as when the engine instantiates an
        // object with several components.
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            var added = components.Where(t => t != typeof(RectTransform))
                .Select(t => Attach((Component)Activator.CreateInstance(t))).ToList();
            foreach (var c in added)
            {
                c.Call("Awake");
            }
        }

        private T Attach<T>(T c) where T : Component
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = Attach(new T());
            c.Call("Awake");
            return c;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public Component GetComponent(string type)
        {
            return components.FirstOrDefault(c => c.GetType().Name == type);
        }

        /// <summary>
        /// Only the flag changes here; Unity would also run OnEnable or OnDisable on the object's
        /// behaviours, which this stub never calls.
        /// </summary>
        public void SetActive(bool value)
        {
            active = value;
        }

        /// <summary>Calls the named method, of any visibility, on every component that has one.</summary>
        public void SendMessage(string methodName)
        {
            foreach (var c in components.ToList())
            {
                c.Call(methodName);
            }
        }

        /// <summary>The first active object with that name, its parents active too.</summary>
        public static GameObject Find(string name)
        {
            return Live.OfType<GameObject>().FirstOrDefault(g => g.name == name && g.ActiveInHierarchy);
        }

        private bool ActiveInHierarchy
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                {
                    if (!t.gameObject.active)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        internal void Forget()
        {
            foreach (var child in transform.children.ToList())
            {
                child.gameObject.Forget();
            }
            foreach (var c in components)
            {
                Live.Remove(c);
            }
            Live.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public Component GetComponent(string type)
        {
            return gameObject.GetComponent(type);
        }

        internal void Call(string methodName)
        {
            for (var t = GetType(); t != null; t = t.BaseType)
            {
                var m = t.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    m.Invoke(this, null);
                    return;
                }
            }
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
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public Transform root => parent == null ? this : parent.root;

        public int childCount => children.Count;

        public Transform GetChild(int index)
        {
            return children[index];
        }

        /// <summary>
        /// worldPositionStays is ignored, as this stub keeps no positions; Unity uses it to keep or
        /// recompute the world position.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);

        public float magnitude => (float)Math.Sqrt(x * x + y * y);

        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object other) => other is Vector2 v && v == this;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color black => new Color(0f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);

        public static Color Lerp(Color from, Color to, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(from.r + (to.r - from.r) * t, from.g + (to.g - from.g) * t,
                from.b + (to.b - from.b) * t, from.a + (to.a - from.a) * t);
        }
    }

    public static class ColorUtility
    {
        /// <summary>Reads "#RRGGBB" or "#RRGGBBAA".</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = new Color(0f, 0f, 0f, 1f);
            // Only "#RRGGBB" and "#RRGGBBAA" parse in this stub; Unity also accepts the short
            // "#RGB" and "#RGBA" forms and colour names such as "red".
            if (htmlString == null || !htmlString.StartsWith("#") || (htmlString.Length != 7 && htmlString.Length != 9)
                || !uint.TryParse(htmlString.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v))
            {
                return false;
            }
            if (htmlString.Length == 7)
            {
                v = (v << 8) | 0xFF;
            }
            color = new Color((v >> 24) / 255f, ((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }

        public static string ToHtmlStringRGB(Color color)
        {
            int Byte(float f) => Mathf.RoundToInt(Mathf.Clamp01(f) * 255f);
            return Byte(color.r).ToString("X2") + Byte(color.g).ToString("X2") + Byte(color.b).ToString("X2");
        }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        public static float Round(float f) => (float)Math.Round(f, MidpointRounding.ToEven);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static int FloorToInt(float f) => (int)Math.Floor(f);

        public static bool Approximately(float a, float b)
        {
            return Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }

        /// <summary>The host moves the clock forward; the time scale is always 1 here.</summary>
        public static void Advance(float seconds)
        {
            time += seconds;
            unscaledTime += seconds;
        }
    }

    public enum KeyCode
    {
        None = 0,
        Tab = 9,
        Space = 32,
        S = 115,
        W = 119,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        /// <summary>The host presses a key; it reads as down until EndFrame.</summary>
        public static void Press(KeyCode key) => down.Add(key);

        public static void EndFrame() => down.Clear();
    }

    /// <summary>
    /// Floats kept in memory and written by Save to PlayerPrefs.txt beside the program, one
    /// "key=value" line each; the file is read back on first use, so values last between runs.
    /// </summary>
    public static class PlayerPrefs
    {
        /// <summary>
        /// Unity keeps PlayerPrefs in a platform store and also writes them on quit, with int and
        /// string values too; this stub holds floats only and writes this text file only when Save
        /// is called.
        /// </summary>
        public static readonly string FilePath = Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.txt");
        private static Dictionary<string, float> store;

        private static Dictionary<string, float> Store
        {
            get
            {
                if (store == null)
                {
                    store = new Dictionary<string, float>();
                    if (File.Exists(FilePath))
                    {
                        foreach (var line in File.ReadAllLines(FilePath))
                        {
                            int eq = line.LastIndexOf('=');
                            if (eq > 0 && float.TryParse(line.Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                            {
                                store[line.Substring(0, eq)] = v;
                            }
                        }
                    }
                }
                return store;
            }
        }

        public static float GetFloat(string key, float defaultValue)
        {
            return Store.TryGetValue(key, out var v) ? v : defaultValue;
        }

        public static void SetFloat(string key, float value)
        {
            Store[key] = value;
        }

        public static void Save()
        {
            File.WriteAllLines(FilePath, Store.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => kv.Key + "=" + kv.Value.ToString(CultureInfo.InvariantCulture)));
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.Live.OfType<T>().ToArray();
        }
    }
}
