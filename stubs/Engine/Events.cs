// Stand-in for UnityEngine.Events: UnityAction delegates and UnityEvent listener lists.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    [Serializable]
    public abstract class UnityEventBase
    {
        // Listeners set up in the editor (target object and method name), invoked with the runtime ones.
        internal readonly System.Collections.Generic.List<(UnityEngine.Object target, string method)> persistent = new();
        public int GetPersistentEventCount() => persistent.Count;
        public UnityEngine.Object GetPersistentTarget(int index) => persistent[index].target;
        public string GetPersistentMethodName(int index) => persistent[index].method;
        /// <summary>Adds an editor-made listener, as a scene or prefab would hold it (used by the game stand-in).</summary>
        public void AddPersistentListener(UnityEngine.Object target, string method) => persistent.Add((target, method));
        protected void InvokePersistent(object[] args)
        {
            foreach (var (target, method) in persistent.ToArray())
                if (target) target.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, System.Type.EmptyTypes, null)?.Invoke(target, null);
        }
        /// <summary>
        /// This stub ignores the state, so a listener set to Off still runs, unlike Unity.
        /// </summary>
        public void SetPersistentListenerState(int index, UnityEventCallState state) { }
    }
    public enum UnityEventCallState { Off, EditorAndRuntime, RuntimeOnly }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { InvokePersistent(null); foreach (UnityAction call in listeners.ToArray()) call(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        private readonly List<UnityAction<T0>> listeners = new();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);
        public void RemoveAllListeners() => listeners.Clear();
        /// <summary>
        /// This stub never calls the persistent listeners of a one-argument event, only those added
        /// at runtime; Unity calls both.
        /// </summary>
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in listeners.ToArray()) call(arg0); }
    }
}
