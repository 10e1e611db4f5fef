// Stand-in for Unity: objects, components, transforms, Instantiate and Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        [NonSerialized] internal bool destroyed;
        [NonSerialized] string objectName = "";
        public virtual string name { get => objectName; set => objectName = value; }

        // Destroyed objects compare equal to null, as in Unity
        static bool Alive(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object o) => base.Equals(o);
        public override int GetHashCode() => base.GetHashCode();

        public static T[] FindObjectsOfType<T>() where T : Object => Engine.Live().SelectMany(g => g.components.OfType<T>()).ToArray();
        /// <summary>
        /// Only GameObjects are queued for destruction. Passing a component does nothing in this
        /// stub, while Unity removes that component.
        /// </summary>
        public static void Destroy(Object obj) { if (obj is GameObject go) Engine.destroys.Add(go); }

        /// <summary>
        /// Works only on GameObjects. A component fails the cast, whereas Unity copies its
        /// GameObject and returns the copied component.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)(Object)Clone((GameObject)(Object)original);
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // Clone runs Awake before the pose below is set. In Unity, Awake already sees the
            // given position and rotation.
            GameObject copy = Clone(original);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return copy;
        }

        // Copies a hierarchy with what Unity would serialise, pointing references inside it at the copy
        static GameObject Clone(GameObject original)
        {
            var map = new Dictionary<object, object>();
            var gos = original.transform.Hierarchy().Select(t => t.gameObject).ToList();
            foreach (GameObject go in gos)
            {
                var copy = new GameObject(go.name, false) { tag = go.tag, layer = go.layer, activeSelf = go.activeSelf };
                map[go] = copy;
                copy.components.Clear();
                foreach (Component c in go.components)
                {
                    var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                    cc.go = copy;
                    map[c] = cc;
                    copy.components.Add(cc);
                    if (cc is Transform t) copy.transform = t;
                }
            }
            foreach (var pair in map.ToList())
            {
                if (pair.Key is Component c) CopyFields(c, (Component)pair.Value, map);
                if (pair.Key is Transform t && t != original.transform) ((Transform)pair.Value).Attach((Transform)map[t.parent]);
            }
            GameObject root = (GameObject)map[original];
            root.transform.Attach(null);
            Engine.all.AddRange(gos.Select(g => (GameObject)map[g]));
            if (root.activeInHierarchy) foreach (GameObject go in gos) ((GameObject)map[go]).Awake();
            return root;
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || t.Assembly == typeof(Object).Assembly) && Serialized(f.FieldType))
                        f.SetValue(to, Remap(f.GetValue(from), map));
        }

        static bool Serialized(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
            || (t.IsValueType && t.Namespace != null && t.Namespace.StartsWith("UnityEngine")) || typeof(Events.UnityEvent).IsAssignableFrom(t)
            || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Serialized(t.GetGenericArguments()[0]));

        static object Remap(object v, Dictionary<object, object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out object n) ? n : v;
            if (v is Events.UnityEvent e) return e.Copy(d => d.Target != null && map.TryGetValue(d.Target, out object n) ? Delegate.CreateDelegate(d.GetType(), n, d.Method) : d);
            if (v is IList list)
            {
                var copy = (IList)Activator.CreateInstance(v.GetType());
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            return v;
        }
    }

    public class GameObject : Object
    {
        [NonSerialized] internal List<Component> components = new List<Component>();
        public string tag = "Untagged";
        public int layer;
        public bool activeSelf { get; internal set; } = true;
        internal bool prefab;
        internal uint netId;
        internal Networking.NetworkConnection owner;
        internal bool localPlayer;

        public GameObject(string name = "New Game Object") : this(name, true) { }
        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            transform = new Transform { go = this };
            components.Add(transform);
            if (inScene) Engine.all.Add(this);
        }

        public Transform transform { get; internal set; }
        public GameObject gameObject => this;
        internal bool InScene => transform.parent != null ? transform.parent.gameObject.InScene : !prefab && !destroyed;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            activeSelf = value;
            // This method calls only Awake, and only on behaviours that have not woken yet. Unity
            // also sends OnEnable here, and OnDisable on deactivation.
            if (value && InScene) foreach (Transform t in transform.Hierarchy()) t.gameObject.Awake();
        }

        internal void Awake()
        {
            foreach (MonoBehaviour b in components.OfType<MonoBehaviour>().Where(b => !b.awoken).ToList())
            {
                b.awoken = true;
                Engine.Call(b, "Awake");
            }
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { go = this };
            if (c is IRectComponent && !(transform is RectTransform))
            {
                var rect = new RectTransform { go = this };
                rect.Attach(transform.parent);
                components[components.IndexOf(transform)] = rect;
                transform = rect;
            }
            components.Add(c);
            if (InScene && activeInHierarchy) Awake();
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => transform.Hierarchy().SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();

        public static GameObject Find(string name) => Engine.Live().FirstOrDefault(g => g.name == name);
        /// <summary>
        /// A tag that is not defined gives null in this stub, unlike Unity, which throws.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag) => Engine.Live().FirstOrDefault(g => g.tag == tag);
        public static GameObject[] FindGameObjectsWithTag(string tag) => Engine.Live().Where(g => g.tag == tag).ToArray();
    }

    internal interface IRectComponent { }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T c) return c;
            return default;
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field here. In Unity, setting enabled also sends OnEnable or OnDisable.
        /// </summary>
        public bool enabled = true;
    }

    public class Coroutine
    {
        internal IEnumerator routine;
        internal MonoBehaviour owner;
        internal float resumeAt;
        internal int frame;
    }

    public class WaitForSeconds
    {
        internal float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, started;

        // Runs to the first yield now, then on with the frames
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine { routine = routine, owner = this };
            Engine.coroutines.Add(co);
            Engine.Resume(co);
            return co;
        }

        public void StopCoroutine(IEnumerator routine) => Engine.coroutines.RemoveAll(c => c.routine == routine);
        public void StopCoroutine(Coroutine routine) => Engine.coroutines.Remove(routine);
    }

    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal Vector3 localPos;
        internal Quaternion localRot = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        [NonSerialized] Transform parentTransform;
        [NonSerialized] internal List<Transform> children = new List<Transform>();

        public Transform parent { get => parentTransform; set => SetParent(value); }

        // Keeps the world pose, as Unity does
        public void SetParent(Transform p)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            Attach(p);
            position = pos;
            rotation = rot;
        }

        internal void Attach(Transform p)
        {
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
        }

        internal IEnumerable<Transform> Hierarchy() => new[] { this }.Concat(children.ToList().SelectMany(c => c.Hierarchy()));
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Vector3 localEulerAngles { get => localRot.eulerAngles; set => localRot = Quaternion.Euler(value); }
        public Vector3 position
        {
            get => parent == null ? localPos : parent.TransformPoint(localPos);
            set => localPos = parent == null ? value : parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parent == null ? localRot : parent.rotation * localRot;
            set => localRot = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        Vector3 ToParent(Vector3 p) => localRot * new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z) + localPos;
        public Vector3 TransformPoint(Vector3 p) => parent == null ? ToParent(p) : parent.TransformPoint(ToParent(p));
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(localRot) * ((parent == null ? p : parent.InverseTransformPoint(p)) - localPos);
            return new Vector3(l.x / localScale.x, l.y / localScale.y, l.z / localScale.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 TransformDirection(float x, float y, float z) => rotation * new Vector3(x, y, z);
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        /// <summary>
        /// Space.World is applied to the local rotation. This matches Unity only for a transform
        /// without a parent, where local and world rotation coincide.
        /// </summary>
        public void Rotate(Vector3 eulers, Space relativeTo) =>
            localRot = relativeTo == Space.Self ? localRot * Quaternion.Euler(eulers) : Quaternion.Euler(eulers) * localRot;
        public void LookAt(Transform target, Vector3 worldUp) => rotation = Quaternion.LookRotation(target.position - position, worldUp);
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
        public Rect rect => new Rect { width = sizeDelta.x, height = sizeDelta.y };
    }
}
