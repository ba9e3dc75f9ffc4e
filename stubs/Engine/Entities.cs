// Stand-in for Unity's old Entities API (World.Active, managers, EntityManager storing component data per entity, systems, GameObjectEntity), Unity.Jobs and Unity.Collections.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Jobs;
using UnityEngine;

namespace Unity.Entities
{
    public interface IComponentData { }
    public interface IBufferElementData { }

    public struct Entity : IEquatable<Entity>
    {
        public int Index;
        public int Version;
        public static Entity Null => default;
        public bool Equals(Entity entity) => Index == entity.Index && Version == entity.Version;
        public override bool Equals(object obj) => obj is Entity e && Equals(e);
        public override int GetHashCode() => Index * 397 ^ Version;
        public static bool operator ==(Entity a, Entity b) => a.Equals(b);
        public static bool operator !=(Entity a, Entity b) => !a.Equals(b);
        public override string ToString() => "Entity(" + Index + ":" + Version + ")";
    }

    /// <summary>A buffer of elements stored on one entity; the list is shared with the manager.</summary>
    public struct DynamicBuffer<T> where T : struct
    {
        private readonly List<T> items;
        internal DynamicBuffer(List<T> items) { this.items = items; }
        public int Length => items.Count;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Add(T item) => items.Add(item);
        public void Clear() => items.Clear();
    }

    public abstract class ScriptBehaviourManager
    {
        public World World { get; internal set; }
        internal virtual void Run() { }
    }

    public sealed class EntityManager : ScriptBehaviourManager
    {
        private readonly List<int> versions = new() { 0 };
        private readonly List<Dictionary<Type, object>> data = new() { null };
        private readonly Stack<int> free = new();

        public bool IsCreated => World != null;

        public Entity CreateEntity()
        {
            int index;
            if (free.Count > 0) index = free.Pop();
            else { index = versions.Count; versions.Add(0); data.Add(null); }
            versions[index]++;
            data[index] = new Dictionary<Type, object>();
            return new Entity { Index = index, Version = versions[index] };
        }

        public void DestroyEntity(Entity entity)
        {
            if (!Exists(entity)) return;
            data[entity.Index] = null;
            versions[entity.Index]++;
            free.Push(entity.Index);
        }

        public bool Exists(Entity entity) =>
            entity.Index > 0 && entity.Index < versions.Count && versions[entity.Index] == entity.Version && data[entity.Index] != null;

        private Dictionary<Type, object> Store(Entity entity) =>
            Exists(entity) ? data[entity.Index] : throw new ArgumentException("The entity does not exist: " + entity);

        public bool HasComponent<T>(Entity entity) => HasComponent(entity, typeof(T));
        public bool HasComponent(Entity entity, Type type) => Exists(entity) && data[entity.Index].ContainsKey(type);

        public T GetComponentData<T>(Entity entity) where T : struct, IComponentData =>
            Store(entity).TryGetValue(typeof(T), out object value) ? (T)value
                : throw new ArgumentException("Component " + typeof(T).Name + " is not on " + entity);

        public void SetComponentData<T>(Entity entity, T componentData) where T : struct, IComponentData
        {
            Dictionary<Type, object> store = Store(entity);
            if (!store.ContainsKey(typeof(T))) throw new ArgumentException("Component " + typeof(T).Name + " is not on " + entity);
            store[typeof(T)] = componentData;
        }

        public void AddComponentData<T>(Entity entity, T componentData) where T : struct, IComponentData
        {
            Dictionary<Type, object> store = Store(entity);
            if (store.ContainsKey(typeof(T))) throw new ArgumentException("Component " + typeof(T).Name + " is already on " + entity);
            store[typeof(T)] = componentData;
        }

        public void AddComponent(Entity entity, Type type)
        {
            Dictionary<Type, object> store = Store(entity);
            if (store.ContainsKey(type)) throw new ArgumentException("Component " + type.Name + " is already on " + entity);
            store[type] = typeof(IBufferElementData).IsAssignableFrom(type)
                ? Activator.CreateInstance(typeof(List<>).MakeGenericType(type)) : Activator.CreateInstance(type);
        }

        /// <summary>Adds or replaces a component given as a boxed value of its own type.</summary>
        internal void SetComponentObject(Entity entity, object componentData) => Store(entity)[componentData.GetType()] = componentData;

        public void RemoveComponent<T>(Entity entity) => RemoveComponent(entity, typeof(T));
        public void RemoveComponent(Entity entity, Type type) => Store(entity).Remove(type);

        public DynamicBuffer<T> AddBuffer<T>(Entity entity) where T : struct, IBufferElementData
        {
            AddComponent(entity, typeof(T));
            return GetBuffer<T>(entity);
        }

