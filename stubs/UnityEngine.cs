// Stand-in for the Unity engine (UnityEngine, .UI, .EventSystems, .Events, .Networking), which can't
// be had here: the members the plug-in calls, doing the plain work it relies on, and the hooks the
// example host drives. Nothing is drawn: the GUI is a tree of objects that the host reads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; } = "";
        internal bool destroyed;

        internal virtual bool Alive => !destroyed;

        // false for null or destroyed, as the engine has it
        public static implicit operator bool(Object o) => o != null && o.Alive;

        /// <summary>
        /// The object is marked destroyed at once, whereas Unity destroys it only after the current
        /// frame's update.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is GameObject go) go.transform.SetParent(null);
            if (o != null) o.MarkDestroyed();
        }

        internal virtual void MarkDestroyed() => destroyed = true;
    }

    public sealed class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        // RectTransform makes the transform one; every other type becomes a component.
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var t in components.Where(t => t != typeof(RectTransform))) Add(t);
        }

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        Component Add(Type type)
        {
            var c = Attach((Component)Activator.CreateInstance(type, true));
            // the engine calls a new component's Awake at once
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)Add(typeof(T));

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // itself, then its children depth first
        public T GetComponentInChildren<T>()
        {
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var child in transform.children)
            {
                var found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return default;
        }

        public void SetActive(bool value) => activeSelf = value;

        internal override void MarkDestroyed()
        {
            destroyed = true;
            foreach (var child in transform.children) child.gameObject.MarkDestroyed();
        }
    }

    public class Component : Object
    {
        GameObject go;

        // A component made with new, as the host makes characters, gets a GameObject of its own.
        public GameObject gameObject
        {
            get
            {
                if (go == null) new GameObject(GetType().Name).Attach(this);
                return go;
            }
            internal set => go = value;
        }

        public Transform transform => gameObject.transform;
        internal override bool Alive => !destroyed && (go == null || go.Alive);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        // Runs the routine to its end at once: what it waits for (a web request) completes at once here.
        public void StartCoroutine(IEnumerator routine)
        {
            while (routine.MoveNext())
                if (routine.Current is IEnumerator inner) StartCoroutine(inner);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 position;
        public Quaternion rotation, localRotation;

        /// <summary>
        /// worldPositionStays is ignored and position is left as it is; Unity keeps the world
        /// position when the flag is true.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, anchoredPosition, sizeDelta, pivot, offsetMin;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static float Distance(Vector2 a, Vector2 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static float Distance(Vector3 a, Vector3 b) =>
            (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public struct Quaternion
    {
        public float x, y, z;
        /// <summary>
        /// The angles are stored as given, with no w, unlike Unity, which turns them into a
        /// rotation's components.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { x = x, y = y, z = z };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
        public static Color clear => new Color(0f, 0f, 0f, 0f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Mathf
    {
        public const float Rad2Deg = (float)(180.0 / Math.PI);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Floor(float f) => (float)Math.Floor(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Clamp01(float f) => Math.Max(0f, Math.Min(1f, f));
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
    }

    public static class Random
    {
        static readonly System.Random random = new System.Random();
        /// <summary>
        /// NextDouble never returns 1, while Unity's Random.value can.
        /// </summary>
        public static float value => (float)random.NextDouble();
    }

    public enum KeyCode
    {
        None = 0, Escape = 27, Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        K = 107, RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    // host hook: the host advances the clock each frame
    public static class Time
    {
        public static float time, deltaTime;
    }

    public static class Application
    {
        /// <summary>
        /// The address is printed, not opened in a browser.
        /// </summary>
        public static void OpenURL(string url) => System.Console.WriteLine("OpenURL " + url);
    }

    public class Font : Object { }
    public class Camera : Object { }
    public enum TextAnchor { MiddleLeft, MiddleCenter, MiddleRight, LowerRight }
    public enum FontStyle { Normal, Italic }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Trilinear }
    public enum TextureWrapMode { Clamp }

    public class Texture2D : Object
    {
        public int width, height;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
    }

    public class Sprite : Object
    {
        public Texture2D texture;
        public Rect rect;
        /// <summary>
        /// The pivot and pixelsPerUnit are ignored here.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect };
    }

    public static class ImageConversion
    {
        static readonly byte[] Signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        // The size comes from the PNG header (IHDR width and height, big-endian); no pixels are decoded.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(Signature)) return false;
            tex.width = BigEndian(data, 16);
            tex.height = BigEndian(data, 20);
            return true;
        }

        static int BigEndian(byte[] d, int at) => d[at] << 24 | d[at + 1] << 16 | d[at + 2] << 8 | d[at + 3];
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// This only subtracts the rect's anchoredPosition, ignoring camera, pivot and parents, and
        /// it always returns true; Unity maps the point through the camera and the rect's world
        /// transform.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = new Vector2(screenPoint.x - rect.anchoredPosition.x, screenPoint.y - rect.anchoredPosition.y);
            return true;
        }
    }

    public class AsyncOperation { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var l in listeners.ToList()) l(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void Invoke(T0 arg) { foreach (var l in listeners.ToList()) l(arg); }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Filled }
        public enum FillMethod { Radial360 }
        public enum Origin360 { Bottom, Right, Top, Left }

        public Sprite sprite;
        public Type type;
        public FillMethod fillMethod;
        public int fillOrigin;
        public bool fillClockwise = true;
        public float fillAmount = 1f;
    }

    public class Text : Graphic
    {
        public string text = "";
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public VerticalWrapMode verticalOverflow;
        public bool supportRichText = true;
    }

    public class Selectable : Behaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        public UnityEvent onClick = new UnityEvent();
    }
}

namespace UnityEngine.EventSystems
{
    using UnityEngine.Events;

    public enum EventTriggerType { PointerEnter, PointerExit, PointerClick }

    public class BaseEventData { }

    public class EventTrigger : MonoBehaviour
    {
        public List<Entry> triggers = new List<Entry>();

        public class TriggerEvent : UnityEvent<BaseEventData> { }

        public class Entry
        {
            public EventTriggerType eventID;
            public TriggerEvent callback = new TriggerEvent();
        }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public string text;
    }

    // Sends the request for real. STUB_WEB_BASE (say http://127.0.0.1:8123), where set, takes the
    // place of each address's scheme, host and port, so that a server on this machine answers.
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        readonly string url;
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        public int timeout;
        public Result result;
        public string error;
        public DownloadHandler downloadHandler = new DownloadHandler();

        UnityWebRequest(string url) => this.url = url;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri);

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public AsyncOperation SendWebRequest()
        {
            var target = url;
            var local = Environment.GetEnvironmentVariable("STUB_WEB_BASE");
            if (!string.IsNullOrEmpty(local)) target = local.TrimEnd('/') + new Uri(url).PathAndQuery;
            try
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(timeout > 0 ? timeout : 100) })
                using (var request = new HttpRequestMessage(HttpMethod.Get, target))
                {
                    foreach (var h in headers) request.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    using (var response = http.SendAsync(request).GetAwaiter().GetResult())
                    {
                        downloadHandler.text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                        if (result != Result.Success) error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase;
                    }
                }
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e.GetBaseException().Message;
            }
            return new AsyncOperation();
        }

        public void Dispose() { }
    }
}
