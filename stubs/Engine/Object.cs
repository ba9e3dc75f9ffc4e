// Stand-in for UnityEngine.Object: the engine's object model (null semantics, Instantiate cloning, Destroy, Find).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Objects count as null once their destroyed flag is set, so equality, the bool conversion and
    /// Equals(null) all treat a destroyed object as null. Destroy goes through EngineLoop's
    /// schedule, while DestroyImmediate sets the flag at once. Find walks every GameObject and then
    /// the list of loaded non-scene objects. Instantiate clones a hierarchy in two passes:
    /// CloneHierarchy first attaches empty components, then FixReferences copies their fields,
    /// remapping references into the source hierarchy to their clones.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        private static int nextId;
        private readonly int instanceId = --nextId;
        internal bool destroyed;
        private string objectName;

        public virtual string name { get => objectName ?? ""; set => objectName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => instanceId;

        private static bool IsNull(Object value) => ReferenceEquals(value, null) || value.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object value) => !IsNull(value);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object target) => Destroy(target, 0f);
        public static void Destroy(Object target, float t)
        {
            if (IsNull(target)) return;
            EngineLoop.ScheduleDestroy(target, t);
        }
        public static void DestroyImmediate(Object target) => DestroyImmediate(target, false);
        /// <summary>
        /// allowDestroyingAssets is ignored here, so assets are destroyed as well; Unity refuses to
        /// destroy an asset unless this argument is true.
        /// </summary>
        public static void DestroyImmediate(Object target, bool allowDestroyingAssets)
        {
            if (IsNull(target)) return;
            target.DestroyNow();
        }
        internal virtual void DestroyNow() { destroyed = true; }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // A target below the root moves its whole root hierarchy in this stub, whereas Unity
            // applies DontDestroyOnLoad only to root GameObjects and warns for others.
            if (go) go.transform.root.gameObject.MoveToScene(SceneManagement.SceneManager.DontDestroyScene);
        }

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindObjectOfType(typeof(T), includeInactive);
        public static Object FindObjectOfType(Type type) => FindObjectOfType(type, false);
        public static Object FindObjectOfType(Type type, bool includeInactive) => FindObjectsOfType(type, includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (!go || go.scene.IsAsset || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) found.Add(go);
                foreach (Component c in go.components)
                    if (c && type.IsInstanceOfType(c) && (includeInactive || !(c is Behaviour b) || b.enabled)) found.Add(c);
            }
            // Unity's FindObjectsOfType returns no assets, but this stub also returns loaded
            // non-scene objects of the type, after the scene matches.
            foreach (Object asset in Assets.Loaded)
                if (asset && type.IsInstanceOfType(asset) && !(asset is GameObject) && !(asset is Component)) found.Add(asset);
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);
        public static Object Instantiate(Object original) => Clone(original, null, false, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Clone(original, parent, instantiateInWorldSpace, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, true, (position, rotation));
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Clone(original, parent, true, (position, rotation));

        private static Object Clone(Object original, Transform parent, bool worldStays, (Vector3, Quaternion)? pose)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object copy = (Object)Activator.CreateInstance(original.GetType(), true);
                ObjectCloner.CopyFields(original, copy, new Dictionary<object, object>());
                copy.name = original.name + "(Clone)";
                if (!Assets.Loaded.Contains(copy)) Assets.Loaded.Add(copy);
                return copy;
            }
            var map = new Dictionary<object, object>();
            GameObject clone = ObjectCloner.CloneHierarchy(source, map);
            clone.name = source.name + "(Clone)";
            Transform t = clone.transform;
            if (pose.HasValue)
            {
                t.SetParent(parent, false);
                t.SetPositionAndRotation(pose.Value.Item1, pose.Value.Item2);
            }
            else if (parent != null)
            {
                t.SetParent(parent, false);
                if (worldStays) t.SetPositionAndRotation(source.transform.position, source.transform.rotation);
            }
            if (parent == null) clone.MoveToScene(SceneManagement.SceneManager.GetActiveScene());
            ObjectCloner.FixReferences(map);
            clone.ActivationChanged();
            return original is Component ? (Object)map[original] : clone;
        }
    }

    /// <summary>Loaded non-scene objects (materials, meshes, textures, assets) so Find and Resources see them.</summary>
    internal static class Assets
    {
        internal static readonly List<Object> Loaded = new();
    }

    /// <summary>Copies a hierarchy the way Instantiate does: serialised fields of scripts, all state of stand-in components, references inside the hierarchy remapped.</summary>
    internal static class ObjectCloner
    {
        private static readonly Assembly EngineAssembly = typeof(Object).Assembly;
        private static readonly List<(object, object)> pending = new();

        internal static GameObject CloneHierarchy(GameObject source, Dictionary<object, object> map)
        {
            var clone = new GameObject(source.name, true);
            map[source] = clone;
            clone.layer = source.layer;
            clone.tag = source.tag;
            clone.hideFlags = source.hideFlags;
            clone.activeSelfField = source.activeSelf;
            Transform st = source.transform, ct = (Transform)Activator.CreateInstance(st.GetType(), true);
            clone.Attach(ct);
            map[st] = ct;
            ct.CopyLocal(st);
            foreach (Component component in source.components)
            {
                if (!component || component is Transform) continue;
                Component copy = (Component)Activator.CreateInstance(component.GetType(), true);
                map[component] = copy;
                clone.Attach(copy);
                pending.Add((component, copy));
            }
            foreach (Transform child in st.Children.ToArray())
            {
                if (!child) continue;
                GameObject childClone = CloneHierarchy(child.gameObject, map);
                childClone.transform.SetParentRaw(ct);
            }
            return clone;
        }

        internal static void FixReferences(Dictionary<object, object> map)
        {
            var work = pending.ToArray();
            pending.Clear();
            foreach (var (from, to) in work) CopyFields(from, to, map);
        }

        internal static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type type = from.GetType(); type != null && type != typeof(Object) && type != typeof(Component) && type != typeof(Behaviour) && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                bool engine = type.Assembly == EngineAssembly;
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsLiteral || field.IsDefined(typeof(NonSerializedAttribute))) continue;
                    if (!engine && !field.IsPublic && !field.IsDefined(typeof(SerializeField))) continue;
                    if (!engine && field.IsInitOnly) continue;
                    field.SetValue(to, CopyValue(field.GetValue(from), map, engine));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<object, object> map, bool engine)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out object mapped) ? mapped : o;
                case string _: return value;
                case Array array when !engine || array.GetType().GetElementType() is { } et && !et.IsPrimitive:
                    {
                        var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                        for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, engine), i);
                        return copy;
                    }
                case Array array: return array.Clone();
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    {
                        var copy = (IList)Activator.CreateInstance(value.GetType());
                        foreach (object item in list) copy.Add(CopyValue(item, map, engine));
                        return copy;
                    }
            }
            Type type = value.GetType();
            if (!type.IsValueType && type.IsSerializable && !typeof(Delegate).IsAssignableFrom(type) && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                && type.Namespace?.StartsWith("System") != true)
            {
                object copy = Activator.CreateInstance(type, true);
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!field.IsLiteral) field.SetValue(copy, CopyValue(field.GetValue(value), map, engine));
                return copy;
            }
            // Any other reference value, such as a Dictionary or an instance of a non-serialisable
            // class, is shared by the original and the clone here; Unity does not serialise such
            // fields, so its clone keeps whatever its own field initializer gives.
            return value;
        }
    }
}