        public DynamicBuffer<T> GetBuffer<T>(Entity entity) where T : struct, IBufferElementData =>
            Store(entity).TryGetValue(typeof(T), out object list) ? new DynamicBuffer<T>((List<T>)list)
                : throw new ArgumentException("Buffer " + typeof(T).Name + " is not on " + entity);

        /// <summary>Every live entity that has all the given component types, in creation order.</summary>
        internal List<Entity> With(params Type[] types)
        {
            var found = new List<Entity>();
            for (int i = 1; i < data.Count; i++)
                if (data[i] != null && types.All(data[i].ContainsKey)) found.Add(new Entity { Index = i, Version = versions[i] });
            return found;
        }
    }

    public abstract class ComponentSystemBase : ScriptBehaviourManager
    {
        protected EntityManager EntityManager => World?.GetExistingManager<EntityManager>();
    }

    public abstract class ComponentSystem : ComponentSystemBase
    {
        protected abstract void OnUpdate();
        /// <summary>
        /// OnUpdate runs on every World.Update in this stub; in Unity, a system whose entity
        /// queries match nothing is skipped unless it carries AlwaysUpdateSystem.
        /// </summary>
        internal override void Run() => OnUpdate();
    }

    public abstract class JobComponentSystem : ComponentSystemBase
    {
        protected abstract JobHandle OnUpdate(JobHandle inputDeps);
        internal override void Run() => OnUpdate(default).Complete();
    }

    public class World
    {
        private readonly List<ScriptBehaviourManager> managers = new();
        public static World Active { get; set; } = CreateDefault();
        public string Name { get; }

        public World(string name) { Name = name; }

        /// <summary>The default world: the entity manager and every system of the loaded code, updated once per frame.</summary>
        private static World CreateDefault()
        {
            var world = new World("Default World");
            world.GetOrCreateManager<EntityManager>();
            Type[] types;
            // This stub looks for systems only in the assembly that holds World and orders them by
            // metadata token; Unity's default world gathers systems from all loaded assemblies and
            // orders them by their update group and UpdateBefore/UpdateAfter attributes.
            try { types = typeof(World).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException partial) { types = partial.Types.Where(t => t != null).ToArray(); }
            foreach (Type type in types.Where(t => !t.IsAbstract && typeof(ComponentSystemBase).IsAssignableFrom(t)).OrderBy(t => t.MetadataToken))
                world.GetOrCreateManager(type);
            EngineLoop.BeforeUpdate += () => { if (Active == world) world.Update(); };
            return world;
        }

        public T GetExistingManager<T>() where T : ScriptBehaviourManager => (T)GetExistingManager(typeof(T));
        public ScriptBehaviourManager GetExistingManager(Type type) => managers.FirstOrDefault(type.IsInstanceOfType);
        public T GetOrCreateManager<T>() where T : ScriptBehaviourManager => (T)GetOrCreateManager(typeof(T));
        public ScriptBehaviourManager GetOrCreateManager(Type type)
        {
            ScriptBehaviourManager manager = GetExistingManager(type);
            if (manager != null) return manager;
            manager = (ScriptBehaviourManager)Activator.CreateInstance(type, true);
            managers.Add(manager);
            manager.World = this;
            return manager;
        }

        /// <summary>Runs every system once, in creation order; a failing system is logged and the rest still run.</summary>
        public void Update()
        {
            foreach (ScriptBehaviourManager manager in managers.ToArray())
            {
                try { manager.Run(); }
                catch (Exception error) { EngineLoop.ExceptionSink(error); }
            }
        }
    }

    /// <summary>Gives its GameObject an entity in the active world while enabled.</summary>
    public class GameObjectEntity : MonoBehaviour
    {
        private Entity entity;
        private EntityManager manager;
        public Entity Entity => entity;
        public EntityManager EntityManager => manager;

        protected virtual void OnEnable()
        {
            manager = World.Active?.GetExistingManager<EntityManager>();
            // Only a bare entity is made here; Unity's GameObjectEntity also puts the GameObject's
            // component data proxies and components on the entity.
            if (manager != null && !manager.Exists(entity)) entity = manager.CreateEntity();
        }

        protected virtual void OnDisable()
        {
            if (manager != null && manager.IsCreated) manager.DestroyEntity(entity);
            entity = Entity.Null;
            manager = null;
        }
    }
}

namespace Unity.Jobs
{

    /// <summary>Jobs run at once when scheduled, so a handle has nothing left to wait for.</summary>
    public struct JobHandle
    {
        public void Complete() { }
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        private T[] items;
        /// <summary>
        /// The allocator is ignored here and any value gives a managed array; Unity throws for
        /// Invalid or None.
        /// </summary>
        public NativeArray(int length, Allocator allocator) { items = new T[length]; }
        public int Length => items?.Length ?? 0;
        public bool IsCreated => items != null;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Dispose() { items = null; }
    }
}
