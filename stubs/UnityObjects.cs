// Stand-in for the engine's (Unity) object model: Object with the engine's null rule, GameObject,
// components, Transform and a plain 2-D RectTransform, Instantiate with a deep copy, Awake,
// OnDestroy, Update and coroutines, driven one frame at a time by Engine.Step.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the engine's scene objects in memory. GameObjects hold components, Transforms link
    /// them into a hierarchy, Instantiate deep-copies a tree through Cloner and then wakes it, and
    /// Engine.Step plays one frame of Update calls and coroutine resumptions. Unlike Unity, there
    /// is no Start, OnEnable, OnDisable, FixedUpdate or LateUpdate, and destruction takes effect at
    /// once.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        private static int nextId;
        private readonly int id = ++nextId;
        internal bool destroyed;
        internal bool kept;

        public virtual string name { get; set; } = "";

        public int GetInstanceID() => id;

        internal static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool deadA = Dead(a), deadB = Dead(b);
            return deadA || deadB ? deadA && deadB : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object o) => o is Object other ? this == other : Dead(this) && o == null;
        public override int GetHashCode() => id;
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => Clone(original, parent, true, position, rotation);

        private static T Clone<T>(T original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation) where T : Object
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            Cloner cloner = new Cloner();
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object copy = (Object)cloner.Copy(original);
                copy.name = original.name + "(Clone)";
                return (T)copy;
            }
            GameObject root = cloner.Tree(source, null);
            root.name = source.name + "(Clone)";
            Transform placed = root.transform;
            if (parent == null || worldStays) placed.position = source.transform.position;
            placed.SetParent(parent, worldStays);
            if (position.HasValue) placed.position = position.Value;
            if (rotation.HasValue) placed.rotation = rotation.Value;
            Engine.Wake(root);
            return (T)cloner.Mapped(original);
        }

        /// <summary>
        /// Destroys at once, unlike Unity, which delays destruction to the end of the current
        /// frame. The delayed overload ignores its seconds.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        public static void Destroy(Object obj, float delay) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (Dead(obj)) return;
            // A Transform falls through to the last branch, which only marks it dead and leaves
            // its GameObject in place. Unity refuses to destroy a Transform and logs an error.
            if (obj is GameObject go) go.Kill();
            else if (obj is Component c && !(c is Transform)) c.gameObject.Remove(c);
            else obj.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object obj)
        {
            GameObject go = obj as GameObject ?? (obj as Component)?.gameObject;
            // A child is not refused here: its root and the whole tree under it are kept. Unity
            // applies DontDestroyOnLoad only to root objects and warns otherwise.
            if (go != null) go.transform.root.gameObject.kept = true;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            T[] all = FindObjectsOfType<T>();
            return all.Length > 0 ? all[0] : null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            // Only components are searched, so asking for GameObject finds nothing. Unity returns
            // the active GameObjects.
            foreach (GameObject go in Engine.Live())
                if (go.activeInHierarchy)
                    foreach (Component c in go.components)
                        if (c is T t) found.Add(t);
            return found.ToArray();
        }
    }

    /// <summary>Copies a hierarchy the way the engine serialises it: public and [SerializeField]
    /// fields, plain [Serializable] classes, arrays and lists deep, references into the copied
    /// hierarchy re-pointed at the copy, other engine objects shared.</summary>
    internal sealed class Cloner
    {
        private readonly Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        private readonly List<KeyValuePair<Component, Component>> pairs = new List<KeyValuePair<Component, Component>>();

        internal object Mapped(object o) => map[o];

        internal GameObject Tree(GameObject source, Transform parent)
        {
            GameObject root = Shell(source, parent);
            foreach (KeyValuePair<Component, Component> pair in pairs)
                if (!(pair.Key is Transform)) Fields(pair.Key, pair.Value);
            return root;
        }

        private GameObject Shell(GameObject source, Transform parent)
        {
            GameObject copy = new GameObject(source.name, source.transform.GetType() == typeof(RectTransform));
            copy.layer = source.layer;
            copy.activeSelf = source.activeSelf;
            map[source] = copy;
            source.transform.CopyTo(copy.transform);
            map[source.transform] = copy.transform;
            copy.transform.SetParent(parent, false);
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                Component clone = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.gameObject = copy;
                if (c is Behaviour b) ((Behaviour)clone).enabled = b.enabled;
                copy.components.Add(clone);
                map[c] = clone;
                pairs.Add(new KeyValuePair<Component, Component>(c, clone));
            }
            foreach (Transform child in source.transform.children.ToArray())
                Shell(child.gameObject, copy.transform);
            return copy;
        }

        internal object Copy(object source)
        {
            object copy = Create(source.GetType());
            map[source] = copy;
            Fields(source, copy);
            return copy;
        }

        private static object Create(Type type)
        {
            try { return Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(type); }
        }

        private void Fields(object source, object copy)
        {
            for (Type t = source.GetType(); t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (Value(f.GetValue(source), f.FieldType, out object value)) f.SetValue(copy, value);
                }
            }
        }

        private bool Value(object v, Type declared, out object result)
        {
            result = v;
            if (v == null || v is string || declared.IsPrimitive || declared.IsEnum) return true;
            if (map.TryGetValue(v, out object known)) { result = known; return true; }
            if (v is Object) return true;
            if (v is Delegate) return false;
            Type type = v.GetType();
            if (type.IsValueType) return true;
            if (v is Array array)
            {
                Type element = type.GetElementType();
                Array copy = Array.CreateInstance(element, array.Length);
                for (int i = 0; i < array.Length; i++)
                    if (Value(array.GetValue(i), element, out object e)) copy.SetValue(e, i);
                result = copy;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type element = type.GetGenericArguments()[0];
                IList copy = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)v)
                    copy.Add(Value(item, element, out object e) ? e : null);
                result = copy;
                return true;
            }
            if (type.GetCustomAttribute<SerializableAttribute>() == null || type.IsGenericType) return false;
            // The copy keeps the value's runtime type. Unity, without SerializeReference, rebuilds
            // a plain serializable field as its declared type.
            result = Copy(v);
            return true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private Transform t;
        private bool active = true;

        public int layer;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] types) : this(name, Array.IndexOf(types, typeof(RectTransform)) >= 0)
        {
            foreach (Type type in types)
                if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }

        internal GameObject(string name, bool rect)
        {
            this.name = name;
            t = rect ? new RectTransform() : new Transform();
            t.gameObject = this;
            components.Add(t);
            Engine.objects.Add(this);
        }

        public GameObject gameObject => this;
        public Transform transform => t;

        public bool activeSelf
        {
            get => active;
            internal set => active = value;
        }

        public bool activeInHierarchy => active && (t.parent == null || t.parent.gameObject.activeInHierarchy);

        public void SetActive(bool on)
        {
            if (active == on) return;
            // No OnEnable or OnDisable runs here, whereas Unity calls them on the components when
            // the object becomes active or inactive.
            active = on;
            if (on) Engine.Wake(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) || type == typeof(Transform))
            {
                if (type == typeof(RectTransform) && !(t is RectTransform)) SwapTransform();
                return t;
            }
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (activeInHierarchy) Engine.Awake(c);
            return c;
        }

        private void SwapTransform()
        {
            RectTransform rect = new RectTransform();
            rect.gameObject = this;
            t.CopyTo(rect);
            Transform parent = t.parent;
            int index = parent != null ? t.GetSiblingIndex() : 0;
            foreach (Transform child in t.children) child.parentT = rect;
            rect.children.AddRange(t.children);
            t.SetParent(null, false);
            components[0] = rect;
            t = rect;
            if (parent != null)
            {
                rect.SetParent(parent, false);
                rect.SetSiblingIndex(index);
            }
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T found) return found;
            return default;
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component c in components)
                if (c is T item) found.Add(item);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        /// <summary>This object first, then its children depth first, skipping inactive ones unless asked.</summary>
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            // The object's own components are checked even when it is inactive, and children are
            // filtered only by activeSelf. Unity returns a component only from an active
            // GameObject.
            T mine = GetComponent<T>();
            if (mine != null) return mine;
            foreach (Transform child in t.children)
            {
                if (!includeInactive && !child.gameObject.activeSelf) continue;
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(GetComponents<T>());
            foreach (Transform child in t.children) child.gameObject.Collect(found, includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform at = t; at != null; at = at.parent)
            {
                T found = at.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public static GameObject Find(string name)
        {
            // Matches the whole name only. Unity's GameObject.Find also accepts a slash-separated
            // path.
            foreach (GameObject go in Engine.Live())
                if (go.name == name && go.activeInHierarchy) return go;
            return null;
        }

        internal void Remove(Component c)
        {
            if (c.awoken) Engine.Call(c, "OnDestroy");
            c.destroyed = true;
            components.Remove(c);
        }

        internal void Kill()
        {
            foreach (Transform child in t.children.ToArray()) child.gameObject.Kill();
            foreach (Component c in components.ToArray())
            {
                if (c.awoken) Engine.Call(c, "OnDestroy");
                c.destroyed = true;
            }
            if (t.parent != null) t.parent.children.Remove(t);
            t.parentT = null;
            destroyed = true;
            Engine.objects.Remove(this);
        }
    }

    public class Component : Object
    {
        internal bool awoken;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject != null ? gameObject.name : base.name;
            set { if (gameObject != null) gameObject.name = value; else base.name = value; }
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine running = new Coroutine { owner = this, routine = routine };
            Engine.coroutines.Add(running);
            // Runs to the first yield even on an inactive object, where Unity logs an error and
            // does not start the coroutine.
            running.Step();
            return running;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable runs, unlike Unity's CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal float wakeAt;
        internal bool done;

        internal void Step()
        {
            if (Time.time < wakeAt) return;
            if (!routine.MoveNext()) { done = true; return; }
            // Any other yielded value, including a nested IEnumerator or Coroutine, just waits one
            // frame. Unity runs a nested routine to its end before resuming the outer one.
            if (routine.Current is WaitForSeconds wait) wakeAt = Time.time + wait.seconds;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 local;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public virtual Vector3 localPosition
        {
            get => local;
            set => local = value;
        }

        internal virtual void CopyTo(Transform other)
        {
            other.localPosition = localPosition;
            other.localRotation = localRotation;
            other.localScale = localScale;
        }

        public Transform parent
        {
            get => parentT;
            set => SetParent(value, true);
        }

        public Transform root => parentT == null ? this : parentT.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            if (parentT != null) parentT.children.Remove(this);
            parentT = newParent;
            if (newParent != null) newParent.children.Add(this);
            if (worldPositionStays) position = world;
        }

        public int GetSiblingIndex() => parentT != null ? parentT.children.IndexOf(this) : 0;

        public void SetSiblingIndex(int index)
        {
            if (parentT == null) return;
            parentT.children.Remove(this);
            parentT.children.Insert(Mathf.Clamp(index, 0, parentT.children.Count), this);
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
            {
                at = at.children.Find(c => c.name == part);
                if (at == null) return null;
            }
            return at;
        }

        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentT == null ? localRotation : parentT.rotation * localRotation;
            set => localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentT == null ? inParent : parentT.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 world)
        {
            Vector3 inParent = parentT == null ? world : parentT.InverseTransformPoint(world);
            Vector3 p = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }

        public Vector3 TransformVector(Vector3 v) => TransformPoint(v) - TransformPoint(Vector3.zero);
        public Vector3 InverseTransformVector(Vector3 v) => InverseTransformPoint(v) - InverseTransformPoint(Vector3.zero);
    }

    /// <summary>Plain 2-D layout: anchors, pivot, offsets and size against the parent's rect; no rotation.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        private float z;

        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        private Vector2 AnchorSize => Vector2.Scale(ParentRect.size, anchorMax - anchorMin);

        public Rect rect
        {
            get
            {
                Vector2 size = AnchorSize + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 AnchorPoint
        {
            get
            {
                Rect p = ParentRect;
                Vector2 min = p.min + Vector2.Scale(p.size, anchorMin);
                return min + Vector2.Scale(AnchorSize, pivot);
            }
        }

        public override Vector3 localPosition
        {
            get { Vector2 at = AnchorPoint + anchoredPosition; return new Vector3(at.x, at.y, z); }
            set { anchoredPosition = (Vector2)value - AnchorPoint; z = value.z; }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 by = value - offsetMin;
                sizeDelta -= by;
                anchoredPosition += Vector2.Scale(by, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 by = value - offsetMax;
                sizeDelta += by;
                anchoredPosition += Vector2.Scale(by, pivot);
            }
        }

        internal override void CopyTo(Transform other)
        {
            base.CopyTo(other);
            if (!(other is RectTransform r)) return;
            r.anchorMin = anchorMin;
            r.anchorMax = anchorMax;
            r.pivot = pivot;
            r.anchoredPosition = anchoredPosition;
            r.sizeDelta = sizeDelta;
            r.z = z;
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.x, r.y, 0f));
            corners[1] = TransformPoint(new Vector3(r.x, r.y + r.height, 0f));
            corners[2] = TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0f));
            corners[3] = TransformPoint(new Vector3(r.x + r.width, r.y, 0f));
        }
    }

    /// <summary>The host's side of the engine: one frame step and a fresh scene.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static GameObject[] Live() => objects.ToArray();

        /// <summary>Advances Time by dt, runs every active Update and coroutine, then ends the frame's key presses.</summary>
        public static void Step(float dt = 0.02f)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            // Only Update is called. Unity also calls Start once before a behaviour's first
            // Update.
            foreach (GameObject go in Live())
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                foreach (Component c in go.components.ToArray())
                    if (c is MonoBehaviour b && b.enabled && b.awoken && !b.destroyed) Call(b, "Update");
            }
            foreach (Coroutine running in coroutines.ToArray())
            {
                // A disabled behaviour or an inactive object only pauses its coroutines, which
                // resume once it is active and enabled again. Unity stops them all when the
                // GameObject is deactivated, but keeps them running when only the behaviour is
                // disabled.
                if (!running.owner) running.done = true;
                else if (running.owner.isActiveAndEnabled) Run(running);
            }
            coroutines.RemoveAll(c => c.done);
            Input.EndFrame();
        }

        /// <summary>Runs frames of dt until the given seconds have passed.</summary>
        public static void Run(float seconds, float dt = 0.1f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += dt) Step(dt);
        }

        private static void Run(Coroutine running)
        {
            try { running.Step(); }
            catch (Exception e) { running.done = true; Debug.LogError(e); }
        }

        /// <summary>Loads an empty scene: every object not kept by DontDestroyOnLoad goes.</summary>
        public static void NewScene()
        {
            foreach (GameObject go in Live())
                if (!go.destroyed && go.transform.parent == null && !go.kept) go.Kill();
        }

        internal static void Wake(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (Component c in go.components.ToArray())
                if (!c.awoken && !go.destroyed) Awake(c);
            foreach (Transform child in go.transform.children.ToArray()) Wake(child.gameObject);
        }

        internal static void Awake(Component c)
        {
            c.awoken = true;
            Call(c, "Awake");
        }

        internal static void Call(Component c, string name)
        {
            MethodInfo method = Find(c.GetType(), name);
            if (method == null) return;
            try { method.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }

        private static MethodInfo Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            methods[(type, name)] = found;
            return found;
        }
    }
}
