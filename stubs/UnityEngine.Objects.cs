// Stand-in for the Unity engine's object model: objects, game objects, components, transforms and
// the frame loop that the host drives. It keeps the engine's rules that the plugin relies on: a
// destroyed object compares equal to null, Awake runs when a component first becomes active,
// Instantiate copies a prefab with its children and components, and the messages Update,
// LateUpdate, OnGUI, OnDestroy and OnApplicationQuit reach live, enabled behaviours.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Every object adds itself to Live when it is built; the frame loop, FindObjectsByType and
    /// Quit all walk that list. Destroying an object takes it out of Live and marks it, so it then
    /// compares equal to null. Instantiate copies a game object tree while Building holds off
    /// Awake, points references at the copies and wakes the tree only once it is placed. Destroy
    /// only queues the object, and EngineLoop.Step carries out the queued destroys after OnGUI.
    /// </summary>
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        /// <summary>Every object not yet destroyed, prefabs included.</summary>
        internal static readonly List<Object> Live = new List<Object>();
        private static readonly List<KeyValuePair<Object, float>> Doomed = new List<KeyValuePair<Object, float>>();
        private static int _nextId;
        private int _id = ++_nextId;
        private string _name = "";
        internal bool Destroyed;
        internal bool KeptOnLoad;

        public Object() { Live.Add(this); }

        public virtual string name { get { return _name; } set { _name = value; } }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return _id; }
        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        private static bool Dead(Object o) { return (object)o == null || o.Destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            bool x = Dead(a), y = Dead(b);
            return x || y ? x && y : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object o) { return o is Object u ? this == u : o == null && Dead(this); }
        public override int GetHashCode() { return _id; }

        /// <summary>A copy with its own id, registered as live.</summary>
        internal Object Copy()
        {
            var c = (Object)MemberwiseClone();
            c._id = ++_nextId;
            c.Destroyed = false;
            Live.Add(c);
            return c;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Clone(original, null, t => t.SetPositionAndRotation(position, rotation));
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return Clone(original, parent, null);
        }

        /// <summary>The copy is placed before any of its components wakes, as in the engine.</summary>
        private static T Clone<T>(T original, Transform parent, Action<Transform> place) where T : Object
        {
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null) return (T)original.Copy();
            var map = new Dictionary<Object, Object>();
            GameObject copy;
            GameObject.Building = true;
            try
            {
                copy = GameObject.CloneTree(src, map);
                copy.name = src.name + "(Clone)";
                copy.transform.SetParent(parent, false);
                if (place != null) place(copy.transform);
            }
            finally { GameObject.Building = false; }
            copy.Wake();
            return (T)map[original];
        }

        /// <summary>Destroyed at the end of the current frame.</summary>
        public static void Destroy(Object obj) { Destroy(obj, 0f); }

        public static void Destroy(Object obj, float t)
        {
            if (!Dead(obj)) Doomed.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
        }

        public static void DestroyImmediate(Object obj)
        {
            if (Dead(obj)) return;
            if (obj is GameObject go) go.Kill();
            else if (obj is Component c) c.Detach();
            else { obj.Destroyed = true; Live.Remove(obj); }
        }

        /// <summary>
        /// This only sets a flag that nothing here reads, while the engine moves a root game object
        /// into a scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { target.KeptOnLoad = true; }

        /// <summary>Live objects of type T in the scene: prefabs are left out.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            // The sort mode is ignored and results keep the order of Live, while the engine sorts
            // by instance ID when InstanceID is asked for.
            var list = new List<T>();
            foreach (Object o in Live.ToArray())
            {
                if (!(o is T t)) continue;
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (go == null || (!go.IsAsset && go.activeInHierarchy)) list.Add(t);
            }
            return list.ToArray();
        }

        /// <summary>Runs the destroys whose time has come.</summary>
        internal static void DestroyDue()
        {
            foreach (var kv in Doomed.ToArray())
            {
                if (kv.Value > Time.time) continue;
                Doomed.Remove(kv);
                DestroyImmediate(kv.Key);
            }
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;
        internal bool Awoken;

        public GameObject gameObject { get { return Owner; } }
        public Transform transform { get { return Owner != null ? Owner.transform : null; } }
        public override string name { get { return Owner != null ? Owner.name : base.name; } set { if (Owner != null) Owner.name = value; } }

        public T GetComponent<T>() { return Owner.GetComponent<T>(); }
        public Component GetComponent(string type) { return Owner.GetComponent(type); }
        public T GetComponentInChildren<T>() { return Owner.GetComponentInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return Owner.GetComponentsInChildren<T>(includeInactive); }

        internal void Detach()
        {
            if (this is Transform || Destroyed) return;
            Owner.Components.Remove(this);
            if (Awoken) EngineLoop.Send(this, "OnDestroy");
            Destroyed = true;
            Live.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Changing enabled sends nothing here, and no behaviour ever gets OnEnable, OnDisable or
        /// Start. The engine sends OnEnable after Awake, Start before the first Update, and
        /// OnEnable or OnDisable when enabled or SetActive changes.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T(); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;
        /// <summary>Set on prefabs the game registers; they stay out of the scene and its frame loop.</summary>
        internal bool Asset;
        /// <summary>True while Instantiate builds a copy, which wakes only once it is whole and placed.</summary>
        internal static bool Building;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { Owner = this };
            Components.Add(transform);
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get { return _active; } }
        public bool activeInHierarchy
        {
            get { return _active && !Destroyed && (transform.Parent == null || transform.Parent.gameObject.activeInHierarchy); }
        }

        internal bool IsAsset
        {
            get { return Asset || (transform.Parent != null && transform.Parent.gameObject.IsAsset); }
        }

        public void SetActive(bool value)
        {
            _active = value;
            Wake();
        }

        /// <summary>Runs Awake once on every component that has become active.</summary>
        internal void Wake()
        {
            if (Building || !activeInHierarchy) return;
            foreach (Component c in Components.ToArray())
            {
                if (c.Awoken || c.Destroyed) continue;
                c.Awoken = true;
                EngineLoop.Send(c, "Awake");
            }
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.Wake();
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.Owner = this;
            Components.Add(c);
            Wake();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in Components)
                if (c is T t && !c.Destroyed) return t;
            return default(T);
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in Components)
                if (c.GetType().Name == type && !c.Destroyed) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in Components)
                if (c is T t && !c.Destroyed) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>()
        {
            T[] all = GetComponentsInChildren<T>(false);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }

        private void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            list.AddRange(GetComponents<T>());
            foreach (Transform child in transform.Children) child.gameObject.Collect(list, includeInactive);
        }

        /// <summary>A sphere or quad with a mesh, a renderer and a collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Every primitive type gets an empty mesh and a plain Collider here, while the engine
            // fills in the primitive's shape and adds a collider of the matching kind.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            go.AddComponent<MeshRenderer>();
            go.AddComponent<Collider>();
            return go;
        }

        internal void Kill()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.Kill();
            foreach (Component c in Components.ToArray())
            {
                if (c.Awoken && !(c is Transform)) EngineLoop.Send(c, "OnDestroy");
                c.Destroyed = true;
                Live.Remove(c);
            }
            Destroyed = true;
            Live.Remove(this);
            transform.SetParent(null, true);
        }

        /// <summary>
        /// Copies the object, its components and children, inactive until woken. As in the engine,
        /// references inside the copied tree point at the copies, and serializable plain objects
        /// (such as an item's data) are copied, not shared.
        /// </summary>
        internal static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { _active = src._active };
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (Component c in src.Components)
            {
                if (c is Transform || c.Destroyed) continue;
                var copy = (Component)c.Copy();
                copy.Owner = go;
                copy.Awoken = false;
                go.Components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in src.transform.Children)
                CloneTree(child.gameObject, map).transform.SetParent(go.transform, false);
            foreach (Component c in go.Components) Relink(c, map);
            return go;
        }

        private static readonly MethodInfo Shallow = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        private static void Relink(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(c);
                    // The copy keeps every field of the original, serialized or not. The only
                    // fields given their own objects are those whose type is a [Serializable]
                    // class from the assembly that holds GameObject, and even those are copied one
                    // level deep. Lists, arrays and nested objects stay shared with the original.
                    // The engine copies only serialized fields, and it copies them all the way
                    // down.
                    if (v is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(c, mapped);
                    else if (v != null && !(v is Object) && f.FieldType.IsClass && f.FieldType.Assembly == typeof(GameObject).Assembly
                             && f.FieldType.IsDefined(typeof(SerializableAttribute), false))
                        f.SetValue(c, Shallow.Invoke(v, null));
                }
            }
        }
    }

    public class Transform : Component
    {
        internal Transform Parent;
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get { return Parent; } }

        public Vector3 position
        {
            // Parent scale plays no part here, while the engine scales localPosition by every
            // parent's scale when it works out world positions.
            get { return Parent == null ? localPosition : Parent.position + Parent.rotation * localPosition; }
            set { localPosition = Parent == null ? value : Quaternion.Inverse(Parent.rotation) * (value - Parent.position); }
        }

        public Quaternion rotation
        {
            get { return Parent == null ? localRotation : Parent.rotation * localRotation; }
            set { localRotation = Parent == null ? value : Quaternion.Inverse(Parent.rotation) * value; }
        }

        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 right { get { return rotation * new Vector3(1f, 0f, 0f); } }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            if (Parent != null) Parent.Children.Remove(this);
            Parent = parent;
            if (parent != null) parent.Children.Add(this);
            if (worldPositionStays) { position = p; rotation = r; }
            gameObject.Wake();
        }
    }

    /// <summary>
    /// The frame loop that the host calls. Each Step advances Time, then sends FixedUpdate, Update,
    /// LateUpdate and OnGUI (as a Repaint event) to the live, enabled behaviours in the scene, runs
    /// the destroys that are due and ends the input frame.
    /// </summary>
    public static class EngineLoop
    {
        private static readonly Dictionary<string, MethodInfo> Messages = new Dictionary<string, MethodInfo>();

        /// <summary>Exceptions thrown by behaviours; the engine logs them and goes on.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();

        public static void Step(float dt = 1f / 60f)
        {
            Time.Advance(dt);
            // FixedUpdate runs exactly once per Step, whatever dt is, while the engine runs it
            // zero or more times per frame at its own fixed timestep.
            Broadcast("FixedUpdate");
            Broadcast("Update");
            Broadcast("LateUpdate");
            GUI.BeginFrame();
            Broadcast("OnGUI");
            Object.DestroyDue();
            Input.EndFrame();
        }

        /// <summary>Runs frames of dt until the given seconds of real time have passed.</summary>
        public static void Run(float seconds, float dt = 1f / 60f)
        {
            for (float t = 0f; t < seconds; t += dt) Step(dt);
        }

        /// <summary>Quits the application: OnApplicationQuit, then every object in the scene is destroyed.</summary>
        public static void Quit()
        {
            Broadcast("OnApplicationQuit");
            foreach (Object o in Object.Live.ToArray())
                if (o is GameObject go && go.transform.parent == null) Object.DestroyImmediate(go);
        }

        private static void Broadcast(string message)
        {
            foreach (Object o in Object.Live.ToArray())
            {
                if (o is MonoBehaviour b && !b.Destroyed && b.Awoken && b.enabled && b.gameObject.activeInHierarchy && !b.gameObject.IsAsset)
                    Send(b, message);
            }
        }

        internal static void Send(Component c, string message)
        {
            string key = c.GetType().FullName + "." + message;
            if (!Messages.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = c.GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e)
            {
                Errors.Add(e.InnerException);
                System.Console.WriteLine("Exception in " + key + ": " + e.InnerException);
            }
        }
    }
}
