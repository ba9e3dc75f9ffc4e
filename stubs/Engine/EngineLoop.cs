// Stand-in for the Unity player loop: message dispatch, coroutines, Invoke, end-of-frame destruction, driven frame by frame by the host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static readonly List<Behaviour> behaviours = new();
        private static readonly List<Coroutine> coroutines = new();
        private static readonly List<(Object target, float at)> destroyQueue = new();
        private static readonly List<(MonoBehaviour owner, string method, float at, float repeat)> invokes = new();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new();
        private static float fixedAccumulator;

        /// <summary>Called once per frame before scripts update, e.g. by the input stand-in.</summary>
        public static event Action BeforeUpdate;
        /// <summary>Called once per fixed step after FixedUpdate, e.g. by the physics stand-in.</summary>
        public static event Action PhysicsStep;
        /// <summary>Called when a message throws; the host logs it as Unity would.</summary>
        public static Action<Exception> ExceptionSink = error => Debug.LogException(error);

        internal static void Register(Behaviour behaviour) { if (!behaviours.Contains(behaviour)) behaviours.Add(behaviour); }

        internal static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo method)) return method;
            for (Type t = type; t != null && method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length <= 1);
            return messages[(type, name)] = method;
        }

        internal static void Send(Behaviour target, string name, object argument)
        {
            MethodInfo method = Message(target.GetType(), name);
            if (method == null) return;
            try
            {
                object result = method.Invoke(target, method.GetParameters().Length == 0 ? null : new[] { argument });
                if (result is IEnumerator routine && target is MonoBehaviour mb && (name == "Start")) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException error) { ExceptionSink(error.InnerException ?? error); }
        }

        /// <summary>Runs one frame of the given length: fixed steps, Start, Update, coroutines, LateUpdate, end of frame, destruction.</summary>
        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            SceneManagement.SceneManager.ProcessPending();
            // No maximumDeltaTime cap applies here, unlike Unity, so a long frame runs as many
            // fixed steps as its scaled time holds.
            fixedAccumulator += deltaTime * Time.timeScale;
            while (fixedAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.AdvanceFixed();
                Each("FixedUpdate");
                PhysicsStep?.Invoke();
                Resume(c => c.Waiting is WaitForFixedUpdate);
            }
            BeforeUpdate?.Invoke();
            foreach (MonoBehaviour mb in Live().OfType<MonoBehaviour>().Where(b => !b.started).ToArray())
            {
                if (!mb || !mb.isActiveAndEnabled || mb.started) continue;
                mb.started = true;
                Send(mb, "Start", null);
            }
            Each("Update");
            RunInvokes();
            Resume(c => c.Ready(false));
            Each("LateUpdate");
            Canvas.SendWillRenderCanvases();
            Camera.RenderFrame();
            Resume(c => c.Waiting is WaitForEndOfFrame);
            ProcessDestroys();
        }

        private static IEnumerable<Behaviour> Live()
        {
            behaviours.RemoveAll(b => !b);
            return behaviours.ToArray();
        }
        private static void Each(string message)
        {
            foreach (Behaviour b in Live())
                if (b && b.isActiveAndEnabled && (!(b is MonoBehaviour mb) || mb.started)) Send(b, message, null);
        }
        /// <summary>Sends a message such as OnGUI or OnApplicationQuit to every live script.</summary>
        public static void Broadcast(string message) => Each(message);

        internal static void ScheduleDestroy(Object target, float delay) => destroyQueue.Add((target, Time.time + delay));
        private static void ProcessDestroys()
        {
            var due = destroyQueue.Where(d => d.at <= Time.time).ToList();
            destroyQueue.RemoveAll(d => d.at <= Time.time);
            foreach (var (target, _) in due) if (target) target.DestroyNow();
        }

        // Coroutines
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            var coroutine = new Coroutine(owner, routine);
            coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }
        internal static void StopCoroutine(Coroutine coroutine) { if (coroutine != null) coroutine.Stop(); }
        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine c in coroutines.Where(c => c.Owner == owner && c.Root == routine).ToArray()) c.Stop();
        }
        internal static void StopCoroutinesOf(Object owner)
        {
            foreach (Coroutine c in coroutines.ToArray())
                if (ReferenceEquals(c.Owner, owner) || owner is GameObject go && ReferenceEquals(c.Owner.owner, go)) c.Stop();
        }
        private static void Resume(Func<Coroutine, bool> ready)
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.Done) continue;
                if (!c.Owner || !c.Owner.gameObject.activeInHierarchy) { c.Stop(); continue; }
                if (ready(c)) c.Step();
            }
            coroutines.RemoveAll(c => c.Done);
        }

        // Invoke
        internal static void Invoke(MonoBehaviour owner, string method, float time, float repeat) => invokes.Add((owner, method, Time.time + time, repeat));
        internal static void CancelInvoke(MonoBehaviour owner, string method) => invokes.RemoveAll(i => i.owner == owner && (method == null || i.method == method));
        internal static bool IsInvoking(MonoBehaviour owner, string method) => invokes.Any(i => i.owner == owner && i.method == method);
        private static void RunInvokes()
        {
            foreach (var entry in invokes.ToArray())
            {
                if (entry.at > Time.time) continue;
                invokes.Remove(entry);
                if (!entry.owner) continue;
                if (entry.repeat > 0f) invokes.Add((entry.owner, entry.method, entry.at + entry.repeat, entry.repeat));
                if (entry.owner.isActiveAndEnabled) Send(entry.owner, entry.method, null);
            }
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float until;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }
    public class AsyncOperation : YieldInstruction
    {
        internal Func<bool> doneWhen = () => true;
        public bool isDone => doneWhen();
        /// <summary>
        /// Jumps straight from 0 to 1; Unity reports progress values in between while loading.
        /// </summary>
        public float progress => isDone ? 1f : 0f;
        public bool allowSceneActivation { get; set; } = true;
        public int priority { get; set; }
        /// <summary>
        /// Removing a handler does nothing here, unlike Unity, where it unsubscribes the handler.
        /// </summary>
        public event Action<AsyncOperation> completed { add { EngineLoopCompletion.When(this, value); } remove { } }
    }
    internal static class EngineLoopCompletion
    {
        internal static void When(AsyncOperation operation, Action<AsyncOperation> action)
        {
            if (operation.isDone) { action(operation); return; }
            var host = new GameObject("AsyncOperation completion").AddComponent<CompletionWatcher>();
            host.StartCoroutine(host.Wait(operation, action));
        }
        private sealed class CompletionWatcher : MonoBehaviour
        {
            internal IEnumerator Wait(AsyncOperation operation, Action<AsyncOperation> action)
            {
                while (!operation.isDone) yield return null;
                action(operation);
                Destroy(gameObject);
            }
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Root;
        private readonly Stack<IEnumerator> stack = new();
        internal object Waiting;
        private float waitUntil;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Root = routine;
            stack.Push(routine);
        }
        internal void Stop() { Done = true; stack.Clear(); }

        internal bool Ready(bool endOfFrame)
        {
            switch (Waiting)
            {
                case null: return true;
                case WaitForSeconds _: return Time.time >= waitUntil;
                case WaitForFixedUpdate _: return false;
                case WaitForEndOfFrame _: return false;
                case Coroutine other: return other.Done;
                case AsyncOperation op: return op.isDone;
                case IEnumerator _: return true;
                default: return true;
            }
        }

        internal void Step()
        {
            while (!Done && stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception error) { Stop(); EngineLoop.ExceptionSink(error); return; }
                if (!more) { stack.Pop(); Waiting = null; continue; }
                object current = top.Current;
                Waiting = current;
                switch (current)
                {
                    case WaitForSeconds wait: waitUntil = Time.time + wait.Seconds; return;
                    case IEnumerator nested: stack.Push(nested); continue;
                    default: return;
                }
            }
            Done = true;
        }
    }
}
