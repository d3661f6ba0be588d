// Stand-in for the Unity engine's object model and frame loop (not Unity): objects, components,
// MonoBehaviour messages and coroutines, driven frame by frame by the player in stubs/Player.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Keeps game objects and components in static engine lists and runs each frame in a fixed
    /// order: pending scene activation, Tick for running components, Start, Update, coroutines,
    /// LateUpdate, end-of-frame coroutines, then queued destroys. Awake goes once to each component
    /// when it first becomes active in the hierarchy, and is held back while deferAwake is set.
    /// </summary>
    public class Object
    {
        internal bool destroyed;
        string objectName;

        public virtual string name { get { return objectName; } set { objectName = value; } }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }

        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = source.CloneTree(map);
            copy.name = source.name + "(Clone)";
            foreach (Object clone in map.Values)
                if (clone is MonoBehaviour behaviour)
                    behaviour.RemapReferences(map);
            Engine.Activated(copy);
            return (T)map[original];
        }

        public static void Destroy(Object obj) { Engine.destroyQueue.Add(obj); }

        public static void DestroyImmediate(Object obj)
        {
            // A Transform takes the component branch and is removed from its object here, whereas
            // Unity refuses to destroy a Transform component and logs an error.
            if (obj is GameObject go)
                go.DestroyTree();
            else if (obj is Component component && !component.destroyed)
            {
                component.gameObject.components.Remove(component);
                component.destroyed = true;
            }
            else if (!ReferenceEquals(obj, null))
                obj.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // Unity keeps only root objects and warns for others, while this stub walks up and
            // marks the topmost ancestor of the target persistent.
            Transform t = (target as GameObject ?? ((Component)target).gameObject).transform;
            while (t.parent != null) t = t.parent;
            t.gameObject.persistent = true;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (GameObject root in Engine.roots.ToArray())
                foreach (GameObject go in root.Tree())
                    if (go.activeInHierarchy)
                        foreach (Component c in go.components)
                            if (c is T found) return found;
            return null;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool persistent;
        bool active = true;

        public Transform transform { get; private set; }
        public bool activeSelf { get { return active; } }

        public bool activeInHierarchy
        {
            get { return !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        internal GameObject(string name, bool ui = false)
        {
            this.name = name;
            transform = ui ? new RectTransform() : new Transform();
            transform.gameObject = this;
            components.Add(transform);
            Engine.roots.Add(this);
        }

        /// <summary>
        /// No OnEnable or OnDisable is sent here, unlike Unity; turning an object on only gives
        /// Awake to components not yet awoken.
        /// </summary>
        public void SetActive(bool value)
        {
            active = value;
            if (value) Engine.Activated(this);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        internal Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            Engine.Activated(this);
            return component;
        }

        void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            Engine.live.Add(component);
        }

        internal T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }

        internal IEnumerable<GameObject> Tree()
        {
            yield return this;
            foreach (Transform child in transform.children.ToArray())
                foreach (GameObject go in child.gameObject.Tree())
                    yield return go;
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name, transform is RectTransform) { active = active };
            map[this] = copy;
            copy.components.Clear();
            foreach (Component component in components)
            {
                Component clone = component.Clone();
                clone.started = clone.awoken = false;
                if (clone is Transform t) copy.transform = t;
                copy.Attach(clone);
                map[component] = clone;
            }
            copy.transform.gameObject = copy;
            foreach (Transform child in transform.children)
            {
                GameObject childCopy = child.gameObject.CloneTree(map);
                Engine.roots.Remove(childCopy);
                childCopy.transform.parent = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }
            return copy;
        }

        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (GameObject go in Tree().ToList())
            {
                go.destroyed = true;
                foreach (Component c in go.components) c.destroyed = true;
            }
            if (transform.parent != null) transform.parent.children.Remove(transform);
            Engine.roots.Remove(this);
        }
    }

    public class Component : Object
    {
        internal bool awoken, started;

        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        // Like Unity, only objects active in the hierarchy are searched unless inactive ones are asked for.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return gameObject.Tree().Where(go => includeInactive || go.activeInHierarchy).SelectMany(go => go.components.OfType<T>()).ToArray();
        }

        internal virtual Component Clone() { return (Component)MemberwiseClone(); }
        internal virtual void Tick(float deltaTime) { }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        Vector3 local;

        public Transform parent { get; internal set; }
        public int childCount { get { return children.Count; } }
        public Vector3 localPosition { get { return local; } set { local = value; } }
        public Vector3 localScale = Vector3.one;
        public Vector3 eulerAngles;

        public Vector3 position
        {
            // Parent positions are only added, so a parent's rotation and scale never move a child
            // here, whereas Unity's world position applies the whole parent transform.
            get { return parent == null ? local : parent.position + local; }
            set { local = parent == null ? value : value - parent.position; }
        }

        public Transform GetChild(int index) { return children[index]; }

        // The world position is kept, as Unity's SetParent does by default.
        public void SetParent(Transform newParent)
        {
            Vector3 world = position;
            if (parent != null) parent.children.Remove(this);
            else Engine.roots.Remove(gameObject);
            parent = newParent;
            if (newParent != null) newParent.children.Add(this);
            else Engine.roots.Add(gameObject);
            position = world;
            Engine.Activated(gameObject);
        }

        internal override Component Clone()
        {
            var copy = (Transform)base.Clone();
            copy.children = new List<Transform>();
            copy.parent = null;
            return copy;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
        public Vector2 anchoredPosition;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) { return Engine.StartRoutine(this, routine, null); }
        public Coroutine StartCoroutine(string methodName) { return StartCoroutine(methodName, null); }

        public Coroutine StartCoroutine(string methodName, object value)
        {
            MethodInfo method = Engine.FindMethod(GetType(), methodName);
            object[] args = method.GetParameters().Length == 0 ? null : new[] { value };
            return Engine.StartRoutine(this, (IEnumerator)method.Invoke(this, args), methodName);
        }

        public void StopCoroutine(string methodName)
        {
            foreach (Coroutine routine in Engine.routines)
                if (routine.owner == this && routine.methodName == methodName) routine.done = true;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.done = true;
        }

        // A copy gets this type's fresh fields, then the public (serialized) ones of the original.
        internal override Component Clone()
        {
            var copy = (MonoBehaviour)Activator.CreateInstance(GetType(), true);
            // Only public fields are copied here and remapped in RemapReferences; Unity also
            // copies and remaps private fields marked SerializeField, which here keep the values
            // the constructor gives them.
            foreach (FieldInfo field in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                field.SetValue(copy, field.GetValue(this));
            return copy;
        }

        internal void RemapReferences(Dictionary<Object, Object> map)
        {
            foreach (FieldInfo field in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                if (field.GetValue(this) is Object value && map.TryGetValue(value, out Object clone))
                    field.SetValue(this, clone);
        }
    }

    public class YieldInstruction { }

    public class WaitForSeconds : YieldInstruction
    {
        internal float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class WaitForEndOfFrame : YieldInstruction { }

    public class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal string methodName;
        internal IEnumerator routine;
        internal bool done;
        object waitFor;
        float resumeAt;

        internal void Step()
        {
            try
            {
                if (!routine.MoveNext()) { done = true; return; }
            }
            catch (Exception e)
            {
                done = true;
                Debug.LogError(e);
                return;
            }
            waitFor = routine.Current;
            if (waitFor is WaitForSeconds wait) resumeAt = Time.time + wait.seconds;
        }

        internal bool Ready(bool endOfFrame)
        {
            if (waitFor is WaitForEndOfFrame) return endOfFrame;
            if (endOfFrame) return false;
            if (waitFor is WaitForSeconds) return Time.time >= resumeAt;
            if (waitFor is Coroutine other) return other.done;
            if (waitFor is AsyncOperation operation) return operation.isDone;
            return true;
        }
    }

    /// <summary>The player's side of the engine: the frame loop, scene loading and messages.</summary>
    internal static class Engine
    {
        internal static List<GameObject> roots = new List<GameObject>();
        internal static List<Component> live = new List<Component>();
        internal static List<Coroutine> routines = new List<Coroutine>();
        internal static List<Object> destroyQueue = new List<Object>();
        internal static bool deferAwake;
        internal static bool quitRequested;
        static Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo FindMethod(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                         .FirstOrDefault(m => m.Name == name);
            return methods[(type, name)] = found;
        }

        // Calls a message such as "Update" by name, as Unity does, private ones included.
        internal static void Send(Component target, string message, params object[] args)
        {
            MethodInfo method = FindMethod(target.GetType(), message);
            if (method == null || method.GetParameters().Length != args.Length) return;
            try { method.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }

        internal static bool IsRunning(Component c)
        {
            return !c.destroyed && c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled);
        }

        // Awake for every component that is now active for the first time.
        internal static void Activated(GameObject go)
        {
            if (deferAwake || !go.activeInHierarchy) return;
            foreach (Component c in go.components.ToArray())
            {
                if (go.destroyed) return;
                if (c.awoken || c.destroyed) continue;
                c.awoken = true;
                Send(c, "Awake");
            }
            foreach (Transform child in go.transform.children.ToArray())
                Activated(child.gameObject);
        }

        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            var coroutine = new Coroutine { owner = owner, routine = routine, methodName = methodName };
            routines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        static void RunRoutines(bool endOfFrame)
        {
            foreach (Coroutine routine in routines.ToArray())
            {
                if (routine.done) continue;
                if (!IsRunning(routine.owner)) routine.done = true;
                else if (routine.Ready(endOfFrame)) routine.Step();
            }
        }

        static void SendAll(string message)
        {
            foreach (Component c in live.ToArray())
                if (c is MonoBehaviour && c.awoken && IsRunning(c)) Send(c, message);
        }

        /// <summary>
        /// No FixedUpdate, OnEnable, OnDisable or OnDestroy message is sent by this loop, unlike
        /// Unity's player loop.
        /// </summary>
        internal static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            SceneManagement.SceneManager.ActivatePending();
            foreach (Component c in live.ToArray())
                if (IsRunning(c)) c.Tick(deltaTime);
            foreach (Component c in live.ToArray())
                if (c is MonoBehaviour && c.awoken && !c.started && IsRunning(c))
                {
                    c.started = true;
                    Send(c, "Start");
                }
            SendAll("Update");
            RunRoutines(false);
            SendAll("LateUpdate");
            RunRoutines(true);
            foreach (Object obj in destroyQueue.ToArray()) Object.DestroyImmediate(obj);
            destroyQueue.Clear();
            live.RemoveAll(c => c.destroyed);
            routines.RemoveAll(r => r.done);
            Input.EndFrame();
        }

        // Ends the running game as a closing player does, and forgets every object.
        internal static void Quit()
        {
            SendAll("OnApplicationQuit");
            foreach (GameObject root in roots.ToArray()) root.DestroyTree();
            live.Clear();
            routines.Clear();
            destroyQueue.Clear();
            SceneManagement.SceneManager.Reset();
            Time.time = 0;
        }
    }
}
