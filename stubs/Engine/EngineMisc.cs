// Stand-in for smaller UnityEngine services: JsonUtility (Unity's field rules), Resources, ScriptableObject, Cursor, IMGUI (GUI, GUIStyle, Event), SystemInfo, Animator.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var text = new StringWriter(CultureInfo.InvariantCulture);
            using (var writer = new JsonTextWriter(text) { Formatting = prettyPrint ? Formatting.Indented : Formatting.None, Indentation = 4 })
                JsonSerializer.Create(UnityJson.Settings).Serialize(writer, obj);
            return text.ToString();
        }
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object result = type.IsValueType ? Activator.CreateInstance(type) : RuntimeHelpers.GetUninitializedObject(type);
            if (!type.IsValueType && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) is { } ctor) ctor.Invoke(result, null);
            JsonConvert.PopulateObject(json, result, UnityJson.Settings);
            return result;
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            JsonConvert.PopulateObject(json, objectToOverwrite, UnityJson.Settings);
        }
    }

    /// <summary>Newtonsoft set up to Unity's serialiser rules: fields only (public or [SerializeField], not [NonSerialized]/static/readonly),
    /// of serialisable types only (no dictionaries, interfaces or delegates); object references as {"instanceID":n}; floats written short.</summary>
    internal sealed class UnityJson : DefaultContractResolver
    {
        internal static readonly JsonSerializerSettings Settings = new()
        {
            ContractResolver = new UnityJson(),
            Converters = { new FloatConverter() },
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            Culture = CultureInfo.InvariantCulture,
        };
        private static readonly Assembly Engine = typeof(Object).Assembly;
        private static readonly ObjectRefConverter References = new();

        protected override List<MemberInfo> GetSerializableMembers(Type objectType)
        {
            var members = new List<MemberInfo>();
            var stack = new List<Type>();
            for (Type t = objectType; t != null && t != typeof(object) && t != typeof(ValueType) && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType) stack.Insert(0, t);
            foreach (Type t in stack)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool engine = t.Assembly == Engine;
                    if (f.IsInitOnly && !engine || f.IsDefined(typeof(NonSerializedAttribute)) || !Serialisable(f.FieldType)) continue;
                    if (engine ? !t.IsValueType && typeof(Object).IsAssignableFrom(f.FieldType) : !f.IsPublic && !f.IsDefined(typeof(SerializeField))) continue;
                    members.Add(f);
                }
            return members;
        }
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            JsonProperty property = base.CreateProperty(member, memberSerialization);
            property.Readable = property.Writable = true;
            Type t = property.PropertyType;
            if (t == typeof(string) || t.IsArray || IsList(t)) property.ValueProvider = new NotNull(property.ValueProvider, t);
            // References inside the data (not the object being written) go as {"instanceID":n}.
            if (typeof(Object).IsAssignableFrom(t)) property.Converter = References;
            else if ((t.IsArray ? t.GetElementType() : IsList(t) ? t.GetGenericArguments()[0] : null) is { } e && typeof(Object).IsAssignableFrom(e)) property.ItemConverter = References;
            return property;
        }
        /// <summary>Unity writes a null string as "" and a null array or list as [].</summary>
        private sealed class NotNull(IValueProvider inner, Type type) : IValueProvider
        {
            public object GetValue(object target) => inner.GetValue(target) ?? (type == typeof(string) ? "" : type.IsArray ? Array.CreateInstance(type.GetElementType(), 0) : Activator.CreateInstance(type));
            public void SetValue(object target, object value) => inner.SetValue(target, value);
        }
        protected override JsonContract CreateContract(Type objectType)
        {
            // Unity's serialisable classes are plain objects, whatever interfaces they implement.
            if (!objectType.IsPrimitive && objectType != typeof(string) && !objectType.IsArray && !IsList(objectType) && !objectType.IsEnum && objectType.Namespace?.StartsWith("System") != true)
                return CreateObjectContract(objectType);
            return base.CreateContract(objectType);
        }
        private static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        internal static bool Serialisable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && !IsList(t.GetElementType()) && Serialisable(t.GetElementType());
            if (IsList(t)) { Type e = t.GetGenericArguments()[0]; return !e.IsArray && !IsList(e) && Serialisable(e); }
            if (t.IsInterface || t.IsAbstract || t.IsGenericType || typeof(Delegate).IsAssignableFrom(t) || t.Namespace?.StartsWith("System") == true) return false;
            return t.Assembly == Engine && t.IsValueType || t.IsSerializable;
        }

        private sealed class FloatConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => objectType == typeof(float);
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                float f = (float)value;
                if (float.IsNaN(f) || float.IsInfinity(f)) { writer.WriteValue(f); return; }
                string s = f.ToString("R", CultureInfo.InvariantCulture);
                writer.WriteRawValue(s.Contains('.') || s.Contains('E') ? s : s + ".0");
            }
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) =>
                reader.Value == null ? 0f : Convert.ToSingle(reader.Value, CultureInfo.InvariantCulture);
        }

        private sealed class ObjectRefConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => typeof(Object).IsAssignableFrom(objectType);
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("instanceID");
                writer.WriteValue(value is Object o && o ? o.GetInstanceID() : 0);
                writer.WriteEndObject();
            }
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null) return null;
                int id = Newtonsoft.Json.Linq.JObject.Load(reader).Value<int?>("instanceID") ?? 0;
                return id == 0 ? null : Resources.FindObjectsOfTypeAll(objectType).FirstOrDefault(o => o.GetInstanceID() == id);
            }
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type: scene objects (active or not), prefabs and loaded assets.</summary>
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            var found = new List<Object>();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (!go) continue;
                if (type.IsInstanceOfType(go)) found.Add(go);
                foreach (Component c in go.components) if (c && type.IsInstanceOfType(c)) found.Add(c);
            }
            foreach (Object asset in Assets.Loaded.ToArray())
                if (asset && type.IsInstanceOfType(asset) && !(asset is GameObject) && !(asset is Component)) found.Add(asset);
            return found.Distinct().ToArray();
        }
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).Cast<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { Assets.Loaded.Add(this); }
        internal override void DestroyNow() { base.DestroyNow(); Assets.Loaded.Remove(this); }
        public static ScriptableObject CreateInstance(Type type)
        {
            var created = (ScriptableObject)Activator.CreateInstance(type, true);
            foreach (string message in new[] { "Awake", "OnEnable" }) EngineLoop.Message(type, message)?.Invoke(created, null);
            return created;
        }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
    }

    public enum CursorLockMode { None, Locked, Confined }
    public enum CursorMode { Auto, ForceSoftware }

    public static class Cursor
    {
        /// <summary>
        /// Cursor state is only stored here; Unity applies visibility and lock mode to the system
        /// cursor.
        /// </summary>
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
        /// <summary>
        /// Leaves the cursor unchanged; Unity swaps the cursor image for the texture.
        /// </summary>
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }

    /// <summary>Player preferences, kept in the game folder (PersistentData/PlayerPrefs.json): read on first use, written on each change.</summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, object> loaded;
        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
        private static Dictionary<string, object> values => loaded ??= !File.Exists(FilePath) ? new() : JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath))
            .ToDictionary(p => p.Key, p => p.Value switch { long n => (int)n, double f => (float)f, var v => v });
        private static T Get<T>(string key, T defaultValue) => values.TryGetValue(key, out object v) && v is T t ? t : defaultValue;
        /// <summary>
        /// Writes the file on every change, including DeleteKey, whereas Unity keeps changes in
        /// memory until Save or quit and stores them in a platform store such as the Windows
        /// registry.
        /// </summary>
        private static void Set(string key, object value) { values[key] = value; Save(); }
        public static void SetInt(string key, int value) => Set(key, value);
        public static int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static float GetFloat(string key, float defaultValue = 0f) => Get(key, defaultValue);
        public static void SetString(string key, string value) => Set(key, value);
        public static string GetString(string key, string defaultValue = "") => Get(key, defaultValue);
        public static bool HasKey(string key) => values.ContainsKey(key);
        public static void DeleteKey(string key) { values.Remove(key); Save(); }
        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(values, Formatting.Indented));
        }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Fixed values; Unity reads these from the actual graphics device.
        /// </summary>
        public static int maxTextureSize => 16384;
        public static string graphicsDeviceName => "Null Device";
        public static bool supportsInstancing => true;
    }

    /// <summary>
    /// Only stores its properties and plays no animation, unlike Unity's Animator.
    /// </summary>
    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public int button { get; set; }
        public void Use() => type = EventType.Used;
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            name = other.name; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText;
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }
        public string name { get; set; } = "";
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public static GUIStyle none => new GUIStyle();
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true, normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) } };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter, normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) } };
        public GUIStyle box { get; set; } = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter };
    }

    /// <summary>Immediate-mode GUI: OnGUI runs once per event of the frame (Layout, the mouse events, Repaint); controls react to the mouse and draw nothing.</summary>
    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static bool changed { get; set; }

        public static void Label(Rect position, string text) => Label(position, text, skin.label);
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void Box(Rect position, string text) { }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend = true, float imageAspect = 0f) { }
        public static bool Button(Rect position, string text) => Button(position, text, skin.button);
        /// <summary>True on the mouse-up of a left click inside the rectangle (GUI coordinates: y down from the top).</summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Event e = Event.current;
            // Any left mouse-up inside the rectangle counts, even when the press began elsewhere,
            // and the style is ignored; Unity requires the press to start on the button.
            if (e == null || !enabled || e.type != EventType.MouseUp || e.button != 0 || !position.Contains(e.mousePosition)) return false;
            e.Use();
            changed = true;
            return true;
        }

        internal static void Frame()
        {
            var mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            // A single Layout comes first, and only left-button down and up come between it and
            // Repaint; Unity gives every event its own Layout and also sends key, drag and scroll
            // events.
            var events = new List<EventType> { EventType.Layout };
            if (Input.GetMouseButtonDown(0)) events.Add(EventType.MouseDown);
            if (Input.GetMouseButtonUp(0)) events.Add(EventType.MouseUp);
            events.Add(EventType.Repaint);
            foreach (EventType type in events)
            {
                Event.current = new Event { type = type, mousePosition = mouse };
                EngineLoop.Broadcast("OnGUI");
            }
            Event.current = null;
        }
    }
}
