// Stand-in for UnityEngine's GameObject, Component, Behaviour and MonoBehaviour: hierarchy, components and message order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> components = new();
        internal bool activeSelfField = true;
        private Scene ownerScene;
        private Transform ownTransform;

        internal GameObject(string name, bool clone)
        {
            this.name = name;
            All.Add(this);
            ownerScene = SceneManager.GetActiveScene();
        }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true)
        {
            Attach(new Transform());
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components) AddComponent(type);
        }

        internal void Attach(Component component)
        {
            component.owner = this;
            components.Add(component);
            if (component is Transform t && ownTransform == null) ownTransform = t;
        }

        public Transform transform => ownTransform;
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here; Unity throws when the tag is not defined.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool isStatic { get; set; }
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy => activeSelfField && !destroyed && (ownTransform?.parent == null || ownTransform.parent.gameObject.activeInHierarchy);
        public Scene scene => ownTransform?.parent != null ? ownTransform.root.gameObject.ownerScene : ownerScene;
        public bool CompareTag(string value) => tag == value;

        internal void MoveToScene(Scene target)
        {
            bool wasAsset = ownerScene.IsAsset;
            ownerScene = target;
            if (wasAsset && !target.IsAsset && activeInHierarchy) ActivationChanged();
        }

        public void SetActive(bool value)
        {
            if (activeSelfField == value) return;
            bool was = activeInHierarchy;
            activeSelfField = value;
            if (was != activeInHierarchy) ActivationChanged();
        }

        /// <summary>Runs Awake/OnEnable or OnDisable for this subtree after its activeInHierarchy changed.</summary>
        internal void ActivationChanged()
        {
            bool active = activeInHierarchy;
            foreach (Component component in components.ToArray())
                if (component is Behaviour behaviour && component) behaviour.Refresh(active);
            if (!active) EngineLoop.StopCoroutinesOf(this);
            foreach (Transform child in transform.Children.ToArray())
                if (child && child.gameObject.activeSelf) child.gameObject.ActivationChanged();
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform) || componentType == typeof(RectTransform) && transform is RectTransform) return transform;
            if (componentType == typeof(RectTransform))
            {
                var rect = new RectTransform();
                rect.CopyLocal(transform);
                ReplaceTransform(rect);
                return rect;
            }
            var component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true).Cast<RequireComponent>())
                foreach (Type needed in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                    if (needed != null && !GetComponent(needed)) AddComponent(needed);
            if (component is Behaviour behaviour && activeInHierarchy) behaviour.Refresh(true);
            return component;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        private void ReplaceTransform(Transform replacement)
        {
            Transform old = ownTransform;
            components[components.IndexOf(old)] = replacement;
            replacement.owner = this;
            ownTransform = replacement;
            replacement.TakeOver(old);
            old.destroyed = true;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(string type) => components.FirstOrDefault(c => c && c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && !o); }
        public Component[] GetComponents(Type type) => components.Where(c => c && type.IsInstanceOfType(c)).ToArray();
        public T[] GetComponents<T>() => components.Where(c => c && c is T).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) => GetComponentsInChildren(type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Descendants(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => Descendants(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInParent(Type type) => Ancestors(false).Select(g => g.GetComponent(type)).FirstOrDefault(c => c);
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => Ancestors(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInParent<T>(includeInactive)); }
        public Component[] GetComponentsInParent(Type type, bool includeInactive = false) => Ancestors(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();

        internal IEnumerable<GameObject> Descendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform.Children.ToArray())
                if (child)
                    foreach (GameObject go in child.gameObject.Descendants(includeInactive)) yield return go;
        }
        private IEnumerable<GameObject> Ancestors(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
        }

        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            // The options are ignored in this stub: nothing happens when no component has the
            // method, while Unity logs an error for RequireReceiver.
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour mb) EngineLoop.Send(mb, methodName, value);
        }
        public void BroadcastMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (GameObject go in Descendants(false).ToArray()) go.SendMessage(methodName, value, options);
        }

        public static GameObject Find(string name)
        {
            if (name.Contains("/"))
            {
                string[] parts = name.Trim('/').Split('/');
                foreach (GameObject root in All.Where(g => g && g.activeInHierarchy && g.transform.parent == null && g.name == parts[0]).ToArray())
                {
                    Transform found = root.transform.Find(string.Join("/", parts.Skip(1)));
                    if (parts.Length == 1) return root;
                    if (found && found.gameObject.activeInHierarchy) return found.gameObject;
                }
                return null;
            }
            return All.FirstOrDefault(g => g && !g.scene.IsAsset && g.activeInHierarchy && g.name == name);
        }
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        /// <summary>
        /// A tag that is not defined gives null in this stub, unlike Unity, which throws.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag) => All.FirstOrDefault(g => g && g.activeInHierarchy && g.tag == tag);
        public static GameObject[] FindGameObjectsWithTag(string tag) => All.Where(g => g && g.activeInHierarchy && g.tag == tag).ToArray();

        internal override void DestroyNow()
        {
            if (destroyed) return;
            bool wasActive = activeInHierarchy;
            foreach (Transform child in transform.Children.ToArray()) if (child) child.gameObject.DestroyNow();
            foreach (Component component in components.ToArray())
                if (component && !(component is Transform)) component.DestroyNow();
            transform.SetParentRaw(null);
            destroyed = true;
            transform.destroyed = true;
            All.Remove(this);
            EngineLoop.StopCoroutinesOf(this);
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name { get => owner?.name ?? base.name; set { if (owner != null) owner.name = value; else base.name = value; } }
        public string tag { get => owner.tag; set => owner.tag = value; }
        public bool CompareTag(string value) => owner.CompareTag(value);

        public Component GetComponent(Type type) => owner.GetComponent(type);
        public T GetComponent<T>() => owner.GetComponent<T>();
        public Component GetComponent(string type) => owner.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public Component[] GetComponents(Type type) => owner.GetComponents(type);
        public void GetComponents<T>(List<T> results) => owner.GetComponents(results);
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type) => owner.GetComponentInChildren(type);
        public Component GetComponentInChildren(Type type, bool includeInactive) => owner.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => owner.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => owner.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type) => owner.GetComponentsInChildren(type);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => owner.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => owner.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type) => owner.GetComponentInParent(type);
        public T[] GetComponentsInParent<T>() => owner.GetComponentsInParent<T>();
        public T[] GetComponentsInParent<T>(bool includeInactive) => owner.GetComponentsInParent<T>(includeInactive);
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) => owner.GetComponentsInParent(includeInactive, results);
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => owner.SendMessage(methodName, value, options);
        public void BroadcastMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => owner.BroadcastMessage(methodName, value, options);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            // Destroying a Transform here destroys its whole GameObject; Unity refuses to destroy
            // a Transform and logs an error instead.
            if (this is Transform) { owner?.DestroyNow(); return; }
            if (this is MonoBehaviour mb) mb.Teardown();
            destroyed = true;
            owner?.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        private bool enabledField = true;
        internal bool awoken, enabledCalled;
        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value) return;
                enabledField = value;
                if (owner != null && !destroyed) Refresh(owner.activeInHierarchy);
            }
        }
        public bool isActiveAndEnabled => enabledField && owner != null && owner.activeInHierarchy && !destroyed;

        /// <summary>Brings Awake/OnEnable/OnDisable up to date with the owner's activity.</summary>
        internal void Refresh(bool active)
        {
            // Objects made before any scene loads are assets (prefabs): they get no messages.
            if (destroyed || owner.scene.IsAsset) return;
            if (active && !awoken)
            {
                awoken = true;
                EngineLoop.Register(this);
                EngineLoop.Send(this, "Awake", null);
                if (destroyed || !owner.activeInHierarchy) return;
            }
            bool shouldEnable = active && enabledField;
            if (shouldEnable && !enabledCalled) { enabledCalled = true; EngineLoop.Send(this, "OnEnable", null); }
            else if (!shouldEnable && enabledCalled) { enabledCalled = false; EngineLoop.Send(this, "OnDisable", null); }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
        public Coroutine StartCoroutine(string methodName) => StartCoroutine((IEnumerator)GetType().GetMethod(methodName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).Invoke(this, null));
        public void StopCoroutine(Coroutine routine) => EngineLoop.StopCoroutine(routine);
        public void StopCoroutine(IEnumerator routine) => EngineLoop.StopCoroutine(this, routine);
        public void StopAllCoroutines() => EngineLoop.StopCoroutinesOf(this);
        public void Invoke(string methodName, float time) => EngineLoop.Invoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => EngineLoop.Invoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => EngineLoop.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => EngineLoop.CancelInvoke(this, methodName);
        public bool IsInvoking(string methodName) => EngineLoop.IsInvoking(this, methodName);
        public static void print(object message) => Debug.Log(message);

        internal void Teardown()
        {
            if (enabledCalled) { enabledCalled = false; EngineLoop.Send(this, "OnDisable", null); }
            if (awoken) EngineLoop.Send(this, "OnDestroy", null);
            EngineLoop.StopCoroutinesOf(this);
            EngineLoop.CancelInvoke(this, null);
        }
    }
}
